/*
 * Returns the calling user's client settings from a per-user cache. It answers 304 when the
 * client's If-None-Match equals the ETag stored with the cached entry. Otherwise it serializes the
 * cached content into a resource with custom JSON settings.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Databases.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3
{
	[Route("api/clientsettings")]
	[Authorize]
	public class V3ClientSettingsController : Controller
	{
		private readonly IUris _uris;
		private readonly IClientSettingsCache _clientSettingsCache;
		private readonly IUserAccessor _userAccessor;

		public V3ClientSettingsController(IUris uris, IClientSettingsCache clientSettingsCache, IUserAccessor userAccessor)
		{
			_uris = uris;
			_clientSettingsCache = clientSettingsCache;
			_userAccessor = userAccessor;
		}

		[HttpGet(), ApiVersion(3)]
		public object Get()
		{
			var clientSettingsCacheContent = _clientSettingsCache.Get(_userAccessor.User.UserId);

			// The tag comes ready-made from the cache entry, so no hashing happens per request
			// here.
			if (HttpContext.Request.Headers[HeaderNames.IfNoneMatch] == clientSettingsCacheContent.Etag)
			{
				return new StatusCodeResult(304);
			}

			// DateParseHandling.None keeps date-like strings as strings. Null properties are
			// written instead of dropped, and EntityValuesConverter takes part in serializing the
			// content.
			var settings = new JsonSerializerSettings()
			{
				DateParseHandling = DateParseHandling.None,
				NullValueHandling = NullValueHandling.Include,
				Converters = new List<JsonConverter>()
				{
					new EntityValuesConverter(),
				}
			};

			return Json(V3ClientSettingsResource.Create(_uris, clientSettingsCacheContent.Content), settings);
		}
	}
}
