/*
 * Answers the auto-tag rule group picker with the groups available for a timeline schema. The
 * handler maps the schema name to one or more report group types and builds a report query for
 * each type. For computer usage it lists the fixed computer-usage keys; for other types it
 * collects top groups from the report service. Groups from several types are merged into one list,
 * then turned into picker models and sorted.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ComputerUsage;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.EditReportSettings)]
public record GetGroupsForAutoTagRuleGroupPickerRequest(string? TimelineSchemaName)
    : IRequest<GetGroupsForAutoTagRuleGroupPickerResponse>;

public record GroupsPickerGroupModel(string DisplayName, string DisplayKey, int GroupType, string? IconHash,
    string? Color, TimeSpanSeconds? TotalTime);

public record GetGroupsForAutoTagRuleGroupPickerResponse(GroupsPickerGroupModel?[] Groups);

public class GetGroupsForAutoTagRuleGroupPickerRequestHandler(AnalyticsService analyticsService,
        TopGroupsReports topGroupsReports, TranslationCache translationCache)
    : IRequestHandler<GetGroupsForAutoTagRuleGroupPickerRequest, GetGroupsForAutoTagRuleGroupPickerResponse>
{
    public async Task<GetGroupsForAutoTagRuleGroupPickerResponse> Handle(GetGroupsForAutoTagRuleGroupPickerRequest request,
        CancellationToken cancellationToken)
    {
        var allGroups = new List<GroupReportResult>();
        // Only the computer-usage branch sets this. If it is still null after the loop, the
        // collected report groups fill it instead, so computer-usage keys take precedence over any
        // report groups.
        GroupsPickerGroupModel[]? orderGroupsByTime = null;

        // The "CyveTor/Documents" schema covers two group types, so both file and web groups are
        // queried and merged into one list.
        var reportGroupTypes = request.TimelineSchemaName is "CyveTor/Documents"
            ? new[] { ReportGroupType.File, ReportGroupType.Web }
            : new[] { ReportGroupTypeMap.GetGroupType(request.TimelineSchemaName) };

        foreach (var reportGroupType in reportGroupTypes)
        {
            CommonReportQuery query =
                await analyticsService.CreateReportQueryAsync(reportGroupType, teamId: null, teamMembersValues: null!, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            if (reportGroupType is ReportGroupType.ComputerUsage)
            {
                var translation = await translationCache.GetTranslationAsync(cancellationToken: cancellationToken);

                // Computer-usage entries come from the fixed key list rather than from report
                // data, so they carry no icon and no total time. Each uses the translated name
                // when the translation has one for its key, otherwise the built-in display name,
                // and the list is sorted alphabetically.
                orderGroupsByTime = ComputerUsageKeys.All.Select(key =>
                    new GroupsPickerGroupModel(translation.Mapper.GetValueOrDefault(key) ??
                    ComputerUsageKeys.GetDisplayName(key), key, (int)reportGroupType, null,
                    ComputerUsageKeys.GetColor(key), null))
                    .OrderBy(g => g.DisplayName)
                .ToArray();
            }
            else
            {
                TopGroupsReportsResult topGroupsReportsResult = await topGroupsReports.GetAsync(
                    new GetTopGroupsQuery(null, null, DaysOfWeek.All, null, 1_000, null, query),
                    cancellationToken).ConfigureAwait(false);

                // Appending instead of assigning lets the Documents schema combine its file and
                // web results in one list.
                allGroups.AddRange(topGroupsReportsResult.GroupReportResults);
            }
        }

        // Hours are converted to whole seconds, so 1.5 hours gives 5400 seconds, and a zero total
        // becomes null. Groups then sort by time, longest first, with the display name breaking
        // ties.
        orderGroupsByTime ??= allGroups.Select(group => new GroupsPickerGroupModel(group.Name, group.Key,
            (int)group.ReportGroupType, group.IconHash,
            group.Color, group.TotalHours == 0 ? null : TimeSpanSeconds.FromSeconds((long)(group.TotalHours * 3600)))
            ).OrderByDescending(x => x.TotalTime).ThenBy(g => g.DisplayName).ToArray();

        return new GetGroupsForAutoTagRuleGroupPickerResponse(orderGroupsByTime);
    }
}
