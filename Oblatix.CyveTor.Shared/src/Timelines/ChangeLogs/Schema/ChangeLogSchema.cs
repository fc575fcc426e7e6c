namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The schema of a timeline's change log: its type and the entity types its changes may hold.
/// A schema inherited from a base keeps the base's entity types.
/// </summary>
public class ChangeLogSchema
{
    public ChangeLogSchemaType Type { get; }
    public IReadOnlyList<string> EntityTypes { get; }

    public ChangeLogSchema(ChangeLogSchemaType type, IReadOnlyList<string> entityTypes)
    {
        Type = type;
        EntityTypes = entityTypes;
    }

    public ChangeLogSchema CreateInherited(string name, Version version)
    {
        return new ChangeLogSchema(new ChangeLogSchemaType(name, version, Type), EntityTypes);
    }

    public override bool Equals(object? obj) => obj is ChangeLogSchema other && Type.Equals(other.Type);

    public override int GetHashCode() => Type.GetHashCode();
}
