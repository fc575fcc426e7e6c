/*
 * Holds one row of the screenshot diagnostics report, one per user and storage pair.
 */
using System;

namespace Oblatix.CyveTor.Server.Screenshots
{
    public class ScreenshotsDiagnosticsViewModel
    {
        public string? DatabaseId { get; set; }
        public string? UserId { get; set; }
        public string? StorageId { get; set; }
        public string? Username { get; set; }
        public string? DeviceSystemName { get; set; }
        public string Dir { get; set; } = default!;
        /// <summary>
        /// Null when the capture directory reports zero bytes or no document exists.
        /// </summary>
        public DateTimeOffset? ScreenshotTime { get; set; }
        public DateTime? UpdatedUtcTime { get; set; }
        public long Usage { get; set; }
    }
}
