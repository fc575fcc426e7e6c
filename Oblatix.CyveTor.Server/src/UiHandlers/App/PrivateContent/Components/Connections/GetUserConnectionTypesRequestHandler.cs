using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

/// <summary>
/// Response containing available connection types for user.
/// </summary>
/// <param name="ConnectionTypes">The connection types.</param>
public record GetUserConnectionTypesResponse(ConnectionTypeModel[] ConnectionTypes);

/// <summary>
/// Handler for <see cref="GetUserConnectionTypesRequest"/>.
/// </summary>
public class GetUserConnectionTypesRequestHandler :
        IRequestHandler<GetUserConnectionTypesRequest, GetUserConnectionTypesResponse>
{
    private readonly ConnectionRegistry _connectionRegistry;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetUserConnectionTypesRequestHandler"/> class.
    /// </summary>
    /// <param name="connectionRegistry">Connection registry.</param>
    public GetUserConnectionTypesRequestHandler(ConnectionRegistry connectionRegistry)
    {
        _connectionRegistry = connectionRegistry;
    }

    /// <inheritdoc/>
    public async Task<GetUserConnectionTypesResponse> Handle(
        GetUserConnectionTypesRequest request,
        CancellationToken cancellationToken)
    {
        // Awaits off the captured context; the array may hold null entries, which are dropped
        // below rather than mapped.
        var connectionTypes = await _connectionRegistry.GetConnectionTypes().ConfigureAwait(false);

        // Only the name, description, action and icon reach the client; each action goes through
        // ConnectionActionModel.FromAction so the response carries the UI model instead of the
        // registry's own action type.
        return new GetUserConnectionTypesResponse(
            connectionTypes
                .WhereNotNull()
                .Select(
                    c => new ConnectionTypeModel(
                        c.Name,
                        c.Description,
                        ConnectionActionModel.FromAction(c.Action),
                        c.IconName))
                .ToArray());
    }
}
