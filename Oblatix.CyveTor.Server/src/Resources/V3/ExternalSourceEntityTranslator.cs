/*
 * Converts external-source activities and groups into EntityValues maps keyed by field name.
 */
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Users;
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace Oblatix.CyveTor.Server.Resources.V3
{
    public static class ExternalSourceEntityTranslator
    {
        public static EntityValues CreateActivityValues(
            ExternalSourceActivity activity, int groupId)
        {
            var values = new Dictionary<string, object>();

            // The interval built from the start and end times supplies its own field key and
            // value, which are added after name, groupId and notes.
            var timeInterval = ActivityTimeInterval
                .CreateValidOrNull(activity.StartTime, activity.EndTime)
                .CreateFieldValue();

            values.Add("name", activity.Name);
            values.Add("groupId", groupId);

            // The notes key is present only when Notes is non-null, so a missing key means no
            // notes were given.
            if (activity.Notes != null)
            {
                values.Add("notes", activity.Notes);
            }
            values.Add(timeInterval.Key, timeInterval.Value);

            return new EntityValues(values);
        }
        /// <summary>
        /// GroupId is stored under "key", alongside name and color.
        /// </summary>
        public static EntityValues CreateGroupValues(ExternalSourceGroup group)
        {
            return new EntityValues(
                    new KeyValuePair<string, object>("key", group.GroupId),
                    new KeyValuePair<string, object>("name", group.Name),
                    new KeyValuePair<string, object>("color", group.Color)

                );
        }
    }
}
