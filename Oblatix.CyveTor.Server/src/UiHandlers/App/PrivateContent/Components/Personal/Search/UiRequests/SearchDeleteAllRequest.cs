/*
 * A UI request that carries search parameters and returns no value, which the Unit response type
 * signals.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

[UiRequest]
public record SearchDeleteAllRequest(SearchParams SearchParams) : IRequest<Unit>;
