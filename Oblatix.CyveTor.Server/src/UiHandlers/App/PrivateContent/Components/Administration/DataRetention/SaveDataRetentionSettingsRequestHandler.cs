/*
 * Saves the timeline data retention setting. After checking the caller's token for EditSettings
 * and validating the month count, it opens a settings updater. That is the default updater when
 * multitenancy is enabled and the global-scope one otherwise. It reads the current retention
 * settings, replaces the enabled flag and period, writes them back and commits. The using
 * declaration disposes the updater when the method ends.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines.DataRetention;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.DataRetention;

public class SaveDataRetentionSettingsRequestHandler : IRequestHandler<SaveDataRetentionSettingsRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SaveDataRetentionSettingsRequestHandler(
        GlobalAppSettings appSettings,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _appSettings = appSettings;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }


    public async Task<Unit> Handle(SaveDataRetentionSettingsRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        // Applies only when deletion is turned on: zero or a negative month count is rejected,
        // while a null count passes and later yields a null period.
        if (request is { DeleteOldData: true }
            && request.DeleteDataOlderThanMonths is < 1)
        {
            throw new InvalidOperationException("DeleteDataOlderThanMonths must be more than 0");
        }

        using IGlobalAppSettingsUpdater globalAppSettings = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        DataRetentionSettings timelineDataRetentionSettings = globalAppSettings.GetTimelineDataRetentionSettings();
        // The with expression keeps every other field of the stored settings. The period is set
        // only when deletion is on and a month count is given. For example, DeleteOldData false
        // with 6 months stores Enabled false and a null period.
        timelineDataRetentionSettings = timelineDataRetentionSettings with
        {
            Enabled = request.DeleteOldData,
            RetentionPeriod =
                request is { DeleteOldData: true } &&
                request.DeleteDataOlderThanMonths is { } value
                    ? DateOnlyPeriod.FromMonths(value)
                    : null
        };

        globalAppSettings.SetTimelineDataRetentionSettings(timelineDataRetentionSettings);

        // Runs after the set call and inside the updater's using scope, before disposal.
        await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
