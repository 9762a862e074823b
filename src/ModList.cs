using System.Collections.Generic;
using System.Linq;

namespace NomadModManager
{
    /// <summary>A mod as two players see it: a Nexus id where there is one.</summary>
    internal sealed class SharedMod
    {
        public int Id;                       // 0 = not from Nexus
        /// <summary>
        /// "#" and "~" keep Nexus keys and name keys apart, so an id can never collide with a name.
        /// </summary>
        public string Key => Id > 0 ? "#" + Id : "~" + ModCatalog.NameKey(Name);
        public string Version = "";
        public string Name = "";
    }

    internal static class ModList
    {
        public static List<SharedMod> Mine(ModCatalog cat)
            => cat.Mods.Where(m => !m.IsSelf && Profiles.IsOn(m))
                .Select(m => new SharedMod
                {
                    Id = m.NexusId,
                    // without a stray v
                    Version = m.Version.TrimStart('v', 'V'),
                    Name = m.Name,
                })
                .OrderBy(m => m.Name, System.StringComparer.OrdinalIgnoreCase).ToList();

        // Characters that break the format
        static string Clean(string s, int max)
            => new string((s ?? "").Where(c => c != '|' && c != '@').Take(max).ToArray());

        /// <summary>
        /// The format is "1|" followed by records "id@version@name" joined with "|". A mod without
        /// an id writes "~" and always keeps its name, cut to at least 20 characters.
        /// </summary>
        public static string Encode(List<SharedMod> mods, int maxLength = int.MaxValue)
        {
            // When the full names do not fit, cut the names back.
            int[] budgets = { 40, 20, 0 };
            for (var b = 0; b < budgets.Length; b++)
            {
                // The last pass keeps names only for mods without an id. If even that is too long,
                // the text is cut at maxLength, and Decode then drops or shortens the last
                // records.
                var i = b == budgets.Length - 1 ? 0 : budgets[b];
                var s = "1|" + string.Join("|", mods.Select(m =>
                    (m.Id > 0 ? m.Id.ToString() : "~") + "@" + Clean(m.Version, 16) +
                    (i > 0 || m.Id <= 0 ? "@" + Clean(m.Name, System.Math.Max(i, 20)) : "")).ToArray());
                if (s.Length <= maxLength || i == 0)
                    return s.Length <= maxLength ? s : s.Substring(0, maxLength);
            }
            return "1|";
        }

        /// <summary>null = not one of ours</summary>
        public static List<SharedMod> Decode(string s)
        {
            var list = new List<SharedMod>();
            // Anything without the "1|" prefix is not this format, and null tells the caller so.
            if (string.IsNullOrEmpty(s) || !s.StartsWith("1|")) return null;
            foreach (var r in s.Substring(2).Split('|'))
            {
                if (r.Length == 0) continue;
                var f = r.Split('@');
                var m = new SharedMod
                {
                    Version = f.Length > 1 ? f[1] : "",
                    Name = f.Length > 2 ? f[2] : "",
                };
                // A "~" or otherwise unparsable id leaves Id at 0, which marks the record as
                // matched by name only.
                int.TryParse(f[0], out m.Id);
                // A record with neither an id nor a name cannot be matched, so it is dropped, and so
                // is one cut off before its first "@", whose id may have lost digits.
                if ((m.Id > 0 || m.Name.Length > 0) && f.Length > 1) list.Add(m);
            }
            return list;
        }

        /// <summary>A mod list you can paste on Discord: "NMM:" + the mod list records.</summary>
        public static string ToCode(List<SharedMod> mods)
            => "NMM:" + System.Convert.ToBase64String(
                   System.Text.Encoding.UTF8.GetBytes(Encode(mods)));

        /// <returns>the mods inside a code, or null if it is not one</returns>
        public static List<SharedMod> FromCode(string code)
        {
            try
            {
                code = (code ?? "").Trim();
                // The code may sit inside a longer pasted message, so the text after "NMM:" is
                // read only up to the first character that cannot be Base64.
                var i = code.IndexOf("NMM:", System.StringComparison.Ordinal);
                if (i < 0) return null;
                var b64 = new System.Text.StringBuilder();
                foreach (var c in code.Substring(i + 4))
                {
                    if (!(char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=')) break;
                    b64.Append(c);
                }
                return Decode(System.Text.Encoding.UTF8.GetString(
                    System.Convert.FromBase64String(b64.ToString())));
            }
            catch { return null; }
        }
    }

    internal sealed class ModDiff
    {
        public readonly List<SharedMod> TheyHave = new List<SharedMod>();   // missing from you
        public readonly List<SharedMod> YouHave = new List<SharedMod>();    // missing from them
        public readonly List<(SharedMod you, SharedMod them)> Versions = new List<(SharedMod, SharedMod)>();
        public bool Same => TheyHave.Count == 0 && YouHave.Count == 0 && Versions.Count == 0;

        public static ModDiff Of(List<SharedMod> mine, List<SharedMod> theirs)
        {
            var d = new ModDiff();
            // A list can hold the same key twice; the first copy wins, because ToDictionary would
            // throw on duplicates.
            var my = mine.GroupBy(m => m.Key).ToDictionary(g => g.Key, g => g.First());
            var their = theirs.GroupBy(m => m.Key).ToDictionary(g => g.Key, g => g.First());

            foreach (var t in theirs)
            {
                // by name too, for the same mod with a Nexus id on one side only
                SharedMod m = my.TryGetValue(t.Key, out var a) ? a
                    : mine.FirstOrDefault(y => t.Name.Length > 0 &&
                           ModCatalog.NameKey(y.Name) == ModCatalog.NameKey(t.Name));
                if (m == null) d.TheyHave.Add(t);
                else if (!string.Equals(m.Version, t.Version, System.StringComparison.OrdinalIgnoreCase) &&
                         m.Version.Length > 0 && t.Version.Length > 0)
                    d.Versions.Add((m, t));
            }
            // The second pass finds your mods that they lack, matching by name again so one mod is
            // never counted both missing and extra.
            foreach (var m in mine)
            {
                SharedMod t = their.TryGetValue(m.Key, out var a) ? a
                    : theirs.FirstOrDefault(y => m.Name.Length > 0 &&
                           ModCatalog.NameKey(y.Name) == ModCatalog.NameKey(m.Name));
                if (t == null) d.YouHave.Add(m);
            }
            return d;
        }
    }
}
