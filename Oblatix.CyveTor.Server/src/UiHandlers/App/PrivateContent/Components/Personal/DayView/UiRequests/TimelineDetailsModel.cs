/*
 * Turns the day-view timeline details view models into immutable records with the same shape,
 * ready to hand back to the UI. The outer conversion copies the timeline's own fields and passes
 * each nested group and activity through that type's own static factory, so the three conversions
 * are used together top-down. Nothing is checked or recalculated; values are copied as they are.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using System.Linq;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests
{
    public record TimelineDetailsModel(string TimelineKey, string TimelineTypeName, string TimelineDisplayName, bool IsPrivate, bool IsExternalSource, string LastChangeId, TimelineDetailsGroupModel[] Groups, TimelineDetailsActivityModel[] Activities)
    {
        /// <summary>
        /// Null Groups or Activities stay null because of the null-conditional operator; they are
        /// not replaced by empty arrays. A non-null sequence is converted item by item into a new
        /// array, so an empty list gives an empty array.
        /// </summary>
        public static TimelineDetailsModel CreateFromViewModel(TimelineDetailsViewModel viewModel)
            => new TimelineDetailsModel(
                viewModel.TimelineKey,
                viewModel.TimelineTypeName,
                viewModel.TimelineDisplayName,
                viewModel.IsPrivate,
                viewModel.IsExternalSource,
                viewModel.LastChangeId,
                viewModel.Groups?.Select(TimelineDetailsGroupModel.CreateFromViewModel).ToArray(),
                viewModel.Activities?.Select(TimelineDetailsActivityModel.CreateFromViewModel).ToArray());
    }

    public record TimelineDetailsActivityModel(string ActivityId, long ActualStartTime, long ActualEndTime, long StartTime, long EndTime, string DisplayName, bool IsBillable, string GroupId, bool IsActive, string Notes, string TooltipDescription, string DetailsDescription, double Offset, bool? ShowConjecture)
    {
        /// <summary>
        /// Each field is copied unchanged, including the four time values. ShowConjecture stays
        /// nullable, so null remains distinct from false.
        /// </summary>
        public static TimelineDetailsActivityModel CreateFromViewModel(TimelineDetailsActivityViewModel viewModel)
            => new TimelineDetailsActivityModel(
                viewModel.ActivityId,
                viewModel.ActualStartTime,
                viewModel.ActualEndTime,
                viewModel.StartTime,
                viewModel.EndTime,
                viewModel.DisplayName,
                viewModel.IsBillable,
                viewModel.GroupId,
                viewModel.IsActive,
                viewModel.Notes,
                viewModel.TooltipDescription,
                viewModel.DetailsDescription,
                viewModel.Offset,
                viewModel.ShowConjecture);
    }

    public record TimelineDetailsGroupModel(string Key, string GroupId, string DisplayName, bool IsBillable, string Color, int ReportGroupType, string IconHash)
    {
        /// <summary>
        /// The only change is ReportGroupType, which is stored as its int value, so the record
        /// carries a number rather than the source type.
        /// </summary>
        public static TimelineDetailsGroupModel CreateFromViewModel(TimelineDetailsGroupViewModel viewModel)
            => new TimelineDetailsGroupModel(
                viewModel.Key,
                viewModel.GroupId,
                viewModel.DisplayName,
                viewModel.IsBillable,
                viewModel.Color,
                (int)viewModel.ReportGroupType,
                viewModel.IconHash);
    }
}
