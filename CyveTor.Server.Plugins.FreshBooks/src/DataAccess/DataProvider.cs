/*
 * Wraps DataAccessApi calls for FreshBooks, turning each returned DTO into a plugin model through
 * its FromDto method, and building a DTO with FreshBooksTimeEntryDto.CreateDto before writes.
 * Project and client streams are deduplicated by Id and yielded as they arrive. DataProvider keeps
 * no state beyond the injected API object.
 */
using System.Runtime.CompilerServices;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;
using Oblatix.CyveTor.Shared.Helpers;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess;

public class DataProvider
{
    private readonly DataAccessApi _dataAccessApi;

    public DataProvider(DataAccessApi dataAccessApi)
    {
        _dataAccessApi = dataAccessApi;
    }

    public async Task<FreshBooksUser> GetUserDataAsync(string accessToken, CancellationToken cancellationToken = default)
    {
       return FreshBooksUser.FromDto(await _dataAccessApi.GetUserDataAsync(accessToken, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// One Business is produced per membership, in API order; an empty membership list gives an
    /// empty array.
    /// </summary>
    public async Task<Business[]> GetBusinessesAsync(CancellationToken cancellationToken)
    {
        var userData = await _dataAccessApi.GetUserDataAsync(null, cancellationToken).ConfigureAwait(false);

        return userData.Memberships.Select(x => Business.FromDto(x.Business)).ToArray();
    }

    /// <summary>
    /// DistinctBy drops projects whose Id was already seen, so a repeated project is yielded once.
    /// EnumeratorCancellation lets a token given through WithCancellation reach the API call.
    /// </summary>
    public async IAsyncEnumerable<FreshBooksProject> GetProjectsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var projectDto in _dataAccessApi
                           .GetProjectsAsync(null, cancellationToken)
                           .DistinctBy(p => p.Id)
                           .WithCancellation(cancellationToken)
                           .ConfigureAwait(false))
        {
            yield return FreshBooksProject.FromDto(projectDto);
        }
    }

    public async IAsyncEnumerable<FreshBooksProject> GetProjectsForLastHourAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The one-hour cutoff is taken in UTC when enumeration begins, not when this method is
        // called, because an async iterator body first runs on MoveNextAsync.
        await foreach (var projectDto in _dataAccessApi
                           .GetProjectsAsync(DateTime.UtcNow.AddHours(-1), cancellationToken)
                           .DistinctBy(p => p.Id)
                           .WithCancellation(cancellationToken)
                           .ConfigureAwait(false))
        {
            yield return FreshBooksProject.FromDto(projectDto);
        }
    }

    public async IAsyncEnumerable<FreshBooksClient> GetClientsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var clientDto in _dataAccessApi
                           .GetClientsAsync(cancellationToken)
                           .DistinctBy(c => c.Id)
                           .WithCancellation(cancellationToken)
                           .ConfigureAwait(false))
        {
            yield return FreshBooksClient.FromDto(clientDto);
        }
    }

    public async IAsyncEnumerable<FreshBooksTimeEntry> GetTimeEntriesForRangeAsync(DateOnly from, DateOnly to, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The day after to is passed as the upper bound, so with from equal to to the span handed
        // to the API is one day wide. Entries are not deduplicated here.
        await foreach (var timeEntry in _dataAccessApi.GetTimeEntriesForRange(from, to.AddDays(1), cancellationToken).ConfigureAwait(false))
        {
            yield return FreshBooksTimeEntry.FromDto(timeEntry);
        }
    }

    public async Task<FreshBooksTimeEntry> CreateTimeEntryAsync(FreshBooksTimeEntry timeEntry, CancellationToken cancellationToken)
    {
        var createdTimeEntry = await _dataAccessApi.CreateTimeEntryAsync(FreshBooksTimeEntryDto.CreateDto(timeEntry), cancellationToken).ConfigureAwait(false);

        // A null API result is returned as null despite the non-nullable return type, so callers
        // must check it.
        if (createdTimeEntry is null)
        {
            return null!;
        }

        return FreshBooksTimeEntry.FromDto(createdTimeEntry);
    }

    public async Task<int> UpdateTimeEntryAsync(FreshBooksTimeEntry timeEntry, CancellationToken cancellationToken)
    {
        var updatedTimeEntry = await _dataAccessApi.UpdateTimeEntryAsync(FreshBooksTimeEntryDto.CreateDto(timeEntry), cancellationToken).ConfigureAwait(false);

        // A missing result or a result without an Id throws; otherwise only the updated entry's Id
        // is returned.
        if (updatedTimeEntry?.Id is null)
        {
            throw new Exception("Failed to create time entry");
        }

        return updatedTimeEntry.Id.Value;
    }

    public Task DeleteTimeEntryAsync(int id, CancellationToken cancellationToken)
    {
        // The API task is returned without awaiting it here.
        return _dataAccessApi.DeleteTimeEntryAsync(id, cancellationToken);
    }
}
