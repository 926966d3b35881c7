using System.Text.RegularExpressions;

namespace SharedGUIResources.Tools
{
    public static class FormatConverter
    {
        /// <summary>
        /// Reads the last run of digits in the text as a number, ignoring the characters around
        /// it: "Addr3" gives 3 and "DIAG_01" gives 1. False when the text has no digits.
        /// </summary>
        public static bool NumberFromStringWithJunk(string text, out int value)
        {
            value = 0;
            Match match = Regex.Match(text ?? string.Empty, @"\d+(?=\D*$)");
            return match.Success && int.TryParse(match.Value, out value);
        }
    }
}
