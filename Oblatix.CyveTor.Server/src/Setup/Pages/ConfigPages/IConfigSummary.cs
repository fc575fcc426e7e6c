/*
 * Builds the view model for the configuration summary asynchronously, with optional cancellation.
 */
namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

public interface IConfigSummary
{
	Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken = default);
}
