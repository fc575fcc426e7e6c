/*
 * Defines read-only view models for report build progress and for the progress of each timeline in
 * a report, filled only through their constructors. The report model derives its own error flag
 * from its exception, and a separate flag from whether any timeline has an error.
 */
using Oblatix.CyveTor.Shared;
using System;
using System.Linq;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Diagnostics
{
	public class ReportProgressViewModel
	{
		public string ReportName { get; private set; }
		public bool HasError { get; private set; }
		public bool HasTimelineError { get; private set; }
		public string? Error { get; private set; }
		public int ProgressPercentage { get; private set; }
		public bool UpToDate { get; private set; }
		public TimelineProgressViewModel[]? Timelines { get; private set; }

		/// <summary>
		/// Error holds only the message from ExceptionInfo.Create, while the timeline model keeps
		/// the Exception object itself.
		/// </summary>
		public ReportProgressViewModel(string reportName, int progressPercentage, bool upToDate, Exception? exception, TimelineProgressViewModel[]? timelines)
		{
			ReportName = reportName;
			HasError = exception != null;
			// False when timelines is null or empty, so no timeline error is reported then.
			HasTimelineError = timelines is not null && timelines.Any(x => x.HasError);
			Error = ExceptionInfo.Create(exception)?.Message;
			ProgressPercentage = progressPercentage;
			UpToDate = upToDate;
			Timelines = timelines;
		}
	}

	public class TimelineProgressViewModel
	{
		public string TimelineKey { get; private set; }
		public string PublishKey { get; private set; }
		public int OwnerId { get; private set; }
		public string Owner { get; private set; }
		public string DeviceName { get; private set; }
		public string SchemaName { get; private set; }
		public bool HasError { get; private set; }
		public Exception? Error { get; private set; }
		public int ProgressPercentage { get; private set; }
		public string EnvironmentId { get; private set; }

		/// <summary>
		/// Several parameters are adjacent strings, so callers must keep the order; deviceName
		/// comes before environmentId and schemaName after it.
		/// </summary>
		public TimelineProgressViewModel(string timelineKey, string publishKey, int ownerId, string owner, string deviceName, string environmentId, string schemaName, int progressPercentage, Exception? exception)
		{
			TimelineKey = timelineKey;
			PublishKey = publishKey;
			OwnerId = ownerId;
			Owner = owner;
			DeviceName = deviceName;
			EnvironmentId = environmentId;
			SchemaName = schemaName;
			// HasError drives the error-first sort in the controller.
			HasError = exception != null;
			Error = exception;
			ProgressPercentage = progressPercentage;
		}
	}
}
