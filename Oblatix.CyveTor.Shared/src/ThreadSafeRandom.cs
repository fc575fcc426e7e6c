namespace Oblatix.CyveTor.Shared;

/// <summary>Random numbers that may be drawn from any thread.</summary>
public sealed class ThreadSafeRandom
{
    public int Next() => Random.Shared.Next();
    public int Next(int maxValue) => Random.Shared.Next(maxValue);
    public int Next(int minValue, int maxValue) => Random.Shared.Next(minValue, maxValue);
    public double NextDouble() => Random.Shared.NextDouble();
}
