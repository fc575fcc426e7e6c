/*
 * Runs a tag editor update as a fire-and-forget long-running task, with an in-progress
 * notification for the current user. StartAndForget builds that notification from the caller's
 * keys and hands a lambda to LongRunningTaskRunner. Inside the lambda, users are resolved from the
 * request's UserId or TeamId, and each user's server tag timeline supplies a publish key. The
 * request's CommonId is then mapped to that user's group or group list id, and the update delegate
 * runs with that id. Users without a timeline or a matching id are skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public class TagEditorLongUpdateTaskRunner
{
    private readonly TagEditorService _tagEditorService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly IActivityReportDatabase _database;
    private readonly IUserAccessor _userAccessor;
    private readonly LongRunningTaskRunner _longRunningTaskRunner;

    public TagEditorLongUpdateTaskRunner(TagEditorService tagEditorService, ServerTagTimelineService serverTagTimelineService, IActivityReportDatabase database, IUserAccessor userAccessor, LongRunningTaskRunner longRunningTaskRunner)
    {
        _tagEditorService = tagEditorService;
        _serverTagTimelineService = serverTagTimelineService;
        _database = database;
        _userAccessor = userAccessor;
        _longRunningTaskRunner = longRunningTaskRunner;
    }

    /// <summary>
    /// groupId is the per-user id already resolved from the request's CommonId: a group id or a
    /// group list id, depending on the update type.
    /// </summary>
    public delegate Task TagEditorUpdateDelegate(int userId, int groupId, CancellationToken cancellationToken);
        
    public void StartAndForget(TagEditorUpdateType updateType, ITagEditorUpdateRequest request,
        string longRunningTaskKey, string longRunningTaskCancelKey,
        string longRunningTaskContentTranslationKey, string longRunningTaskErrorContentTranslationKey,
        TagEditorUpdateDelegate updateAsync)
    {
        // The notification's userId is read from _userAccessor now, when the task starts; it names
        // the caller, not the users whose tags are updated.
        _longRunningTaskRunner.StartAndForget(
            CreateNotification.UserInProgress(key: longRunningTaskKey, userId: _userAccessor.User.UserId, url: null,
                cancelKey: longRunningTaskCancelKey,
                contentTranslationKey: longRunningTaskContentTranslationKey,
                errorContentTranslationKey: longRunningTaskErrorContentTranslationKey, translationValues: null),
            async cancellationToken =>
            {
                var userIds = await _tagEditorService.GetUserIdsForTagEditingAsync(request.UserId, request.TeamId, cancellationToken).ConfigureAwait(false);
                foreach (int userId in userIds)
                {
                    string publishKey = (await _serverTagTimelineService.GetServerTagTimelineAsync(userId, cancellationToken).ConfigureAwait(false))?.PublishKey;
                    if (publishKey == null) continue;

                    // An unknown update type throws inside the background lambda rather than in
                    // StartAndForget, and only once a user with a publish key is reached.
                    int? groupId = updateType switch
                    {
                        TagEditorUpdateType.Group => await _database.EntityReportDatabase.GetGroupIdAsync(publishKey, request.CommonId, cancellationToken).ConfigureAwait(false),
                        TagEditorUpdateType.GroupList => await _database.EntityReportDatabase.GetGroupListIdAsync(publishKey, request.CommonId, cancellationToken).ConfigureAwait(false),
                        _ => throw new ArgumentOutOfRangeException(nameof(updateType), updateType, null)
                    };
                    // Ids are looked up per publish key, so one CommonId can map to a different id
                    // for each user, or to none.
                    if (groupId.HasValue)
                        await updateAsync(userId, groupId.Value, cancellationToken).ConfigureAwait(false);
                }
            }
        );
    }
}
