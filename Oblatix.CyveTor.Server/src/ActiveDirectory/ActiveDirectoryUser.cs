/*
 * Describes one member user, with the user principal name stored as Username.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;

public record ActiveDirectoryUser(string Sid, string Name, string Username);
