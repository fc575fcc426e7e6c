/*
 * Answers whether the caller's authorization token grants an operation for one target user. The
 * handler parses the operation name without regard to case. It uses the current user's id when the
 * target id is 0. It then passes the token, the chosen user id and the parsed operation to the
 * authorization reader and wraps the returned boolean in the response.
 */
using System.ComponentModel.DataAnnotations;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services;

[UiRequest(UiRequestAccess.Internal)]
public record HasAnyAuthorizedResourcesForTargetUserRequest(string Operation, int TargetUserId) : IRequest<HasAnyAuthorizedResourcesForTargetUserResponse>;

public record HasAnyAuthorizedResourcesForTargetUserResponse(bool HasAnyAuthorizedResources);

public class HasAnyAuthorizedResourcesForTargetUserRequestHandler: IRequestHandler<HasAnyAuthorizedResourcesForTargetUserRequest, HasAnyAuthorizedResourcesForTargetUserResponse>
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly AuthorizationReader _authorizationReader;
	private readonly IUserAccessor _userAccessor;

	public HasAnyAuthorizedResourcesForTargetUserRequestHandler(AuthorizationReader authorizationReader, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor)
	{
		_authorizationReader = authorizationReader;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userAccessor = userAccessor;
	}

	public async Task<HasAnyAuthorizedResourcesForTargetUserResponse> Handle(HasAnyAuthorizedResourcesForTargetUserRequest request, CancellationToken cancellationToken)
	{
		// An operation name that matches no member fails with a ValidationException before any
		// authorization lookup is made.
		if (!Enum.TryParse(request.Operation, true, out Operation operation))
		{
			throw new ValidationException($"Unknown operation: {request.Operation}");
		}

		// A TargetUserId of 0 stands for the caller: if the current user's id is 7, a request with
		// target 0 is checked against user 7, while a request with target 12 is checked against
		// user 12.
		var isAuthorized = await _authorizationReader.IsAuthorizedAsync(_authorizationTokenAccessor.Token, request.TargetUserId == 0 ? _userAccessor.User.UserId : request.TargetUserId, operation, cancellationToken);
		var response = new HasAnyAuthorizedResourcesForTargetUserResponse(isAuthorized);

		return response;
	}
}
