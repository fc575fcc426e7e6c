/*
 * Wraps the overtime detail items for a details request; Items may be null.
 */
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime.Details;

public record OvertimeDetailsResponse(OvertimeDetailsItem[]? Items);
