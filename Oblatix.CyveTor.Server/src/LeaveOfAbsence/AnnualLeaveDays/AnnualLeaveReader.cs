/*
 * Computes the annual leave days each user has left in each year of a range. Stored yearly
 * allowances are loaded and filtered. Leaves come from the caller or from the leave service and
 * are grouped by user. Each user-year is passed with the calendar's work-free and extra work days
 * to AnnualLeaveTaken, whose result is subtracted from the allowance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

public class AnnualLeaveReader(
    AnnualLeaveDatabase annualLeaveDaysDatabase,
    LeaveService leaveService,
    RangeServiceProvider rangeServiceProvider)
{
    /// <summary>
    /// Uses the leaves already recorded, and nothing runs until the returned sequence is
    /// enumerated.
    /// </summary>
    public IAsyncEnumerable<AnnualLeaveRemaining> GetAnnualLeaveRemainingAsync(int fromYear,
        int toYear,
        IEnumerable<int> userIds,
        CancellationToken cancellationToken = default)
    {
        return DoGetAnnualLeaveRemainingAsync(fromYear, toYear, userIds, leaves: null, cancellationToken);
    }

    /// <summary>
    /// Joins the given annual leaves with the new intervals, so the totals count intervals that are
    /// not yet recorded.
    /// </summary>
    public IAsyncEnumerable<AnnualLeaveRemaining> GetAnnualLeaveRemainingAsync(int fromYear,
        int toYear,
        IEnumerable<int> userIds,
        IEnumerable<Leave> annualLeaves,
        IEnumerable<UserLeaveInterval> newLeaves,
        CancellationToken cancellationToken = default)
    {
        var leaves = annualLeaves.Select(l => new UserLeaveInterval(l.UserId, l.From, l.To, l.DayFractionType))
            .Concat(newLeaves);
        return DoGetAnnualLeaveRemainingAsync(fromYear, toYear, userIds, leaves, cancellationToken);
    }

    private async IAsyncEnumerable<AnnualLeaveRemaining> DoGetAnnualLeaveRemainingAsync(int fromYear,
        int toYear,
        IEnumerable<int> userIds,
        IEnumerable<UserLeaveInterval>? leaves,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Duplicate ids collapse, so each user yields one row per year; rows follow set order, not
        // input order.
        IReadOnlySet<int> userIdSet = new HashSet<int>(userIds);

        // ToDictionary throws if two stored records share the same user and year.
        var annualLeaveDict = (await annualLeaveDaysDatabase.GetAllAsync(cancellationToken)
                .ConfigureAwait(false))
            .Where(l => userIdSet.Contains(l.UserId) && l.Year >= fromYear && l.Year <= toYear)
            .ToDictionary(x => (x.UserId, x.Year));

        if (leaves is null)
        {
            // Only users with a stored allowance in range are queried; any other user gets no
            // fetched leaves and a zero allowance.
            var userIdsArray = annualLeaveDict.Keys.Select(u => u.UserId).Distinct().ToArray();
            var query = new LeaveQuery(userIdsArray,
                new DateOnly(fromYear, 1, 1),
                new DateOnly(toYear, 12, 31));

            leaves = (await leaveService.GetAnnualLeavesAsync(query, cancellationToken
                ).ConfigureAwait(false))
                .Select(l => new UserLeaveInterval(l.UserId, l.From, l.To, l.DayFractionType));
        }

        var userAnnualLeaveDict = leaves
            .GroupBy(l => l.UserId)
            .ToDictionary(g => g.Key,
                g => g.ToArray());

        var rangeService = rangeServiceProvider.Create();
        var workFreeDays = rangeService.WorkFreeDays;
        var additionalWorkDays = rangeService.AdditionalWorkDays;
        
        foreach (var userId in userIdSet)
        {
            // A user without leaves gets an empty array, so Create still runs with no intervals.
            var userLeaves = userAnnualLeaveDict.GetValueOrDefault(userId) ?? [];

            foreach (var year in fromYear.Through(toYear))
            {
                var annualLeaveDays = annualLeaveDict.GetValueOrDefault((userId, year));

                var taken = AnnualLeaveTaken.Create(year,
                    annualLeaveDays?.CarryOver?.Days ?? 0,
                    annualLeaveDays?.CarryOver?.ExpirationDate,
                    userLeaves,
                    workFreeDays,
                    additionalWorkDays);

                // A missing record counts as zero allowance, e.g. Days 25 minus 10 taken gives 15;
                // CarryOverDaysRemaining stays null without a carry-over, because decimal?
                // arithmetic propagates null.
                yield return new AnnualLeaveRemaining(userId,
                    year,
                    TotalDaysRemaining: (annualLeaveDays?.Days ?? 0) - taken.Days,
                    CarryOverDaysRemaining: annualLeaveDays?.CarryOver?.Days - taken.CarryOverDays,
                    annualLeaveDays?.CarryOver?.ExpirationDate);
            }
        }
    }
}
