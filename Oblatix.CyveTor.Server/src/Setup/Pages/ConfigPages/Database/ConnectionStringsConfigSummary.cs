/*
 * Builds the database entry of the setup summary. It reads the provider from a settings snapshot,
 * defaulting to SQLite, and supplies a translated title with an English fallback. For SQLite only,
 * it adds a translated recommendation, also with an English fallback. The entry's action opens the
 * connection strings page.
 */
namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;

public class ConnectionStringsConfigSummary : IConfigSummary
{
    private readonly TranslationCache _translationCache;
    private readonly SettingsFileUpdater _settingsFileUpdater;

    public ConnectionStringsConfigSummary(TranslationCache translationCache, SettingsFileUpdater settingsFileUpdater)
    {
        _translationCache = translationCache;
        _settingsFileUpdater = settingsFileUpdater;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
        var settingsSnapshot = _settingsFileUpdater.GetSnapshot();
        var provider = settingsSnapshot.Get<string?>("database.provider") ?? "SQLite";
        // Any provider other than SQLite, including MS SQL or PostgreSQL, gets an empty
        // description rather than a null one.
        var description = provider == "SQLite"
            ? translation.Mapper.GetValueOrDefault("setup.databaseDescription") ??
            "We recommend SQLite for up to 5 users. For more than 5 users please use MS SQL or PostgreSQL"
            : "";
        return new ConfigSummaryViewModel(
            Title: translation.Mapper.GetValueOrDefault("setup.databaseTitle") ?? "Database",
            Value: provider,
            Description: description,
            IconName: "database",
            Action: nm => nm.NavigateTo(Urls.ConnectionStrings())
        );
    }
}
