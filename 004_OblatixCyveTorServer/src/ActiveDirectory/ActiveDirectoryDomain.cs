/*
 * Immutable record carrying a single domain name, compared by value.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;
public record ActiveDirectoryDomain(string Name);
