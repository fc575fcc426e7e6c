/*
 * Stores shared reports in a cached document database and tells an observer about each save and
 * delete. Configure must run first, because it builds the store that every other method uses.
 * Reads load all reports and filter in memory. Writes take a per-Id async lock, make the store
 * call inside it, and publish a SharedReportSaved after releasing the lock.
 */
using System.Data;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.SharedReports;

public class SharedReportsDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly IObserver<SharedReportSaved> _sharedReportSavedObserver;
    private readonly AsyncLockWithKey _updateLock = new(true);
    private DocumentDatabaseWithCaching<SharedReport, int, SharedReportDto> _documentDatabase = null!;
    
    public SharedReportsDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, 
                                   IObserver<SharedReportSaved> sharedReportSavedObserver)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _sharedReportSavedObserver = sharedReportSavedObserver;
    }

    public async Task<SharedReport[]> GetSharedReportsAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("SharedReportsDatabase.GetAll");
        return (await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false));
    }

    public async Task<SharedReport> GetSharedReportAsync(int id, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("SharedReportsDatabase.Get");

        return (await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Fetches every report and returns the first whose Hash equals the argument, or null when none
    /// matches.
    /// </summary>
    public async Task<SharedReport> GetSharedReportByHashAsync(string hash, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("SharedReportsDatabase.GetByHash");
        
        var all = await GetSharedReportsAsync(cancellationToken).ConfigureAwait(false);
        
        return all.FirstOrDefault(x => x.Hash.Equals(hash))!;
    }

    /// <summary>
    /// Uses ordinal string equality on OwnerId, so a null ownerId matches only reports without an
    /// owner.
    /// </summary>
    public async Task<SharedReport[]> GetSharedReportByOwnerAsync(string ownerId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("SharedReportsDatabase.GetForOwner");
        var all = await GetSharedReportsAsync(cancellationToken).ConfigureAwait(false);

        return all.Where(x => x.OwnerId == ownerId).ToArray();
    }
        
    public async Task<SharedReport> SaveSharedReportAsync(SharedReport sharedReport, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("SharedReportsDatabase.Save");

        SharedReport? sharedReportBefore;
        SharedReport sharedReportAfter;
        // The lock key is the Id as text. Reports from CreateNew all have Id 0, so concurrent
        // creations queue behind each other under the key "0".
        using (await _updateLock.LockAsync(sharedReport.Id.ToString(), cancellationToken).ConfigureAwait(false))
        {
            // A null Timestamp marks a report that was never stored, so it is created rather than
            // updated.
            if (sharedReport.Timestamp == null)
            {
                sharedReportBefore = null;
                sharedReportAfter = await _documentDatabase.CreateAsync(sharedReport, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Reading the current version first makes a missing report fail with
                // DBConcurrencyException before UpdateAsync runs. It also supplies the before
                // value for the notification.
                sharedReportBefore = await _documentDatabase.GetSingleAsync(sharedReport.Id, cancellationToken).ConfigureAwait(false);
                if (sharedReportBefore == null)
                    throw new DBConcurrencyException($"SharedReport {sharedReport.Id} not found");
            
                sharedReportAfter= await _documentDatabase.UpdateAsync(sharedReport, cancellationToken).ConfigureAwait(false);
            }
        }

        // Published outside the lock, so observer work does not hold up other writers on the same
        // key.
        _sharedReportSavedObserver.OnNext(new SharedReportSaved(sharedReportBefore, sharedReportAfter));
        
        return sharedReportAfter;
    }

    public async Task DeleteSharedReportAsync(int id, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("SharedReportsDatabase.Delete");

        SharedReport? sharedReportBefore;
        using (await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false))
        {
            // A missing report is a silent no-op, with no exception and no notification.
            sharedReportBefore = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
            if (sharedReportBefore == null)
                return;
            
            await _documentDatabase.DeleteAsync(sharedReportBefore, cancellationToken).ConfigureAwait(false);
        }
        
        // After is null, which observers read as a deletion.
        _sharedReportSavedObserver.OnNext(new SharedReportSaved(sharedReportBefore, null));
    }

    public void Configure()
    {

        // Maps the DTO to document metadata: Id as the id, Hash as the key and OwnerId as the
        // owner. Timestamp is kept out of the serialized body, and a computed timestamp is derived
        // by parsing the current one and formatting its Next.
        var configuration = DocumentConfiguration
                .Create<SharedReportDto>()
                .SetDocumentType("SharedReport")
                .SetId(u => u.Id)
                .SetKey(u => u.Hash)
                .SetOwner(u => u.OwnerId)
                .SetComputedTimestamp(u => u.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .SetUpdatedUtcTime(t => t.UpdatedUtcTime)
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata(
                    (ct, dm) =>
                    {
                        // Copies stored metadata back onto the DTO after loading, converting the
                        // text Id to an int.
                        ct.Id = Convert.ToInt32(dm.Id);
                        ct.Hash = dm.Key;
                        ct.OwnerId = dm.Owner;
                        ct.Timestamp = dm.Timestamp;
                        ct.UpdatedUtcTime = dm.UpdatedUtcTime;
                        return ct;
                    });

        // Wires the converters: DTO to report, text Id to int, report to DTO and int Id to text.
        // It also supplies accessors for Id, Timestamp and UpdatedUtcTime, and a five-minute span
        // for the caching layer.
        _documentDatabase =
            _documentDatabaseFactory.Create<SharedReport, int, SharedReportDto>(DocumentDatabaseWithCachingConfiguration
                .Create(configuration, d => d.CreateSharedReport(),
                    Convert.ToInt32, SharedReportDto.CreateFromDto!, c => c.ToString(),
                    e => e.Id, t => t.Timestamp!, t => t.UpdatedUtcTime, TimeSpan.FromMinutes(5)));
    }
}
