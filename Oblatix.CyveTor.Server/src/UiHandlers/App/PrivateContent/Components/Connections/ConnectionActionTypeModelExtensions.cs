using Oblatix.CyveTor.Server.Plugins.Connections;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

public static class ConnectionActionTypeModelExtensions
{
    /// <summary>
    /// Unlike the leave mappings, an unknown or null type maps to null instead of throwing, so the
    /// UI must handle a missing Type.
    /// Each plugin names its action types in its own words; every name maps to the one of the five
    /// that it means. The names that follow a link (to a page, an outside address or a ui-api
    /// action) mean Get for a ui-api link, which answers the next action, and Redirect otherwise.
    /// </summary>
    public static ConnectionActionTypeModel? ToConnectionActionTypeModel(this ConnectionActionType? type, string? url = null)
    {
        return type switch
        {
            null => null,
            ConnectionActionType.RedirectNewTab or ConnectionActionType.NewWindow or ConnectionActionType.OpenUrl
                or ConnectionActionType.OpenUrlInNewWindow or ConnectionActionType.RunInWindow => ConnectionActionTypeModel.RedirectNewTab,
            ConnectionActionType.Post or ConnectionActionType.POST or ConnectionActionType.Submit
                or ConnectionActionType.Background => ConnectionActionTypeModel.Post,
            ConnectionActionType.Refresh or ConnectionActionType.Reload or ConnectionActionType.Delete or ConnectionActionType.DeletePlugin
                or ConnectionActionType.Disconnect or ConnectionActionType.Remove or ConnectionActionType.Action
                or ConnectionActionType.None => ConnectionActionTypeModel.Refresh,
            // Redirect, Get, Api, Back, Call, Dialog, Error, ForegroundWindow, Form, Javascript, Link, Navigate,
            // OpenForm, OpenNewTab, ReturnPostResponse, RunInBackground, ShowForm, StandardPost, SubmitForm
            _ => url?.StartsWith(ConnectionUrls.UiApiRoot + "/", StringComparison.OrdinalIgnoreCase) == true
                ? ConnectionActionTypeModel.Get
                : ConnectionActionTypeModel.Redirect
        };
    }
}
