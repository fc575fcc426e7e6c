using Connectwise.Model;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.TagDaySummaries;
using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync;

/// <summary>
/// A day's tracked time of one ConnectWise member on one ticket or charge code, as it should stand in ConnectWise.
/// </summary>
public record LocalTimeEntry(
    string ConnectWiseUserId,
    DateOnly Date,
    int ChargeToId,
    TimeEntry.ChargeToTypeEnum ChargeToType,
    bool IsBillable,
    string? Notes,
    TimeSpanMinutes Duration)
{
    /// <summary>
    /// The entry starts at the day's start (UTC) and lasts the tracked hours.
    /// </summary>
    public static TimeEntry ToTimeEntry(LocalTimeEntry local) => new()
    {
        ChargeToId = local.ChargeToId,
        ChargeToType = local.ChargeToType,
        Member = new MemberReference { Identifier = local.ConnectWiseUserId },
        Notes = local.Notes,
        TimeStart = local.Date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
        ActualHours = local.Duration.TotalHours,
        BillableOption = local.IsBillable ? TimeEntry.BillableOptionEnum.Billable : TimeEntry.BillableOptionEnum.DoNotBill,
    };
}

/// <summary>
/// Entries are summaries ready to send; Missing holds those whose tag names no ticket or charge code.
/// </summary>
public record LocalTimeEntries(LocalTimeEntry[] Entries, TagDaySummary[] Missing);

public static class LocalTimeEntryFactory
{
    public static LocalTimeEntries CreateLocalTimeEntries(TagDaySummary[] daySummaries) => new(
        daySummaries.Where(s => s is { ChargeToId: not null, ChargeToType: not null })
            .Select(s => new LocalTimeEntry(s.ConnectWiseUserIdentifier, s.Date, s.ChargeToId!.Value, s.ChargeToType!.Value, s.IsBillable, s.Notes, s.Duration))
            .ToArray(),
        daySummaries.Where(s => s.ChargeToId is null || s.ChargeToType is null).ToArray());
}
