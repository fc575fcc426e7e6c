/*
 * Wraps the usage details grid for the UI, converting each model item in order through
 * UsageHandlerDetailsGridDataItem.CreateFromResult; a null model gives null rather than an empty
 * grid.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

public record UsageHandlerDetailsGridData(UsageHandlerDetailsGridDataItem[] Items)
{
    public static UsageHandlerDetailsGridData? CreateFromResult(UsageDetailsGridData? model)
    {
        if (model == null)
        {
            return null;
        }

        return new UsageHandlerDetailsGridData(
            model.Items.Select(UsageHandlerDetailsGridDataItem.CreateFromResult).ToArray());
    }
}
