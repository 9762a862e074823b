using System;
using System.Collections.Generic;

namespace NomadModManager
{
    /// <summary>
    /// Compares the version strings mod authors actually write.
    /// Handles a leading "v", dotted numeric parts, suffixes "a"/"b"/"rc"/"hotfix"
    /// /"patch", preview words like "alpha"/"beta"/"dev"/"pre"/"snapshot"/"nightly",
    /// and pre release parts after a dash or plus.
    /// Returns &lt; 0 when <paramref name="a"/> is older than <paramref name="b"/>.
    /// </summary>
    public static class ModVersion
    {
        /// <summary>One version split into numbers, a letter part and a stage (pre-release) part.</summary>
        private sealed class Parsed
        {
            /// <summary>
            /// Dot, underscore and comma separated parts in order; a missing trailing part compares
            /// as 0, so "1.2" equals "1.2.0".
            /// </summary>
            public readonly List<long> Numbers = new List<long>();
            /// <summary>
            /// Compared after the numbers and before the stage, so "1.2b" is newer than "1.2a rc"
            /// but older than "1.2.1a".
            /// </summary>
            public int Letter;          // 1='a', 2='b', 26='z'; missing letter part is just missing (3a beats 3)
            /// <summary>
            /// Patch and fix rank above final, so "1.2-hotfix" is newer than "1.2", while every
            /// preview word ranks below it.
            /// </summary>
            public int Stage = 5;       // 5=final, 4=rc, 3=dev/preview, 2=beta, 1=alpha, 6=patch/fix
            /// <summary>
            /// Only set when the stage is not final; "1.4.0-beta.2" gives 2 and breaks ties between
            /// equal stages.
            /// </summary>
            public long StageNumber;
        }


        /// <summary>Negative: <paramref name="a"/> is older.  Zero: same.  Positive: newer.</summary>
        public static int Compare(string a, string b)
        {
            // An unreadable version compares as equal, so callers that must tell "not a version"
            // apart from "same" use TryCompare.
            return TryCompare(a, b) ?? 0;
        }


        /// <summary>Like <see cref="Compare"/>, but null when either string is not a version at all.</summary>
        public static int? TryCompare(string a, string b)
        {
            Parsed pa = Parse(a);
            Parsed pb = Parse(b);
            if (pa == null || pb == null)
            {
                return null;
            }

            // Compares up to the longer list and pads the shorter with zeros: "1.10" against
            // "1.9.5" compares 10 with 9 and returns 1.
            int n = Math.Max(pa.Numbers.Count, pb.Numbers.Count);
            for (int i = 0; i < n; i++)
            {
                long x = i < pa.Numbers.Count ? pa.Numbers[i] : 0;
                long y = i < pb.Numbers.Count ? pb.Numbers[i] : 0;
                if (x != y)
                {
                    return x < y ? -1 : 1;
                }
            }

            // The letter is 0 when absent, so "3" is older than "3a" when the numbers match.
            if (pa.Letter != pb.Letter)
            {
                return pa.Letter < pb.Letter ? -1 : 1;
            }
            if (pa.Stage != pb.Stage)
            {
                return pa.Stage < pb.Stage ? -1 : 1;
            }
            if (pa.StageNumber != pb.StageNumber)
            {
                return pa.StageNumber < pb.StageNumber ? -1 : 1;
            }
            return 0;
        }


        /// <summary><paramref name="latest"/> is newer than <paramref name="current"/>.</summary>
        public static bool IsNewer(string latest, string current)
        {
            // A null result from an unreadable version lifts to false, so an unparseable "latest"
            // never counts as newer.
            return TryCompare(latest, current) > 0;
        }


        /// <summary>The two versions are equal. Unlike string equality, "1.10" equals "v1.10.0".</summary>
        public static bool Same(string a, string b)
        {
            // Null from either side is not equal to 0, so two unreadable strings are never the
            // same.
            return TryCompare(a, b) == 0;
        }


        /// <summary>Drops a leading "v"/"V" (and the word "version" some sites put in front of it).</summary>
        public static string Clean(string v)
        {
            v = (v ?? "").Trim();
            // "Version 2.19.1": some mod sites put the word in front of the number.
            if (v.StartsWith("version", StringComparison.OrdinalIgnoreCase))
            {
                // Seven is the length of "version"; the remainder, such as " v2.19.1", is trimmed
                // and then has its "v" dropped below.
                v = v.Substring(7).Trim();
            }
            // The digit check keeps words such as "very" intact, so they still fail to parse
            // instead of losing their first letter.
            if (v.Length > 1 && (v[0] == 'v' || v[0] == 'V') && char.IsDigit(v[1]))
            {
                v = v.Substring(1);
            }
            return v;
        }


        /// <summary>
        /// Splits a version string into its numbers, its letter part and its pre-release
        /// stage. Null when the string holds no version at all.
        ///
        /// Stage 5 is the final release, 4 is a release candidate, 3 a dev/preview build,
        /// 2 a beta, 1 an alpha
        /// </summary>
        private static Parsed Parse(string s)
        {
            // Lowercased so the stage table and the letter arithmetic only need to handle 'a' to
            // 'z'.
            s = Clean(s).ToLowerInvariant();
            if (s.Length == 0 || !char.IsDigit(s[0]))
            {
                return null;
            }

            Parsed p = new Parsed();
            int i = 0;
            // Numeric parts separated by dots, e.g. the 1.2.3 of "1.2.3b4".
            while (i < s.Length)
            {
                int start = i;
                long v = 0;
                // At most 15 digits per part, which keeps the long from overflowing; a longer run
                // ends the part and the extra digits fall into the rest.
                while (i < s.Length && char.IsDigit(s[i]) && i - start < 15)
                {
                    v = v * 10 + (s[i] - '0');
                    i++;
                }
                if (i == start)
                {
                    break;  // no digits here: not a numeric part
                }
                p.Numbers.Add(v);
                // A separator counts only when a digit follows, so "1.2." stops at "1.2" and the
                // trailing dot is left for the tag scan.
                if (i + 1 < s.Length && (s[i] == '.' || s[i] == '_' || s[i] == ',') && char.IsDigit(s[i + 1]))
                {
                    i++;
                    continue;
                }
                break;
            }
            if (p.Numbers.Count == 0)
            {
                return null;
            }

            string rest = s.Substring(i);

            // Suffix names the stage; the letter directly after the numbers is the letter part.
            if (rest.Length > 0 && char.IsLetter(rest[0]))
            {
                // "1.2.3final": a longer letter string is a full word,
                // not a letter part. Keep it going to the stage table, as "1.2.3b4" does with a
                // stage letter and its number
                if (!(rest.Length > 1 && (char.IsLetter(rest[1]) || char.IsDigit(rest[1]) && (rest[0] == 'a' || rest[0] == 'b'))))
                {
                    // Gives 'a'=1 and 'z'=26; a non-Latin letter can fall outside that range, and
                    // the value is compared just the same.
                    p.Letter = rest[0] - 'a' + 1;
                    rest = rest.Substring(1);
                }
            }

            // Only the first letter run after the numbers counts: in "1.0-beta-rc" the tag is
            // "beta".
            string tag = "";
            for (i = 0; i < rest.Length; i++)
            {
                // Skip separators, hyphens and + between the number and the tag.
                if (!char.IsLetter(rest[i]))
                {
                    continue;
                }
                while (i < rest.Length && char.IsLetter(rest[i]))
                {
                    tag += rest[i++];
                }
                break;
            }

            int stage;
            switch (tag)
            {
                case "a":
                case "alpha":
                    stage = 1;
                    break;

                case "b":
                case "beta":
                    stage = 2;
                    break;

                case "preview":
                case "pre":
                case "dev":
                case "wip":
                case "nightly":
                case "test":
                case "experimental":
                case "snapshot":
                    stage = 3;
                    break;

                case "rc":
                    stage = 4;
                    break;

                case "patch":
                case "hotfix":
                case "fix":
                    stage = 6;
                    break;

                default:
                    // An unknown word such as "final" or "release" leaves the version final, with
                    // no stage number.
                    stage = 5;
                    break;
            }
            p.Stage = stage;

            // What is left after the tag: "1.2.0rc1", "1.17.1-alpha.10" or "1.4.0-beta.2".
            if (stage != 5)
            {
                long sn = 0;
                // Skips the "." or "-" between the tag and its number, stopping at a letter, so
                // "rc.x" leaves the number at 0.
                while (i < rest.Length && !char.IsDigit(rest[i]) && !char.IsLetter(rest[i]))
                {
                    i++;
                }
                // Stops taking digits once the value reaches a million, so a huge run cannot
                // overflow.
                while (i < rest.Length && char.IsDigit(rest[i]) && sn < 1000000)
                {
                    sn = sn * 10 + (rest[i++] - '0');
                }
                p.StageNumber = sn;
            }

            return p;
        }
    }
}
