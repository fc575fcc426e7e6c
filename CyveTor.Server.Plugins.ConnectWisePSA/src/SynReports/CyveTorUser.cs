namespace CyveTor.Server.Plugins.ConnectWisePSA.SynReports;

/// <summary>
/// Local user recorded in sync report entries; CyveTorUserDocument mirrors it field for field.
/// </summary>
public record CyveTorUser(
    int    UserId,
    string Username);
