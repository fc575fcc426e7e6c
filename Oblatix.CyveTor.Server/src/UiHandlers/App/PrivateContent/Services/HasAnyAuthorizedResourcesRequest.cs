/*
 * Answers whether the caller's authorization token grants a named operation on at least one
 * resource, with no target user. The operation string is parsed without regard to case, and an
 * unknown name throws a ValidationException. The check reads the token's keys directly without
 * awaiting, so the result is returned through Task.FromResult.
 */
using System.ComponentModel.DataAnnotations;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services;

[UiRequest(UiRequestAccess.Internal)]
public record HasAnyAuthorizedResourcesRequest(string Operation) : IRequest<HasAnyAuthorizedResourcesResponse>;

public record HasAnyAuthorizedResourcesResponse(bool HasAnyAuthorizedResources);

public class HasAnyAuthorizedResourcesRequestHandler: IRequestHandler<HasAnyAuthorizedResourcesRequest, HasAnyAuthorizedResourcesResponse>
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public HasAnyAuthorizedResourcesRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	public Task<HasAnyAuthorizedResourcesResponse> Handle(HasAnyAuthorizedResourcesRequest request, CancellationToken cancellationToken)
	{
		if (!Enum.TryParse(request.Operation, true, out Operation operation))
		{
			throw new ValidationException($"Unknown operation: {request.Operation}");
		}

		// True when the token lists at least one resource key for the operation; an empty key set
		// gives false.
		var isAuthorized = _authorizationTokenAccessor.Token.GetAuthorizedResourceKeys(operation).Any();
		var response = new HasAnyAuthorizedResourcesResponse(isAuthorized);
		return Task.FromResult(response);
	}
}
