/*
 * Outcome of a password check: the success flag, message and result type are set once in the
 * constructor and are read-only outside the class.
 */
namespace Oblatix.CyveTor.Server.PasswordPolicy;

public class PasswordValidatorResult
{
    public bool Success { get; private set; }
    public string Message { get; private set; }
    public PasswordValidatorResultType Type { get; private set; }

    public PasswordValidatorResult(bool success, string message, PasswordValidatorResultType type)
    {
        Success = success;
        Message = message;
        Type = type;
    }
}
