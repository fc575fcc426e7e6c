/*
 * Finds the current user's tag timeline by loading every timeline and returning the first whose
 * owner is the accessor's user and whose schema name equals the tag schema. Returns null when none
 * matches.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.ServerTagging;

public class TagTimelineReader : ITagTimelineReader
{
    private readonly ITimelineService _timelineService;
    private readonly IUserAccessor _userAccessor;

    public TagTimelineReader(ITimelineService timelineService, IUserAccessor userAccessor)
    {
        _timelineService = timelineService;
        _userAccessor = userAccessor;
    }

    public async Task<Timeline?> GetTagTimelineAsync(CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken);
        // With several matches, the first one in the service's order wins.
        return timelines.FirstOrDefault(t =>
            t.OwnerId == _userAccessor.User.UserId &&
            t.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name);
    }
}
