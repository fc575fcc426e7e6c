/*
 * Serves the current user's client settings from a per-user cache. It returns 304 when the
 * request's If-None-Match equals the cached entry's Etag, and otherwise writes the content as a
 * version 3 resource using custom JSON settings.
 */
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Databases.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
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

    [HttpGet]
    [ApiVersion(3)]
    public object Get()
    {
      var content = _clientSettingsCache.Get(_userAccessor.User.UserId);

      // This is a plain string match against the cached Etag, so the resource is never built for
      // an unchanged entry.
      if (HttpContext.Request.Headers[HeaderNames.IfNoneMatch] == content.Etag)
        return new StatusCodeResult(StatusCodes.Status304NotModified);

      // Null properties are written out rather than omitted, date parsing is disabled, and
      // EntityValuesConverter is added as the only converter.
      var settings = new JsonSerializerSettings
      {
        DateParseHandling = DateParseHandling.None,
        NullValueHandling = NullValueHandling.Include,
        Converters = new JsonConverter[] {new EntityValuesConverter()}
      };
      return Json(V3ClientSettingsResource.Create(_uris, content.Content), settings);
    }
  }
}
