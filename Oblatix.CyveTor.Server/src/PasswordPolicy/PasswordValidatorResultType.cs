namespace Oblatix.CyveTor.Server.PasswordPolicy;

/// <summary>
/// Which rule a password check stopped at.
/// </summary>
public enum PasswordValidatorResultType
{
    Ok,
    TooShort,
    TooLong,
    MissingCharacterGroups,
    ContainsForbiddenPattern,
}
