/*
 * Checks the OTP SMS helpers. Build writes a message that quotes TtlMinutes, and TryExtractCode
 * reads the code back out of it. TryExtractCode wants four to six digits after the word code, in
 * any case. IsExpectedSender accepts the sender id alone or followed by ASCII digits.
 * NormalizePhone maps international and local forms of a number to the same string.
 */
using dorsaZo.Shared;

namespace dorsaZo.Tests.Shared;

public class OtpSmsTests
{
    [Fact]
    public void Build_QuotesTtl_AndItsCodeIsExtractedBack()
    {
        var sms = OtpSms.Build("4821");

        Assert.Contains($"Valable {OtpSms.TtlMinutes} minutes", sms);
        // Feeding Build's own output into TryExtractCode keeps the two in step: a change to the
        // message text that hides the code from the extractor fails here.
        Assert.Equal("4821", OtpSms.TryExtractCode(sms));
    }

    [Theory]
    [InlineData("Votre CODE: 123456", "123456")]
    [InlineData("code-98765", "98765")]
    [InlineData("votre code est 123", null)]
    [InlineData("   ", null)]
    public void TryExtractCode_FourToSixDigitsAfterCode(string body, string? expected)
    {
        Assert.Equal(expected, OtpSms.TryExtractCode(body));
    }

    [Theory]
    [InlineData("CYMEVO", true)]
    [InlineData("cymevo-63977", true)]  // operator's numeric suffix, punctuation dropped
    [InlineData("CYMEVOX", false)]      // a letter suffix could be another sender
    [InlineData("XCYMEVO", false)]
    [InlineData("CYMEVO١٢", false)]     // non-ASCII digits are not a suffix
    [InlineData(null, false)]
    public void IsExpectedSender_SenderIdWithOptionalDigitSuffix(string? address, bool expected)
    {
        Assert.Equal(expected, OtpSms.IsExpectedSender(address));
    }

    [Theory]
    [InlineData("+261 34 12 345 67", "0341234567")]
    [InlineData("034 12 345 67", "0341234567")]
    public void NormalizePhone_InternationalAndLocalMeet(string phone, string expected)
    {
        Assert.Equal(expected, OtpSms.NormalizePhone(phone));
    }
}
