using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.AddTagDialog;

/// <summary>
/// The tags offered in the add-tag dialog: the recent tags of the user's tag timeline (another
/// user's when UserId is given and allowed), with the tags of outside sources when asked.
/// </summary>
[UiRequest]
public record GetTagsRequest(int? UserId, bool IncludeExternalSources) : IRequest<GetTagsResponse>;

/// <summary>
/// A tag combination (its tags), the notes last used with it, and how often it was used.
/// </summary>
public record RecentTag(string[] Tags, string? Notes, int Count)
{
    public static RecentTag Create(string[] tags, string? notes, int count) => new(tags, notes, count);
}

/// <summary>
/// Tags: the approved recent tags, most used first. Approved: whether each is allowed now.
/// </summary>
public record GetTagsResponse(RecentTag[] Tags, bool[] Approved)
{
    public static readonly GetTagsResponse Empty = new([], []);
}
