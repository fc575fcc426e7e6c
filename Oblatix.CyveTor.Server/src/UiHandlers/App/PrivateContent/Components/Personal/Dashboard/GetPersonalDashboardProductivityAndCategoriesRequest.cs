/*
 * Request for the productivity and categories dashboard data for one date, marked for onsite UI
 * access.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using System;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

[UiRequest(UiRequestAccess.Onsite)]
public record GetPersonalDashboardProductivityAndCategoriesRequest(DateOnly Date)
    : IRequest<GetPersonalDashboardProductivityAndCategoriesResponse>;
