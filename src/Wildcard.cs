using System;
using System.Text.RegularExpressions;

namespace SLHook {
    internal static class Wildcard {
        /**
         * True when @a text equals @a pattern, or when the whole text fits the pattern's wildcards:
         * '*' for any run of characters (none included), '?' for exactly one; case counts.
         */
        public static bool equalsOrMatch(string text, string pattern) {
            if (text.Equals(pattern)) {
                return true;
            }

            if (pattern.IndexOfAny(new char[] { '*', '?' }) == -1) {
                return false;
            }

            string regex = Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".");
            return Regex.IsMatch(text, "\\A" + regex + "\\z", RegexOptions.Singleline);
        }
    }
}
