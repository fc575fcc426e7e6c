namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// An immutable list of property sets and deletes, applied in order to a timeline's properties.
/// </summary>
public class TimelinePropertyUpdates
{
    public static readonly TimelinePropertyUpdates Empty = new([], []);

    public TimelineProperty[] Sets { get; }
    public IReadOnlyList<string> Deletes { get; }

    private TimelinePropertyUpdates(TimelineProperty[] sets, IReadOnlyList<string> deletes)
    {
        Sets = sets;
        Deletes = deletes;
    }

    public TimelinePropertyUpdates Set(string name, string? value, string? valueHash, bool isPublic)
    {
        var property = TimelineProperty.Create(name, value, valueHash, isPublic);
        return new TimelinePropertyUpdates(
            Sets.Where(p => p.Name != name).Append(property).ToArray(),
            Deletes.Where(d => d != name).ToArray());
    }

    public TimelinePropertyUpdates Delete(string name)
    {
        return new TimelinePropertyUpdates(
            Sets.Where(p => p.Name != name).ToArray(),
            Deletes.Where(d => d != name).Append(name).ToArray());
    }

    public IReadOnlyDictionary<string, TimelineProperty> ApplyTo(IReadOnlyDictionary<string, TimelineProperty> properties)
    {
        var result = new Dictionary<string, TimelineProperty>(properties);
        foreach (var delete in Deletes)
            result.Remove(delete);
        foreach (var set in Sets)
            result[set.Name] = set;
        return result;
    }
}
