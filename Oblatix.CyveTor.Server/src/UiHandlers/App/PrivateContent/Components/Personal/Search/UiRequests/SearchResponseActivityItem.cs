/*
 * Maps one report activity to the flat record the UI receives as a search result. Create takes
 * each group-related field from the activity's Group when present, and from its GroupList
 * otherwise. GetColor applies the same fallback for the colour. Start and end are sent as sortable
 * strings ("s" format), and the duration is sent in seconds.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests
{
    public record SearchResponseActivityItem(
        int ActivityId,
        string Device,
        string TimelineType,
        string Title,
        string Start,
        string End,
        double Duration,
        int ReportGroupType,
        string ColorGroupKey,
        string Color,
        string IconHash,
        bool IsBillable,
        string DetailsDescription)
    : SearchResponseItem
    {
        public static SearchResponseActivityItem Create(ActivityReportActivity activity, ITranslation translation)
        {
            // Activities with a GroupListId show a tag combination name built by TagUtil. For the
            // rest, a null or empty Name falls back to the group's name.
            var title = activity.GroupListId != null
                ? TagUtil.GetTagCombinationDisplayName(activity.Name)
                : string.IsNullOrEmpty(activity.Name)
                    ? activity.Group.Name
                    : activity.Name;

            return new SearchResponseActivityItem(
                activity.ActivityId,
                activity.Timeline.EnvironmentId,
                activity.Timeline.SchemaName,
                title,
                activity.StartTime.ToString("s"),
                activity.EndTime.ToString("s"),
                (activity.EndTime.DateTime - activity.StartTime.DateTime).TotalSeconds,
                activity.Group?.ReportGroupType ?? activity.GroupList.ReportGroupType,
                activity.Group?.Key ?? activity.GroupList.Key,
                GetColor(activity),
                activity.Group?.Icon16 == null ? GetColor(activity) : HashHelper.GetIconHash(activity.Group.Icon16),
                activity.IsBillable ?? (activity.Group?.IsBillable).GetValueOrDefault(),
                activity.GetDetailsDescription(translation)
                );
        }

        static string GetColor(ActivityReportActivity activity)
        {
            return activity.Group?.Color ?? TagUtil.GetColor(activity.GroupList.Color, activity.GroupList.Groups, g => g.Color, g => g.SkipColor);
        }
    }
}
