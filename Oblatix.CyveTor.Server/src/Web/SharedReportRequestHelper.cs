/*
 * Sorts raw request URLs by case-insensitive prefix: shared-report paths under /sharedreport/ and
 * static files under /css/ or /js/. Each prefix needs its leading slash.
 */
namespace Oblatix.CyveTor.Server.Web
{
	public static class SharedReportRequestHelper
	{
		public static bool IsSharedReportUrl(string rawUrl)
		{
			return rawUrl.StartsWith("/sharedreport/", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsStaticContent(string rawUrl)
		{
			return
				rawUrl.StartsWith("/css/", StringComparison.OrdinalIgnoreCase) ||
				rawUrl.StartsWith("/js/", StringComparison.OrdinalIgnoreCase);
		}
	}
}
