namespace CyveTor.Server.Plugins.GitHub.DataAccess.Models;

/// <summary>
/// Kept with each stored tag combination: the issue id it came from and its assignees' ids.
/// </summary>
public record GithubTagCombinationCustomData(long Id, long[] UserIds);
