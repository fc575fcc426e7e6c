using System;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Resources.V3
{
    /// <summary>
    /// Information about timeline's last update.
    /// </summary>
    public class V3TimelineUpdateResource
    {
        /// <summary>
        /// UTC time of last change to the timeline.
        /// </summary>
        public DateTimeOffset UpdatedUtcTime { get; set; }

        /// <summary>
        /// Environment from where the last change to the timeline originated.
        /// </summary>
        public V3SystemEnvironment Environment { get; set; }

        /// <summary>
        /// Returns timeline last update resource for specified last update.
        /// </summary>
        public static V3TimelineUpdateResource Create(TimelineLastUpdate lastUpdate)
        {
            // A timeline with no recorded update yields a null LastUpdate.
            if (lastUpdate == null)
            {
                return null;
            }

            // The environment may be null, in which case both the id and the environment passed on
            // are null.
            return new V3TimelineUpdateResource {UpdatedUtcTime = lastUpdate.UpdatedUtcTime, Environment = V3SystemEnvironment.Create(lastUpdate.Environment?.EnvironmentId, lastUpdate.Environment)};
        }
    }
}
