/*
 * Carries time interval selections and timeline keys for a range deletion request.
 */
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public record DeleteInRangeDto(Interval<long>[] Selections,
								string[] TimelineKeys);
