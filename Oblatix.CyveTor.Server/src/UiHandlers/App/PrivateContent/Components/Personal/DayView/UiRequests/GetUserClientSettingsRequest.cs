/*
 * Returns the current user's client setting that controls whether tracked data and screenshots may
 * be deleted. The handler reads the user's cached settings JSON, deserializes it, and passes the
 * result to a factory that fills in defaults.
 */
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using System.Text.Json;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.EditReportSettings)]
public record GetUserClientSettingsRequest() : IRequest<GetUserClientSettingsResponse>;

public record GetUserClientSettingsResponse(UserClientSettingsModel UserClientSettings);

public record UserClientSettingsModel(bool AllowDeleteTrackedDataAndScreenshots)
{
    /// <summary>
    /// Deletion is allowed by default, so a missing settings object, a missing Tracking section or
    /// a missing value each produce true.
    /// </summary>
    public static UserClientSettingsModel CreateFromClientSettingsDto(ClientSettingsDto? clientSettings)
    {
        if (clientSettings is null)
        {
            return new UserClientSettingsModel(true);
        }

        return new UserClientSettingsModel(clientSettings.Tracking?.AllowDeleteTrackedDataAndScreenshots ?? true);
    }
}

public class GetUserClientSettingsRequestHandler(IUserAccessor userAccessor, IClientSettingsCache clientSettingsCache)
    : IRequestHandler<GetUserClientSettingsRequest, GetUserClientSettingsResponse>
{
    public Task<GetUserClientSettingsResponse> Handle(GetUserClientSettingsRequest request,
        CancellationToken cancellationToken)
    {
        ClientSettingsCacheContent clientSettingsCacheContent = clientSettingsCache.Get(userAccessor.User.UserId);

        // Property names are matched case-insensitively, so the cached JSON may use any casing. A
        // JSON null document yields null, which the factory treats as all defaults.
        var content = JsonSerializer.Deserialize<ClientSettingsDto>(clientSettingsCacheContent.Content,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        return Task.FromResult(new GetUserClientSettingsResponse(
            UserClientSettingsModel.CreateFromClientSettingsDto(content)));
    }
}
