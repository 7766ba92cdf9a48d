namespace MUC.Common.NumberConverting {
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The rules for what a user dials, logs in with and sends SMS to.
    /// </summary>
    public static class Converting {
        private const string EmailAddressPattern = @"(sip:)?[\w.+-]+@([\w-]+\.)+[\w-]{2,}";
        private const string NumberCharacters = @"[\d\s\-().,;/]";

        /// <summary>
        /// True when the text is one SIP or e-mail address.
        /// </summary>
        public static bool IsValidEmailAddress(string text) {
            return !string.IsNullOrWhiteSpace(text) && Regex.IsMatch(text.Trim(), "^" + EmailAddressPattern + "$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The SIP and e-mail addresses in a text.
        /// </summary>
        public static string[] FindAllEmailAddress(string text) {
            if (string.IsNullOrEmpty(text)) {
                return new string[0];
            }
            return Regex.Matches(text, EmailAddressPattern, RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Value).ToArray();
        }

        /// <summary>
        /// The text without its SIP and e-mail addresses.
        /// </summary>
        public static string RemaningText(string text) {
            if (string.IsNullOrEmpty(text)) {
                return string.Empty;
            }
            return Regex.Replace(text, EmailAddressPattern, string.Empty, RegexOptions.IgnoreCase).Trim();
        }

        /// <summary>
        /// True when the text holds phone numbers and separators only.
        /// </summary>
        public static bool IsDestinationOnlyNumbers(string text) {
            return !string.IsNullOrWhiteSpace(text) && text.Any(char.IsDigit) && Regex.IsMatch(text, @"^(\+|" + NumberCharacters + ")+$");
        }

        /// <summary>
        /// Keeps the digits of a destination, and a leading +.
        /// </summary>
        public static string FixDialToDestinationStipAllExceptNumbers(string text) {
            if (string.IsNullOrEmpty(text)) {
                return string.Empty;
            }
            var trimmed = text.Trim();
            var digits = new string(trimmed.Where(char.IsDigit).ToArray());
            return trimmed.StartsWith("+") ? "+" + digits : digits;
        }

        /// <summary>
        /// The number as it is dialled out: separators and letters go, a leading + becomes 00; digits, * and # stay.
        /// </summary>
        public static string NormalizationRulesOut(string number) {
            if (string.IsNullOrEmpty(number)) {
                return string.Empty;
            }
            var trimmed = number.Trim();
            var dialString = new StringBuilder(trimmed.StartsWith("+") ? "00" : string.Empty);
            foreach (var c in trimmed) {
                if (char.IsDigit(c) || c == '*' || c == '#') {
                    dialString.Append(c);
                }
            }
            return dialString.ToString();
        }

        /// <summary>
        /// An SMS destination: the number as dialled out, digits only.
        /// </summary>
        public static string NormalizationSMSNumber(string number) {
            return new string(NormalizationRulesOut(number).Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// True when the number is a mobile number an SMS can go to: digits and separators with an optional
        /// leading +, of 8 to 17 digits once normalized.
        /// </summary>
        public static bool ValidateSMSNumber(string number) {
            if (string.IsNullOrWhiteSpace(number) || !Regex.IsMatch(number.Trim(), @"^\+?" + NumberCharacters + "+$")) {
                return false;
            }
            var length = NormalizationSMSNumber(number).Length;
            return length >= 8 && length <= 17;
        }
    }
}
