using CyveTor.Server.Plugins.Zoom.Authentication;

namespace CyveTor.Server.Plugins.Zoom.DataAccess;

public class DataProvider(ServerAuthenticationService serverAuthenticationService, DataAccessApi dataAccessApi)
{
    /// <summary>
    /// The signed-in user's meetings; authenticates first, so a cached access token is reused while valid.
    /// </summary>
    public async Task<Meeting[]?> GetMeetings()
    {
        var credentials = await serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
        return await dataAccessApi.GetMeetings(credentials.AccessToken).ConfigureAwait(false);
    }
}
