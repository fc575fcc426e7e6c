/*
 * Record kept under the connectWisePsa.user settings key, pairing an identifier with an id.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

public record ConnectWiseUserDocument(string Identifier, int Id);
