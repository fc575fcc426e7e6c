using System.Text;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Ui;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Xunit;

namespace CyveTor.Tests.Ui;

public class UiRequestsControllerTests
{
    private static readonly AuthorizationToken UiUser = Token(Operation.UiAccess);
    private static readonly AuthorizationToken ReportsUser = Token(Operation.UiAccess, Operation.UiReportsAccess);
    private static readonly AuthorizationToken ApiOnly = Token(Operation.ApiAccess);

    [Fact]
    public async Task AnUnknownNameAndARequestNotMarkedForTheUiAre404()
    {
        Assert.IsType<NotFoundObjectResult>(await PostAsync("NoSuchRequest", "{}", UiUser));
        Assert.IsType<NotFoundObjectResult>(await PostAsync(nameof(NotForUiRequest), "{}", UiUser));
    }

    [Fact]
    public async Task ARequestNeedsASignedInUserWithUiAccessUnlessItIsAnonymous()
    {
        Assert.IsType<UnauthorizedResult>(await PostAsync(nameof(GetFavoriteLinksRequest), "{}", AuthorizationToken.NotSet));
        Assert.IsType<ForbidResult>(await PostAsync(nameof(EchoRequest), "{\"text\":\"hi\"}", ApiOnly));

        var answer = Assert.IsType<ObjectResult>(await PostAsync(nameof(EchoRequest), "{\"text\":\"hi\"}", UiUser));
        Assert.Equal(new EchoResponse("hi!"), answer.Value);

        Assert.IsType<ObjectResult>(await PostAsync(nameof(AnonymousEchoRequest), "{\"text\":\"hi\"}", AuthorizationToken.NotSet));
    }

    [Fact]
    public async Task AReportRequestAlsoNeedsReportsAccessAndAUnitAnswerIsAPlainOk()
    {
        Assert.IsType<ForbidResult>(await PostAsync(nameof(ReportRequest), "{}", UiUser));
        Assert.IsType<OkResult>(await PostAsync(nameof(ReportRequest), "{}", ReportsUser));
    }

    private static async Task<ActionResult> PostAsync(string requestName, string body, AuthorizationToken token)
    {
        var builder = new ContainerBuilder();
        builder.RegisterMediator([typeof(UiRequestsController).Assembly, typeof(UiRequestsControllerTests).Assembly]);
        await using var container = builder.Build();
        await using var scope = container.BeginLifetimeScope();

        var controller = new UiRequestsController(scope.Resolve<RequestTypeCache>(), scope.Resolve<IMediator>(), new TokenAccessor(token))
        {
            ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() },
        };
        controller.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
        return await controller.Post(requestName, CancellationToken.None);
    }

    private static AuthorizationToken Token(params Operation[] operations) =>
        new(new Dictionary<ResourceKey, IReadOnlySet<Operation>> { [ResourceKey.Server] = operations.ToHashSet() },
            new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>());

    private sealed class TokenAccessor(AuthorizationToken token) : IAuthorizationTokenAccessor
    {
        public AuthorizationToken Token { get; } = token;
    }
}

public record EchoResponse(string Text);

[UiRequest]
public record EchoRequest(string Text) : IRequest<EchoResponse>;

[UiRequest(UiRequestAccess.Anonymous)]
public record AnonymousEchoRequest(string Text) : IRequest<EchoResponse>;

[UiRequest(UiRequestAccess.UiReportsAccess)]
public record ReportRequest : IRequest;

public record NotForUiRequest : IRequest;

public class EchoRequestHandler : IRequestHandler<EchoRequest, EchoResponse>, IRequestHandler<AnonymousEchoRequest, EchoResponse>
{
    public Task<EchoResponse> Handle(EchoRequest request, CancellationToken cancellationToken) => Task.FromResult(new EchoResponse(request.Text + "!"));

    public Task<EchoResponse> Handle(AnonymousEchoRequest request, CancellationToken cancellationToken) => Task.FromResult(new EchoResponse(request.Text + "!"));
}

public class ReportRequestHandler : IRequestHandler<ReportRequest>
{
    public Task<Unit> Handle(ReportRequest request, CancellationToken cancellationToken) => Unit.Task;
}
