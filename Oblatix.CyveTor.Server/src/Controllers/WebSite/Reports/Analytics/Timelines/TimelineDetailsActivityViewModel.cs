/*
 * Builds the per-activity view model for a timeline details view, from either a report activity or
 * an external-source activity. Every constructor converts times through JsonHelper.ToJsonDateTime.
 * Each keeps a display window (StartTime/EndTime) alongside the activity's real bounds
 * (ActualStartTime/ActualEndTime) and records the start offset in minutes. The report-based
 * constructors share CreateActivityId, which keeps a stored nonzero id or asks a
 * CalculatedActivityIdFactory for one. The third constructor clips the activity to one day itself
 * and takes its name and billable flag from report groups.
 */
using System.Dynamic;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using Oblatix.CyveTor.Shared.TranslationServices;
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class TimelineDetailsActivityViewModel
{
    public string ActivityId { get; set; }
    public long ActualStartTime { get; set; }
    public long ActualEndTime { get; set; }
    public long StartTime { get; set; }
    public long EndTime { get; set; }
    public string DisplayName { get; set; }
    public bool IsBillable { get; set; }
    public string GroupId { get; set; }
    public bool IsActive { get; set; }
    public string Notes { get; set; }
    public string TooltipDescription { get; set; }
    public string DetailsDescription { get; set; }
    /// <summary>
    /// Offset of the activity's start in minutes, so a +02:00 start gives 120; the end offset is
    /// not kept here.
    /// </summary>
    public double Offset { get; set; }
    public bool? ShowConjecture { get; set; }
    public string AutoTagId { get; set; }

    public string AutoTagSource { get; set; }

    public TimelineDetailsActivityViewModel() { }
    /// <summary>
    /// The caller passes the already clipped window as start and end. removeLabels only changes
    /// DisplayName, while IsBillable is always computed from the raw activity name.
    /// </summary>
    public TimelineDetailsActivityViewModel(
        ActivityReportActivity activity,
        DateTimeOffset start,
        DateTimeOffset end,
        bool removeLabels,
        string schema,
        ITranslation translation,
        CalculatedActivityIdFactory calculatedActivityIdFactory)
    {
        this.ActivityId = this.CreateActivityId(activity, calculatedActivityIdFactory);
        this.StartTime = JsonHelper.ToJsonDateTime(start);
        this.EndTime = JsonHelper.ToJsonDateTime(end);
        this.ActualStartTime = JsonHelper.ToJsonDateTime(activity.StartTime);
        this.ActualEndTime = JsonHelper.ToJsonDateTime(activity.EndTime);
        this.DisplayName = removeLabels ? TagUtil.GetTagCombinationDisplayName(activity.Name) : activity.Name;
        this.IsBillable = TagLabels.IsBillable(activity.Name);
        // Prefers GroupListId and falls back to GroupId when it is null.
        this.GroupId = (activity.GroupListId ?? activity.GroupId).ToString();
        // A missing IsActive value counts as active.
        this.IsActive = activity.IsActive ?? true;
        this.Notes = activity.Notes;
        this.TooltipDescription = activity.GetTooltipDescription(schema, translation);
        this.DetailsDescription = activity.GetDetailsDescription(translation);
        this.Offset = activity.StartTime.Offset.TotalMinutes;
        // Other is an optional map of extra values. A null map or a missing key leaves these
        // properties null, while a stored value of another type makes the cast throw.
        this.AutoTagId = (string)activity.Other?.GetValueOrDefault("autoTagId");
        this.AutoTagSource = (string)activity.Other?.GetValueOrDefault("autoTagSource");
        this.ShowConjecture = (bool?)activity.Other?.GetValueOrDefault("showConjecture");
    }

    /// <summary>
    /// External-source activities carry their own string id, so no factory is used. They are always
    /// marked active and get no auto-tag or conjecture values.
    /// </summary>
    public TimelineDetailsActivityViewModel(
        ExternalSourceActivity activity,
        DateTimeOffset start,
        DateTimeOffset end,
        bool removeLabels)
    {
        this.ActivityId = activity.ActivityId;
        this.StartTime = JsonHelper.ToJsonDateTime(start);
        this.EndTime = JsonHelper.ToJsonDateTime(end);
        this.ActualStartTime = JsonHelper.ToJsonDateTime(activity.StartTime);
        this.ActualEndTime = JsonHelper.ToJsonDateTime(activity.EndTime);
        this.DisplayName = removeLabels ? TagUtil.GetTagCombinationDisplayName(activity.Name) : activity.Name;
        this.IsBillable = TagLabels.IsBillable(activity.Name);
        this.GroupId = activity.Group.GroupId;
        this.IsActive = true;
        this.Notes = activity.Notes;
        this.TooltipDescription = activity.GetTooltipDescription();
        this.DetailsDescription = activity.GetDetailsDescription();
        this.Offset = activity.StartTime.Offset.TotalMinutes;
    }

    public TimelineDetailsActivityViewModel(
        ActivityReportActivity activity,
        ICollection<ReportGroup> groups,
        DateOnly date,
        DayStartShift dayStartShift,
        string schema,
        ITranslation translation = null,
        CalculatedActivityIdFactory calculatedActivityIdFactory = null)
    {
        // Day window bounds come from the date and the day start shift. The start takes the
        // activity's start offset and the end its end offset, so each bound is read in the
        // activity's local time.
        var added1SecondToFixOneSecondMissingBug = date.RealDayStartTime(dayStartShift);
        var weekStart = new DateTimeOffset(added1SecondToFixOneSecondMissingBug, activity.StartTime.Offset);
        var weekEnd = new DateTimeOffset(date.RealDayEndTime(dayStartShift), activity.EndTime.Offset);

        // Clamps the activity to the window. DateTimeOffset compares instants, so an activity from
        // 23:00 the previous day to 01:00, with a midnight day start, gets StartTime 00:00 and
        // keeps its 01:00 end.
        DateTimeOffset start = activity.StartTime < weekStart ? weekStart : activity.StartTime;
        DateTimeOffset end = activity.EndTime > weekEnd ? weekEnd : activity.EndTime;

        this.ActivityId = this.CreateActivityId(activity, calculatedActivityIdFactory);
        this.ActualStartTime = JsonHelper.ToJsonDateTime(activity.StartTime);
        this.ActualEndTime = JsonHelper.ToJsonDateTime(activity.EndTime);
        this.StartTime = JsonHelper.ToJsonDateTime(start);
        this.EndTime = JsonHelper.ToJsonDateTime(end);
        // Name and billable flag come from the groups, not from the activity name, so no label
        // removal applies here.
        this.DisplayName = TimelinesViewHelper.GetTagName(groups);
        this.IsBillable = TimelinesViewHelper.IsTagBillable(groups);
        this.GroupId = activity.GroupListId.ToString();
        this.IsActive = true;
        this.Notes = activity.Notes;
        this.TooltipDescription = activity.GetTooltipDescription(schema, translation);
        this.DetailsDescription = activity.GetDetailsDescription(translation);
        this.Offset = activity.StartTime.Offset.TotalMinutes;
    }

    /// <summary>
    /// Zero is treated as no stored id. In that case the given factory, or a new one when none is
    /// passed, generates the id from the activity.
    /// </summary>
    private string CreateActivityId(ActivityReportActivity activity, CalculatedActivityIdFactory activityIdFactory)
    {
        if (activity.ActivityId != 0)
        {
            return activity.ActivityId.ToString();
        }

        return (activityIdFactory ?? new CalculatedActivityIdFactory()).GenerateActivityId(activity);
    }
}
