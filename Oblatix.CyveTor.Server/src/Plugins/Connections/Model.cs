/*
 * Records that plugins return to describe connections, their actions, connection types and form
 * errors, plus the context handed to plugins and a helper that builds relative URLs for one
 * plugin. ConnectionAction is serialized with Newtonsoft.Json: its own Type is hidden and the
 * computed UiType is emitted as "type" instead, derived from Type and Url. ConnectionUrls puts the
 * plugin name after a fixed path prefix and appends "?id=" only when an id is given.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

[SuppressMessage("ReSharper", "UnusedMember.Global")]
public record Connection(
  string Name,
  string Description,
  string ConnectionType,
  ConnectionAction[] Actions,
  string IconName = null);

[SuppressMessage("ReSharper", "UnusedMember.Global")]
public record ConnectionAction
{
  // The plugins name the arguments in camel case and call the warning a message question; the
  // properties keep their names.
  public ConnectionAction(
    string name = null,
    string url = null,
    ConnectionActionType? type = null,
    string messageQuestion = null,
    string toastMessage = null,
    ConnectionFormError[] formErrors = null)
  {
    Name = name;
    Url = url;
    Type = type;
    // The messageQuestion argument is stored as Warning.
    Warning = messageQuestion;
    ToastMessage = toastMessage;
    ErrorModels = formErrors;
  }

  public string Name { get; init; }
  public string Url { get; init; }
  /// <summary>
  /// Hidden so only the mapped UiType below reaches the JSON under "type".
  /// </summary>
  [Newtonsoft.Json.JsonIgnore]
  public ConnectionActionType? Type { get; init; }
  // Answered to the web app as the one of its five types that the plugin's type means.
  [Newtonsoft.Json.JsonProperty("type")]
  private ConnectionActionTypeModel? UiType => Type.ToConnectionActionTypeModel(Url);
  public string Warning { get; init; }
  public string ToastMessage { get; init; }
  public ConnectionFormError[] ErrorModels { get; init; }
}

public record ConnectionType(
  string Name,
  string Description,
  ConnectionAction Action,
  string IconName);

[SuppressMessage("ReSharper", "UnusedMember.Global")]
public record ConnectionFormError(string FieldId, string Error);

/// <summary>
/// Built by ConnectionRegistry; Timelines is null for the configuration and onboarding queries.
/// </summary>
public class ConnectionContext(
  IGlobalAppSettingsSnapshot appSettingsSnapshot,
  IReadOnlyDictionary<string, string> translation,
  Timeline[] timelines)
{
  public IGlobalAppSettingsSnapshot AppSettingsSnapshot { get; } = appSettingsSnapshot;
  public IReadOnlyDictionary<string, string> Translation { get; } = translation;
  public Timeline[] Timelines { get; } = timelines;
}


public class ConnectionUrls(string plugin)
{
  /// <summary>
  /// Paths are relative, with no leading slash.
  /// </summary>
  public static readonly string MyConnections = "private/administration/connections-settings/my-connections";
  public static readonly string ConnectionsConfiguration = "private/administration/connections-settings/connections-configuration";
  public const string UiApiRoot = "ui-api";

  /// <summary>
  /// With plugin "demo", MyConnectionsForm("edit", "7") gives
  /// "private/administration/connections-settings/my-connections/demo/edit?id=7"; without an id the
  /// query part is left off.
  /// </summary>
  public string MyConnectionsForm(string form, string id = null)
  {
    if (id != null)
      return $"{MyConnections}/{plugin}/{form}?id={id}";

    return $"{MyConnections}/{plugin}/{form}";
  }

  public string ConnectionsConfigurationForm(string form, string id = null)
  {
    if (id != null)
      return $"{ConnectionsConfiguration}/{plugin}/{form}?id={id}";

    return $"{ConnectionsConfiguration}/{plugin}/{form}";
  }

  /// <summary>
  /// With plugin "demo", ApiAction("sync") gives "ui-api/demo/sync".
  /// </summary>
  public string ApiAction(string action, string id = null)
  {
    if (id != null)
      return $"{UiApiRoot}/{plugin}/{action}?id={id}";

    return $"{UiApiRoot}/{plugin}/{action}";
  }

  public string OAuthUri(string id = null)
  {
    if (id != null)
      return $"{UiApiRoot}/{plugin}/getoauthuri?id={id}";

    return $"{UiApiRoot}/{plugin}/getoauthuri";
  }

  /// <summary>
  /// Unlike the other API paths this one takes no id.
  /// </summary>
  public string EditConfiguration() => $"{UiApiRoot}/{plugin}/editconfiguration";

  /// <summary>
  /// With plugin "demo" and id "7" this gives "ui-api/demo/callback?id=7".
  /// </summary>
  public string RedirectUriEndpoint(string id = null) => ApiAction("callback", id);

  public string SyncReports(string id = null)
  {
    if (id != null)
      return $"private/administration/plugin-reports/{plugin}/sync-reports?id={id}";

    return $"private/administration/plugin-reports/{plugin}/sync-reports";
  }

  public string Message(string message, UrlMessageType messageType = UrlMessageType.Error, string returnUrl = null)
  {
    // Delegates to Urls.Message; the plugin name is not used here.
    return Urls.Message(message, messageType, returnUrl);
  }
}
