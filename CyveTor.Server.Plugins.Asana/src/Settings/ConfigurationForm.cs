/*
 * Client id and secret as posted by the configuration endpoints.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Asana.Settings;

public record ConfigurationForm(string ClientId, string ClientSecret);
