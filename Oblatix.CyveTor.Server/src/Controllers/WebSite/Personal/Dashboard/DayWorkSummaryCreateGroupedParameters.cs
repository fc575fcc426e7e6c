/*
 * Bundles the inputs for a grouped day work summary into one value: work settings, activity
 * timelines, active-time settings, archived user ids, a From–To date range, a grouping over TGroup
 * and an hours-of-day interval.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Time;
using System.Collections.Frozen;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;

/// <summary>
/// Record equality compares the array and set members by reference, so instances holding distinct
/// but equal-content collections are not equal.
/// </summary>
public record DayWorkSummaryCreateGroupedParameters<TGroup>(WorkSettingsByUserIdParameters WorkSettingsByUserIdParameters,
                                                            ActivityTimeTimeline[] ActivityTimeTimelines,
                                                            ServerActiveTimeSettings ActiveTimeSettings,
                                                            IReadOnlySet<int> ArchivedUserIds,
                                                            DateOnly From,
                                                            DateOnly To,
                                                            WorkTimelineGrouping<TGroup> Grouping,
                                                            TimeOnlyHoursInterval HoursOfDay); 
