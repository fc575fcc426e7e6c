/*
 * Holds a group's SID and name; Users stays null unless members are requested.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;

public record ActiveDirectoryGroup(string Sid, string Name, IReadOnlyList<ActiveDirectoryUser> Users);
