using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A version stamp: a sequence number that grows by one with each change, plus a random value that
/// tells apart two changes made from the same sequence. Written as "sequence-random".
/// </summary>
public sealed class RandomSequence : IEquatable<RandomSequence>
{
    public static readonly RandomSequence Zero = new(0, 0);

    public int Sequence { get; }

    public int RandomValue { get; }

    public RandomSequence(int sequence, int randomValue)
    {
        Sequence = sequence;
        RandomValue = randomValue;
    }

    /// <summary>
    /// The next stamp: the sequence plus one, with a new random value.
    /// </summary>
    public RandomSequence Next() => new(Sequence + 1, Random.Shared.Next(1, int.MaxValue));

    public string Format() => Sequence.ToString(CultureInfo.InvariantCulture) + "-" + RandomValue.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null for a null, empty or malformed value.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static RandomSequence? Parse(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null!;
        var separator = value.IndexOf('-', 1);
        if (separator < 0
            || !int.TryParse(value.AsSpan(0, separator), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence)
            || !int.TryParse(value.AsSpan(separator + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var randomValue))
            return null!;
        return new RandomSequence(sequence, randomValue);
    }

    public bool Equals(RandomSequence? other) => other is not null && other.Sequence == Sequence && other.RandomValue == RandomValue;

    public override bool Equals(object? obj) => Equals(obj as RandomSequence);

    public override int GetHashCode() => HashCode.Combine(Sequence, RandomValue);

    public override string ToString() => Format();

    public static bool operator ==(RandomSequence? left, RandomSequence? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(RandomSequence? left, RandomSequence? right) => !(left == right);
}
