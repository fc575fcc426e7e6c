/*
 * Holds the copied text, or null when the report has no rows.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Timesheet;

public record CopyTimeSheetToClipboardResponse(string? ClipboardText);
