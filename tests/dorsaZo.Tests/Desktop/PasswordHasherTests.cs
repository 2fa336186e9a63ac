/*
 * Checks that VerifyPin accepts a PIN hash only when both the hash input and the salt match those
 * used to store it.
 */
using dorsaZo.Desktop.Services;

namespace dorsaZo.Tests.Desktop;

public class PasswordHasherTests
{
    [Theory]
    [InlineData("pin-hash", true, true)]
    [InlineData("other-hash", true, false)] // wrong PIN
    [InlineData("pin-hash", false, false)]  // same PIN under another account's salt
    public void VerifyPin_NeedsSamePinAndSalt(string input, bool sameSalt, bool expected)
    {
        var salt = PasswordHasher.GenerateSalt();
        var stored = PasswordHasher.HashPin("pin-hash", salt);

        Assert.Equal(expected, PasswordHasher.VerifyPin(input, stored, sameSalt ? salt : PasswordHasher.GenerateSalt()));
    }
}
