/*
 * Lists the groups of one named domain for the UI. Handle wraps the requested name in an
 * ActiveDirectoryDomain, and GetGroups maps each group from IActiveDirectoryApi to a model
 * carrying its name, Sid and that domain name. The results are sorted by name and returned in an
 * already completed task.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.User)]
public record GetActiveDirectoryGroupsRequest(string DomainName)
    : IRequest<GetActiveDirectoryGroupsResponse>;

public record GetActiveDirectoryGroupsResponse(ActiveDirectoryGroupModel[] Groups);

public record ActiveDirectoryGroupModel(
    string Name,
    string Sid,
    string DomainName);

public class GetActiveDirectoryGroupsRequestHandler
    : IRequestHandler<GetActiveDirectoryGroupsRequest, GetActiveDirectoryGroupsResponse>
{
    private readonly IActiveDirectoryApi _activeDirectoryApi;


    public GetActiveDirectoryGroupsRequestHandler(IActiveDirectoryApi activeDirectoryApi)
    {
        _activeDirectoryApi = activeDirectoryApi;
    }

    public Task<GetActiveDirectoryGroupsResponse> Handle(
        GetActiveDirectoryGroupsRequest request,
        CancellationToken cancellationToken)
    {
        // Create domain.
        var domain = new ActiveDirectoryDomain(request.DomainName);

        // Get groups.
        var groups = GetGroups(domain)
            .OrderBy(g => g.Name)
            .ToArray();

        return Task.FromResult(
            new GetActiveDirectoryGroupsResponse(groups));
    }

    /// <summary>
    /// This is an iterator, so the API call only runs when the sequence is enumerated, at ToArray
    /// in Handle, and any exception from GetGroups surfaces there.
    /// </summary>
    private IEnumerable<ActiveDirectoryGroupModel> GetGroups(ActiveDirectoryDomain domain)
    {
        var groups = _activeDirectoryApi.GetGroups(domain.Name);

        foreach (var group in groups)
        {
            var model = new ActiveDirectoryGroupModel(
                group.Name,
                group.Sid,
                domain.Name);

            yield return model;
        }
    }
}
