/*
 * Supplies the WebCat API key from the global app setting automaticCategoryAssignment.apiKey and
 * caches it until the settings change. The settings subscription only raises a refresh flag. The
 * next GetApiKeyAsync then rereads the snapshot under the same lock, so a read and an invalidation
 * cannot interleave.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;
    private readonly object _syncRoot = new();

    private string? _apiKey;
    /// <summary>
    /// Starts true so the very first call reads the setting instead of returning the initial null.
    /// </summary>
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string?> GetApiKeyAsync()
    {
        lock (_syncRoot)
        {
            // Try to avoid access to app settings if API keys isn't needed
            if (_refreshApiKey)
            {
                var prevApiKey = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string?>("automaticCategoryAssignment.apiKey");

                // Logs only when the value differs from the cached one, so refreshes that return
                // the same key produce no log entry.
                if (_apiKey != prevApiKey)
                    _logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");

                _refreshApiKey = false;
            }

            return Task.FromResult(_apiKey);
        }
    }

    /// <summary>
    /// Ends the settings subscription so change callbacks stop reaching this instance.
    /// </summary>
    public void Dispose() => _appSettingsSubscription.Dispose();

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
    {
        lock (_syncRoot)
            // Mark that the cached data might be stale on next access
            _refreshApiKey = true;
    }
}
