/*
 * Builds a log message for an exception on a timeline, adding the owner's name, device name and
 * schema type to the key when they can be found. CreateTimelineErrorMessageAsync calls
 * CreateTimelineAsync, which loads the timeline and then its owner. Any failure in that lookup is
 * logged and turned into null, so the message falls back to the bare key plus the exception text.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server
{
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken = default)
        {
            var timelineInfo = await CreateTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timelineInfo is null)
                return $"Error on timeline {timelineKey}. {ex}";

            return $"Error on timeline {timelineInfo.Item1}, {timelineInfo.Item2}, {timelineInfo.Item3}, {timelineInfo.Item4}. {ex}";
        }

        private async Task<Tuple<string, string, string, string>?> CreateTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                if (timeline is null)
                    return null;

                // SingleOrDefault throws if more than one user comes back for the id; the catch
                // below turns that into the fallback message.
                var owner = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault();

                // A missing owner becomes an empty string, so the message has two commas in a row,
                // e.g. "Error on timeline k1, , Laptop, Foo.".
                return Tuple.Create(timelineKey, owner == null ? "" : owner.DisplayName, timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
