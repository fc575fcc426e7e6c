/*
 * Declares the one-day personal work summary dashboard request, which non-public readers may send
 * and which is answered by the matching response.
 */
using System;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

[UiRequest(UiRequestAccess.NonPublicReader)]
public record GetPersonalDayWorkSummaryDashboardRequest(
    DateOnly Date
) : IRequest<GetPersonalDayWorkSummaryDashboardResponse>;
