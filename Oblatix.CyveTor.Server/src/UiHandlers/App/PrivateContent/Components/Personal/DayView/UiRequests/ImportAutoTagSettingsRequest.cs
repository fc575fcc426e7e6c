/*
 * Turns an exported auto-tag settings JSON string into a settings model for the UI. The JSON is
 * parsed into an export DTO and converted to settings. If that succeeds, the settings are combined
 * with the cached translation to build the model returned in the response.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.AutoTags.Dto.Export;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.SecuredApplications)]
public record ImportAutoTagSettingsRequest(string AutoTagSettingsJson) : IRequest<ImportAutoTagSettingsResponse>
{
}

public record ImportAutoTagSettingsResponse(GetAutoTagSettingsModel? AutoTagSettingsModel)
{
}

#region Request Handler

public class ImportAutoTagSettingsRequestHandler : IRequestHandler<ImportAutoTagSettingsRequest, ImportAutoTagSettingsResponse>
{
    public ImportAutoTagSettingsRequestHandler(TranslationCache translationCache)
    {
        _translationCache = translationCache;
    }

    public async Task<ImportAutoTagSettingsResponse> Handle(ImportAutoTagSettingsRequest request, CancellationToken cancellationToken)
    {
        // A null from either parsing or conversion short-circuits, so the caller gets a response
        // with a null model rather than an exception.
        AutoTagSettings? autoTagSettings = ExportAutoTagSettingsDto.FromJson(request.AutoTagSettingsJson)?.CreateSettings();
        if (autoTagSettings == null)
        {
            return new ImportAutoTagSettingsResponse(null);
        }

        // The translation is fetched only once valid settings exist, so invalid input costs no
        // translation lookup.
        Translation translation = await _translationCache.GetTranslationAsync(false, cancellationToken);

        var response = new ImportAutoTagSettingsResponse(GetAutoTagSettingsModel.Create(autoTagSettings, translation));
        return response;
    }

    private readonly TranslationCache _translationCache;
}

#endregion
