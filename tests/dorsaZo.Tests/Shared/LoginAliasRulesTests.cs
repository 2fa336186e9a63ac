/*
 * Pins the login alias rules. Normalize followed by Validate accepts an optional alias of 3 to 20
 * allowed characters that does not look like a phone number. IsPhone recognises a ten-digit local
 * number starting with 03, with or without +261. Digits keeps only digits and turns +261 into a
 * leading 0.
 */
using dorsaZo.Shared;

namespace dorsaZo.Tests.Shared;

public class LoginAliasRulesTests
{
    // Callers (register, onboarding) always validate the normalized form.
    [Theory]
    [InlineData(null, null)]                      // the alias is optional
    [InlineData("  Jean.D_1-x ", null)]           // trimmed and lowercased first
    [InlineData("abc", null)]
    [InlineData("ab", "entre 3 et 20")]
    [InlineData("abcdefghijklmnopqrstu", "entre 3 et 20")]
    [InlineData("jean dupont", "ne peut contenir")]
    [InlineData("jean@x", "ne peut contenir")]
    [InlineData("0123456789", "ressemble à un numéro")] // any 0 + 9 digits, not only 03
    public void Validate_NormalizedAlias(string? raw, string? expectedError)
    {
        // The padded, mixed-case input passes here only because Normalize trims and lowercases it
        // before Validate sees it.
        var error = LoginAliasRules.Validate(LoginAliasRules.Normalize(raw));

        // A null expectation means no error at all. Otherwise only a fragment of the French
        // message is matched, so the wording around it can change without breaking the test.
        if (expectedError is null) Assert.Null(error);
        else Assert.Contains(expectedError, error);
    }

    [Theory]
    [InlineData("034 12 345 67", true)]
    [InlineData("+261 34 12 345 67", true)]
    [InlineData("0241234567", false)]
    [InlineData("03412345678", false)]
    [InlineData("jean.d", false)]
    public void IsPhone_TenLocalDigitsStartingWith03(string value, bool expected)
    {
        Assert.Equal(expected, LoginAliasRules.IsPhone(value));
    }

    [Theory]
    [InlineData("+261 34 00 000 00", "0340000000")]
    [InlineData("(034) 00-000", "03400000")]
    [InlineData(null, "")]
    public void Digits_KeepsDigitsAndRewrites261Prefix(string? value, string expected)
    {
        Assert.Equal(expected, LoginAliasRules.Digits(value));
    }
}
