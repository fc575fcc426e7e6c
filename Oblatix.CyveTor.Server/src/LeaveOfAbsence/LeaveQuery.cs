/*
 * Bundles user ids, a From/To date range and an approved-only flag for leave lookups.
 */
using Message = System.String;
using System;
namespace Oblatix.CyveTor.Server.LeaveOfAbsence;
public record LeaveQuery(int[] UserIds, DateOnly From, DateOnly To, bool OnlyApproved = false);
