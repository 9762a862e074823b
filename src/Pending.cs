using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NomadModManager
{
    /// <summary>
    /// Revisions the game refuses to take right then — mod files on Windows can't be overwritten or
    /// deleted while the game holds them. They go on a list and a small loader applies them the next
    /// time the game opens, before a single mod loads.
    /// </summary>
    internal static class Pending
    {
        // Files land next to what they update and only the boot step renames them, so the game can
        // never load a half-written or a cross-version pair.
        public const string NewSuffix = ".nmm-new";
        public const string OffSuffix = ".disabled";

        public static string Dir(string gameRoot) => Path.Combine(Path.Combine(gameRoot, "BepInEx"), "NomadModManager");
        public static string ListFile(string gameRoot) => Path.Combine(Dir(gameRoot), "pending.txt");

        public static string Norm(string rel) => rel.Replace('\\', '/').Trim('/');

        // The path inside BepInEx — the only place this tool works.
        public static string Full(string gameRoot, string rel)
        {
            rel = Norm(rel);
            // Empty paths, ".." segments and any segment with a colon (a drive letter or stream
            // name) are refused before any resolving. The prefix check below then catches anything
            // else that resolves outside BepInEx.
            if (rel.Length == 0 || rel.Split('/').Any(s => s == ".." || s.Contains(":")))
                throw new InvalidOperationException("Unsafe path: " + rel);
            string full = Path.GetFullPath(Path.Combine(gameRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling such as "BepInEx2" from passing the prefix
            // check.
            string root = Path.GetFullPath(Path.Combine(gameRoot, "BepInEx")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Path is outside BepInEx: " + rel);
            return full;
        }

        // One entry per line: "<remove|disable|enable>|<path>".
        public static List<KeyValuePair<string, string>> Read(string gameRoot)
        {
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                string file = ListFile(gameRoot);
                if (!File.Exists(file)) return list;
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    int bar = line.IndexOf('|');
                    // bar > 0 skips lines with no operation. Unknown operations and empty paths
                    // are dropped, and an unreadable file gives an empty list rather than an
                    // error.
                    if (bar > 0)
                    {
                        string op = line.Substring(0, bar).Trim().ToLowerInvariant();
                        string rel = Norm(line.Substring(bar + 1));
                        if (rel.Length > 0 && (op == "remove" || op == "disable" || op == "enable"))
                            list.Add(new KeyValuePair<string, string>(op, rel));
                    }
                }
            }
            catch { }
            return list;
        }

        public static void Write(string gameRoot, List<KeyValuePair<string, string>> ops)
        {
            Directory.CreateDirectory(Dir(gameRoot));
            string file = ListFile(gameRoot);
            // An empty list deletes the file, so HasWork turns false once nothing is left.
            if (ops.Count == 0)
            {
                if (File.Exists(file)) File.Delete(file);
                return;
            }
            File.WriteAllLines(file, ops.Select(o => o.Key + "|" + o.Value).ToArray());
        }

        // Turning enable/disable against each other while the game is closed is just taking the earlier
        // one back; a remove replaces whatever was queued for that path.
        public static void Add(string gameRoot, string op, string rel)
        {
            rel = Norm(rel);
            string other = null;
            if (op == "disable") other = "enable";
            if (op == "enable") other = "disable";
            var ops = Read(gameRoot);
            // If a disable is queued and an enable comes for the same path, the disable is removed
            // and nothing is added. The path ends up as it was.
            if (other != null && ops.RemoveAll(o => o.Value.Equals(rel, StringComparison.OrdinalIgnoreCase) && o.Key == other) > 0)
            {
                Write(gameRoot, ops);
                return;
            }
            // A remove clears every entry for the path, including a queued enable or disable.
            if (op == "remove")
                ops.RemoveAll(o => o.Value.Equals(rel, StringComparison.OrdinalIgnoreCase));
            // Identical entries are never added twice.
            if (!ops.Any(o => o.Value.Equals(rel, StringComparison.OrdinalIgnoreCase) && o.Key == op))
                ops.Add(new KeyValuePair<string, string>(op, rel));
            Write(gameRoot, ops);
        }

        public static void Cancel(string gameRoot, string op, string rel)
        {
            rel = Norm(rel);
            var ops = Read(gameRoot);
            ops.RemoveAll(o => o.Key == op && o.Value.Equals(rel, StringComparison.OrdinalIgnoreCase));
            Write(gameRoot, ops);
        }

        // Revisions downloaded for a mod that's in use: a .nmm-new sitting beside a mod saying it's
        // waiting.
        public static List<string> StagedFiles(string gameRoot)
        {
            var list = new List<string>();
            foreach (string folder in new[] { "plugins", "patchers", "config" })
            {
                string dir = Path.Combine(Path.Combine(gameRoot, "BepInEx"), folder);
                if (!Directory.Exists(dir)) continue;
                try { list.AddRange(Directory.GetFiles(dir, "*" + NewSuffix, SearchOption.AllDirectories)); } catch { }
            }
            return list;
        }

        public static bool HasWork(string gameRoot) => Read(gameRoot).Count > 0 || StagedFiles(gameRoot).Count > 0;

        // Called by the boot step while the game is closed: everything in the pending list gets
        // written, removed, disabled or enabled before a single mod loads.
        public static int ApplyAll(string gameRoot, Action<string> log)
        {
            int done = 0;
            var ops = Read(gameRoot);
            var leftover = new List<KeyValuePair<string, string>>();

            // Removals run first, then staged swaps, then toggles. StagedFiles is read after
            // removals, so files staged inside or beside a removed mod are already gone. Toggles run
            // last, so a freshly swapped-in DLL is renamed as the toggle asks.
            foreach (var op in ops.Where(o => o.Key == "remove"))
            {
                try
                {
                    string full = Full(gameRoot, op.Value);
                    if (Directory.Exists(full)) Directory.Delete(full, true);
                    foreach (string either in new[] { full, full + OffSuffix, full + NewSuffix })
                        if (File.Exists(either)) File.Delete(either);
                    log("Removed " + op.Value);
                    done++;
                }
                catch (InvalidOperationException e) { log("Dropped unsafe entry: " + e.Message); }
                catch (Exception e) { log("Couldn't remove " + op.Value + ": " + e.Message); leftover.Add(op); }
            }
            foreach (string swap in StagedFiles(gameRoot))
            {
                try
                {
                    // "Foo.dll.nmm-new" becomes "Foo.dll".
                    string dest = swap.Substring(0, swap.Length - NewSuffix.Length);
                    // When only "Foo.dll.disabled" exists, the update takes that name, so a
                    // disabled mod stays off after updating.
                    if (!File.Exists(dest) && File.Exists(dest + OffSuffix)) dest += OffSuffix;
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(swap, dest);
                    log("Updated " + Path.GetFileName(dest));
                    done++;
                }
                catch (Exception e) { log("Couldn't update " + Path.GetFileName(swap) + ": " + e.Message); }
            }
            foreach (var op in ops.Where(o => o.Key == "disable" || o.Key == "enable"))
            {
                try
                {
                    SetEnabled(Full(gameRoot, op.Value), op.Key == "enable");
                    log((op.Key == "enable" ? "Enabled " : "Disabled ") + op.Value);
                    done++;
                }
                catch (InvalidOperationException e) { log("Dropped unsafe entry: " + e.Message); }
                catch (Exception e) { log("Couldn't " + op.Key + " " + op.Value + ": " + e.Message); leftover.Add(op); }
            }
            // Only failed entries are written back. If there are none, the list file is deleted.
            try { Write(gameRoot, leftover); } catch { }
            return done;
        }

        // Plugin DLLs are turned off by renaming them to .disabled.
        public static void SetEnabled(string full, bool enabled)
        {
            // For a folder, every file under it is a candidate. For a file, both its plain and
            // .disabled names are tried, and whichever exists is acted on.
            IEnumerable<string> targets = Directory.Exists(full)
                ? Directory.GetFiles(full, "*", SearchOption.AllDirectories)
                : new[] { full, full + OffSuffix };
            // The targets are copied to a list first because the loop renames files while it walks
            // them.
            foreach (string f in targets.ToList())
            {
                // Only .dll files are renamed; other files in a mod folder are left as they are.
                // An existing .disabled copy is deleted first so the move can't fail on a name
                // clash.
                if (!enabled && f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && File.Exists(f))
                {
                    if (File.Exists(f + OffSuffix)) File.Delete(f + OffSuffix);
                    File.Move(f, f + OffSuffix);
                }
                else if (enabled && f.EndsWith(".dll.disabled", StringComparison.OrdinalIgnoreCase) && File.Exists(f))
                {
                    // "Foo.dll.disabled" becomes "Foo.dll", replacing any file already there.
                    string dest = f.Substring(0, f.Length - OffSuffix.Length);
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(f, dest);
                }
            }
        }
    }
}
