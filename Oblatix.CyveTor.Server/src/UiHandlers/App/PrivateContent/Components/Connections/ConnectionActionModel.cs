/*
 * Builds the UI view of a plugin's connection action by copying its fields one for one, turning
 * its action type into the UI action type and its errors into ConnectionFormErrorModel entries.
 */
using System.Linq;
using Oblatix.CyveTor.Server.Plugins.Connections;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

public record ConnectionActionModel(
    string Name,
    string Url,
    ConnectionActionTypeModel? Type,
    string? Warning = null,
    string? ToastMessage = null,
    ConnectionFormErrorModel[]? ErrorModels = null
)
{
    public static ConnectionActionModel FromAction(ConnectionAction action)
    {
        var name = action.Name;
        var url = action.Url;
        // The URL is passed in as well, because the type mapping can pick Get or Redirect
        // depending on it.
        var type = action.Type.ToConnectionActionTypeModel(url);
        var warning = action.Warning;
        var toastMessage = action.ToastMessage;
        // A null ErrorModels list stays null rather than becoming an empty array.
        var errorModels = action
            .ErrorModels?
            .Select(em => new ConnectionFormErrorModel(FieldId: em.FieldId, Error: em.Error))
            .ToArray();

        return new ConnectionActionModel(name, url, type, warning, toastMessage, errorModels);
    }
}
