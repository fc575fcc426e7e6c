namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// A group-by column of a timesheet: the values an activity has in it (several for a multi-level
/// column such as all tags) and its header names.
/// </summary>
public interface IColumnOption
{
    string Name { get; }

    ColumnType ColumnType { get; }

    Func<TimeSheetActivity, IEnumerable<object>> Rows { get; }

    bool MultipleColumns { get; }

    Func<int, string> GetIndexName { get; }
}
