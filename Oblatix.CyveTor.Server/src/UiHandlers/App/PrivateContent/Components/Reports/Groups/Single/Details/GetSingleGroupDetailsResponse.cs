/*
 * Carries the detail rows answering a single-group details request.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.Details;

public record GetSingleGroupDetailsResponse(SingleGroupDetailRowModel[] Rows);
