/*
 * Wraps the usage grid result for the UI, converting each item through
 * UsageHandlerGridDataItem.CreateFromResult.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

public record UsageHandlerGridData(
    UsageHandlerGridDataItem[] Items
) {

    public static UsageHandlerGridData? CreateFromResult(UsageGridData? model)
    {
        // Null in gives null out; otherwise Items must be non-null, and the item order is kept.
        if (model == null)
            return null;

        return new UsageHandlerGridData(
            Items: model.Items.Select(UsageHandlerGridDataItem.CreateFromResult).ToArray()
        );
    }
}
