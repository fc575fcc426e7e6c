namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// Whether the user name and password a client deployment was set up with can sign in.
/// </summary>
public enum ClientValidStatus
{
    Invalid,
    Ok,
    UserDisabled,
    WrongUsernameOrPassword
}
