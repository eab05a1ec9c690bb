// Stand-in for the Halide utility library: only the members the API calls.
using System.Linq;
using System.Text.RegularExpressions;

namespace Halide
{
    /// <summary>
    /// String checks, usable as Strings.HasValue(x) and as x.HasValue().
    /// </summary>
    public static class Strings
    {
        private static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        /// <summary>Not null, empty or whitespace only.</summary>
        public static bool HasValue(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>One "@" with a non-empty local part and a dotted domain, no whitespace.</summary>
        public static bool IsEmail(this string value)
        {
            return value != null && Email.IsMatch(value);
        }

        /// <summary>One or more ASCII digits and nothing else.</summary>
        public static bool IsPureNumeric(this string value)
        {
            return !string.IsNullOrEmpty(value) && value.All(c => c >= '0' && c <= '9');
        }

        /// <summary>At least 8 characters, with at least one letter and one digit.</summary>
        public static bool IsValidPasswordFormat(this string value)
        {
            return value != null && value.Length >= 8 && value.Any(char.IsLetter) && value.Any(char.IsDigit);
        }
    }
}
