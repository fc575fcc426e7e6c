/*
 * Records that carry tag combinations and single tags to the tag editor, each built by a static
 * factory that copies fields from a source object. The combination factory hands its nested tag to
 * the combination-tag factory, so a combination model is built from the inside out. Report group
 * types are cast to int, and common ids pass through MustNotBeNull before they are stored.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

/// <summary>
/// Root payload that pairs the combination list with the single-tag list, keeping both arrays as
/// given.
/// </summary>
public record TagEditorDataModel(
	TagEditorTagCombinationModel[] TagCombinations,
	TagEditorTagModel[] Tags
);

public record TagEditorTagCombinationModel(
	TagEditorTagCombinationsTagModel Tag,
	double LastUsedTime,
	int NumberOfUses,
	double TotalTime,
	int CommonId
) {
	public static TagEditorTagCombinationModel FromTagEditorTagCombinations(
		TagEditorTagCombination tagCombination,
		int userId
	) {
		// Arguments run left to right, so the nested tag is converted first and the usage figures
		// are then copied unchanged.
		return new TagEditorTagCombinationModel(
			TagEditorTagCombinationsTagModel.FromTagEditorTagCombinationsTag(tagCombination.Tag),
			tagCombination.LastUsedTime,
			tagCombination.NumberOfUses,
			tagCombination.TotalTime,
			tagCombination.CommonId.MustNotBeNull("tagCombination.CommonId")
		);
	}
}

public record TagEditorTagCombinationsTagModel(
	string Key,
	string TagCombination,
	bool IsBillable,
	string Color,
	int ReportGroupType,
	string IconHash
) {
	public static TagEditorTagCombinationsTagModel FromTagEditorTagCombinationsTag(TagEditorTagCombinationsTag tag) {
		return new TagEditorTagCombinationsTagModel(
			tag.Key,
			tag.TagCombination,
			tag.IsBillable,
			tag.Color,
			(int)tag.ReportGroupType,
			tag.IconHash
		);
	}
}

public record TagEditorTagModel(
	string Key,
	string Name,
	double LastUsedTime,
	int NumberOfUses,
	double TotalTime,
	int CommonId,
	string Color,
	int ReportGroupType,
	string IconHash
) {
	public static TagEditorTagModel FromTagEditorTags(TagEditorTag tag, int userId) {
		return new TagEditorTagModel(
			tag.Key,
			tag.Name,
			tag.LastUsedTime,
			tag.NumberOfUses,
			tag.TotalTime,
			tag.CommonId.MustNotBeNull("tag.CommonId"),
			tag.Color,
			(int)tag.ReportGroupType,
			tag.IconHash
		);
	}
}
