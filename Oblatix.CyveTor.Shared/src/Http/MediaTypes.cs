namespace Oblatix.CyveTor.Shared.Http;

public static class MediaTypes
{
    public const string ApplicationJson = "application/json";
    public const string ApplicationXml = "application/xml";
    public const string ApplicationOctetStream = "application/octet-stream";
    public const string ImagePng = "image/png";
    public const string ImageJpeg = "image/jpeg";
    public const string TextHtml = "text/html";
    public const string TextPlain = "text/plain";
}
