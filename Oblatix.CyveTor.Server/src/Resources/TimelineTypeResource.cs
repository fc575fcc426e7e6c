/*
 * Maps a timeline's schema type name and base type name to a type name and generic type name
 * through LegacyTimelineTypeSchemaMap; a null timeline gives null.
 */
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Shared.Timelines;
using System;

namespace Oblatix.CyveTor.Server.Resources
{
    public class TimelineTypeResource
    {
        public string TypeName { get; set; }

        public string GenericTypeName { get; set; }

        public static TimelineTypeResource Create(Timeline timeline)
        {
            if (timeline == null)
            {
                return null;
            }

            // Schema, Type and BaseType are dereferenced without checks, so they must be non-null.
            // Item1 becomes TypeName and Item2 becomes GenericTypeName.
            var map = LegacyTimelineTypeSchemaMap.GetTimelineTypeAndGenericType(timeline.Schema.Type.Name, timeline.Schema.Type.BaseType.Name);

            return new TimelineTypeResource
            {
                TypeName = map.Item1,
                GenericTypeName = map.Item2,
            };
        }
    }
}
