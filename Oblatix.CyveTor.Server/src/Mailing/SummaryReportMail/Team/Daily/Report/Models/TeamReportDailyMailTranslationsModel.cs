
/*
 * Holds the fixed set of 22 text strings used by the daily team report mail: section titles,
 * column labels and "nothing to show" messages. The record is written out in full rather than
 * positionally, but it behaves like a positional record: the constructor, the init-only properties
 * and Deconstruct all list the same 22 values in the same order. The second record pairs one
 * top-category entry for the current day with one for the previous work day.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;


public record TeamReportDailyMailTranslationsModel
{
    /// <summary>
    /// Every value is required and is passed by position. Because all parameters are strings, the
    /// compiler cannot catch two values given in swapped order, so callers must follow this exact
    /// sequence. Null values are not rejected; they are stored as given.
    /// </summary>
    public TeamReportDailyMailTranslationsModel(string TodayTitle, string PreviousWorkDayTitle, string UpcomingLeavesTitle, string NoLeaveText, string NoCategoriesText, string Top3CategoriesTitle, string WorkTimeViolationsTitle, string StartEndViolationsTitle, string LateArrivalText, string EarlyLeaveText, string UserText, string ActualWorkTimeText, string ExpectedWorkTimeText, string DifferenceText, string OnLeaveText, string MissingDataText, string WorkStatusTitle, string Top3ProductiveTitle, string NoLeaveOrMissingDataText, string NoWorkViolationsText, string NoStartEndTimeViolations, string ViewMoreText)
    {
        // Each parameter has the same name as the property it fills and so hides it. The this.
        // prefix is needed to assign the property rather than the parameter itself.
        this.TodayTitle = TodayTitle;
        this.PreviousWorkDayTitle = PreviousWorkDayTitle;
        this.UpcomingLeavesTitle = UpcomingLeavesTitle;
        this.NoLeaveText = NoLeaveText;
        this.NoCategoriesText = NoCategoriesText;
        this.Top3CategoriesTitle = Top3CategoriesTitle;
        this.WorkTimeViolationsTitle = WorkTimeViolationsTitle;
        this.StartEndViolationsTitle = StartEndViolationsTitle;
        this.LateArrivalText = LateArrivalText;
        this.EarlyLeaveText = EarlyLeaveText;
        this.UserText = UserText;
        this.ActualWorkTimeText = ActualWorkTimeText;
        this.ExpectedWorkTimeText = ExpectedWorkTimeText;
        this.DifferenceText = DifferenceText;
        this.OnLeaveText = OnLeaveText;
        this.MissingDataText = MissingDataText;
        this.WorkStatusTitle = WorkStatusTitle;
        this.Top3ProductiveTitle = Top3ProductiveTitle;
        this.NoLeaveOrMissingDataText = NoLeaveOrMissingDataText;
        this.NoWorkViolationsText = NoWorkViolationsText;
        this.NoStartEndTimeViolations = NoStartEndTimeViolations;
        this.ViewMoreText = ViewMoreText;
    }

    /// <summary>
    /// The properties are init-only, so an instance cannot change after construction. A copy with
    /// one changed text can be made with a with expression. As in any record, equality compares all
    /// 22 values.
    /// </summary>
    public string TodayTitle { get; init; }
    public string PreviousWorkDayTitle { get; init; }
    public string UpcomingLeavesTitle { get; init; }
    public string NoLeaveText { get; init; }
    public string NoCategoriesText { get; init; }
    public string Top3CategoriesTitle { get; init; }
    public string  WorkTimeViolationsTitle { get; init; }
    public string  StartEndViolationsTitle { get; init; }
    
    /// <summary>
    /// Nothing links these texts to the titles above them. Grouping them separately does not change
    /// the order used by the constructor or by Deconstruct.
    /// </summary>
    public string LateArrivalText { get; init; }
    public string EarlyLeaveText { get; init; }
    public string  UserText { get; init; }
    public string ActualWorkTimeText { get; init; }
    public string ExpectedWorkTimeText { get; init; }
    public string DifferenceText { get; init; }
    public string OnLeaveText { get; init; }
    public string MissingDataText { get; init; }
    public string WorkStatusTitle { get; init; }
    public string Top3ProductiveTitle { get; init; }
    public string NoLeaveOrMissingDataText { get; init; }
    public string NoWorkViolationsText { get; init; }
    public string NoStartEndTimeViolations { get; init; }
    public string ViewMoreText { get; init; }

    /// <summary>
    /// Deconstruct is not generated for a record with an explicit body like this one, so it is
    /// written by hand here. Its out parameters follow the constructor's order, so var (today,
    /// previous, ...) = model gets the values in the order they were passed in. Any property added
    /// or moved must be changed in the constructor and here at the same position.
    /// </summary>
    public void Deconstruct(out string TodayTitle, out string PreviousWorkDayTitle, out string UpcomingLeavesTitle, out string NoLeaveText, out string NoCategoriesText, out string Top3CategoriesTitle, out string WorkTimeViolationsTitle, out string StartEndViolationsTitle, out string LateArrivalText, out string EarlyLeaveText, out string UserText, out string ActualWorkTimeText, out string ExpectedWorkTimeText, out string DifferenceText, out string OnLeaveText, out string MissingDataText, out string WorkStatusTitle, out string Top3ProductiveTitle, out string NoLeaveOrMissingDataText, out string NoWorkViolationsText, out string NoStartEndTimeViolations, out string ViewMoreText)
    {
        TodayTitle = this.TodayTitle;
        PreviousWorkDayTitle = this.PreviousWorkDayTitle;
        UpcomingLeavesTitle = this.UpcomingLeavesTitle;
        NoLeaveText = this.NoLeaveText;
        NoCategoriesText = this.NoCategoriesText;
        Top3CategoriesTitle = this.Top3CategoriesTitle;
        WorkTimeViolationsTitle = this.WorkTimeViolationsTitle;
        StartEndViolationsTitle = this.StartEndViolationsTitle;
        LateArrivalText = this.LateArrivalText;
        EarlyLeaveText = this.EarlyLeaveText;
        UserText = this.UserText;
        ActualWorkTimeText = this.ActualWorkTimeText;
        ExpectedWorkTimeText = this.ExpectedWorkTimeText;
        DifferenceText = this.DifferenceText;
        OnLeaveText = this.OnLeaveText;
        MissingDataText = this.MissingDataText;
        WorkStatusTitle = this.WorkStatusTitle;
        Top3ProductiveTitle = this.Top3ProductiveTitle;
        NoLeaveOrMissingDataText = this.NoLeaveOrMissingDataText;
        NoWorkViolationsText = this.NoWorkViolationsText;
        NoStartEndTimeViolations = this.NoStartEndTimeViolations;
        ViewMoreText = this.ViewMoreText;
    }
}

/// <summary>
/// Being positional, this record gets a generated constructor, properties, Deconstruct and value
/// equality over its two members.
/// </summary>
public record TeamReportDailyMailTopCategoriesModel(TeamReportDailyMailDayTopCategoryModel CurrentDayTopCategory, TeamReportDailyMailDayTopCategoryModel PreviousWorkDayTopCategory);
