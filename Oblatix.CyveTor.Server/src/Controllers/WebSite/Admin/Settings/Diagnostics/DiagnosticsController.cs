/*
 * Serves the admin diagnostics endpoints under ui-api/diagnostics: a zip download of the log
 * folder, report build progress with per-timeline detail, resets of stored report data, and
 * screenshot storage diagnostics and deletion. Every action first checks the caller's token for
 * the EditSettings operation, then passes the work to an injected service such as the report
 * update controller or the screenshots diagnostics service. Progress and screenshot results are
 * mapped into view models, with device names resolved by the timelines view helper against the
 * environment id from a settings snapshot taken on each request.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Diagnostics
{
	[Route("ui-api/diagnostics")]
	public class DiagnosticsController : Controller
	{
		private readonly ReportingDiagnostics _reportingDiagnostics;
		private readonly ReportUpdateController _reportUpdateController;
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		private readonly DiagnosticsReportGenerator _diagnosticsReportGenerator;
		private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
		private readonly IUserDatabase _userDatabase;
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
		private readonly TimelinesViewHelper _timelinesViewHelper;
		/// <summary>
		/// Used to take a fresh snapshot on each request, while _appSettingsSnapshot supplies only
		/// the logs directory.
		/// </summary>
		private readonly GlobalAppSettings _globalAppSettings;

		public DiagnosticsController(
			ReportingDiagnostics reportingDiagnostics,
			ReportUpdateController reportUpdateController,
			IGlobalAppSettingsSnapshot appSettingsSnapshot,
			IAuthorizationTokenAccessor authorizationTokenAccessor,
			DiagnosticsReportGenerator diagnosticsReportGenerator,
			ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
			IUserDatabase userDatabase,
			TimelineEnvironmentDatabase timelineEnvironmentDatabase,
			TimelinesViewHelper timelinesViewHelper,
			GlobalAppSettings globalAppSettings)
		{
			_reportingDiagnostics = reportingDiagnostics;
			_reportUpdateController = reportUpdateController;
			_appSettingsSnapshot = appSettingsSnapshot;
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_diagnosticsReportGenerator = diagnosticsReportGenerator;
			_screenshotsDiagnosticsService = screenshotsDiagnosticsService;
			_userDatabase = userDatabase;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
			_timelinesViewHelper = timelinesViewHelper;
			_globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Both attributes apply, so the caller must be authenticated and also satisfy the
		/// IsNotCloud policy before the EditSettings check below runs.
		/// </summary>
		[Authorize(Policy = "IsNotCloud")]
		[Authorize]
		[HttpGet]
		[Route("getLogs")]
		public async Task<object> GetLogs(CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

			string folderName = _appSettingsSnapshot.LogsDir();

			// The diagnostics report is built and written to the application log before the log
			// files are enumerated.
			var diagnosticsReport = await _diagnosticsReportGenerator.CreateReportAsync(cancellationToken);
			ApplicationLog.WriteInfo(new DiagnosticsReportLogEntry(diagnosticsReport));

            // Not disposed here because it becomes the response body; the package below writes its
            // zip content into it.
            var memoryStream = new MemoryStream();
			using (var package = Package.Open(memoryStream, FileMode.CreateNew))
			{
				// Recursive, so files in subfolders of the logs directory are included as well.
				var files = Directory.GetFiles(folderName, "*", SearchOption.AllDirectories);
				foreach (var file in files)
				{
					// Files whose names contain characters invalid in a file name are left out of
					// the zip rather than failing part creation.
					if (Path.GetFileName(file).IndexOfAny(Path.GetInvalidFileNameChars()) > -1) continue;

					// Strips the logs folder from the directory and appends the file name; for a
					// logs folder C:\logs and file C:\logs\a.log the directory becomes empty,
					// giving "/a.log".
					string uriPath = Path.GetDirectoryName(file)!.Replace(folderName, string.Empty) + "/" + Path.GetFileName(file);

					var uri = PackUriHelper.CreatePartUri(new Uri(uriPath, UriKind.Relative));
					var packagePart = package.CreatePart(uri, "text/plain");

					// FileShare.ReadWrite lets the file be read while another writer still holds
					// it open.
					using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					stream.CopyTo(packagePart.GetStream());
				}
			}

			// The package is complete only after the using block has disposed it, so the rewind
			// happens here; without it the response would start at the stream's end and be empty.
			memoryStream.Seek(0, SeekOrigin.Begin);
			Response.ContentType = "application/x-zip-compressed";
			Response.Headers.Append("Content-Disposition", "attachment; filename=Logs.zip");

			return memoryStream;
		}

		[Authorize]
		[HttpGet]
		[Route("getReportProgress")]
		public async Task<ReportProgressViewModel> GetReportProgress(CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

			var deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();

			// The result must hold exactly one report entry, because Single at the end throws when
			// there are none or several.
			var rp = await _reportingDiagnostics.GetReportProgressAsync(cancellationToken).ConfigureAwait(false);

			// A null timeline list stays null; otherwise timelines sort with errors first, then
			// unfinished ones below 100 percent, then by owner, device, schema, and finally by
			// descending progress.
			return rp.Select(
				r => new ReportProgressViewModel(
					r.ReportName,
					r.ProgressPercentage,
					r.UpToDate,
					r.Exception,
					r.Timelines?
						.Select(t => new TimelineProgressViewModel(
							t.Timeline.TimelineKey,
							t.Timeline.TimelinePublishKey,
							t.Timeline.Owner.UserId,
							t.Timeline.Owner.DisplayName,
							_timelinesViewHelper.GetDeviceName(t.Timeline.EnvironmentId, deviceInfo.EnvironmentId, () => t.Timeline.DeviceName),
							t.Timeline.EnvironmentId,
							t.Timeline.SchemaName,
							t.ProgressPercentage,
							t.Exception))
						.OrderByDescending(t => t.HasError)
						.ThenByDescending(t => t.ProgressPercentage < 100)
						.ThenBy(t => $"{t.Owner}-{t.OwnerId}")
						.ThenBy(t => t.DeviceName + "-" + t.EnvironmentId)
						.ThenBy(t => t.SchemaName)
						.ThenByDescending(t => t.ProgressPercentage)
						.ToArray()))
				.Single();
		}

		[Authorize]
		[HttpPost]
		[Route("resetStatistics")]
		public async Task ResetStatistics(string reportName)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

			// CancellationToken.None means the deletion is not cancelled if the client disconnects
			// mid-request.
			await _reportUpdateController.DeleteAllReportsAsync(reportName, CancellationToken.None);
		}

		[Authorize]
		[HttpPost]
		[Route("resetTimeline")]
		public async Task ResetTimeline(string reportName, string timelinePublishKey)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

			await _reportUpdateController.DeleteReportAsync(reportName, timelinePublishKey, CancellationToken.None);
		}

		[Authorize]
		[HttpGet]
		[Route("getScreenshotsDiagnostics")]
		public async Task<ScreenshotsDiagnosticsViewModel[]> GetScreenshotsDiagnostics(CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

			var users = await _userDatabase.GetAllUsersAsync(cancellationToken);

			// ToDictionary throws if two environments share an EnvironmentId, as the users
			// dictionary below does for a repeated UserId.
			var timelineEnvironments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken))
				.ToDictionary(te => te.Environment.EnvironmentId);

			var deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();

			// When the helper yields null, the device name becomes an empty string; the fallback
			// uses the environment's system name, or null when the id is not in the dictionary.
			return await _screenshotsDiagnosticsService.GetScreenshotsDiagnosticsAsync(
				null,
				environmentId => _timelinesViewHelper.GetDeviceName(environmentId, deviceInfo.EnvironmentId, () => timelineEnvironments.GetValueOrDefault(environmentId)?.Environment.DeviceSystemName) ?? "",
				users.ToDictionary(u => u.UserId),
				cancellationToken);
		}

		[Authorize]
		[HttpPost]
		[Route("deleteScreenshots")]
		public async Task DeleteScreenshots()
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

			await _screenshotsDiagnosticsService.DeleteScreenshotsAsync(CancellationToken.None);
		}

		[Authorize]
		[HttpPost]
		[Route("deleteScreenshotFolder")]
		public async Task DeleteScreenshotFolder(string userId, string environmentId, string storageId)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

			// The three identifiers are passed through unchanged to select which screenshot folder
			// is removed.
			await _screenshotsDiagnosticsService.DeleteScreenshotFolderAsync(userId, environmentId, storageId, CancellationToken.None);
		}
	}
}
