/*
 * Turns auto-tag settings sent from the UI into a JSON export string. The model is converted to
 * domain settings, then to an export DTO, and that DTO is serialized. The work is synchronous, so
 * the result is wrapped in an already-completed task.
 */
using Oblatix.CyveTor.Shared.AutoTags.Dto.Export;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.AuthorizedTimelineRead)]
public record ExportAutoTagSettingsRequest(AutoTagSettingsModel AutoTagSettings)
	: IRequest<ExportAutoTagSettingsResponse>;

public record ExportAutoTagSettingsResponse(string ExportJson);

public class ExportAutoTagSettingsRequestHandler
	: IRequestHandler<ExportAutoTagSettingsRequest, ExportAutoTagSettingsResponse>
{
	public Task<ExportAutoTagSettingsResponse> Handle(
		ExportAutoTagSettingsRequest request,
		CancellationToken cancellationToken
	)
	{
		// Building the domain settings first means OtherJson is already parsed, with a null parse
		// replaced by an empty object, before the export DTO is made.
		var autoTagSettings = request.AutoTagSettings.CreateAutoTagSettings();
		var exportSettings
			= autoTagSettings.CreateExportSettingsDto();

		var json
			= exportSettings.Serialize();

		return Task.FromResult(new ExportAutoTagSettingsResponse(json));
	}
}
