/*
 * Timeline report entry for one user: display name and environments.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class UserDetailsViewModel
{
    public string? DisplayName { get; set; }
    public EnvironmentDetailsViewModel[]? Environments { get; set; }
}
