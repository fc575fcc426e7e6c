/*
 * Carries one domain name, as listed from the current forest.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;

public record ActiveDirectoryDomain(string Name);
