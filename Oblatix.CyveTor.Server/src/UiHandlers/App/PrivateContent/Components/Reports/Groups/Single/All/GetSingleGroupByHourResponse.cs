/*
 * Response that wraps the single by-hour usage model sent back to the caller.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All
{
    public record GetSingleGroupByHourResponse(
        SingleGroupByHoursUsageModel Data
    );
}
