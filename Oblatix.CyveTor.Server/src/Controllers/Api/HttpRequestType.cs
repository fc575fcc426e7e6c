namespace Oblatix.CyveTor.Server.Controllers.Api;

/// <summary>
/// The kind of caller of a request: a desktop client or other API caller, the web app's scripts,
/// or anything else (a browser page).
/// </summary>
public enum HttpRequestType
{
    Api,
    Js,
    Other,
}
