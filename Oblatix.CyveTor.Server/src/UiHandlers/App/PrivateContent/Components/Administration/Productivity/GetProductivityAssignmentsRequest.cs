/*
 * Admin-only UI request for productivity assignments, carrying an optional filter text that may be
 * null.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.Admin)]
public record GetProductivityAssignmentsRequest(string? Filter) : IRequest<GetProductivityAssignmentsResponse>;
