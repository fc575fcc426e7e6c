/// <summary>
/// Pairs a login with its connection options; Default has no credentials and disabled options.
/// </summary>
internal record ConnectionSettings(AccountCredentials Credentials, ConnectionOptions Options)
{
    public static readonly ConnectionSettings Default = new ConnectionSettings(AccountCredentials.None, new ConnectionOptions(false, null, cej.yyt(6), null));
}
