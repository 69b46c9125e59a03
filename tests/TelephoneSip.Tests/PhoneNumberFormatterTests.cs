/*
 * Pins PhoneNumberFormatter's conversions between the forms of a number: the displayed text, the
 * dial string, the comparison key and the normalised international form.
 */
using TelephoneSip.Core;
using Xunit;

namespace TelephoneSip.Tests;

public sealed class PhoneNumberFormatterTests
{
    [Theory]
    [InlineData("+33699999999", "06 99 99 99 99")]
    [InlineData("0033699999999", "06 99 99 99 99")]
    [InlineData("+442079460000", "+44 20 7946 0000")]
    [InlineData("anonymous", PhoneNumberFormatter.Hidden)]
    [InlineData("", PhoneNumberFormatter.Hidden)]
    [InlineData("accueil", "accueil")]
    public void FormatShowsFrenchNumbersNationallyAndOthersInternationally(string raw, string expected)
        => Assert.Equal(expected, PhoneNumberFormatter.Format(raw));

    [Fact]
    public void DialStringKeepsServiceCodesAndRejectsLetters()
    {
        // Spaces, dots and dashes are removed, and + becomes 00. Service codes with * and # pass
        // through. Letters, or a single digit, give null along with an error.
        Assert.Equal("0033699999999", PhoneNumberFormatter.ToDialString("+33 6 99.99-99 99", out var error));
        Assert.Null(error);
        Assert.Equal("*21#", PhoneNumberFormatter.ToDialString("*21#", out _));
        Assert.Null(PhoneNumberFormatter.ToDialString("06 99 AB", out error));
        Assert.NotNull(error);
        Assert.Null(PhoneNumberFormatter.ToDialString("1", out error));
        Assert.NotNull(error);
    }

    [Fact]
    public void KeyAndNormalizeJoinTheWaysANumberIsWritten()
    {
        Assert.Equal("0699999999", PhoneNumberFormatter.ToKey("+33 6 99 99 99 99"));
        Assert.Equal(PhoneNumberFormatter.ToKey("06 99 99 99 99"), PhoneNumberFormatter.ToKey("0033699999999"));
        // A non-French number keeps a 00 prefix in its key, while a French number becomes its
        // national 0 form.
        Assert.Equal("0044207946", PhoneNumberFormatter.ToKey("+44207946"));
        // Normalize returns the +33 international form, and null for a number too short to be
        // valid.
        Assert.Equal("+33699999999", PhoneNumberFormatter.Normalize("06 99 99 99 99"));
        Assert.Null(PhoneNumberFormatter.Normalize("12"));
    }
}
