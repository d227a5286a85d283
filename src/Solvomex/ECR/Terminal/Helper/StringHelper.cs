/*
 * Masks sensitive text for logging and checks references against an allowed character set.
 */
using System.Text.RegularExpressions;

namespace Solvomex.ECR.Terminal.Helper
{
    internal static class StringHelper
    {
        /// <summary>
        /// Replaces all but the last charactersToShowAtEnd characters with '*', so "12345678" with
        /// 4 gives "****5678". Null becomes empty, and a count above the length shows the whole
        /// string.
        /// </summary>
        public static string MaskInput(string input, int charactersToShowAtEnd)
        {
            if (string.IsNullOrEmpty(input))
            {
                input = "";
            }

            if (input.Length < charactersToShowAtEnd)
            {
                charactersToShowAtEnd = input.Length;
            }

            string visibleSection = input.Substring(input.Length - charactersToShowAtEnd);
            return string.Format("{0}{1}", "".PadLeft(input.Length - charactersToShowAtEnd, '*'), visibleSection);
        }

        public static bool CheckReference(string reference)
        {
            // Accepts zero to twenty letters, digits, spaces or listed punctuation, so an empty
            // reference passes.
            return Regex.IsMatch(reference, "^[a-zA-Z0-9\\-_+*#.()/%!\"$\\\\/=?:,;\\{\\[\\]}~<>| ]{0,20}$");
        }
    }
}
