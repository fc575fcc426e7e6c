using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// The password policy (passwordPolicy.minLength, passwordPolicy.minCharacterGroups) that every
/// password set, reset or changed and the administrator added at start must pass.
/// </summary>
public class PasswordPolicyTests
{
    private static PasswordValidator Validator(int minLength = 8, int minCharacterGroups = 3)
    {
        var settings = new GlobalAppSettings();
        settings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty
            .Update("passwordPolicy.minLength", minLength)
            .Update("passwordPolicy.minCharacterGroups", minCharacterGroups)));
        return new PasswordValidator(settings);
    }

    [Theory]
    [InlineData("Ab1!", PasswordValidatorResultType.TooShort)]
    [InlineData("abcdefgh", PasswordValidatorResultType.MissingCharacterGroups)]
    [InlineData("xxANN@example.comA1", PasswordValidatorResultType.ContainsForbiddenPattern)]
    [InlineData("Secret-Pass1", PasswordValidatorResultType.Ok)]
    public void APasswordIsCheckedAgainstLengthCharacterGroupsAndTheUsername(string password, PasswordValidatorResultType expected)
    {
        var result = Validator().Validate(password, "ann@example.com");

        Assert.Equal(expected, result.Type);
        Assert.Equal(expected == PasswordValidatorResultType.Ok, result.Success);
    }

    [Fact]
    public void APasswordLongerThan128CharactersIsRefusedAndNoForbiddenPatternMeansAnError()
    {
        Assert.Equal(PasswordValidatorResultType.TooLong, Validator().Validate(new string('a', 126) + "B1!", "ann").Type);
        Assert.Throws<ArgumentException>(() => Validator().Validate("Secret-Pass1", "", null!));
    }

    [Fact]
    public void TheMinimumsComeFromTheSettings()
    {
        Assert.True(Validator(minLength: 4, minCharacterGroups: 1).Validate("abcd", "ann").Success);
        Assert.Equal(PasswordValidatorResultType.MissingCharacterGroups, Validator(minCharacterGroups: 4).Validate("Secret-Pass", "ann").Type);
    }
}
