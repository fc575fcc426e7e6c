/*
 * Pairs one merged settings JSON string with its quoted ETag, both fixed at construction.
 */
namespace Oblatix.CyveTor.Server.ClientSettings;

public class ClientSettingsCacheContent
{
    public string Content { get; }
    public string Etag { get; }

    public ClientSettingsCacheContent(string content, string etag)
    {
        Content = content;
        Etag = etag;
    }
}
