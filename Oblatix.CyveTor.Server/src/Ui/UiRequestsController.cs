/*
 * Exposes one POST endpoint that maps a URL name to a request type, checks access, deserializes
 * the body into that type and dispatches it through the mediator. The response shape decides the
 * reply: Unit gives an empty 200, a single async sequence is streamed as NDJSON, an ActionResult
 * passes through, and anything else is JSON-formatted.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.Ui;

[Route("ui-api/requests")]
[ApiController]
public class UiRequestsController : ControllerBase
{
    private readonly RequestTypeCache _requestTypeCache;
    private readonly IMediator _mediator;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public UiRequestsController(RequestTypeCache requestTypeCache, IMediator mediator, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _requestTypeCache = requestTypeCache;
        _mediator = mediator;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [HttpPost("{requestName}")]
    public async Task<ActionResult> Post(string requestName, CancellationToken cancellationToken)
    {
        var requestType = _requestTypeCache.GetType(requestName);
        var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>();

        // A name that resolves to no type and a type without the UI request attribute both give
        // 404, so types lacking the attribute cannot be called here.
        if (requestType == null || uiRequestAttribute == null)
            return NotFound("Request '" + requestName + "' not found");

        if (uiRequestAttribute.Access != UiRequestAccess.Anonymous)
        {
            // A missing token gives 401, and a token lacking any required operation gives 403.
            if (_authorizationTokenAccessor.Token == AuthorizationToken.NotSet)
                return new UnauthorizedResult();

            foreach (var requiredOperation in GetRequiredOperations(uiRequestAttribute.Access))
            {
                if (!_authorizationTokenAccessor.Token.IsAuthorized(requiredOperation))
                    return new ForbidResult();
            }
        }

        var request = await JsonSerializer.DeserializeAsync(Request.Body, requestType, UiRequestJsonOptions.Default, cancellationToken);
        // A body of literal JSON null deserializes to null and is rejected.
        if (request == null) throw new ArgumentValidationException($"Request '{requestName}' cannot be null.");

        var response = await _mediator.SendAsync(request!, cancellationToken);
        if (response is Unit)
        {
            return Ok();
        }

        // Collects every closed IAsyncEnumerable<T> the runtime type implements. Only exactly one
        // qualifies for streaming, because two would leave T ambiguous, and such responses fall
        // through to the object result below.
        var asyncEnumerableTypes = response.GetType().EnumerateInterfaceTypes(typeof(IAsyncEnumerable<>)).ToArray();

        if (asyncEnumerableTypes.Length == 1)
        {
            Response.ContentType = "application/x-ndjson";
            var streamEnumerableAsync = typeof(AsyncEnumerableUiRequestExtensions)
                                            .GetMethod(nameof(AsyncEnumerableUiRequestExtensions
                                                .WriteToNdJsonStreamAsync))
                                        ?? throw new InvalidOperationException(
                                            "StreamEnumerableAsync method not found"
                                        );

            // Closes the generic writer over T by reflection. For example, a response implementing
            // IAsyncEnumerable<ReportRow> calls WriteToNdJsonStreamAsync<ReportRow>. The body is
            // already written, so Empty is returned.
            await (Task)streamEnumerableAsync
                .MakeGenericMethod(asyncEnumerableTypes.First().GetGenericArguments().Single())
                .Invoke(
                    null,
                    [response, Response.Body, cancellationToken]
                );

            return Empty;
        }

        if (response is ActionResult actionResult) return actionResult;

        var result = new ObjectResult(response);
        result.Formatters.Add(UiRequestJsonOutputFormatter.Default);
        return result;
    }

    /// <summary>
    /// Anonymous needs nothing, UiReportsAccess needs both UiAccess and UiReportsAccess, and any
    /// other level needs only UiAccess.
    /// </summary>
    private static IEnumerable<Operation> GetRequiredOperations(UiRequestAccess requestAccess)
    {
        if (requestAccess != UiRequestAccess.Anonymous) yield return Operation.UiAccess;

        if (requestAccess == UiRequestAccess.UiReportsAccess) yield return Operation.UiReportsAccess;
    }
}
