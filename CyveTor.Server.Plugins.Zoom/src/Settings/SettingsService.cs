/*
 * Manages the Zoom connection's settings. It builds the admin configuration form and stores client
 * credentials in global scope. When OAuth completes, it creates a timeline and stores the refresh
 * token and timeline key. It deletes timelines and Zoom settings on disconnect, full removal or a
 * signed deauthorization request. Changing credentials takes two calls: SaveConfigurationFormAsync
 * answers with a warning action pointing at the edit endpoint, and EditConfigurationFormAsync then
 * deletes every user's Zoom data before saving. RemoveTimelineAndSpecificUserData is the shared
 * step that deletes one timeline and clears one user's Zoom settings.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Serialization.Json;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Extensions;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Zoom.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Zoom.Settings
{
    public class SettingsService
    {
        public static readonly string DeviceId = "0ecb8332-dc51-4742-a842-4816c0cc3f32";
        /// <summary>
        /// Used as the translation key for the form title, as the timeline source name and as the
        /// base name of the timeline schema.
        /// </summary>
        public static readonly string TimelineSourceName = "CyveTor/Zoom";
        public static readonly string TimelineDeviceName = "Zoom";
        public static readonly string ConfigurationHelpLink = "https://docs.product.example/docs/server/administration/configuration/zoom";

        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;
        private readonly TranslationCache _translationCache;
        private readonly ConnectionUrls _connectionUrls;
        /// <summary>
        /// _ie is passed to each call that reads or writes the Zoom configuration or the refresh
        /// token, but not to the timeline-key or delete calls.
        /// </summary>
        private readonly IE _ie;
        private readonly WebHostConfiguration _configuration;
        private readonly AuthenticationSessionService _authenticationSessionService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Microsoft.Extensions.Logging.ILogger<SettingsService> _logger;

        public SettingsService(
            GlobalAppSettings globalAppSettings,
            ITimelineService timelineService,
            IUserDatabase userDatabase,
            TranslationCache translationCache,
            ConnectionUrls connectionUrls,
            IE ie,
            WebHostConfiguration configuration,
            AuthenticationSessionService authenticationSessionService,
            IHttpContextAccessor httpContextAccessor,
            Microsoft.Extensions.Logging.ILogger<SettingsService> logger)
        {
            _globalAppSettings = globalAppSettings;
            _timelineService = timelineService;
            _userDatabase = userDatabase;
            _translationCache = translationCache;
            _connectionUrls = connectionUrls;
            _ie = ie;
            _configuration = configuration;
            _authenticationSessionService = authenticationSessionService;
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        /// <summary>
        /// Needs a current HTTP request because the redirect URI list is derived from it; without
        /// one it throws InvalidOperationException. When no configuration is saved, the client id
        /// and secret fields start empty.
        /// </summary>
        public async Task<ConnectionForm> GetConfigurationFormAsync()
        {
            if (_httpContextAccessor.HttpContext == null)
            {
                throw new InvalidOperationException("HttpContext not set");
            }

            var mapper = (await _translationCache.GetTranslationAsync().ConfigureAwait(false)).Mapper;
            var configuration = _globalAppSettings.GetSnapshot().GetZoomConfiguration(_ie);

            // The redirect URI field shows, as labels, the URLs of the redirect endpoint that the
            // current request and the web host configuration can produce. The form offers three
            // actions: test and save post to the plugin API, and cancel redirects to the
            // connections page.
            return new ConnectionForm(
                $"{mapper.GetValueOrDefault(TimelineSourceName)} - {mapper.GetValueOrDefault("configuration")}",
                ConfigurationHelpLink,
                new ConnectionField[]
                {
                    new ConnectionInputField(
                        "clientId",
                        ConnectionInputField.TypeString,
                        mapper["zoom.clientId"],
                        value: configuration?.ClientId),
                    new ConnectionInputField(
                        "clientSecret",
                        ConnectionInputField.TypeString,
                        mapper["zoom.clientSecret"],
                        value: configuration?.ClientSecret),
                    new ConnectionLabelsField(
                        "redirectUris",
                        mapper["zoom.redirectUris"],
                        null,
                        null,
                        _httpContextAccessor.HttpContext.Request.GetPossibleUrls(_configuration, _connectionUrls.RedirectUriEndpoint()),
                        null,
                        mapper["zoom.redirectUrisHelp"]),
                },
                new[]
                {
                    new ConnectionAction(mapper["zoom.testConfiguration"], _connectionUrls.ApiAction("testconnection"), ConnectionActionType.Post),
                    new ConnectionAction(mapper["save"], _connectionUrls.ApiAction("configure"), ConnectionActionType.Post),
                    new ConnectionAction(mapper["cancel"], ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Redirect),
                },
                "zoom.svg");
        }

        /// <summary>
        /// On a first save (no saved configuration) the values are written at once. Example: saved
        /// ClientId "a" and new ClientId "b" leaves settings untouched and returns a Post action to
        /// the edit endpoint carrying a confirmation warning. Saving with identical credentials
        /// writes directly.
        /// </summary>
        public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
        {
            var savedConfiguration = _globalAppSettings.GetSnapshot().GetZoomConfiguration(_ie);
            // The static string.Equals is used, so a saved configuration with a null ClientId
            // or ClientSecret is compared without throwing.
            if (savedConfiguration != null &&
                (!string.Equals(savedConfiguration.ClientSecret, configuration.ClientSecret) ||
                 !string.Equals(savedConfiguration.ClientId, configuration.ClientId)))
            {
                var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
                // The English text is used only when the translation has no entry for this key.
                var warning = translation.Mapper.GetValueOrDefault("zoom.saveConfigurationWarning") ?? "Client ID and/or Client secret changed. All user data will be deleted. Are you sure?";
                return new ConnectionAction("from save to edit", _connectionUrls.EditConfiguration(), ConnectionActionType.Post, warning);
            }

            await SaveConfiguration(configuration).ConfigureAwait(false);

            return new ConnectionAction("from save", ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Redirect);
        }

        /// <summary>
        /// The timeline is deleted before the settings are cleared. If DeleteTimelineAsync throws,
        /// the stored key remains and the disconnect can be repeated. Both the snapshot and the
        /// updater are used without an explicit scope here.
        /// </summary>
        public async Task<ConnectionAction> DisconnectUserAsync()
        {
            var timelineKey = _globalAppSettings.GetSnapshot().GetZoomTimelineKey();
            await _timelineService.DeleteTimelineAsync(timelineKey, "User removed Zoom plugin").ConfigureAwait(false);
            using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
            updater.DeleteZoom();
            await updater.CommitAsync().ConfigureAwait(false);
            return new ConnectionAction(type: ConnectionActionType.Action);
        }

        /// <summary>
        /// Every user's Zoom timeline and settings are removed before the new credentials are
        /// saved. No timeline created under the previous client survives the change.
        /// </summary>
        public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken)
        {
            await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);
            await SaveConfiguration(configuration).ConfigureAwait(false);
            return new ConnectionAction("edit config", ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Redirect);
        }

        /// <summary>
        /// User data goes first, then the global configuration. A failure part-way leaves the
        /// configuration in place.
        /// </summary>
        public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
        {
            await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);
            await RemoveConfiguration().ConfigureAwait(false);
            return new ConnectionAction("remove all", type: ConnectionActionType.Action);
        }

        /// <summary>
        /// The refresh token and timeline key are committed only after the timeline exists. If
        /// CreateTimelineAsync fails, neither is stored.
        /// </summary>
        public async Task CreateTimelineAndSaveRefreshTokenAsync(ServerUser user, SystemEnvironment homeEnvironment, string? zoomUserId, string refreshToken, CancellationToken cancellationToken)
        {
            // A new GUID per connection. It becomes both the timeline key and the value stored by
            // SetZoomTimelineKey below.
            var timelineKey = Guid.NewGuid().ToString();

            var source = new TimelineSource(TimelineSourceName);
            // The userId property is added only when a Zoom user id is known. Deauthorize finds
            // timelines by matching that property, so a timeline created without it cannot be
            // found by a deauthorization request.
            var createTimeline = CreateTimeline.External(
                timelineKey: timelineKey,
                singleInstanceKey: null,
                sourceEnvironment: homeEnvironment,
                ownerId: user.UserId,
                name: null,
                schema: ChangeLogSchemas.Group.CreateInherited(TimelineSourceName, new Version(1, 0, 0, 0)),
                timelineProperties: zoomUserId == null
                    ? null
                    : new[]
                    {
                        TimelineProperty.Create("userId", zoomUserId),
                    },
                createdFromEnvironment: SystemEnvironment.CreateCurrent(SystemInfo.Current, _globalAppSettings.GetSnapshot().GetEnvironment()),
                source);

            await _timelineService.CreateTimelineAsync(createTimeline, cancellationToken).ConfigureAwait(false);

            using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
            updater.SetZoomRefreshToken(refreshToken, _ie);
            updater.SetZoomTimelineKey(timelineKey);
            await updater.CommitAsync();
        }

        public ConnectionAction GetOAuthUriAction()
        {
            return new ConnectionAction("OAuthUri", GetOAuthUri(), ConnectionActionType.Redirect);
        }

        /// <summary>
        /// Requires a current request and both a client id and a client secret, throwing otherwise.
        /// The record copy made with "with" fills RedirectUri from the request's absolute endpoint
        /// URL only when none is configured. The stored configuration is left unchanged, and the
        /// URI returned is whatever StartSession produces for the new session.
        /// </summary>
        public string GetOAuthUri()
        {
            if (_httpContextAccessor.HttpContext == null)
            {
                throw new InvalidOperationException("HttpContext not set");
            }

            var configuration = _globalAppSettings.GetSnapshot().GetZoomConfiguration(_ie);
            if (configuration?.ClientId == null || configuration.ClientSecret == null)
            {
                throw new ArgumentException("Configuration for Zoom not set");
            }

            return _authenticationSessionService.StartSession(new AuthenticationSession(configuration with
            {
                RedirectUri = configuration.RedirectUri ?? _httpContextAccessor.HttpContext.Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint()),
            }));
        }

        /// <summary>
        /// Returns false when the body, signature or timestamp is missing, or when the signature
        /// does not match. It returns true for a verified request even when no matching timeline
        /// exists.
        /// </summary>
        public async Task<bool> Deauthorize(string? stringContent, string? signature, string? timestamp, CancellationToken cancellationToken)
        {
            var content = JsonSerializer.Deserialize<DeauthorizationContent>(stringContent);
            if (stringContent == null || signature == null || timestamp == null)
            {
                _logger.LogInformation("Invalid zoom request: missing content, signature or timestamp");
                return false;
            }

            if (!IsValidZoomSignature(stringContent, timestamp, signature))
            {
                _logger.LogInformation("Invalid zoom request: " + stringContent);
                return false;
            }

            // SingleOrDefault throws if more than one timeline matches, or if one timeline has
            // more than one property with the payload's user id as its value.
            var timeline = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .SingleOrDefault(x => x.Properties.Values.SingleOrDefault(y => y.Value == content?.Payload?.UserId) != null);
            if (timeline == null)
            {
                _logger.LogInformation("Zoom timeline not found");
            }
            else
            {
                // The timeline's owner id selects the user scope whose Zoom settings are cleared.
                await RemoveTimelineAndSpecificUserData(timeline.TimelineKey, timeline.OwnerId.ToString()).ConfigureAwait(false);
                _logger.LogInformation("Zoom disconnected");
            }

            return true;
        }

        /// <summary>
        /// Computes HMAC-SHA256 over the UTF-8 input, keyed with the UTF-8 bytes of the stored
        /// secret token. The hash is rendered as lowercase hex with "v0=". Example: the 32-byte
        /// hash gives 64 hex characters, so the result is always 67 characters long.
        /// </summary>
        public string HashString(string input)
        {
            string secret = _globalAppSettings.GetSnapshot().GetZoomSecretToken();

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
            return "v0=" + BitConverter.ToString(hash).Replace("-", "").ToLower();
        }

        private bool IsValidZoomSignature(string rawRequestBody, string timestamp, string zoomSignature)
        {
            // The signed message is "v0:" + timestamp + ":" + body. The body must be the raw text
            // as received, because any re-serialization changes the hash.
            string validationString = "v0:" + timestamp + ":" + rawRequestBody;
            var hashString = HashString(validationString);
            _logger.LogInformation($"Zoom signature: {zoomSignature}, timestamp: {timestamp}");

            // The comparison is ordinal and case-sensitive. Since HashString emits lowercase hex,
            // a signature carrying uppercase hex digits does not match.
            return zoomSignature == hashString;
        }

        /// <summary>
        /// Each user's settings are read in that user's own scope. Users with no stored Zoom
        /// timeline key are skipped.
        /// </summary>
        private async Task RemovePluginUsersData(CancellationToken cancellationToken)
        {
            foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            {
                var apiTimelineKey = _globalAppSettings.GetSnapshot(new[] { new SettingsScope("User", user.UserId.ToString()) }).GetZoomTimelineKey();
                if (apiTimelineKey != null)
                {
                    await RemoveTimelineAndSpecificUserData(apiTimelineKey, user.UserId.ToString()).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The same deletion reason is recorded for every caller, including deauthorization. The
        /// user's Zoom settings are cleared only after the timeline deletion succeeds.
        /// </summary>
        private async Task RemoveTimelineAndSpecificUserData(string timelineKey, string userId)
        {
            await _timelineService.DeleteTimelineAsync(timelineKey, "Admin removed Zoom plugin").ConfigureAwait(false);

            using var userUpdater = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", userId) });
            userUpdater.DeleteZoom();

            await userUpdater.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Credentials always go to global scope, shared by all users.
        /// </summary>
        private async Task SaveConfiguration(Configuration configuration)
        {
            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
            updater.SetZoomConfiguration(configuration, _ie);
            await updater.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Only the global Zoom settings are deleted here. Per-user settings are cleared beforehand
        /// by RemovePluginUsersData.
        /// </summary>
        private async Task RemoveConfiguration()
        {
            using var globalUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
            globalUpdater.DeleteZoom();
            await globalUpdater.CommitAsync().ConfigureAwait(false);
        }
    }
}
