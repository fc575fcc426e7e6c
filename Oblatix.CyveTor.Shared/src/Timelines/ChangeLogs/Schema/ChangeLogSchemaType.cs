namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// A schema's name and version, with the type it inherits from (null for a base schema).
/// </summary>
public class ChangeLogSchemaType
{
    public string Name { get; }
    public Version Version { get; }
    public ChangeLogSchemaType? BaseType { get; }

    public ChangeLogSchemaType(string name, Version version, ChangeLogSchemaType? baseType = null)
    {
        Name = name;
        Version = version;
        BaseType = baseType;
    }

    public override bool Equals(object? obj) =>
        obj is ChangeLogSchemaType other && Name == other.Name && Version == other.Version && Equals(BaseType, other.BaseType);

    public override int GetHashCode() => HashCode.Combine(Name, Version);

    public override string ToString() => BaseType == null ? $"{Name} {Version}" : $"{Name} {Version} : {BaseType}";
}
