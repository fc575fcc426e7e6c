namespace Oblatix.CyveTor.Server.Controllers.Api;

/// <summary>
/// What a request asks for: the client API, a script file, or anything else.
/// </summary>
public enum HttpRequestType
{
    Api,
    Js,
    Other
}
