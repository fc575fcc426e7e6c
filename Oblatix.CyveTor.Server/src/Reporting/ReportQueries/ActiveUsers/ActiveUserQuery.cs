/*
 * Criteria for an active-user lookup: an inclusive date range, user ids and an optional timeline
 * filter.
 */
using Oblatix.CyveTor.Shared.Timelines;
using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;

public record ActiveUserQuery(DateOnly From, DateOnly To, IReadOnlySet<int> UserIds, Func<Timeline, bool> timelineFilter = null)
{

}
