/*
 * Holds the user mapping results plus the CyveTor and ConnectWise user options offered for
 * mapping.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

public record UserMapperData(
    MapperResult[] MappedUsers,
    MapperOption[] CyveTorUsers,
    MapperOption[] ConnectWiseUsers);
