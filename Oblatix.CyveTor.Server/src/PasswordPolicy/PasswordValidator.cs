/*
 * Checks a candidate password against a minimum length and a minimum character-group count, both
 * read from a fresh settings snapshot on each call, plus a fixed 128-character ceiling. Validate
 * runs its checks in a fixed order (length floor, length ceiling, character groups, forbidden
 * patterns) and returns at the first failure, so a result reports only one problem. Each outcome
 * is a PasswordValidatorResult that pairs a result type with a message from one of the private
 * builders.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.PasswordPolicy;

public class PasswordValidator
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly int _maxPasswordLength;

    public PasswordValidator(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
        _maxPasswordLength = 128;
    }

    public PasswordValidatorResult Validate(string password, params string[] forbiddenPatterns)
    {
        // Callers must pass at least one non-empty pattern. An array holding only nulls or empty
        // strings throws instead of returning a failed result.
        if (forbiddenPatterns == null ||
            forbiddenPatterns.Length == 0 ||
            forbiddenPatterns.All(string.IsNullOrEmpty))
        {
            throw new ArgumentException("At least one non empty forbidden pattern is required.");
        }

        var snapshot = _globalAppSettings.GetSnapshot();

        var minLength = snapshot.GetPasswordPolicyMinLength();
        var minCharacterGroups = snapshot.GetPasswordPolicyMinCharacterGroups();

        // A null password counts as too short rather than throwing.
        if (password is null || password.Length < minLength)
        {
            return new PasswordValidatorResult(
                false,
                GetDefaultPasswordLengthMessage(minLength),
                PasswordValidatorResultType.TooShort);
        }

        if (password.Length > _maxPasswordLength)
        {
            return new PasswordValidatorResult(
                false,
                GetDefaultPasswordToLongMessage(),
                PasswordValidatorResultType.TooLong);
        }

        // Four groups are counted, each at most once: lowercase, uppercase, anything that is
        // neither letter nor digit, and digit. For example, "abC1" scores 3, so it fails when the
        // minimum is 4.
        var groupCount = 0;
        if (password.Any(char.IsLower))
        {
            groupCount++;
        }

        if (password.Any(char.IsUpper))
        {
            groupCount++;
        }

        // Whitespace counts as a special character here, since any non-letter, non-digit character
        // qualifies.
        if (password.Any(c => !char.IsLetterOrDigit(c)))
        {
            groupCount++;
        }

        if (password.Any(char.IsDigit))
        {
            groupCount++;
        }

        if (groupCount < minCharacterGroups)
        {
            return new PasswordValidatorResult(
                false,
                GetDefaultMissingCharacterGroupsMessage(minCharacterGroups),
                PasswordValidatorResultType.MissingCharacterGroups);
        }

        // Empty entries are skipped, and matching is a case-insensitive substring search. A
        // pattern "bob" therefore rejects "xBOBx1!".
        if (forbiddenPatterns
            .Where(fp => !string.IsNullOrEmpty(fp))
            .Any(fp => password.IndexOf(fp, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            return new PasswordValidatorResult(
                false,
                GetDefaultForbiddenPatternMessage(),
                PasswordValidatorResultType.ContainsForbiddenPattern);
        }

        return new PasswordValidatorResult(
            true,
            GetDefaultOkMessage(),
            PasswordValidatorResultType.Ok);
    }

    private string GetDefaultPasswordToLongMessage()
    {
        return $"Password must not be longer than {_maxPasswordLength} characters.";
    }

    private string GetDefaultOkMessage()
    {
        return "OK.";
    }

    private string GetDefaultPasswordLengthMessage(int minPasswordLength)
    {
        return $"Password must be at least {minPasswordLength} characters long.";
    }

    private string GetDefaultMissingCharacterGroupsMessage(int minPasswordCharacterGroups)
    {
        // A minimum of 4 produces "all", while any other value produces, for example, "at least 3
        // ".
        return $"Password must contain {(minPasswordCharacterGroups == 4 ? "all " : $"at least {minPasswordCharacterGroups} ")}of the following character groups: lowercase, uppercase, number, special character.";
    }

    private string GetDefaultForbiddenPatternMessage()
    {
        return "Password must not contain username.";
    }
}
