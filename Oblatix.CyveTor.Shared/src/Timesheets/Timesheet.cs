using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Timesheets;

/// <summary>
/// A saved timesheet (its name and the settings it is made with) of one user.
/// </summary>
public record Timesheet
{
    public int TimesheetId { get; set; }
    public int OwnerId { get; set; }
    public string? Timestamp { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? NameTranslationKey { get; set; }
    public int UserType { get; set; }
    public int DataFrom { get; set; }
    public string?[]? DataFromIds { get; set; }
    public string? SourceName { get; set; }
    public int TotalBy { get; set; }
    public string GroupBy { get; set; } = string.Empty;
    public bool IncludeFirstLastOccurrence { get; set; }
    public bool IncludeNotes { get; set; }
    public bool EnableRounding { get; set; }
    public bool NeverRoundToZero { get; set; }
    public bool IncludeNotRounded { get; set; }
    public int RoundAccuracy { get; set; }
    public int RoundType { get; set; }
    public string? Filter { get; set; }
    public bool OnlyBillable { get; set; }
    public int DateRangeType { get; set; }
    public bool HideZeroResultColumns { get; set; }
    public bool UseDecimalFormat { get; set; }

    /// <summary>A new timesheet of the owner (it gets its id when saved).</summary>
    public Timesheet WithOwnerId(int ownerId) => this with { TimesheetId = 0, OwnerId = ownerId, Timestamp = null };

    /// <summary>The settings of this timesheet saved over the owner's timesheet with the given id.</summary>
    public Timesheet WithTimesheetAndOwnerId(int timesheetId, int ownerId) => this with { TimesheetId = timesheetId, OwnerId = ownerId };
}

public interface ITimesheetDatabase
{
    Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken);

    /// <summary>Creates the timesheet (id 0) or replaces the stored one, and gives back the stored copy.</summary>
    Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken);

    Task DeleteAsync(int timesheetId, CancellationToken cancellationToken);
}

/// <summary>
/// The saved timesheets, one document each ("Timesheet"), owned by their user.
/// </summary>
public class TimesheetDatabase : ITimesheetDatabase, IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public TimesheetDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public async Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken) =>
        (await _documentDatabase.GetAsync<Timesheet>(DocumentQuery.All.WithOwner(ownerId.ToString()), cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false))
        .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    public async Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken)
    {
        var document = timesheet with { UpdatedUtcTime = DateTime.UtcNow };
        if (document.TimesheetId == 0)
            return await _documentDatabase.CreateAsync(document, cancellationToken).ConfigureAwait(false);

        var stored = (await _documentDatabase.GetAsync<Timesheet>(DocumentQuery.All.WithIds(document.TimesheetId.ToString()), cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        return await _documentDatabase.UpdateAsync(document with { Timestamp = stored?.Timestamp ?? document.Timestamp }, cancellationToken)
            .ConfigureAwait(false);
    }

    public Task DeleteAsync(int timesheetId, CancellationToken cancellationToken) =>
        _documentDatabase.DeleteAsync<Timesheet>(DocumentQuery.All.WithIds(timesheetId.ToString()), cancellationToken);

    void IDocumentDatabase.Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<Timesheet>()
            .SetDocumentType("Timesheet")
            .SetId(t => t.TimesheetId, serialize: false)
            .SetComputedOwner(t => t.OwnerId.ToString())
            .SetComputedTimestamp(t => t.Timestamp, _ => Guid.NewGuid().ToString("N"))
            .DoNotSerialize(t => t.Timestamp)
            .SetUpdatedUtcTime(t => t.UpdatedUtcTime)
            .SetUpdateDocumentMetadata((t, metadata) => t with { TimesheetId = int.Parse(metadata.Id), Timestamp = metadata.Timestamp }));
    }
}
