using Oblatix.CyveTor.Server.Plugins.Connections;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

public static class ConnectionActionTypeModelExtensions
{
    /// <summary>
    /// Unlike the leave mappings, an unknown or null type maps to null instead of throwing, so the
    /// UI must handle a missing Type.
    /// </summary>
    public static ConnectionActionTypeModel? ToConnectionActionTypeModel(this ConnectionActionType? type)
    {
        return type switch
        {
            ConnectionActionType.Redirect => ConnectionActionTypeModel.Redirect,
            ConnectionActionType.RedirectNewTab => ConnectionActionTypeModel.RedirectNewTab,
            ConnectionActionType.Get => ConnectionActionTypeModel.Get,
            ConnectionActionType.Post => ConnectionActionTypeModel.Post,
            ConnectionActionType.Refresh => ConnectionActionTypeModel.Refresh,
            _ => null
        };
    }
}
