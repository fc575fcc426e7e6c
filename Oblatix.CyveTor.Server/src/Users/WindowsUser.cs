using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.Users;
using ArgumentException = System.ArgumentException;

namespace Oblatix.CyveTor.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    private readonly Func<
        string,
        CancellationToken,
        Task<UserDetails>
    > _getUserDetailsBySidAsync;

    public WindowsUser(
        string securityId,
        string username,
        Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null
    )
    {
        UserKey = securityId;
        Username = username;
        _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    public string UserType => "Windows";

    public string UserKey { get; }

    public string Username { get; }

    public static WindowsUser Create(
        WindowsIdentity windowsIdentity,
        Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null
    )
    {
        if (windowsIdentity == null) throw new ArgumentNullException(nameof(windowsIdentity));
        if (windowsIdentity.User == null)
            throw new ArgumentException(
                "Cannot create anonymous windows user.",
                nameof(windowsIdentity)
            );

        return new WindowsUser(
            windowsIdentity.User.ToString(),
            windowsIdentity.Name,
            getUserDetailsBySidAsync);
    }

    public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        UserDetails result = null;
        if (_getUserDetailsBySidAsync != null)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var effectiveTimeout = timeout > TimeSpan.Zero ? timeout : Debugger.IsAttached ? TimeSpan.FromMilliseconds(-1) :
#if DEBUG
                    TimeSpan.FromMilliseconds(500);
#else
                    TimeSpan.FromSeconds(5);
#endif
                cts.CancelAfter(effectiveTimeout);

                result = await _getUserDetailsBySidAsync(UserKey, cts.Token);
            }
        }

        return result;
    }
}
