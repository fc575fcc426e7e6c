/*
 * Holds one user's total minutes for one tag and date, with an optional charge target, billability
 * and notes.
 */
using static Connectwise.Model.TimeEntry;
using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.TagDaySummaries;

public record TagDaySummary(
    string ConnectWiseUserIdentifier, 
    string Tag, 
    DateOnly Date, 
    int? ChargeToId, 
    ChargeToTypeEnum? ChargeToType, 
    bool IsBillable,
    string? Notes,
    TimeSpanMinutes Duration);
