/*
 * Answers the UI's request for the list of Active Directory domains. The handler reads the domains
 * from IActiveDirectoryApi, keeps only their names, sorts them with the default string comparer
 * and returns them as an array. The work is synchronous, so the result is wrapped in an already
 * completed task.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.User)]
public record GetActiveDirectoryDomainsRequest
    : IRequest<GetActiveDirectoryDomainsResponse>;

public record GetActiveDirectoryDomainsResponse(string[] Domains);

public class GetActiveDirectoryDomainsRequestHandler
    : IRequestHandler<GetActiveDirectoryDomainsRequest, GetActiveDirectoryDomainsResponse>
{
    private readonly IActiveDirectoryApi _activeDirectoryApi;


    public GetActiveDirectoryDomainsRequestHandler(IActiveDirectoryApi activeDirectoryApi)
    {
        _activeDirectoryApi = activeDirectoryApi;
    }

    public Task<GetActiveDirectoryDomainsResponse> Handle(
        GetActiveDirectoryDomainsRequest request,
        CancellationToken cancellationToken)
    {
        // Get domains.
        var domains = _activeDirectoryApi
            .GetDomains()
            .Select(d => d.Name)
            .Order()
            .ToArray();

        return Task.FromResult(
            new GetActiveDirectoryDomainsResponse(domains));
    }
}
