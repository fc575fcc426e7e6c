/*
 * Answers a UI request by reading the stored productivity assignments once and returning two of
 * their flags: whether productivity is defined and whether categories are defined. The handler
 * keeps no state beyond the injected reader.
 */
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports;

public record GetIsProductivityDefinedResponse(bool IsProductivityDefined, bool IsCategoriesDefined);

public class GetIsProductivityDefinedRequestHandler :
    IRequestHandler<GetIsProductivityDefinedRequest, GetIsProductivityDefinedResponse>
{
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;

    public GetIsProductivityDefinedRequestHandler(
        ProductivityAssignmentsReader productivityAssignmentsReader)
    {
        _productivityAssignmentsReader = productivityAssignmentsReader;
    }

    public async Task<GetIsProductivityDefinedResponse> Handle(GetIsProductivityDefinedRequest request,
        CancellationToken cancellationToken)
    {
        // The request's own fields are never read, so the answer depends only on the assignments
        // the reader currently returns.
        var productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken)
            .ConfigureAwait(false);

        return new GetIsProductivityDefinedResponse(
            productivityAssignments.IsProductivityDefined,
            productivityAssignments.IsCategoriesDefined);
    }
}
