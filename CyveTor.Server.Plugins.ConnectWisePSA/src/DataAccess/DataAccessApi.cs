/*
 * Thin wrappers over the generated ConnectWise API clients. Each method takes an API instance from
 * its caller, sends ConnectWisePlugin.ClientId, and returns the response as an array or single
 * model. The methods read charge codes, service and project tickets, member info and time entries,
 * and patch, delete or create time entries. Most list reads build a ConnectWise conditions string,
 * order newest-updated first, and take a page number and page size. Walking pages is the caller's
 * job, so each call returns at most one page.
 */
using Connectwise.Api;
using Connectwise.Model;

namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

public class DataAccessApi
{
    public async Task<ChargeCode[]> DoGetChargeCodesAsync(
        ChargeCodesApi api,
        int page,
        int? ticketsLimit,
        DateTime? createdAfter,
        CancellationToken cancellationToken)
    {
        // Left null when there is no createdAfter, so no filter is sent; appending to a null
        // string yields just the appended text.
        string? conditions = null;
        if (createdAfter.HasValue)
        {
            // The "o" format writes the full ISO 8601 round-trip form, including fractional
            // seconds and any offset.
            conditions += $"lastUpdated >= [{createdAfter.Value:o}]";
        }

        // The WithHttpInfo variant returns a response wrapper, so the payload is read from Data.
        var response = await api
            .GetTimeChargeCodesWithHttpInfoAsync(
                ConnectWisePlugin.ClientId,
                conditions: conditions,
                orderBy: "lastUpdated desc",
                page: page,
                pageSize: ticketsLimit,
                operationIndex: 0,
                cancellationToken: cancellationToken).ConfigureAwait(false);

        return response.Data.ToArray();
    }

    public async Task<Ticket[]> DoGetServiceTicketsAsync(
        TicketsApi api,
        int page,
        int? ticketsLimit,
        DateOnly? closedDate,
        DateTime? createdAfter,
        CancellationToken cancellationToken)
    {
        // createdAfter wins over closedDate, and closedDate is used only when createdAfter is
        // null. With a closedDate alone the filter becomes "closedFlag = false or closedDate >=
        // [date]". That selects open tickets plus those closed on or after that day.
        var conditions = "closedFlag = false";
        if (createdAfter.HasValue)
        {
            conditions += $" and lastUpdated >= [{createdAfter.Value:o}]";
        }
        else if (closedDate.HasValue)
        {
            conditions += $" or closedDate >= [{closedDate.Value:yyyy-MM-dd}]";
        }

        var response = await api
            .GetServiceTicketsAsync(
                ConnectWisePlugin.ClientId,
                conditions: conditions,
                orderBy: "lastUpdated desc",
                page: page,
                pageSize: ticketsLimit,
                operationIndex: 0,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // This client call returns the list directly, not a wrapper.
        return response.ToArray();
    }

    public async Task<ProjectTicket[]> DoGetProjectTicketsAsync(
        ProjectTicketsApi api,
        int page,
        int? ticketsLimit,
        DateOnly? closedDate,
        DateTime? createdAfter,
        CancellationToken cancellationToken)
    {
        // Same precedence as for service tickets: createdAfter, else closedDate, else only open
        // tickets.
        var conditions = "closedFlag = false";
        if (createdAfter.HasValue)
        {
            conditions += $" and lastUpdated >= [{createdAfter.Value:o}]";
        }
        else if (closedDate.HasValue)
        {
            conditions += $" or closedDate >= [{closedDate.Value:yyyy-MM-dd}]";
        }

        var response = await api
            .GetProjectTicketsAsync(
                ConnectWisePlugin.ClientId,
                conditions: conditions,
                orderBy: "lastUpdated desc",
                page: page,
                pageSize: ticketsLimit,
                operationIndex: 0,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        return response.ToArray();
    }

    /// <summary>
    /// Fetches the member record of the account the client is authenticated as.
    /// </summary>
    public async Task<MyMemberInfo> GetMyMemberInfo(MyMemberInfosApi api, CancellationToken cancellationToken)
        => await api.GetSystemMyMembersInfoAsync(ConnectWisePlugin.ClientId, cancellationToken: cancellationToken).ConfigureAwait(false);

    public async Task<MemberInfo[]> GetMembers(MemberInfosApi api, int limitPerPage, int page, CancellationToken cancellationToken)
    {
        // Excludes members whose licenseClass is "A".
        const string conditions = "licenseClass != \"A\"";
        var response = await api
            .GetSystemInfoMembersWithHttpInfoAsync(ConnectWisePlugin.ClientId, conditions, page: page, pageSize: limitPerPage, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        return response.Data.ToArray();
    }

    public async Task<TimeEntry[]> DoGetTimeEntriesForRangeAsync(
        TimeEntriesApi api,
        DateOnly from,
        DateOnly to,
        int page,
        int limitPerPage,
        CancellationToken cancellationToken)
    {
        // The window runs from midnight of from to the last second of to, so equal from and to
        // give a one-day window. The "u" format appends Z without converting the values.
        var conditions = $"timeStart>=[{from.ToDateTime(TimeOnly.MinValue):u}] and timeStart<[{to.ToDateTime(TimeOnly.MaxValue):u}]";
        var response = await api
            .GetTimeEntriesWithHttpInfoAsync(
                ConnectWisePlugin.ClientId,
                conditions: conditions,
                page: page,
                pageSize: limitPerPage,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        return response.Data.ToArray();
    }

    public async Task<TimeEntry> DoUpdateTimeEntryAsync(TimeEntriesApi api, TimeEntry timeEntry, CancellationToken cancellationToken)
    {
        // A null ActualHours counts as 0, so the end equals the start; 1.5 hours puts the end 90
        // minutes after the start.
        var timeEnd = timeEntry.TimeStart.AddHours(timeEntry.ActualHours ?? 0);
        var operations = new List<PatchOperation>
        {
            new()
            {
                // Both bounds are replaced together, each written in the "s" format with a literal
                // Z that marks it as UTC without conversion.
                Op = "replace",
                Path = "/timeEnd",
                Value = $"{timeEnd:s}Z"
            },
            new()
            {
                Op = "replace",
                Path = "/timeStart",
                Value = $"{timeEntry.TimeStart:s}Z"
            }
        };

        return await api
            .PatchTimeEntriesByIdAsync(timeEntry.Id, ConnectWisePlugin.ClientId, operations, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<TimeEntry> DoUpdateTimeEntryNotesAsync(TimeEntriesApi api, TimeEntry timeEntry, CancellationToken cancellationToken)
    {
        var operations = new List<PatchOperation>
        {
            new()
            {
                // Null notes are sent as an empty string, so the patch clears the stored notes.
                Op = "replace",
                Path = "/notes",
                Value = timeEntry.Notes ?? ""
            }
        };

        return await api
            .PatchTimeEntriesByIdAsync(timeEntry.Id, ConnectWisePlugin.ClientId, operations, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Nothing is returned; failures surface only as exceptions from the client.
    /// </summary>
    public async Task DoDeleteTimeEntryAsync(TimeEntriesApi api, int timeEntryId, CancellationToken cancellationToken)
    {
        await api.DeleteTimeEntriesByIdAsync(
                timeEntryId,
                ConnectWisePlugin.ClientId,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Data from the response wrapper can be null, hence the nullable result.
    /// </summary>
    public async Task<TimeEntry?> DoCreateTimeEntry(TimeEntriesApi api, TimeEntry timeEntry, CancellationToken cancellationToken)
        => (await api
                .PostTimeEntriesWithHttpInfoAsync(ConnectWisePlugin.ClientId, timeEntry, cancellationToken: cancellationToken)
                .ConfigureAwait(false))
            .Data;
}
