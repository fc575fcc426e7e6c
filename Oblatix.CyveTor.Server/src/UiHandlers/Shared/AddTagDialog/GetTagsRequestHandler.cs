/*
 * Builds the tag list for the add-tag dialog. It first checks that the requested user may edit
 * tags, then loads that user's tag timeline and waits for the activity report to catch up with the
 * timeline's latest change. After that it gathers the user's approved tag combinations, and
 * external source tags when asked for, and hands both to the recent tags reader for the final
 * response. A null UserId means the current user, and a user with no timeline gets the empty
 * response straight away.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.ServerTagging.Validation;
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.AddTagDialog;
using JetBrains.Annotations;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.Shared.AddTagDialog
{

    [UsedImplicitly]
    public class GetTagsRequestHandler : IRequestHandler<GetTagsRequest, GetTagsResponse>
    {
        private readonly ReportService _reportService;

        private readonly IUserAccessor _userAccessor;

        private readonly ServerTagTimelineService _serverTagTimelineService;

        private readonly ApprovedTagsService _approvedTagsService;

        private readonly TagCombinationListService _tagCombinationListService;

        private readonly TagEditingUserHelper _tagEditingUserHelper;

        private readonly TagSourceService _tagSourceService;

        private readonly RecentTagsReader _recentTagsReader;

        public GetTagsRequestHandler(ReportService reportService, IUserAccessor userAccessor, ServerTagTimelineService serverTagTimelineService, ApprovedTagsService approvedTagsService, TagCombinationListService tagCombinationListService, 
            TagEditingUserHelper tagEditingUserHelper, TagSourceService tagSourceService, RecentTagsReader recentTagsReader)
        {
            _reportService = reportService;
            _userAccessor = userAccessor;
            _serverTagTimelineService = serverTagTimelineService;
            _approvedTagsService = approvedTagsService;
            _tagCombinationListService = tagCombinationListService;
            _tagEditingUserHelper = tagEditingUserHelper;
            _tagSourceService = tagSourceService;
            _recentTagsReader = recentTagsReader;
        }


        public async Task<GetTagsResponse> Handle(GetTagsRequest request, CancellationToken cancellationToken)
        {
            // The permission check runs before anything is loaded, so a refused request does no
            // further work.
            await _tagEditingUserHelper.AssertUserForTagEditingAsync(request.UserId, cancellationToken);

            // A null request.UserId falls back to the signed-in user's id.
            var tagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(request.UserId ?? _userAccessor.User.UserId, cancellationToken);
            if (tagTimeline is null)
            {
                // No tags for the current user
                return GetTagsResponse.Empty;
            }

            // Wait for events to be processed
            await WaitForReportAsync(cancellationToken, tagTimeline);


            // The task is awaited on the next line, so the approved container is fetched before
            // any external source tags, not alongside them.
            var approvedTagsContainerTask = GetApprovedTagsContainerAsync(request.UserId, cancellationToken).ConfigureAwait(false);

            // Get the approved container and user tags
            var approvedTagsContainer = await approvedTagsContainerTask;

            // When external sources are off, an empty array is passed instead, so the reader
            // always gets a non-null list.
            var userTags = request.IncludeExternalSources switch
            {
                true => await GetExternalSourceTagsAsync(cancellationToken).ConfigureAwait(false),
                false => Array.Empty<RecentTag>()
            };

            // The timeline's PublishKey selects the data to read; approved tags and external tags
            // are passed in alongside it.
            return await _recentTagsReader.GetAsync(tagTimeline.PublishKey, approvedTagsContainer, userTags, cancellationToken);
        }

        private async Task WaitForReportAsync(CancellationToken cancellationToken, Oblatix.CyveTor.Shared.Timelines.Timeline tagTimeline)
        {
            // The wait is skipped entirely when the timeline has no last change or that change has
            // no sequence, for example on a fresh timeline.
            if (tagTimeline.GetLastChangeId()?.Sequence is { } lastChangeId)
            {
                // The method waits on the "Activity" report until it reaches the given change
                // sequence, passing a five-second span along with the caller's token.
                await _reportService.WaitForReportAsync("Activity", tagTimeline.PublishKey, timePeriodChangedSequence: lastChangeId,
                    TimeSpan.FromSeconds(5), cancellationToken);
            }
        }

        /// <summary>
        /// Collects every tag combination from the tag sources and converts each into a RecentTag.
        /// </summary>
        private async Task<RecentTag[]> GetExternalSourceTagsAsync(CancellationToken cancellationToken)
        {
            var tagCombinations = await _tagSourceService.GetTagCombinationsAsync(cancellationToken).ToArrayAsync(cancellationToken);

            // Each combination keeps its tags and notes, and every entry is given the same fixed
            // third value of 0.
            return tagCombinations.Select(x => RecentTag.Create(x.Tags.ToArray(), x.Notes, 0)).ToArray();
        }

        /// <summary>
        /// Resolves the target user and wraps that user's stored tag combinations, together with
        /// the last edit source, into an approved tags container.
        /// </summary>
        private async Task<Oblatix.CyveTor.Shared.Tags.Validation.ApprovedTagsContainer> GetApprovedTagsContainerAsync(int? userId, CancellationToken cancellationToken)
        {
            // This lookup uses CancellationToken.None, so the request's token does not cancel it;
            // only the following call uses that token.
            var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, CancellationToken.None);

            var (lastEditUserSource, approvedTags) = await _tagCombinationListService.GetUserTagCombinationsAsync(user.UserId, user.Username, cancellationToken);

            var approvedContainer = _approvedTagsService.GetApprovedTagsContainer((lastEditUserSource, approvedTags));
            return approvedContainer;
        }
    }
}
