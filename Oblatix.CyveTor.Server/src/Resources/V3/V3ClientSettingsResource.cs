/*
 * Returns the client settings string unchanged, with a self link to the client settings URI.
 */
using Oblatix.CyveTor.Server.Links;

namespace Oblatix.CyveTor.Server.Resources.V3
{
    public class V3ClientSettingsResource
    {
        public string Settings { get; set; }
        public V3Link[] Links { get; set; }

        public static V3ClientSettingsResource Create(IUris uris,
            string publishSettings)
        {
            var resource = new V3ClientSettingsResource();
            resource.Links = [V3Link.Create("self", uris.ClientSettings())];
            resource.Settings = publishSettings;

            return resource;
        }
    }
}
