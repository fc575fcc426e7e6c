/*
 * Keeps plugin objects by plugin id and builds the connection lists the app asks for from those
 * that implement the provider interfaces. Each query loads the translation and a settings snapshot
 * and packs them into a ConnectionContext; the two timeline-aware queries also fetch timelines,
 * while the others pass null. It then collects every provider's results into one array. Register
 * and Unregister change the same dictionary that the queries read.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Timelines;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

[SuppressMessage("ReSharper", "UnusedMember.Global")]
public class ConnectionRegistry(GlobalAppSettings appSettings, TranslationServices.TranslationCache translationCache, Lazy<ITimelineService> timelineService)
{
  /// <summary>
  /// Values may be of any type; queries pick out only IConnectionProvider or
  /// IConnectionConfigurationProvider, so any other object is stored but never asked.
  /// </summary>
  private readonly Dictionary<string, object> _getListItems = [];

  public void Register(string pluginId, object connection)
  {
    // Dictionary.Add throws ArgumentException on an id already present, so a plugin must be
    // unregistered before registering again.
    _getListItems.Add(pluginId, connection);
  }

  public void Unregister(string pluginId)
  {
    // Removing an unknown id returns false and does not throw.
    _getListItems.Remove(pluginId);
  }

  public async Task<Connection[]> GetMyConnections()
  {
    var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);
    // The timeline service is resolved from Lazy only on the first call that reaches here.
    var timelines = await timelineService.Value.GetTimelinesAsync();
    var context = new ConnectionContext(appSettings.GetSnapshot(), translation.Mapper, timelines);
    // Each provider may return several connections; SelectMany flattens them in dictionary
    // enumeration order.
    var getListItems = _getListItems.Values
      .OfType<IConnectionProvider>()
      .SelectMany(x => x.GetConnections(context));

    return getListItems.ToArray();
  }

  public async Task<ConnectionType[]> GetConnectionTypes()
  {
    var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);
    var timelines = await timelineService.Value.GetTimelinesAsync();
    var context = new ConnectionContext(appSettings.GetSnapshot(), translation.Mapper, timelines);
    var getListItems = _getListItems.Values
      .OfType<IConnectionProvider>()
      .SelectMany(x => x.GetConnectionTypes(context));

    return getListItems.ToArray();
  }

  public async Task<Connection[]> GetConnectionsConfiguration()
  {
    var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);
    // Timelines are null in this context, so configuration providers must not rely on them.
    var context = new ConnectionContext(appSettings.GetSnapshot(), translation.Mapper, null);
    var getListItems = _getListItems.Values
      .OfType<IConnectionConfigurationProvider>()
      .Select(x => x.GetConnectionConfiguration(context))
      .WhereNotNull();

    return getListItems.ToArray();
  }

  public async Task<OnboardingConnection[]> GetConnectionsForOnboarding()
  {
    var translation = await translationCache.GetTranslationAsync().ConfigureAwait(false);
    var context = new ConnectionContext(appSettings.GetSnapshot(), translation.Mapper, null);
    var getListItems = _getListItems.Values
      .OfType<IConnectionProvider>()
      .Select(x => x.GetHelpConnection(context))
      .WhereNotNull();

    return getListItems.ToArray();
  }
}
