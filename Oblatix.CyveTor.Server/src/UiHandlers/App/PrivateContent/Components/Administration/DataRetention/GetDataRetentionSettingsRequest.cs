/*
 * Answers a UI request for the timeline data-retention settings: after checking that the caller
 * holds the EditSettings permission, it reads a snapshot of the global app settings and returns
 * whether old-data deletion is enabled and the retention period in months.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines.DataRetention;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.DataRetention;

[UiRequest(UiRequestAccess.UnityWebBrowser)]
public record GetDataRetentionSettingsRequest : IRequest<GetDataRetentionSettingsResponse>;

public record GetDataRetentionSettingsResponse(bool DeleteOldDataEnabled, int? DeleteDataOlderThanMonths);

public class GetDataRetentionSettingsRequestHandler : IRequestHandler<GetDataRetentionSettingsRequest, GetDataRetentionSettingsResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public GetDataRetentionSettingsRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public Task<GetDataRetentionSettingsResponse> Handle(GetDataRetentionSettingsRequest request, CancellationToken cancellationToken)
    {
        // Reading also needs the EditSettings permission, and the check runs before any settings
        // are read.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        var settings = _appSettings.GetSnapshot().GetTimelineDataRetentionSettings();

        // Unset values map as follows: a null Enabled becomes false, and a null RetentionPeriod
        // gives null months rather than zero.
        return Task.FromResult(new GetDataRetentionSettingsResponse(settings.Enabled ?? false, settings.RetentionPeriod?.Months));
    }
}
