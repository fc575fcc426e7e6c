/*
 * Converts between a Change and its wire form. ChangeId is written as formatted text and
 * ChangeType as the enum name. CreateChange parses both back.
 */
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using System;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Resources.V3
{
    public class V3ChangeResource
    {
        public string ChangeId { get; set; }

        public string ChangeType { get; set; }

        public int EntityId { get; set; }

        public string EntityType { get; set; }

        public EntityValues OldValues { get; set; }

        public EntityValues NewValues { get; set; }

        public static V3ChangeResource Create(Change change)
        {
            if (change == null)
            {
                return null;
            }

            return new V3ChangeResource
            {
                ChangeId = change.ChangeId.Format(),
                ChangeType = change.ChangeType.ToString(),
                EntityId = change.EntityId,
                EntityType = change.EntityType,
                OldValues = change.OldValues,
                NewValues = change.NewValues,
            };
        }

        /// <summary>
        /// Enum.Parse throws ArgumentException on an unknown change type name. The rebuilt change
        /// does not restore everything: the flag is always false, the timestamp is the current UTC
        /// clock time and the last argument is null.
        /// </summary>
        public Change CreateChange()
        {
            return new Change(
                RandomSequence.Parse(ChangeId),
                Enum.Parse<ChangeType>(ChangeType),
                EntityType,
                EntityId,
                OldValues,
                NewValues,
                false,
                Oblatix.CyveTor.Shared.TimeProviders.Clock.DateTimeUtcNow(),
                null);
        }
    }
}
