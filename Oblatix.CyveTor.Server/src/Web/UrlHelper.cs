/*
 * Builds absolute URLs from the scope's IWebRequest or from explicit parts. An already-absolute
 * path is returned unchanged.
 */
using System;

namespace Oblatix.CyveTor.Server.Web
{
	public class UrlHelper
	{
		private readonly IWebRequest _webRequest;

		public UrlHelper(IWebRequest webRequest)
		{
			_webRequest = webRequest;
		}

		public string GetAbsoluteUrl(string path)
		{
			return GetAbsoluteUrl(_webRequest.Url.Scheme, _webRequest.UserHostName, _webRequest.PathBase, path);
		}

		public static string GetAbsoluteUrl(string scheme, string host, string pathBase, string path)
		{
			Uri absoluteUri = new Uri(path, System.UriKind.RelativeOrAbsolute);
			if (absoluteUri.IsAbsoluteUri)
			{
				return path;
			}

            return $"{scheme}://{host}{(string.IsNullOrEmpty(pathBase) ? "/" : pathBase + "/")}{path.TrimStart('/')}";
        }
    }
}
