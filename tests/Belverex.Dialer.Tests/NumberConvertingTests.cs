/*
 * Pins down the text rules of Converting: which strings count as a single e-mail address, and how
 * addresses are found in and cut out of a text. It also covers which strings hold only dial
 * numbers, and how numbers are stripped, normalized for dialing and for SMS, and validated as SMS
 * numbers.
 */
using MUC.Common.NumberConverting;
using Xunit;

namespace Belverex.Dialer.Tests
{
    public class NumberConvertingTests
    {
        [Theory]
        [InlineData("anna@example.com", true)]
        [InlineData(" sip:anna.berg@corp.example.com ", true)]
        [InlineData("anna@example", false)]
        [InlineData("call anna@example.com", false)]
        [InlineData("+45 12 34 56 78", false)]
        [InlineData("", false)]
        public void IsValidEmailAddress_takes_one_address_only(string text, bool expected)
        {
            Assert.Equal(expected, Converting.IsValidEmailAddress(text));
        }

        [Fact]
        public void Addresses_are_found_in_and_taken_out_of_a_text()
        {
            const string text = "Call sip:anna@example.com and bo@example.org now";

            Assert.Equal(new[] { "sip:anna@example.com", "bo@example.org" }, Converting.FindAllEmailAddress(text));
            // Each address is cut out but its neighbouring spaces stay, so double spaces remain.
            Assert.Equal("Call  and  now", Converting.RemaningText(text));
            // Null text yields an empty result rather than an exception.
            Assert.Empty(Converting.FindAllEmailAddress(null));
        }

        /// <summary>
        /// Digits mixed with spaces, +, parentheses, -, / and , ; separators pass. Separators
        /// alone, or any letter, fail.
        /// </summary>
        [Theory]
        [InlineData("+45 12 34 56 78, (030) 12-34/56; 87654321", true)]
        [InlineData("12345678", true)]
        [InlineData(" - ( ) ", false)]
        [InlineData("Meet at 12", false)]
        [InlineData("", false)]
        public void IsDestinationOnlyNumbers_takes_numbers_and_separators(string text, bool expected)
        {
            Assert.Equal(expected, Converting.IsDestinationOnlyNumbers(text));
        }

        /// <summary>
        /// Spaces, parentheses, dashes and a "Mobile:" label are all stripped, leaving only digits
        /// and a leading +.
        /// </summary>
        [Theory]
        [InlineData(" +45 (12) 34-56 78 ", "+4512345678")]
        [InlineData("Mobile: 12 34 56 78", "12345678")]
        [InlineData(null, "")]
        public void FixDialToDestination_keeps_digits_and_a_leading_plus(string text, string expected)
        {
            Assert.Equal(expected, Converting.FixDialToDestinationStipAllExceptNumbers(text));
        }

        /// <summary>
        /// A leading + becomes 00 and separators drop. * and # stay, and a + that is not in front
        /// is dropped.
        /// </summary>
        [Theory]
        [InlineData("+45 (12) 34-56 78", "004512345678")]
        [InlineData("12 34 56 78", "12345678")]
        [InlineData("*21*12345678#", "*21*12345678#")]
        [InlineData("45+12", "4512")]
        [InlineData("", "")]
        public void NormalizationRulesOut_makes_a_number_dialable(string number, string expected)
        {
            Assert.Equal(expected, Converting.NormalizationRulesOut(number));
        }

        /// <summary>
        /// For SMS, a leading + still becomes 00, but * and # are removed as well.
        /// </summary>
        [Theory]
        [InlineData("+45 12 34 56 78", "004512345678")]
        [InlineData("*21*12345678#", "2112345678")]
        public void NormalizationSMSNumber_gives_digits_only(string number, string expected)
        {
            Assert.Equal(expected, Converting.NormalizationSMSNumber(number));
        }

        /// <summary>
        /// Seven digits fall short, and +45 followed by 17 more digits is over the limit. A letter
        /// or an inner + fails, as does blank text.
        /// </summary>
        [Theory]
        [InlineData("+45 12 34 56 78", true)]
        [InlineData("12345678", true)]
        [InlineData("1234567", false)]
        [InlineData("+45 12345678901234567", false)]
        [InlineData("1234567a8", false)]
        [InlineData("12+345678", false)]
        [InlineData(" ", false)]
        public void ValidateSMSNumber_takes_8_to_17_digits(string number, bool expected)
        {
            Assert.Equal(expected, Converting.ValidateSMSNumber(number));
        }
    }
}
