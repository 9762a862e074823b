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
            // removals, so files staged inside a removed folder are already gone. Toggles run
            // last, so a freshly swapped-in DLL is renamed as the toggle asks.
            foreach (var op in ops.Where(o => o.Key == "remove"))
            {
                try
                {
                    string full = Full(gameRoot, op.Value);
                    if (Directory.Exists(full)) Directory.Delete(full, true);
                    foreach (string either in new[] { full, full + OffSuffix })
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

    /// <summary>Fetching the mod downloader if it isn't there.</summary>
    internal static class AppFetcher
    {
        public const string Repo = "velriVel/NomadModDownloader";
        public const string ReleasesPage = "https://github.com/velriVel/NomadModDownloader/releases/latest";
        public const string StoreId = "STORE_PRODUCT_ID";
        public const string StoreLink = "ms-windows-store://pdp/?productid=STORE_PRODUCT_ID";
        public const string StorePage = "https://apps.microsoft.com/detail/STORE_PRODUCT_ID";

        private const string Api = "https://api.github.com/repos/" + Repo + "/releases/latest";
        public static bool Busy { get; private set; }
        public static string Status { get; private set; } = "";
        public static float Progress { get; private set; }
        public static long Size { get; private set; }

        /// <summary>
        /// When LOCALAPPDATA is unset, the game root is used as the base instead.
        /// </summary>
        public static string InstallDir => Path.Combine(Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? BepInEx.Paths.GameRootPath, "Programs"), "NomadModDownloader");

        public static void Start(UnityEngine.MonoBehaviour host, Action<bool, string> done)
        {
            // Only one fetch runs at a time. A second call while Busy does nothing and never calls
            // its callback.
            if (Busy) return;
            host.StartCoroutine(Run(done));
        }

        private static global::System.Collections.IEnumerator Run(Action<bool, string> done)
        {
            Busy = true;
            Progress = 0f;
            Status = "Finding the latest version…";

            string url = null, tag = null, assetName = null;
            long size = 0;
            var check = UnityEngine.Networking.UnityWebRequest.Get(Api);
            using (check)
            {
                check.SetRequestHeader("Accept", "application/vnd.github+json");
                check.SetRequestHeader("User-Agent", "NomadModManager/1.4.10");
                check.timeout = 30;
                yield return check.SendWebRequest();
                if (check.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Finish(done, false, "Couldn't reach GitHub (" + check.error + ").");
                    yield break;
                }
                try
                {
                    var rel = Newtonsoft.Json.Linq.JObject.Parse(check.downloadHandler.text);
                    tag = (string)rel["tag_name"] ?? "";
                    var asset = ((rel["assets"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>()
                        .FirstOrDefault(a => ((string)a["name"] ?? "").StartsWith("NomadModDownloader", StringComparison.OrdinalIgnoreCase)
                            && ((string)a["name"] ?? "").EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    if (asset != null) { url = (string)asset["browser_download_url"]; size = (long?)asset["size"] ?? 0; assetName = (string)asset["name"]; }
                }
                catch { }
            }
            // Only a download URL under this repository's release download path is accepted.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://github.com/" + Repo + "/releases/download/", StringComparison.OrdinalIgnoreCase))
            {
                Finish(done, false, "The latest release has no app to download.");
                yield break;
            }
            // "v1.2.0" becomes "1.2.0" in messages.
            tag = (tag ?? "").TrimStart('v', 'V');
            Size = size;
            Directory.CreateDirectory(InstallDir);
            string exe = Path.Combine(InstallDir, "NomadModDownloader.exe");
            string tmp = exe + ".download";
            // This clears a partial file left by an earlier run, since DownloadHandlerFile writes
            // to this path.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { }

            Status = "Downloading Nomad Mod Downloader " + tag + "…";
            var get = new UnityEngine.Networking.UnityWebRequest(url, "GET");
            using (get)
            {
                get.downloadHandler = new UnityEngine.Networking.DownloadHandlerFile(tmp, false);
                get.SetRequestHeader("User-Agent", "NomadModManager/1.4.10");
                var send = get.SendWebRequest();
                while (!send.isDone)
                {
                    // If the release gives no size, progress stays at 0 until the download
                    // finishes.
                    Progress = size > 0 ? UnityEngine.Mathf.Clamp01((float)get.downloadedBytes / size) : 0f;
                    yield return null;
                }
                if (get.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); }
                    catch { }
                    Finish(done, false, "Download failed (" + get.error + ").");
                    yield break;
                }
            }
            try
            {
                long got = new FileInfo(tmp).Length;
                // When the size is known, a file of any other length is deleted rather than
                // installed.
                if (size > 0 && got != size) { File.Delete(tmp); Finish(done, false, "The download was incomplete. Try again."); yield break; }
                // The running app can't be replaced while it's open; in that case the new one goes in
                // beside it under the release's own file name.
                if (File.Exists(exe))
                {
                    try { File.Delete(exe); }
                    catch
                    {
                        // The fallback name comes from the release asset. Without one it is
                        // "NomadModDownloader-new.exe".
                        exe = Path.Combine(InstallDir, Path.GetFileNameWithoutExtension(assetName ?? "NomadModDownloader-new") + ".exe");
                        if (File.Exists(exe)) File.Delete(exe);
                    }
                }
                File.Move(tmp, exe);
                Downloader.Register(exe);
                ModManagerPlugin.Log.LogMessage("Downloaded Nomad Mod Downloader " + tag + " from GitHub to " + exe);
            }
            catch (Exception e) { Finish(done, false, "Couldn't save the app: " + e.Message); yield break; }
            Progress = 1f;
            bool shown = Downloader.Show();
            Finish(done, shown, "Nomad Mod Downloader " + tag + " is installed in " + InstallDir + ".");
        }

        /// <summary>
        /// Every exit goes through here, so Busy is cleared on each path. An exception from the
        /// callback is swallowed so it can't break the coroutine.
        /// </summary>
        private static void Finish(Action<bool, string> done, bool ok, string message)
        {
            Busy = false;
            Status = message;
            if (!ok) ModManagerPlugin.Log.LogWarning("Getting the downloader: " + message);
            try { done?.Invoke(ok, message); }
            catch { }
        }
    }
}
