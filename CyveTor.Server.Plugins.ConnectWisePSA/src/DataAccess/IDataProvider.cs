/*
 * Contract for ConnectWise PSA reads and writes, implemented by DataProvider. Every method takes
 * the Configuration used to build its API client, plus a CancellationToken. List methods return
 * arrays of charge codes, tickets, project tickets, members or time entries. The time-entry
 * methods create, update, update the notes of, or delete one entry.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

using System;
using System.Threading;
using System.Threading.Tasks;
using Connectwise.Client;
using Connectwise.Model;

public interface IDataProvider
{
    Task<ChargeCode[]> GetChargeCodesAsync(Configuration configuration, int? ticketsLimit,
        CancellationToken cancellationToken);

    Task<MyMemberInfo> GetMyMemberInfo(Configuration configuration, CancellationToken cancellationToken);

    Task<MemberInfo[]> GetMembers(Configuration configuration, CancellationToken cancellationToken);

    /// <summary>
    /// ticketsLimit caps how many items are gathered, and closedInLastDays sets a closed date that
    /// many days back.
    /// </summary>
    Task<Ticket[]> GetServiceTickets(Configuration configuration, int? ticketsLimit, int? closedInLastDays,
        CancellationToken cancellationToken);

    Task<ProjectTicket[]> GetProjectsTickets(Configuration configuration, int? ticketsLimit, int? closedInLastDays,
        CancellationToken cancellationToken);

    Task<ChargeCode[]> GetChargeCodesForLastHour(Configuration configuration, int? ticketsLimit,
        CancellationToken cancellationToken);

    /// <summary>
    /// The last-hour methods filter on creation within the past hour.
    /// </summary>
    Task<Ticket[]> GetServiceTicketsForLastHour(Configuration configuration, int? ticketsLimit,
        CancellationToken cancellationToken);

    Task<ProjectTicket[]> GetProjectsTicketsForLastHour(Configuration configuration, int? ticketsLimit,
        CancellationToken cancellationToken);

    Task<TimeEntry[]> GetTimeEntriesForRange(Configuration configuration, DateOnly from, DateOnly to,
        CancellationToken cancellationToken);

    Task<TimeEntry> CreateTimeEntry(Configuration configuration, TimeEntry timeEntry,
        CancellationToken cancellationToken);

    Task<TimeEntry> UpdateTimeEntryAsync(Configuration configuration, TimeEntry timeEntry,
        CancellationToken cancellationToken);

    Task<TimeEntry> UpdateTimeEntryNotesAsync(Configuration configuration, TimeEntry timeEntry,
        CancellationToken cancellationToken);

    Task DeleteTimeEntryAsync(Configuration configuration, int timeEntryId, CancellationToken cancellationToken);
}
