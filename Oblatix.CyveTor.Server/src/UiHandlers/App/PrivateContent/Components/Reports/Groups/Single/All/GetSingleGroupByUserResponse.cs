/*
 * Wraps the per-user usage rows returned to the client.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

public record GetSingleGroupByUserResponse(SingleGroupByUserUsageModel[] Data);
