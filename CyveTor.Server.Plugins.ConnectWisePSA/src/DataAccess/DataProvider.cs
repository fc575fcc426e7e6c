/*
 * Reads and writes ConnectWise PSA records through the injected DataAccessApi, and builds a fresh
 * Connectwise API client from the caller's Configuration on every call. List methods start at page
 * 1 and add each page until a page comes back shorter than the page size or a count cap is
 * reached, then return one flat array. Capped queries size their pages to the caller's limit, up
 * to 1000. Last-hour queries filter by creation time within the past UTC hour, and service and
 * project queries can also pass a closed date. Creating, updating, updating notes of and deleting
 * a time entry are each a single passthrough call.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Connectwise.Api;
using Connectwise.Client;
using Connectwise.Model;
using Oblatix.CyveTor.Shared;

public class DataProvider : IDataProvider
{
    /// <summary>
    /// Performs the actual requests: every API client built here is handed to it together with the
    /// paging and filter arguments.
    /// </summary>
    private readonly DataAccessApi _dataAccessApi;

    public DataProvider(DataAccessApi dataAccessApi)
    {
        _dataAccessApi = dataAccessApi;
    }

    public async Task<ChargeCode[]> GetChargeCodesAsync(Configuration configuration, int? ticketsLimit,
        CancellationToken cancellationToken)
    {
        var chargeCodeList = new List<ChargeCode>();

        // When ticketsLimit matches 0 or null, maxTicketLimit becomes null, which means no cap and
        // every page is fetched.
        var maxTicketLimit = ticketsLimit.IsAnyOf(0, null) ? null : ticketsLimit;
        // Page size follows the limit up to 1000. A limit of 250 gives pages of 250, while a limit
        // of 2500 or no limit gives pages of 1000.
        var limitPerPage = maxTicketLimit is null ? 1000 : Math.Min(maxTicketLimit.Value, 1000);
        var page = 1;

        var chargeCodesApi = new ChargeCodesApi(configuration);
        ChargeCode[] res;

        do
        {
            res = await _dataAccessApi
                .DoGetChargeCodesAsync(
                    chargeCodesApi,
                    page: page,
                    ticketsLimit: limitPerPage,
                    createdAfter: null,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

            // The cap check below compares against twice the limit. With a limit of 250, the loop
            // stops once 500 charge codes are held, which is after two full pages.
            chargeCodeList.AddRange(res);

            // If we have reached a maximum ticket limit stop taking more tickets
            if (maxTicketLimit is not null && chargeCodeList.Count >= maxTicketLimit * 2) break;

            // The loop goes on only while pages come back full. A short or empty page means there
            // is nothing more to read.
            page++;
        } while (res.Length == limitPerPage);

        return chargeCodeList.ToArray();
    }

    public async Task<MyMemberInfo> GetMyMemberInfo(Configuration configuration,
        CancellationToken cancellationToken)
    {
        var myMemberInfoApi = new MyMemberInfosApi(configuration);

        return await _dataAccessApi.GetMyMemberInfo(myMemberInfoApi, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches every member in pages of 1000 with no cap.
    /// </summary>
    public async Task<MemberInfo[]> GetMembers(Configuration configuration, CancellationToken cancellationToken)
    {
        var limitPerPage = 1000;
        var page = 1;

        var memberList = new List<MemberInfo>();

        var membersApi = new MemberInfosApi(configuration);
        MemberInfo[] res;

        do
        {
            res = await _dataAccessApi
                .GetMembers(
                    membersApi,
                    limitPerPage: limitPerPage,
                    page: page,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

            memberList.AddRange(res);

            page++;
        } while (res.Length == limitPerPage);

        // Members are sorted by Identifier after all pages are collected, so the order does not
        // depend on the order the pages arrived in.
        return memberList.OrderBy(c => c.Identifier).ToArray();
    }

    public async Task<Ticket[]> GetServiceTickets(Configuration configuration, int? ticketsLimit,
        int? closedInLastDays, CancellationToken cancellationToken)
    {
        // A closedInLastDays of 7 gives a closedDate of the current UTC date minus 7 days. Null
        // passes no closed date.
        DateOnly? closedDate = null;
        if (closedInLastDays is not null)
            closedDate = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-closedInLastDays.Value));

        var chargeCodeList = new List<Ticket>();

        var maxTicketLimit = ticketsLimit.IsAnyOf(0, null) ? null : ticketsLimit;
        // Pages are sized the same way as in GetChargeCodesAsync, but the cap below is the limit
        // itself, not twice it.
        var limitPerPage = maxTicketLimit is null ? 1000 : Math.Min(maxTicketLimit.Value, 1000);
        var page = 1;

        var ticketsApi = new TicketsApi(configuration);
        Ticket[] res;

        do
        {
            res = await _dataAccessApi
                .DoGetServiceTicketsAsync(
                    ticketsApi,
                    page: page,
                    ticketsLimit: limitPerPage,
                    closedDate: closedDate,
                    createdAfter: null,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

            // The cap is checked only after a whole page is added. With a limit of 2500 and pages
            // of 1000, the counts go 1000, 2000, then 3000, which is at least 2500, so the loop
            // stops and all 3000 items are returned.
            chargeCodeList.AddRange(res);

            // If we have reached a maximum ticket limit stop taking more tickets
            if (maxTicketLimit is not null && chargeCodeList.Count >= maxTicketLimit) break;

            page++;
        } while (res.Length == limitPerPage);

        return chargeCodeList.ToArray();
    }

    /// <summary>
    /// Uses the same closed-date, page-size and cap logic as GetServiceTickets, applied to project
    /// tickets.
    /// </summary>
    public async Task<ProjectTicket[]> GetProjectsTickets(Configuration configuration, int? ticketsLimit,
        int? closedInLastDays, CancellationToken cancellationToken)
    {
        DateOnly? closedDate = null;
        if (closedInLastDays is not null)
            closedDate = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-closedInLastDays.Value));

        var projectTicketList = new List<ProjectTicket>();

        var maxTicketLimit = ticketsLimit.IsAnyOf(0, null) ? null : ticketsLimit;
        var limitPerPage = maxTicketLimit is null ? 1000 : Math.Min(maxTicketLimit.Value, 1000);
        var page = 1;

        var projectTicketsApi = new ProjectTicketsApi(configuration);
        ProjectTicket[] res;

        do
        {
            res = await _dataAccessApi
                .DoGetProjectTicketsAsync(
                    projectTicketsApi,
                    page: page,
                    ticketsLimit: limitPerPage,
                    closedDate: closedDate,
                    createdAfter: null,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

            projectTicketList.AddRange(res);

            // If we have reached a maximum ticket limit stop taking more tickets
            if (maxTicketLimit is not null && projectTicketList.Count >= maxTicketLimit) break;

            page++;
        } while (res.Length == limitPerPage);

        return projectTicketList.ToArray();
    }

    /// <summary>
    /// Fetches charge codes created after one hour before the current UTC time, using fixed pages
    /// of 1000.
    /// </summary>
    public async Task<ChargeCode[]> GetChargeCodesForLastHour(Configuration configuration, int? ticketsLimit,
        CancellationToken cancellationToken)
    {
        var createdDate = DateTime.UtcNow.AddHours(-1);
        var limitPerPage = 1000;
        var page = 1;

        var chargeCodeList = new List<ChargeCode>();

        var chargeCodesApi = new ChargeCodesApi(configuration);
        ChargeCode[] res;

        do
        {
            res = await _dataAccessApi
                .DoGetChargeCodesAsync(
                    chargeCodesApi,
                    page: page,
                    ticketsLimit: limitPerPage,
                    createdAfter: createdDate,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

            // Because the check below uses the page size as its cap, only one page is ever read. A
            // full page of 1000 stops at the check and a shorter page ends the loop, so at most
            // 1000 items are returned.
            chargeCodeList.AddRange(res);

            // If we have reached a limit over last hour tickets stop taking more tickets
            if (chargeCodeList.Count >= limitPerPage) break;

            page++;
        } while (res.Length == limitPerPage);

        return chargeCodeList.ToArray();
    }

    /// <summary>
    /// Fetches service tickets created within the last UTC hour with no closed-date filter. Paging
    /// and the single-page cap work as in GetChargeCodesForLastHour.
    /// </summary>
    public async Task<Ticket[]> GetServiceTicketsForLastHour(Configuration configuration, int? ticketsLimit,
        CancellationToken cancellationToken)
    {
        var createdDate = DateTime.UtcNow.AddHours(-1);
        var limitPerPage = 1000;
        var page = 1;

        var serviceTicketList = new List<Ticket>();

        var ticketsApi = new TicketsApi(configuration);
        Ticket[] res;

        do
        {
            res = await _dataAccessApi
                .DoGetServiceTicketsAsync(
                    ticketsApi,
                    page: page,
                    ticketsLimit: limitPerPage,
                    closedDate: null,
                    createdAfter: createdDate,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

            serviceTicketList.AddRange(res);

            // If we have reached a limit over last hour tickets stop taking more tickets
            if (serviceTicketList.Count >= limitPerPage) break;

            page++;
        } while (res.Length == limitPerPage);

        return serviceTicketList.ToArray();
    }

    /// <summary>
    /// Fetches project tickets created within the last UTC hour with no closed-date filter. Paging
    /// and the single-page cap work as in GetChargeCodesForLastHour.
    /// </summary>
    public async Task<ProjectTicket[]> GetProjectsTicketsForLastHour(Configuration configuration, int? ticketsLimit,
        CancellationToken cancellationToken)
    {
        var createdDate = DateTime.UtcNow.AddHours(-1);
        var projectTicketList = new List<ProjectTicket>();

        var limitPerPage = 1000;
        var page = 1;

        var projectTicketsApi = new ProjectTicketsApi(configuration);
        ProjectTicket[] res;

        do
        {
            res = await _dataAccessApi
                .DoGetProjectTicketsAsync(
                    projectTicketsApi,
                    page: page,
                    ticketsLimit: limitPerPage,
                    closedDate: null,
                    createdAfter: createdDate,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

            projectTicketList.AddRange(res);

            // If we have reached a limit over last hour tickets stop taking more tickets
            if (projectTicketList.Count >= limitPerPage) break;

            page++;
        } while (res.Length == limitPerPage);

        return projectTicketList.ToArray();
    }

    /// <summary>
    /// Passes from and to straight to DoGetTimeEntriesForRangeAsync, which applies them as the date
    /// range.
    /// </summary>
    public async Task<TimeEntry[]> GetTimeEntriesForRange(Configuration configuration, DateOnly from, DateOnly to,
        CancellationToken cancellationToken)
    {
        var timeEntriesList = new List<TimeEntry>();
        var page = 1;
        var limitPerPage = 1000;

        var timeEntriesApi = new TimeEntriesApi(configuration);
        TimeEntry[] res;

        do
        {
            res = await _dataAccessApi
                .DoGetTimeEntriesForRangeAsync(
                    timeEntriesApi,
                    from: from,
                    to: to,
                    page: page,
                    limitPerPage: limitPerPage,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // As in the last-hour methods, the count check against the page size stops after the
            // first page, so at most 1000 entries are returned however many the range holds.
            timeEntriesList.AddRange(res);

            // If we have reached the limit stop taking more time entries
            if (timeEntriesList.Count >= limitPerPage) break;

            page++;
        } while (res.Length == limitPerPage);

        return timeEntriesList.ToArray();
    }

    /// <summary>
    /// Creates one time entry and returns the entry that the data access layer hands back.
    /// </summary>
    public async Task<TimeEntry> CreateTimeEntry(Configuration configuration, TimeEntry timeEntry,
        CancellationToken cancellationToken)
    {
        var timeEntriesApi = new TimeEntriesApi(configuration);

        return await _dataAccessApi.DoCreateTimeEntry(timeEntriesApi, timeEntry, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the whole entry as an update through DoUpdateTimeEntryAsync and returns the entry that
    /// comes back.
    /// </summary>
    public async Task<TimeEntry> UpdateTimeEntryAsync(Configuration configuration, TimeEntry timeEntry,
        CancellationToken cancellationToken)
    {
        var timeEntriesApi = new TimeEntriesApi(configuration);

        return await _dataAccessApi.DoUpdateTimeEntryAsync(timeEntriesApi, timeEntry, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Goes through DoUpdateTimeEntryNotesAsync, a separate call from the full update, and returns
    /// the entry that comes back.
    /// </summary>
    public async Task<TimeEntry> UpdateTimeEntryNotesAsync(Configuration configuration, TimeEntry timeEntry,
        CancellationToken cancellationToken)
    {
        var timeEntriesApi = new TimeEntriesApi(configuration);

        return await _dataAccessApi.DoUpdateTimeEntryNotesAsync(timeEntriesApi, timeEntry, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes by numeric id and returns no data.
    /// </summary>
    public async Task DeleteTimeEntryAsync(Configuration configuration, int timeEntryId,
        CancellationToken cancellationToken)
    {
        var timeEntriesApi = new TimeEntriesApi(configuration);

        await _dataAccessApi.DoDeleteTimeEntryAsync(timeEntriesApi, timeEntryId, cancellationToken)
            .ConfigureAwait(false);
    }
}
