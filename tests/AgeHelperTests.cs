using System;
using Xunit;

namespace Solvomex.ECR.Terminal.Tests
{
    /// <summary>
    /// Age check helpers: the hex answer of TLV tag 1F6C and the age code sent with an age check.
    /// </summary>
    public class AgeHelperTests
    {
        [Theory]
        [InlineData("0x01", AgeVerificationAnswer.MIN_AGE_REACHED)]
        [InlineData("0X03", AgeVerificationAnswer.VERIFICATION_NOT_SUPPORTED)]
        [InlineData("00", AgeVerificationAnswer.MIN_AGE_NOT_REACHED)]
        [InlineData("", AgeVerificationAnswer.NONE)]
        [InlineData(null, AgeVerificationAnswer.NONE)]
        public void FromHexValue_ReadsTerminalAnswer(string hex, AgeVerificationAnswer expected)
        {
            Assert.Equal(expected, AgeVerificationAnswerExtensions.FromHexValue(hex));
        }

        [Fact]
        public void FromHexValue_RejectsUnparsableAndUndefinedValues()
        {
            var bad = Assert.Throws<ArgumentException>(() => AgeVerificationAnswerExtensions.FromHexValue("0xZZ"));
            Assert.Equal("Invalid hex value: ZZ", bad.Message);
            // Only one prefix is removed, so the second one makes the text unparsable.
            Assert.Throws<ArgumentException>(() => AgeVerificationAnswerExtensions.FromHexValue("0x0x01"));
            var unknown = Assert.Throws<ArgumentException>(() => AgeVerificationAnswerExtensions.FromHexValue("0x07"));
            Assert.Equal("Unknown value: 07", unknown.Message);
        }

        [Fact]
        public void HexStringAndDescription_RoundTripEveryAnswer()
        {
            Assert.Equal("0x02", AgeVerificationAnswerExtensions.ToHexString(AgeVerificationAnswer.CARD_NOT_SUPPORTED));
            // NONE is -1; X2 does not truncate, so it prints all eight digits and still parses back.
            Assert.Equal("0xFFFFFFFF", AgeVerificationAnswerExtensions.ToHexString(AgeVerificationAnswer.NONE));
            foreach (AgeVerificationAnswer a in Enum.GetValues(typeof(AgeVerificationAnswer)))
            {
                Assert.Equal(a, AgeVerificationAnswerExtensions.FromHexValue(AgeVerificationAnswerExtensions.ToHexString(a)));
            }

            Assert.Equal("0x01 - Minimum age reached", AgeVerificationAnswer.MIN_AGE_REACHED.GetDescription());
            Assert.Equal("0x00 - Minimum age not reached", AgeVerificationAnswer.MIN_AGE_NOT_REACHED.GetDescription());
            Assert.Equal("", AgeVerificationAnswer.NONE.GetDescription());
        }

        /// <summary>
        /// ZVTClient sends int.Parse(ToOctalString(tag).Substring(2, 2)) as the age: the decimal
        /// text of 0x76 (118) and 0x74 (116) with a leading zero gives "0118" and "0116".
        /// </summary>
        [Theory]
        [InlineData(AgeTags.EIGHTEEN, "0118", 18)]
        [InlineData(AgeTags.SIXTEEN, "0116", 16)]
        public void ToOctalString_GivesTheAgeTheClientSends(AgeTags tag, string text, int age)
        {
            string s = AgeTagsHelper.ToOctalString(tag);
            Assert.Equal(text, s);
            Assert.Equal(age, int.Parse(s.Substring(2, 2)));
        }

        [Fact]
        public void ToOctalString_IsDecimalDespiteItsName()
        {
            Assert.Equal("016385", AgeTagsHelper.ToOctalString(AgeTags.AGE_VERIFICATION));
            Assert.Equal("00", AgeTagsHelper.ToOctalString(AgeTags.NONE));
        }
    }
}
