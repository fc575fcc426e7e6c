/*
 * Tells an authorized UI caller which application version is running, whether a newer one is
 * known, and whether the caller may edit settings. The newest known version comes from the
 * injected version checker. The admin flag comes from the operations that the request's
 * authorization token grants.
 */
using Oblatix.CyveTor.Server.LatestVersionChecks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.VersionInfo;

[Route("ui-api/versionCheck")]
public class VersionCheckController : Controller
{
	private readonly LatestVersionChecker _latestVersionChecker;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public VersionCheckController(
		LatestVersionChecker latestVersionChecker,
		IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		this._latestVersionChecker = latestVersionChecker;
		this._authorizationTokenAccessor = authorizationTokenAccessor;
	}

	[Authorize]
	[HttpGet]
	public VersionInfo Get(CancellationToken cancellationToken)
	{
		string currentVersion = SystemInfo.Current.ApplicationVersionString;
		string? latestVersion;
		// LatestVersion is reported only when it is higher than the running version. An equal or
		// lower value is replaced by the current version string, so the two fields match. Null
		// means no check result yet.
		if (this._latestVersionChecker.LatestVersion == null)
			latestVersion = null;
		else if (this._latestVersionChecker.LatestVersion > SystemInfo.Current.ApplicationVersion)
			latestVersion = this._latestVersionChecker.LatestVersion.ToString();
		else
			latestVersion = currentVersion;
		AuthorizationToken token = this._authorizationTokenAccessor.Token;
		IReadOnlySet<Operation> authorizedOperations = AuthorizationTokenExtensions.GetAuthorizedOperations(token);
		// IsAdmin is true only when the token grants EditSettings; other operations do not count.
		bool isAdmin = authorizedOperations.Any<Operation>(o => o == Operation.EditSettings);
		return new VersionInfo()
		{
			CurrentVersion = currentVersion,
			LatestVersion = latestVersion,
			IsAdmin = isAdmin
		};
	}
}

public class VersionInfo
{
	public string? CurrentVersion { get; set; }

	public string? LatestVersion { get; set; }

	public bool IsAdmin { get; set; }
}
