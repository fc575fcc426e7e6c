using System.Net.Mime;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Net.Http.Headers;
using Oblatix.CyveTor.Server.Controllers.Api;

namespace Oblatix.CyveTor.Server.Web;

/// <summary>
/// The current HTTP request as <see cref="IWebRequest"/>, read from the request of the scope's
/// HTTP context; the API version starts as the one the request asks for (Content-Type, then
/// Accept, else the default).
/// </summary>
public class WebRequest : IWebRequest
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private int? _apiVersion;

    public WebRequest(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    private HttpRequest? Request => _httpContextAccessor.HttpContext?.Request;

    public Uri? Url => Request == null ? null : new Uri(Request.GetDisplayUrl());

    public string? ClientAddress => _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString();

    public ContentType[]? AcceptTypes => Request?.Headers[HeaderNames.Accept]
        .SelectMany(h => (h ?? "").Split(','))
        .Select(t => t.Trim())
        .Where(t => t.Length > 0)
        .Select(TryParseContentType)
        .OfType<ContentType>()
        .ToArray();

    public int ApiVersion
    {
        get => _apiVersion ?? Request?.GetApiVersionOrDefault() ?? ApiHelper.DefaultApiVersion;
        set => _apiVersion = value;
    }

    public string? UserHostName => Request?.Host.Value;

    public string PathBase => Request?.PathBase.Value ?? "";

    private static ContentType? TryParseContentType(string value)
    {
        try
        {
            return new ContentType(value);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
