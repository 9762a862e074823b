/*
 * Reads BepInEx's LogOutput.log and turns its lines into StartupProblem records, grouped under a
 * key made from the plugin or log source name. Refresh rereads the file only when its write time
 * or size has changed, and Parse then rebuilds the whole table from scratch. Parse pairs each
 * headed line with up to 39 following unheaded lines. It matches BepInEx's own messages by their
 * wording and sends other Error and Fatal lines through ErrorProblem, which looks for missing
 * Unity members. Add files each record under ModCatalog.NameKey and drops repeats, and For
 * collects a mod's records by its own name and its plugins' names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;

namespace NomadModManager
{
    // Lines out of Nomad Drive's log - the mods' own errors and BepInEx's.
    // BepInEx writes most plugin failures as Error lines and skips a few
    // quirks as plain messages ("won't be loaded because a newer copy...",
    // "dependency number 2..."), so both are read, and the wording covers
    // what the regulars actually hit: missing framework files, stripped
    // Unity, a dependency that didn't start, a copy that's out of date.
    sealed class StartupProblem
    {
        /// <summary>
        /// For sorts by this after Blocking, so ProblemKind's declaration order decides the listing
        /// within each group.
        /// </summary>
        public ProblemKind Kind;
        /// <summary>
        /// Add always overwrites this with the name the problem is filed under.
        /// </summary>
        public string Plugin = "";
        /// <summary>
        /// Set for every BepInEx skip or load failure, but for a mod's own error only when its text
        /// mentions "failed to start".
        /// </summary>
        public bool Blocking;
        public string Title = "";
        public string Detail = "";
        public string Other = "";  // the GUID or version named in the line
    }

    static class StartupLog
    {
        /// <summary>
        /// Cleared and refilled on each Parse, so it only ever reflects the latest read of the log.
        /// </summary>
        static readonly Dictionary<string, List<StartupProblem>> ByName = new Dictionary<string, List<StartupProblem>>();
        /// <summary>
        /// Write time and length from the last read: when both match, Refresh skips the parse
        /// entirely.
        /// </summary>
        static DateTime _time;
        static long _size;

        public static string LogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        /// <summary>
        /// Only checks that the patcher dll exists, which decides which advice ErrorProblem's
        /// stripped-Unity detail gives.
        /// </summary>
        public static bool UnityCompatInstalled =>
            File.Exists(Path.Combine(Path.Combine(Paths.PatcherPluginPath, "NomadUnityCompat"), "NomadUnityCompat.dll"));

        public static void Refresh()
        {
            try
            {
                var fi = new FileInfo(LogPath);
                // With no log, the table is emptied rather than left holding problems from an
                // earlier read.
                if (!fi.Exists) { ByName.Clear(); return; }
                if (fi.LastWriteTimeUtc == _time && fi.Length == _size) return;
                _time = fi.LastWriteTimeUtc;
                _size = fi.Length;
                string text;
                // ReadWrite and Delete sharing lets the log be read while BepInEx still holds it
                // open for writing.
                using (var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs)) text = sr.ReadToEnd();
                Parse(text);
            }
            catch (Exception e) { ModManagerPlugin.Log?.LogInfo("Couldn't read the BepInEx log: " + e.Message); }
        }

        /// <summary>
        /// Matches a header such as "[Error  :   BepInEx] Could not load ...", capturing the level,
        /// the source and the message.
        /// </summary>
        static readonly Regex Header = new Regex(@"^\[(?<lvl>\w+)\s*:\s*(?<src>[^\]]*?)\s*\]\s?(?<msg>.*)$");
        /// <summary>
        /// The lazy name stops where a space and a version reach the bracket, so "[Cool Mod 1.2.0]"
        /// gives name "Cool Mod" and ver "1.2.0".
        /// </summary>
        static readonly Regex Bracketed = new Regex(@"\[(?<name>[^\[\]]+?)(?: (?<ver>v?\d[\w.\-+]*))?\]");

        internal static void Parse(string text)
        {
            ByName.Clear();
            // Stripping \r first lets the split on \n work for both CRLF and LF logs.
            var lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var h = Header.Match(lines[i]);
                if (!h.Success) continue;
                string lvl = h.Groups["lvl"].Value, src = h.Groups["src"].Value.Trim(), msg = h.Groups["msg"].Value.Trim();
                var cont = new List<string>();
                // Stack traces and wrapped text follow a header without one of their own, so they
                // are joined after the message for ErrorProblem to search.
                for (int j = i + 1; j < lines.Length && j < i + 40 && !Header.IsMatch(lines[j]); j++) cont.Add(lines[j]);
                string full = msg + "\n" + string.Join("\n", cont.ToArray());
                // BepInEx's own lines name the affected plugin in brackets. Any other source is
                // taken as the mod reporting its own error.
                if (src.StartsWith("BepInEx"))
                {
                    var m = Bracketed.Match(msg);
                    string name = m.Success ? m.Groups["name"].Value.Trim() : null;
                    // A BepInEx line without a bracketed name can't be tied to any mod, so it is
                    // skipped.
                    if (name == null) continue;
                    // The branches are tried in order, so the specific "Could not load" wordings
                    // win over the generic load-failure branch at the end.
                    if (msg.StartsWith("Could not load") && msg.Contains("missing dependencies"))
                    {
                        string list = After(msg, "missing dependencies:");
                        // Only the first GUID of the list becomes the title, while the detail
                        // keeps the whole list.
                        Add(name, new StartupProblem { Kind = ProblemKind.MissingDependency, Blocking = true,
                            Other = FirstGuid(list), Title = "Needs " + Title(Friendly(FirstGuid(list))),
                            Detail = "It needs another mod that isn't installed or isn't switched on: " + list + "." });
                    }
                    else if (msg.StartsWith("Could not load") && msg.Contains("incompatible with"))
                    {
                        string list = After(msg, "incompatible with:");
                        Add(name, new StartupProblem { Kind = ProblemKind.Incompatible, Blocking = true,
                            Other = FirstGuid(list), Title = "Conflicts with " + Title(Friendly(FirstGuid(list))),
                            Detail = "Its author says it doesn't work together with " + list + ". Switch one of the two off." });
                    }
                    else if (msg.StartsWith("Skipping") && msg.Contains("newer version exists"))
                    {
                        // Trimming spaces and parentheses turns a trailing "(1.2.0)" into just
                        // 1.2.0.
                        string newer = After(msg, "newer version exists").Trim(' ', '(', ')');
                        Add(name, new StartupProblem { Kind = ProblemKind.NewerCopy, Blocking = true, Other = newer,
                            Title = "Another copy is newer", Detail = "This mod is installed twice, and BepInEx started the newer copy (" + newer + ") instead of this one. You can remove this copy." });
                    }
                    else if (msg.StartsWith("Skipping") && msg.Contains("dependency that was not loaded"))
                    {
                        Add(name, new StartupProblem { Kind = ProblemKind.DependencyNotLoaded, Blocking = true,
                            Title = "A mod it needs didn't start", Detail = "It needs another mod that didn't start this time. Fix that mod first (it's marked in this list)." });
                    }
                    else if (msg.StartsWith("Skipping") && msg.Contains("process filters"))
                    {
                        Add(name, new StartupProblem { Kind = ProblemKind.WrongProcess, Blocking = true,
                            Title = "Made for a different game", Detail = "This mod says it only runs in another game, so BepInEx skipped it." });
                    }
                    else if ((lvl == "Error" || lvl == "Fatal") && (msg.StartsWith("Error loading") || msg.Contains("failed to load") || msg.StartsWith("Could not load")))
                    {
                        // A load failure at Error or Fatal level always blocks. ErrorProblem
                        // decides whether it is a stripped-Unity case or a plain error.
                        Add(name, ErrorProblem(name, full, true));
                    }
                }
                else if (lvl == "Error" || lvl == "Fatal")
                {
                    if (src.Length > 0) Add(src, ErrorProblem(src, full, full.IndexOf("failed to start", StringComparison.OrdinalIgnoreCase) >= 0));
                }
            }
        }

        static StartupProblem ErrorProblem(string name, string full, bool blocking)
        {
            // Finds a missing-member or type-load exception followed by a UnityEngine name on the
            // same line.
            var stripped = Regex.Match(full, @"(MissingMethodException|MissingFieldException|TypeLoadException)[^\n]*?(UnityEngine[\w.]*)");
            var method = Regex.Match(full, @"(?:Method|Field) not found: (?:\S+ )?(UnityEngine\.[\w.]+)");
            // The "not found" form names the exact member, so it replaces the broader match, but
            // only when that match also succeeded.
            if (method.Success && stripped.Success) stripped = method;
            // The last group is the Unity name in both regexes, so
            // "UnityEngine.ImageConversion.LoadImage" shows as "ImageConversion.LoadImage".
            if (stripped.Success)
                return new StartupProblem { Kind = ProblemKind.StrippedUnity, Blocking = blocking, Plugin = name, Title = "Uses Unity code the game left out", Detail = "Nomad Drive's Unity files only contain what the game itself uses, and this mod needs more (" + stripped.Groups[stripped.Groups.Count - 1].Value.Replace("UnityEngine.", "") + "). " + (UnityCompatInstalled ? "Unity Compatibility puts it back: restart the game once so it can finish setting up." : "Unity Compatibility puts it back. Set it up in Nomad Mod Downloader > Check BepInEx.") };
            // Otherwise the first non-blank line of the message and its continuation becomes the
            // detail, clipped to 220 characters.
            string first = full.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
            return new StartupProblem { Kind = ProblemKind.Error, Blocking = blocking, Plugin = name, Title = blocking ? "Error while starting" : "Reported an error", Detail = Clip(first, 220) };
        }

        static void Add(string name, StartupProblem p)
        {
            p.Plugin = name;
            string key = ModCatalog.NameKey(name);
            // A name whose key comes out empty is dropped rather than filed under a blank key.
            if (key.Length == 0) return;
            if (!ByName.TryGetValue(key, out var list)) ByName[key] = list = new List<StartupProblem>();
            // A second problem with the same kind and title is ignored, so a message logged twice
            // shows once.
            if (list.Any(x => x.Kind == p.Kind && x.Title == p.Title)) return;
            list.Add(p);
        }

        // Problems for the mod's own name and the names of its plugin(s),
        // blocking ones first.
        public static List<StartupProblem> For(ModEntry m)
        {
            // The mod name and a plugin name can give the same key. The set keeps its problems
            // from being added twice.
            var keys = new HashSet<string> { ModCatalog.NameKey(m.Name) };
            foreach (var pl in ModSettings.PluginsOf(m)) keys.Add(ModCatalog.NameKey(pl.Name));
            var result = new List<StartupProblem>();
            foreach (var k in keys)
                if (k.Length > 0 && ByName.TryGetValue(k, out var list)) result.AddRange(list);
            return result.OrderByDescending(p => p.Blocking).ThenBy(p => p.Kind).ToList();
        }

        /// <summary>
        /// True when any parsed line showed a missing Unity member, whichever mod it belongs to.
        /// </summary>
        public static bool AnyStrippedUnity => ByName.Values.Any(l => l.Any(p => p.Kind == ProblemKind.StrippedUnity));

        /// <summary>
        /// Case-insensitive. Returns "" when the marker is absent, and "a, b" for "x incompatible
        /// with: a, b".
        /// </summary>
        static string After(string s, string marker) { int i = s.IndexOf(marker, StringComparison.OrdinalIgnoreCase); return i < 0 ? "" : s.Substring(i + marker.Length).Trim(); }
        /// <summary>
        /// For "com.a.b (1.0), com.c.d" this cuts at " (" and gives "com.a.b". An empty list gives
        /// "".
        /// </summary>
        static string FirstGuid(string list) { var g = list.Split(',')[0].Trim(); int v = g.IndexOf(" (", StringComparison.Ordinal); return (v > 0 ? g.Substring(0, v) : g).Trim(); }
        /// <summary>
        /// A dotted GUID keeps its last two parts, so "com.author.more_cars" becomes "author more
        /// cars". A two-part GUID keeps only its second part, and text with a space is returned
        /// unchanged.
        /// </summary>
        public static string Friendly(string guid)
        {
            if (string.IsNullOrEmpty(guid) || guid.Contains(" ")) return guid ?? "";
            var p = guid.Split('.');
            var s = p.Length >= 2 ? string.Join(" ", p.Skip(Math.Max(1, p.Length - 2)).ToArray()) : guid;
            return s.Replace('_', ' ').Replace('-', ' ');
        }
        /// <summary>
        /// Upper-cases each word's first letter, so "author more cars" becomes "Author More Cars".
        /// Null gives "".
        /// </summary>
        static string Title(string s) { return string.Join(" ", (s ?? "").Split(' ').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1)).ToArray()); }
        /// <summary>
        /// The result is at most max characters long, with the ellipsis taking the last one.
        /// </summary>
        static string Clip(string s, int max) { return s.Length > max ? s.Substring(0, max - 1) + "…" : s; }
    }

    /// <summary>
    /// Declaration order matters: For sorts problems of equal blocking by it, so MissingDependency
    /// lists before Error.
    /// </summary>
    enum ProblemKind
    {
        MissingDependency,
        DependencyNotLoaded,
        Incompatible,
        NewerCopy,
        WrongProcess,
        StrippedUnity,
        Error,
        Conflict,
    }
}
