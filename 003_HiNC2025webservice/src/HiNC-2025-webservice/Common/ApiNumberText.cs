using System.Globalization;

namespace SyleMex_webservice.Common {

    /// <summary>
    /// Reading numbers as the service's requests carry them: invariant-culture
    /// literals, plus "inf" / "+inf" / "-inf" for the infinite values.
    /// </summary>
    public static class ApiNumberText {

        /// <summary>
        /// Reads an invariant-culture number, an exponent form included, or
        /// "inf" / "+inf" / "-inf" in any case. On failure the value is zero.
        /// </summary>
        public static bool TryParseDouble(string text, out double value) {
            // Null and whitespace-only text both fail here, with value zero.
            string trimmed = text?.Trim();
            if (string.IsNullOrEmpty(trimmed)) {
                value = 0.0;
                return false;
            }
            // These spellings are checked before double.TryParse because the invariant culture
            // spells infinity "Infinity", not "inf". "NaN" still parses below.
            if (trimmed.Equals("inf", System.StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("+inf", System.StringComparison.OrdinalIgnoreCase)) {
                value = double.PositiveInfinity;
                return true;
            }
            if (trimmed.Equals("-inf", System.StringComparison.OrdinalIgnoreCase)) {
                value = double.NegativeInfinity;
                return true;
            }
            // NumberStyles.Float takes a sign, a decimal point and an exponent, but no thousands
            // separator. "1.5e3" gives 1500, while "1,000" fails.
            return double.TryParse(trimmed,
                                   NumberStyles.Float,
                                   CultureInfo.InvariantCulture,
                                   out value);
        }

        /// <summary>
        /// The throwing counterpart: a FormatException when the text is not a
        /// number.
        /// </summary>
        public static double ParseDouble(string text) {
            if (!TryParseDouble(text, out double value)) {
                // The message quotes the text as given, untrimmed.
                throw new System.FormatException($"'{text}' is not a number");
            }
            return value;
        }
    }
}
