/*
 * Declares the UI request that carries a new data-retention choice, whether to delete old data and
 * the age limit in months, and returns no value.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines.DataRetention;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.DataRetention;

[UiRequest(UiRequestAccess.UnityWebBrowser)]
public record SaveDataRetentionSettingsRequest(bool DeleteOldData, int? DeleteDataOlderThanMonths) : IRequest<Unit>;
