/*
 * Converts a `TimelineProperty` into a response with its name, value hash and, when allowed, its
 * value. A null input returns null.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3TimelinePropertyResource
{
    public static V3TimelinePropertyResource? CreateDefault(TimelineProperty? timelineProperty)
    {
        return Create(timelineProperty, includeAllPropertyValues: false, null);
    }

    /// <summary>
    /// Returns a converter that takes `knownPropertyValueHashes` once, so it can be reused across
    /// many properties.
    /// </summary>
    public static Func<TimelineProperty?, V3TimelinePropertyResource?> CreateWithAllPropertyValues(string[]? knownPropertyValueHashes = null)
    {
        return timelineProperty => Create(timelineProperty, includeAllPropertyValues: true, knownPropertyValueHashes);
    }

    public string? Name { get; set; }
    public string? Value { get; set; }
    public string? ValueHash { get; set; }

    private static V3TimelinePropertyResource? Create(TimelineProperty? timelineProperty, bool includeAllPropertyValues, string[]? knownPropertyValueHashes)
    {
        return timelineProperty == null
            ? null
            : new V3TimelinePropertyResource
            {
                Name = timelineProperty.Name,
                Value = timelineProperty.ValueHash == null || includeAllPropertyValues && (knownPropertyValueHashes == null || !timelineProperty.ValueHash.IsAnyOf(knownPropertyValueHashes))
                    ? timelineProperty.Value
                    : null,
                ValueHash = timelineProperty.ValueHash
            };
    }
}
