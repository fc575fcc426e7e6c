/*
 * Pairs one leave type with an array of usernames and an optional leave id.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models
{
    public record LeaveTypeWithUsernames(LeaveTypeModel Type, string[] Usernames, int? LeaveId = null);
}
