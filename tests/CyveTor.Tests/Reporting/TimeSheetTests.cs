using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Timesheet;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.TranslationServices;
using Xunit;

namespace CyveTor.Tests.Reporting;

/// <summary>
/// A timesheet: one row per tag combination with its time per day column, rounded per cell, and a
/// totals row.
/// </summary>
public class TimeSheetTests
{
    [Fact]
    public void Rows_sum_time_per_day_and_round_each_cell()
    {
        var builder = new TimeSheetTreeBuilder([new Column()], false, false, new DayColumns(new DateOnly(2026, 3, 2), 2), new DayStartShift(0));
        builder.AddActivity(Activity("Client A, Meeting", 2, 9, 0, 9, 20));
        builder.AddActivity(Activity("Client A, Meeting", 2, 14, 0, 14, 5));
        builder.AddActivity(Activity("Client B", 3, 8, 0, 8, 7));

        builder.UpdateRoundedTotals(new TimeSheetRounding(true, 900, RoundingOption.Up, false));
        var rows = builder.GetTreeList(false, false, new NoTranslation());

        Assert.Equal(["Client A, Meeting", "Client B", "total"], rows.Select(r => r.Values[0]));
        Assert.Equal([25 * 60, 0], rows[0].PartialTotals);
        Assert.Equal([30 * 60, 0], rows[0].RoundedPartialTotals);
        Assert.Equal([0, 15 * 60], rows[1].RoundedPartialTotals);
        Assert.True(rows[2].IsTotalsNode);
        Assert.Equal([30 * 60, 15 * 60], rows[2].RoundedPartialTotals);

        // Rounding to the nearest quarter drops the 7 minutes, unless never-to-zero keeps one step.
        builder.UpdateRoundedTotals(new TimeSheetRounding(true, 900, RoundingOption.Nearest, false));
        Assert.Equal(0, builder.GetTreeList(false, false, new NoTranslation())[1].RoundedPartialTotals[1]);
        builder.UpdateRoundedTotals(new TimeSheetRounding(true, 900, RoundingOption.Nearest, true));
        Assert.Equal(900, builder.GetTreeList(false, false, new NoTranslation())[1].RoundedPartialTotals[1]);
    }

    [Fact]
    public void A_saved_team_report_loads_into_the_form_and_saves_again_with_the_team_alone()
    {
        var settings = new TimesheetEmailReportSettings("1", "Weekly",
            new TimesheetEmailReportTimesheetSettings([new TimesheetDataSource(5, null, null)], "lastWeek", "tags", "day", false, false, null!, "", false),
            new TimesheetEmailReportEmailSettings(["ann@example.com"], "Csv"), new ScheduleSettings("weekly", null, null, [1], new TimeOnlyMinutes(8, 0)), DateTime.UtcNow);

        var model = settings.CreateModel();

        Assert.Equal((5, 0), (model.TeamId, model.UserIds.Length));
        Assert.Equal([new TimesheetDataSource(5, null, null)], model.CreateSettings(new HashSet<string>(), null!).Timesheet.DataSources);
        Assert.Empty(SavedTimesheetEmailReportModel.Create(settings).UserIds);
    }

    private static TimeSheetActivity Activity(string tags, int day, int h1, int m1, int h2, int m2) => new()
    {
        DisplayName = tags,
        StartTime = new DateTimeOffset(2026, 3, day, h1, m1, 0, TimeSpan.Zero),
        EndTime = new DateTimeOffset(2026, 3, day, h2, m2, 0, TimeSpan.Zero),
    };

    private sealed class Column : IColumnOption
    {
        public string Name => "Tags";
        public ColumnType ColumnType => ColumnType.Tags;
        public Func<TimeSheetActivity, IEnumerable<object>> Rows => a => [a.DisplayName];
        public bool MultipleColumns => false;
        public Func<int, string> GetIndexName => _ => "Tags";
    }

    private sealed class DayColumns(DateOnly first, int count) : IColumnGenerator
    {
        public int DataColumnsCount => count;
        public int GetDataColumnIndex(DateOnly date) => date.DayNumber - first.DayNumber is var i && i >= 0 && i < count ? i : -1;
    }

    private sealed class NoTranslation : ITranslation
    {
        public string Translate(string key) => key;
    }
}
