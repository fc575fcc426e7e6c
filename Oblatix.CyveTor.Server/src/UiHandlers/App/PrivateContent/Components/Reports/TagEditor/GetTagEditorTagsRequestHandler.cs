/*
 * Builds the tag editor's tag and tag combination lists by merging the data of every user resolved
 * from the request's UserId or TeamId. Each user's data is loaded in turn, users with no data are
 * skipped, and each converted model is stamped with its user id. Combinations are then grouped by
 * combination and billable flag, and tags by name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public class GetTagEditorTagsRequestHandler : IRequestHandler<GetTagEditorTagsRequest, GetTagEditorTagsResponse>
{
    private readonly TagEditorService _tagEditorService;

    public GetTagEditorTagsRequestHandler(TagEditorService tagEditorService)
    {
        _tagEditorService = tagEditorService;
    }

    public async Task<GetTagEditorTagsResponse> Handle(GetTagEditorTagsRequest request, CancellationToken cancellationToken)
    {
        var tags = new List<TagEditorTagModel>();
        var tagCombinations = new List<TagEditorTagCombinationModel>();

        var userIds = await _tagEditorService.GetUserIdsForTagEditingAsync(request.UserId, request.TeamId, cancellationToken).ConfigureAwait(false);
        foreach (int userId in userIds)
        {
            TagEditorData data = await _tagEditorService.GetTagEditorTags(userId, cancellationToken).ConfigureAwait(false);
            if (data == null) continue;

            tags.AddRange(data.Tags.Select(t => TagEditorTagModel.FromTagEditorTags(t, userId)));
            tagCombinations.AddRange(data.TagCombinations.Select(t => TagEditorTagCombinationModel.FromTagEditorTagCombinations(t, userId)));
        }

        // Grouping on both the combination and IsBillable keeps one combination with different
        // billable flags as separate entries; each entry keeps the first item's Tag and CommonId
        // but takes the latest LastUsedTime and summed uses and time.
        var dataTagCombinations = tagCombinations
            .GroupBy(t => (t.Tag.TagCombination, t.Tag.IsBillable))
            .Select(g =>
            {
                var first = g.First().Tag;
                return new TagEditorTagCombinationModel(first,
                    g.Max(t => t.LastUsedTime),
                    g.Sum(t => t.NumberOfUses),
                    g.Sum(t => t.TotalTime),
                    g.First().CommonId);
            })
            .ToArray();

        var dataTags = tags
            .GroupBy(t => t.Name)
            .Select(g =>
            {
                // The record is copied with `with`, so fields other than the aggregated ones come
                // from the first tag in userIds order; for example, "Meeting" with 3 uses for one
                // user and 5 for another becomes one tag with NumberOfUses 8.
                var tag = g.First() with
                {
                    LastUsedTime = g.Max(t => t.LastUsedTime),
                    NumberOfUses = g.Sum(t => t.NumberOfUses),
                    TotalTime = g.Sum(t => t.TotalTime),
                    CommonId = g.First().CommonId
                };
                return tag;
            })
            .ToArray();

        var model = new TagEditorDataModel(dataTagCombinations, dataTags);
        return new GetTagEditorTagsResponse(model);
    }
}
