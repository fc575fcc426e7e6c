/*
 * Holds the settings for one time-sheet report column: its name, its type, a function giving row
 * values for each TimeSheetActivity, and a function mapping an int index to a name.
 */
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public class ColumnOption : IColumnOption
{
    public string Name { get; set; }
    public ColumnType ColumnType { get; set; }
    public Func<TimeSheetActivity, IEnumerable<object>> Rows { get; set; }
    public bool MultipleColumns { get; set; }
    public Func<int, string> GetIndexName { get; set; }
}
