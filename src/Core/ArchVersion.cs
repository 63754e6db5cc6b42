/*
 * Orders version strings by SemVer precedence and returns null when either string does not match
 * the pattern. Newer builds on Compare. The constants identify this build and client.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Arch.Core
{
    public static class ArchVersion
    {
        public const string Version = "2.1.0";
        public const int Contract = 2;
        public const string Program = "revit";
        // SemVer 2.0 ordering. null for anything out of contract.
        private static readonly Regex SemVer = new Regex(@"\A(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Leading zeros are rejected and build metadata after "+" is ignored, so "1.0.0+a" equals
        /// "1.0.0+b". "1.2.3" against "1.10.0" gives -1, because the numbers are compared as
        /// integers, not text.
        /// </summary>
        public static int? Compare(string a, string b)
        {
            var left = SemVer.Match((a ?? "").Trim());
            var right = SemVer.Match((b ?? "").Trim());
            if (!left.Success || !right.Success) return null;
            for (int i = 1; i <= 3; i++)
            {
                long x = long.Parse(left.Groups[i].Value), y = long.Parse(right.Groups[i].Value);
                if (x != y) return x < y ? -1 : 1;
            }
            var leftPre = left.Groups[4].Success ? left.Groups[4].Value : null;
            var rightPre = right.Groups[4].Success ? right.Groups[4].Value : null;
            if (leftPre == null && rightPre == null) return 0;
            // A release outranks any pre-release of the same number, so "1.0.0-alpha" is lower
            // than "1.0.0".
            if (leftPre == null) return 1; if (rightPre == null) return -1;
            var leftIds = leftPre.Split('.'); var rightIds = rightPre.Split('.');
            for (int i = 0; i < Math.Min(leftIds.Length, rightIds.Length); i++)
            {
                // Numeric identifiers compare as numbers and rank below alphanumeric ones, which
                // compare by ordinal. "alpha.2" is lower than "alpha.10", and "1" is lower than
                // "beta".
                bool xn = leftIds[i].All(char.IsDigit); bool yn = rightIds[i].All(char.IsDigit);
                int order = xn && yn ? long.Parse(leftIds[i]).CompareTo(long.Parse(rightIds[i]))
                          : xn ? -1 : yn ? 1 : string.CompareOrdinal(leftIds[i], rightIds[i]);
                if (order != 0) return order < 0 ? -1 : 1;
            }
            // When all shared identifiers are equal, the longer list is higher, so "alpha" is
            // lower than "alpha.1".
            return leftIds.Length.CompareTo(rightIds.Length);
        }
        public static bool Newer(string installed, string other)
        {
            // Compare returns null for a malformed version, so that version never counts as newer.
            return Compare(installed, other) == -1;
        }
    }
}
