/// <summary>
/// Holds a login that is either the default kind, with no user name or password, or a user-name and
/// password pair, and converts it to and from one string. Serialize writes a fixed marker for the
/// default kind, or the name and password joined by a separator. Parse maps a matching marker
/// string to the default kind and splits any other string into name and password.
/// </summary>
internal record AccountCredentials(AccountCredentialsType Type, string UserName, string Password)
{
    public static readonly AccountCredentials None = new AccountCredentials(AccountCredentialsType.Default, null, null);

    /// <summary>
    /// The property is re-declared so the record exposes the trimmed name rather than the raw
    /// argument; null stays null.
    /// </summary>
    public string UserName { get; } = UserName != null ? UserName.Trim() : null;

    public string Password { get; } = Password != null ? Password.Trim() : null;

    public static AccountCredentials CreateUserPassword(string userName, string password)
    {
        return new AccountCredentials(AccountCredentialsType.UserPassword, userName, password);
    }

    public string Serialize()
    {
        if (Type == AccountCredentialsType.Default)
        {
            return ceg.yyn(18473);
        }
        if (Type == AccountCredentialsType.UserPassword)
        {
            if (!string.IsNullOrEmpty(UserName))
            {
                if (!string.IsNullOrEmpty(Password))
                {
                    return UserName + ceg.yyn(18515) + Password;
                }
            }
        }
        // Returned for a user-password login that lacks a name or a password, and for any other
        // Type value.
        return string.Empty;
    }

    public static AccountCredentials Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // Blank or whitespace-only input gives null, not the default login.
            return null;
        }
        if (value == ceg.yyn(18513))
        {
            return new AccountCredentials(AccountCredentialsType.Default, null, null);
        }
        string[] parts = value.Split(ceg.yyn(18523), System.StringSplitOptions.None);
        // Only the first two pieces are used; any further pieces are dropped.
        return new AccountCredentials(AccountCredentialsType.UserPassword, parts[0], parts[1]);
    }
}
