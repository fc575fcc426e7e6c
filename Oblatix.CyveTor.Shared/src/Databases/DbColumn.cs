namespace Oblatix.CyveTor.Shared.Databases;

public sealed record DbColumn(string Name, Type Type)
{
    public static DbColumn Create<T>(string name) => new(name, typeof(T));
}
