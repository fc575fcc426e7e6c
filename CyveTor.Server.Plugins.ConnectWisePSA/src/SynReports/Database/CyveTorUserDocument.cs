/*
 * Stored copy of a local user's id and name, converted to and from CyveTorUser field for field.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.SynReports.Database;

public record CyveTorUserDocument(int UserId, string Username)
{
    public static CyveTorUserDocument ToDocument(CyveTorUser user) => new(
        user.UserId,
        user.Username);

    public CyveTorUser FromDocument()
        => new(UserId, Username);
}
