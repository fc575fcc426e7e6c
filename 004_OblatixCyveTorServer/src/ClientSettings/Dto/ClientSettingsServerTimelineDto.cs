/*
 * A published timeline entry: a schema name and its home, where DefaultHome holds "device".
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto
{
    public class ClientSettingsServerTimelineDto
    {
        public static readonly string DefaultHome = "device";

        public string SchemaName { get; set; }
        public string Home { get; set; }
    }
}
