/*
 * Response that holds one converted usage entry for each by-time result.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All
{
    public record GetSingleGroupByTimeResponse(
        SingleGroupByTimeUsageModel[] Data
    );
}
