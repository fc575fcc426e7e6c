/*
 * Reports whether the automatic category update is running. It reads a flag from the provider when
 * the request arrives and returns it in the response.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared.Mediator;
using JetBrains.Annotations;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UsedImplicitly]
public class GetIsAutomaticCategoriesServiceRunningRequestHandler : IRequestHandler<
    GetIsAutomaticCategoriesServiceRunningRequest,
    GetIsAutomaticCategoriesServiceRunningResponse>
{
    /// <summary>
    /// The provider is the only source of the running state this handler reports.
    /// </summary>
    private readonly AutomaticCategoriesUpdateRunningProvider _automaticCategoriesUpdateRunningProvider;

    public GetIsAutomaticCategoriesServiceRunningRequestHandler(
        AutomaticCategoriesUpdateRunningProvider automaticCategoriesUpdateRunningProvider)
    {
        _automaticCategoriesUpdateRunningProvider = automaticCategoriesUpdateRunningProvider;
    }

    /// <summary>
    /// No asynchronous work is done, so the result is returned as a completed task.
    /// </summary>
    public Task<GetIsAutomaticCategoriesServiceRunningResponse> Handle(
        GetIsAutomaticCategoriesServiceRunningRequest request,
        CancellationToken cancellationToken)
    {
        // The value is read once per request. It can change right after being read, so the
        // response is only a snapshot.
        var isRunning = _automaticCategoriesUpdateRunningProvider.IsAutomaticCategoriesUpdateRunning;
        return Task.FromResult(new GetIsAutomaticCategoriesServiceRunningResponse(isRunning));
    }
}
