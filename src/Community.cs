/*
 * Browses the community site, installs mods from it and keeps them updated. Every site request
 * goes through GetJson, which builds an API URL on Site and gives its caller exactly one result:
 * either parsed JSON or an error message. Install fetches a mod's details, streams the chosen
 * version to a temp file, checks its SHA-256 when the site gives one, then InstallFile writes the
 * files. A single .dll is copied; a zip is mapped to game paths by Plan and checked through
 * SafeJoin. The files written are recorded in a manifest JSON read by Installed and written by
 * SaveInstalled. The static Busy, Progress and Status fields are shared by Install and
 * SyncSubscriptions, so only one install runs at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;
using BepInEx;

namespace NomadModManager {
    /// <summary>Browse, install and update mods from the community site.</summary>
    internal static class Community {
        /// <summary>
        /// Site starts as this value; request URLs are built by appending to Site, so the address
        /// needs its trailing slash.
        /// </summary>
        public const string DefaultSite = "https://community-site.example/";
        public static string Site = DefaultSite;
        public static string HostName {
            // Falls back to the raw Site text when it isn't a parsable absolute URI, so error
            // messages still name something.
            get { try { return new Uri(Site).Host; } catch { return Site; } }
        }
        /// <summary>
        /// Nothing here sets this back to false, so RetryOnce grants at most one extra attempt per
        /// run, across every request.
        /// </summary>
        static bool _retried;
        public static bool RetryOnce() {                         // one more try when nothing answered; https is never given up for plain http
            // A site that isn't https never gets the retry, and the flag stays unset for it.
            if (_retried || !Site.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
            _retried = true;
            return true;
        }
        /// <summary>
        /// SortNames and SortKeys are parallel by index; Search clamps the index, so sort 7 sends
        /// "endorsed" and -1 sends "updated".
        /// </summary>
        public static readonly string[] SortNames = { "Updated", "Newest", "Popular", "Endorsed" };
        static readonly string[] SortKeys = { "updated", "new", "downloads", "endorsed" };

        /// <summary>
        /// Returned by Install when Busy is set, and the caller gets it instead of starting a
        /// second download.
        /// </summary>
        const string BusyMessage = "Another mod is still installing.";

        /// <summary>
        /// Install sets this and clears it in its finally; SyncSubscriptions also declines to start
        /// while it is non-zero.
        /// </summary>
        public static int Busy;                                  // mod id being installed (0 = none)
        /// <summary>
        /// Runs 0 to 0.9 during the download in proportion to bytes received, sits at 0.92 while
        /// hashing, and ends at 1.
        /// </summary>
        public static float Progress;
        /// <summary>
        /// Set to a step description during Install and cleared to empty when the install ends.
        /// </summary>
        public static string Status = "";

        // ── server calls ──────────────────────────────────────────────────────
        static IEnumerator GetJson(string query, Action<JObject> ok, Action<string> fail) {
            // At most two attempts; the loop always ends by calling exactly one of ok or fail.
            for (int attempt = 0; attempt < 2; attempt++) {
                // The caller's query is appended as-is, so callers escape user text themselves.
                using (var req = UnityWebRequest.Get(Site + "index.php?p=api&" + query)) {
                    req.timeout = 20;
                    // Signing happens per attempt because each attempt builds a new request.
                    SiteAccount.Sign(req);
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success) {
                        JObject json = null;
                        // A body that doesn't parse as a JSON object leaves json null and is
                        // reported as a wrong address instead of throwing.
                        try { json = JObject.Parse(req.downloadHandler.text); } catch { }
                        if (json == null) fail(HostName + " sent something that isn't a mod list. Is the address in the config right?");
                        else ok(json);
                        yield break;
                    }
                    // Response code 0 means no HTTP answer came back at all; only then, and only
                    // on the first attempt, is the request sent again.
                    if (attempt == 0 && req.responseCode == 0 && RetryOnce()) continue;
                    // Any 404 reads as "Mod not found", whatever the query was.
                    fail(req.responseCode == 404 ? "Mod not found" : "Couldn't reach " + HostName + " (" + req.error + ")");
                    yield break;
                }
            }
        }

        /// <summary>
        /// done gets the mods, the total count, the category counts and an error; when the error is
        /// set, the other values are null or 0.
        /// </summary>
        public static IEnumerator Search(string text, int sort, string category, int page, Action<List<SiteMod>, int, Dictionary<string, int>, string> done) {
            // Pages hold 48 mods; the page number is passed through unchecked.
            string query = "do=mods&per=48&page=" + page + "&sort=" + SortKeys[Mathf.Clamp(sort, 0, SortKeys.Length - 1)];
            // Blank or whitespace-only text adds no search term; otherwise the trimmed text is
            // escaped.
            if (!string.IsNullOrEmpty(text?.Trim())) query += "&q=" + Uri.EscapeDataString(text.Trim());
            if (!string.IsNullOrEmpty(category)) query += "&cat=" + Uri.EscapeDataString(category);

            JObject json = null; string err = null;
            // GetJson runs as a nested coroutine and sets exactly one of json or err through these
            // callbacks.
            yield return GetJson(query, j => json = j, e => err = e);
            if (err != null) { done(null, 0, null, err); yield break; }

            // A missing "mods" array gives an empty list; entries without a positive id and
            // version id are dropped.
            var jmods = json["mods"] as JArray ?? new JArray();
            var mods = jmods.Select(SiteMod.Parse).Where(m => m.Id > 0 && m.VersionId > 0).ToList();
            var cats = new Dictionary<string, int>();
            // Categories without a name share the key "", and a repeated name keeps the last
            // count.
            foreach (JToken c in json["categories"] as JArray ?? new JArray()) cats[(string)c["name"] ?? ""] = (int?)c["count"] ?? 0;
            // Without a "total" field, the count of mods kept after filtering is used.
            done(mods, (int?)json["total"] ?? mods.Count, cats, null);
        }

        public static IEnumerator Details(int id, Action<SiteDetails, string> done) {
            JObject json = null; string err = null;
            yield return GetJson("do=mod&id=" + id, j => json = j, e => err = e);
            if (err != null) { done(null, err); yield break; }

            // The mod's summary fields are read from the same top-level object as the details.
            var d = new SiteDetails { Mod = SiteMod.Parse(json) };
            // The plain-text fields are preferred, then the other field, then an empty string.
            d.Description = (string)json["descriptionText"] ?? (string)json["description"] ?? "";
            d.Requirements = (string)json["requirementsText"] ?? (string)json["requirements"] ?? "";
            // Only a literal true counts; a missing or null field gives false.
            d.Endorsed = (bool?)json["endorsed"] == true;
            d.Mine = (bool?)json["mine"] == true;

            // Captions pair with images by index, and empty image entries are skipped but still
            // use up their caption slot. For images ["a","","c"] and labels ["x","y"], the result
            // is (a,x) and (c,"").
            var caps = (json["imageLabels"] as JArray ?? new JArray()).Select(x => (string)x ?? "").ToList();
            var shots = (json["images"] as JArray ?? new JArray()).Select(x => (string)x ?? "").ToList();
            for (int i = 0; i < shots.Count; i++)
                if (shots[i].Length > 0) d.Images.Add(new KeyValuePair<string, string>(shots[i], i < caps.Count ? caps[i] : ""));

            // Requirements on the site carry an id and a page; offsite ones below leave Id unset
            // and use "url" instead.
            foreach (JToken r in json["requires"] as JArray ?? new JArray())
                d.Requires.Add(new SiteRequirement {
                    Id = (int?)r["id"] ?? 0, Name = (string)r["name"] ?? "", Note = (string)r["note"] ?? "",
                    Url = (string)r["page"] ?? "",
                });
            foreach (JToken r in json["requiresOffsite"] as JArray ?? new JArray())
                d.Requires.Add(new SiteRequirement { Name = (string)r["name"] ?? "", Note = (string)r["note"] ?? "", Url = (string)r["url"] ?? "" });

            // Versions keep the server's order; Install takes the first one when it is given no
            // version id.
            foreach (JToken v in json["versions"] as JArray ?? new JArray())
                d.Versions.Add(new SiteVersion {
                    Id = (int?)v["id"] ?? 0, Version = (string)v["version"] ?? "",
                    Changelog = (string)v["changelog"] ?? "", File = (string)v["file"] ?? "",
                    Sha256 = ((string)v["sha256"] ?? "").ToLowerInvariant(),
                    Download = (string)v["download"] ?? "", Size = (long?)v["size"] ?? 0, Created = (long?)v["created"] ?? 0,
                });
            done(d, null);
        }

        public static IEnumerator Check(IEnumerable<int> ids, Action<List<SiteMod>> done,
                                        IEnumerable<int> nexusIds = null, IEnumerable<string> names = null) {
            // Site ids are only de-duplicated, while the nexus ids and names are also capped at
            // 200 after de-duplication.
            var wanted = ids.Distinct().ToList();
            var nexus = (nexusIds ?? Enumerable.Empty<int>()).Distinct().Take(200).ToList();
            var named = (names ?? Enumerable.Empty<string>()).Distinct().Take(200).ToList();
            // With nothing to ask about, an empty list comes back without any request being made.
            if (wanted.Count == 0 && nexus.Count == 0 && named.Count == 0) { done(new List<SiteMod>()); yield break; }
            JObject json = null;
            // The ids parameter is always sent, even empty, when only nexus ids or names are
            // given.
            string query = "do=check&ids=" + string.Join(",", wanted.Select(i => i.ToString()).ToArray());
            if (nexus.Count > 0)
                query += "&nexus=" + string.Join(",", nexus.Select(i => i.ToString()).ToArray());
            if (named.Count > 0)                                 // leftover unzipped mod folders, by name
                query += "&names=" + Uri.EscapeDataString(string.Join(",", named.ToArray()));
            // Errors are dropped, so an unreachable site gives the same empty list as a site that
            // has no matches.
            yield return GetJson(query, j => json = j, e => { });
            // Unlike Search, the returned mods are not filtered by id.
            done(json == null ? new List<SiteMod>()
                : ((json["mods"] as JArray ?? new JArray()).Select(SiteMod.Parse).ToList()));
        }

        // ── installed update state ────────────────────────────────────────────
        // The manager's record of what it installed.
        static string ManifestPath { get { return Path.Combine(Pending.Dir(BepInEx.Paths.GameRootPath), "community.json"); } }

        /// <summary>
        /// The manifest is re-read from disk on every call; a missing file or any read or parse
        /// error gives an empty list.
        /// </summary>
        public static List<SiteInstall> Installed() {
            try {
                if (!File.Exists(ManifestPath)) return new List<SiteInstall>();
                var json = JObject.Parse(File.ReadAllText(ManifestPath));
                // Records without a positive Id are dropped, as are null or empty file paths
                // inside a record.
                return ((json["Mods"] as JArray ?? new JArray()).Select(t => new SiteInstall {
                    Id = (int?)t["Id"] ?? 0, VersionId = (int?)t["VersionId"] ?? 0,
                    Name = (string)t["Name"] ?? "", Author = (string)t["Author"] ?? "", Version = (string)t["Version"] ?? "",
                    Files = ((t["Files"] as JArray ?? new JArray()).Select(f => (string)f).Where(f => !string.IsNullOrEmpty(f)).ToList()),
                    Sub = (bool?)t["Sub"] == true,
                }).Where(m => m.Id > 0)).ToList();
            } catch { return new List<SiteInstall>(); }
        }

        /// <summary>
        /// Uses the same field names Installed reads, so a saved list loads back the same.
        /// </summary>
        static void SaveInstalled(List<SiteInstall> mods) {
            // The directory is created first because the first install may run before the folder
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath));
            var arr = new JArray(mods.Select(m => new JObject {
                ["Id"] = m.Id, ["VersionId"] = m.VersionId, ["Name"] = m.Name, ["Author"] = m.Author, ["Version"] = m.Version,
                ["Files"] = new JArray(m.Files.ToArray()), ["Sub"] = m.Sub,
            }));
            // The manifest is written to a temp file first, so the old manifest stays in place
            // until the new one is complete.
            string tmp = ManifestPath + ".tmp";
            File.WriteAllText(tmp, new JObject { ["Mods"] = arr }.ToString());
            // File.Move throws if the destination exists, so the old manifest is deleted just
            // before the move.
            if (File.Exists(ManifestPath)) File.Delete(ManifestPath);
            File.Move(tmp, ManifestPath);
        }

        // which installed site mod owns a file path (given as a path under the game, e.g. BepInEx/plugins/…/x.dll)
        public static SiteInstall OwnerOf(List<SiteInstall> installed, string rel) {
            // A record matches when it has the path itself, any file under it as a folder, or its
            // ".disabled" copy. So "BepInEx/plugins/Foo" matches "BepInEx/plugins/Foo/a.dll", and
            // the first matching record or null is returned.
            rel = Pending.Norm(rel);
            return installed.FirstOrDefault(m => m.Files.Any(f =>
                f.Equals(rel, StringComparison.OrdinalIgnoreCase) || f.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase) ||
                f.Equals(rel + ".disabled", StringComparison.OrdinalIgnoreCase)));
        }

        // ── install / update a site file ──────────────────────────────────────
        public static IEnumerator Install(int modId, int versionId, Action<bool, string> done, bool sub = false) {
            // Nothing yields between the check and the set, so two coroutines on Unity's main
            // thread can't both get past it.
            if (Busy != 0) { done(false, BusyMessage); yield break; }
            Busy = modId; Progress = 0f;
            // The outer finally clears Busy and Status on every early exit as well as at the end.
            try {
                Status = "Getting the mod's details…";
                SiteDetails d = null; string err = null;
                yield return Details(modId, (x, e) => { d = x; err = e; });
                // A null result means Details failed, and its error message is passed on.
                if (d == null) { done(false, err ?? "Couldn't load the mod."); yield break; }

                // A versionId of 0 or less picks the first version listed; an id the mod doesn't
                // have gives null.
                SiteVersion v = versionId > 0 ? d.Versions.FirstOrDefault(x => x.Id == versionId) : d.Versions.FirstOrDefault();
                if (v == null || v.Download.Length == 0) { done(false, "That file isn't available."); yield break; }

                // The extension comes from the version's file name, not from the download URL.
                string ext = Path.GetExtension(v.File).ToLowerInvariant();
                // refuse programs and formats that can't be unpacked: a BepInEx plugin is a .dll or a .zip
                if (ext == ".exe") { done(false, d.Mod.Name + ": that file is a program (.exe). The Mods menu only installs mods, never programs."); yield break; }
                // Any other format is reported as failed, and the mod's page is opened in the
                // browser.
                if (ext != ".zip" && ext != ".dll") {
                    done(false, d.Mod.Name + " comes as a " + ext + " file, which the game can't unpack. Opened its page: download it there and install it by hand.");
                    Application.OpenURL(d.Mod.Page);
                    yield break;
                }

                string download = Path.Combine(Pending.Dir(BepInEx.Paths.GameRootPath), "downloads");
                Directory.CreateDirectory(download);
                // The temp name is built from the mod and version ids, for example site-12-34.zip.
                string tmp = Path.Combine(download, string.Format("site-{0}-{1}{2}", modId, v.Id, ext));

                Status = "Downloading " + d.Mod.Name + "…";
                using (UnityWebRequest req = new UnityWebRequest(v.Download, "GET")) {     // streamed to disk
                    // false means the file is overwritten, so a leftover from an earlier try is
                    // replaced, not added to.
                    req.downloadHandler = new DownloadHandlerFile(tmp, false);
                    SiteAccount.Sign(req);
                    // Downloads get 600 seconds, against 20 for API calls.
                    req.timeout = 600;
                    var op = req.SendWebRequest();
                    while (!op.isDone) {
                        // Example: 5 MB received of a 10 MB file sets Progress to 0.45. With no
                        // size known, Progress stays at 0 until the download ends.
                        if (v.Size > 0) Progress = Mathf.Clamp01(req.downloadedBytes / (float)v.Size) * 0.9f;
                        yield return null;
                    }
                    if (req.result != UnityWebRequest.Result.Success) {
                        // A partial file from a failed download is removed before reporting.
                        TryDelete(tmp);
                        done(false, "The download failed (" + req.error + ")."); yield break;
                    }
                }
                Progress = 0.92f; Status = "Checking the file…";
                // Waits one frame so the new status can show before hashing blocks the thread.
                yield return null;

                string msg = null; bool ok = false;
                try {
                    // The hash is checked only when the site gave a full 64-character digest;
                    // otherwise no check is made.
                    if (v.Sha256.Length == 64 && Sha256(tmp) != v.Sha256)
                        throw new InvalidOperationException("The download doesn't match the file on the site (it may have been cut off). Try again.");

                    Status = "Installing…";
                    // staged is true when some file had to be written beside a locked one.
                    bool staged = InstallFile(tmp, ext, d, v, sub);
                    ok = true;
                    // TrimStart makes "v1.2" and "1.2" both show as "v1.2".
                    msg = staged
                        ? d.Mod.Name + " v" + v.Version.TrimStart('v', 'V') + " is installed — it replaces files in use, so it switches over when you restart."
                        : d.Mod.Name + " v" + v.Version.TrimStart('v', 'V') + " is installed.";
                    Activity.Add("Installed " + d.Mod.Name + " v" + v.Version + " from " + HostName);
                } catch (Exception e) {
                    msg = "Couldn't install " + d.Mod.Name + ": " + e.Message;
                    // The full exception goes to the log; ok stays false, so done reports failure
                    // with the short message.
                    ModManagerPlugin.Log.LogWarning(msg + "\n" + e);
                } finally {
                    // The temp file goes whether the install worked or not, because InstallFile
                    // has already copied or extracted from it.
                    TryDelete(tmp);
                }
                Progress = 1f;
                done(ok, msg);
            } finally {
                Busy = 0; Status = "";
            }
        }

        // ── subscriptions ─────────────────────────────────────────────────────
        // Make the mods installed from the site follow the account's subscription list: install what's
        // missing, update what changed, remove what was unsubscribed on the site.
        public static bool Syncing;
        /// <summary>
        /// Starts far in the past so the first sync passes the 120-second throttle.
        /// </summary>
        static float _lastSync = -999f;

        // report(message, changed) — only called when something happened
        public static IEnumerator SyncSubscriptions(Action<string, bool> report, Action changed, bool force = false) {
            // Skipped runs return without calling report or changed.
            if (Syncing || !SiteAccount.Has) yield break;
            if (Busy != 0) yield break;                                  // a manual install is running
            // _lastSync is stamped before the request, so a failed attempt also counts toward the
            // throttle.
            if (!force && Time.realtimeSinceStartup - _lastSync < 120f) yield break;
            Syncing = true;
            _lastSync = Time.realtimeSinceStartup;
            try {
                JObject json = null; long code = 0;
                yield return SiteAccount.Post("account.subscriptions",
                    new Dictionary<string, string> { ["bep"] = Bep.Major.ToString() },
                    (x, c) => { json = x; code = c; });
                if (json == null || code != 200) yield break;            // signed out, off the air — leave things
                var jmods = json["mods"] as JArray;
                if (jmods == null) yield break;                          // the site predates server subscriptions
                // Entries without a positive id are dropped; a missing versionId becomes 0.
                var subs = jmods.Select(t => new { id = (int?)t["id"] ?? 0, version = (int?)t["versionId"] ?? 0, name = (string)t["name"] ?? "" })
                                .Where(t => t.id > 0).ToList();
                // Subscriptions with no version are still in this set, so an installed copy of
                // them isn't removed below.
                var wanted = new HashSet<int>(subs.Select(s => s.id));

                int added = 0, updated = 0, removed = 0;
                foreach (var s in subs) {
                    if (s.version <= 0) continue;                        // not offered on this client's loader
                    // The manifest is re-read on each pass because Install rewrites it.
                    var have = Installed().FirstOrDefault(m => m.Id == s.id);
                    if (have != null && have.VersionId == s.version) {
                        // An install that already matches the subscribed version is marked as a
                        // subscription, so a later unsubscribe removes it.
                        if (!have.Sub) { var list = Installed(); list.First(m => m.Id == s.id).Sub = true; SaveInstalled(list); }
                        continue;                                        // already there
                    }
                    bool ok = false; string msg = null;
                    // Each install runs to completion before the next starts; a failure is logged
                    // and the loop goes on.
                    yield return Install(s.id, s.version, (o, m) => { ok = o; msg = m; }, sub: true);
                    // With no earlier record, the install counts as added; otherwise it counts as
                    // updated.
                    if (ok) { if (have == null) added++; else updated++; }
                    else if (msg != null) ModManagerPlugin.Log.LogWarning("Subscription " + s.name + ": " + msg);
                }
                // anything marked as a subscription's that the account no longer subscribes to
                foreach (var mine in Installed().Where(m => m.Sub && !wanted.Contains(m.Id)).ToList()) {
                    RemoveSiteInstall(mine);
                    Activity.Add("Removed " + mine.Name + " (unsubscribed on " + HostName + ")");
                    removed++;
                }
                // Callbacks fire only when something was actually installed, updated or removed.
                if (added + updated + removed > 0) {
                    changed?.Invoke();
                    report?.Invoke(string.Format("Subscriptions synced: {0} installed, {1} updated, {2} removed. Restart the game if a mod asks for it.",
                        added, updated, removed), true);
                }
            } finally { Syncing = false; }
        }

        // remove a site mod's files from the game (locked files queue until the next restart) and forget it
        public static void RemoveSiteInstall(SiteInstall mod) {
            string root = BepInEx.Paths.GameRootPath;
            foreach (string f in mod.Files) {
                try {
                    // SafeJoin throws on unsafe stored paths, and the outer catch skips such an
                    // entry.
                    string path = SafeJoin(root, f);
                    // Deletes the file, its disabled copy and any staged new copy; a locked one is
                    // queued for removal under the normalised path.
                    foreach (string p in new[] { path, path + ".disabled", path + ".nmm-new" })
                        if (File.Exists(p))
                            try { File.Delete(p); } catch { Pending.Add(root, "remove", Pending.Norm(f)); }
                } catch { }
            }
            // an empty BepInEx/plugins/<folder> goes too
            foreach (string sub in mod.Files.Select(f => Pending.Norm(f)).Where(f => f.StartsWith("BepInEx/plugins/", StringComparison.OrdinalIgnoreCase)
            && f.Count(c => c == '/') >= 3).Select(f => string.Join("/", f.Split('/').Take(3))).Distinct())
                try {
                    // Each folder is the first three path segments of a file at least one level
                    // below plugins. For example, "BepInEx/plugins/Foo/x.dll" gives
                    // "BepInEx/plugins/Foo".
                    string dir = SafeJoin(root, sub);
                    // The folder is deleted only when no files remain anywhere under it; empty
                    // subfolders don't keep it.
                    if (Directory.Exists(dir) && !Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Any(File.Exists))
                        Directory.Delete(dir, true);
                } catch { }
            // The record is dropped even when some deletions were only queued.
            var list = Installed();
            list.RemoveAll(m => m.Id == mod.Id);
            SaveInstalled(list);
        }

        // returns true when some of the new files could not be written now (locked) — staged for the next restart
        static bool InstallFile(string path, string ext, SiteDetails d, SiteVersion v, bool sub = false) {
            string root = BepInEx.Paths.GameRootPath;
            // The default target folder, named after the mod with unsafe characters replaced.
            string folder = "BepInEx/plugins/" + SafeName(d.Mod.Name);

            var installed = Installed();
            // The previous record, if any, is used below to find files the new version no longer
            // has.
            var existing = installed.FirstOrDefault(m => m.Id == d.Mod.Id);
            var written = new List<string>();                    // the files this version put there
            bool staged = false;

            // Normalises the path, creates its folder, picks where to write, and records the path
            // in written.
            void Write(string rel, Action<Stream> write) {       // rel = path under the game
                rel = Pending.Norm(rel);
                string dest = SafeJoin(root, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // a plugin .dll that is already there may be in use: the new copy goes beside it
                bool disabled = File.Exists(dest) || File.Exists(dest + ".disabled");
                bool bep = rel.StartsWith("BepInEx/", StringComparison.OrdinalIgnoreCase);
                // Only a .dll under BepInEx/ that is already present goes straight to ".nmm-new".
                // Example: an existing BepInEx/plugins/Foo/Foo.dll is written as Foo.dll.nmm-new,
                // while other files are overwritten in place.
                string target = disabled && bep && rel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? dest + ".nmm-new" : dest;
                try {
                    using (var s = File.Create(target)) write(s);
                    // a loaded plugin's .dll can't be replaced — new version takes effect next launch
                } catch (IOException) when (target == dest && bep) {
                    target = dest + ".nmm-new";
                    using (var s = File.Create(target)) write(s);
                }
                // Any write to a side file marks the install as needing a restart.
                if (target != dest) staged = true;
                // The path without the ".nmm-new" suffix is recorded, so later ownership checks
                // and removals use the real name.
                written.Add(rel);
            }

            if (ext == ".dll") {
                // a single plugin file
                string rel = folder + "/" + SafeName(Path.GetFileName(v.File));
                Write(rel, s => { using (var f = File.OpenRead(path)) f.CopyTo(s); });
            } else {
                using (var zip = new MiniZip(path)) {
                    // where does the mod's content sit inside the archive?
                    var plan = Plan(zip.Entries.Select(e => e.Name).ToList(), folder);
                    if (plan.Count == 0) throw new InvalidOperationException("There's nothing in this file that can be installed.");
                    // Every destination is checked before anything is written, so one unsafe entry
                    // aborts the install with nothing extracted.
                    foreach (string dest in plan.Values) SafeJoin(root, dest);      // refuse ../ paths up front
                    // Entries that Plan left out are not extracted.
                    foreach (var e in zip.Entries)
                        if (plan.TryGetValue(e.Name, out string dest)) Write(dest, s => zip.Extract(e, s));
                }
            }

            // files the previous version had that this one doesn't: remove them (locked ones wait till restart)
            var now = new HashSet<string>(written, StringComparer.OrdinalIgnoreCase);
            // Paths are compared case-insensitively, so a file that only changed case is kept, not
            // deleted.
            if (existing != null) {
                foreach (string f in existing.Files.Where(f => !now.Contains(f))) {
                    try {
                        string old = SafeJoin(root, f);
                        // A locked old file is queued for removal at the next restart.
                        if (File.Exists(old)) try { File.Delete(old); } catch { Pending.Add(root, "remove", f); }
                    } catch { }
                }
            }

            // Replaces the mod's record; the Sub flag survives when the earlier record had it.
            installed.RemoveAll(m => m.Id == d.Mod.Id);
            installed.Add(new SiteInstall {
                Id = d.Mod.Id, VersionId = v.Id, Name = d.Mod.Name, Author = d.Mod.Author, Version = v.Version,
                Files = now.ToList(), Sub = sub || (existing != null && existing.Sub),
            });
            SaveInstalled(installed);
            return staged;
        }

        // ── file placement ────────────────────────────────────────────────────
        // BepInEx directories a mod's content can live in (moved into BepInEx/)
        static readonly HashSet<string> BepSubdirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "plugins", "patchers", "config", "monomod" };
        /// <summary>
        /// Matched by file name at any depth.
        /// </summary>
        static readonly HashSet<string> Junk = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".DS_Store", "Thumbs.db", "desktop.ini" };
        // extras found at the top of a mod's folder that the modder sometimes ships in the same zip
        static readonly HashSet<string> DocExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".txt", ".md", ".url", ".png", ".jpg", ".jpeg", ".gif", ".pdf", ".html", ".htm", ".rtf", ".webp",
        };
        // the game's own loader files and folders — a mod's copy of them is never installed
        static readonly HashSet<string> LoaderRootFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "winhttp.dll", "version.dll", "doorstop_config.ini", ".doorstop_version", "changelog.txt",
            "run_bepinex.sh", "libdoorstop.so", "libdoorstop.dylib",
        };
        /// <summary>
        /// Matched as path prefixes, after wrapping folders have been peeled off.
        /// </summary>
        static readonly string[] LoaderFolders = { "BepInEx/core/", "BepInEx/cache/", "BepInEx/unity-libs/", "BepInEx/interop/", "dotnet/", "doorstop_libs/" };

        static bool IsLoaderFile(string rel) {
            // Root file names match only as whole paths, so "winhttp.dll" is refused but
            // "sub/winhttp.dll" is not.
            return LoaderRootFiles.Contains(rel) || LoaderFolders.Any(f => rel.StartsWith(f, StringComparison.OrdinalIgnoreCase))
                || rel.Equals("BepInEx/config/BepInEx.cfg", StringComparison.OrdinalIgnoreCase)
                || rel.Equals("BepInEx/LogOutput.log", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsRootDoc(string rel) {
            // a readme/licence/preview/changelog that ships at the top of the mod's folder — not part of the mod
            return rel.IndexOf('/') < 0 && DocExt.Contains(Path.GetExtension(rel));
        }

        // where each of the zip's entries goes under the game folder:
        //  · files laid out under a BepInEx/ folder                  → used as-is
        //  · plugins/, patchers/, config/ or monomod/ at the top     → moved into BepInEx/
        //  · anything else with a plugin (.dll) in it                → wrapped in BepInEx/plugins/<ModName>/
        // The loader's own files and any .exe are never installed.
        public static Dictionary<string, string> Plan(List<string> names, string folder) {
            // Entry keeps the archive name for the lookup in InstallFile. Folder entries, macOS
            // resource folders, junk files and any .exe at any depth are dropped.
            var items = names.Select(n => new { Entry = n, Rel = Pending.Norm(n) })
                             .Where(e => e.Rel.Length > 0 && !e.Entry.EndsWith("/")
                                 && !e.Rel.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase)
                                 && !Junk.Contains(Path.GetFileName(e.Rel)))
                             .Where(e => !e.Rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                             .ToList();
            var result = new Dictionary<string, string>();
            // An empty plan makes InstallFile report that there is nothing to install.
            if (items.Count == 0) return result;

            // peel off wrapping folders: while every file sits in the same top-level folder and that folder
            // is not BepInEx, one of its subdirectories or a *_Data folder, drop it.
            List<string> paths = items.Select(e => e.Rel).ToList();
            // Example: "Pack-1.0/Pack/Foo.dll" and "Pack-1.0/Pack/readme.txt" lose both wrapping
            // folders and end as "Foo.dll" and "readme.txt". Each pass shortens every path, so the
            // loop ends.
            while (true) {
                var segs = paths.Select(p => p.Split('/')).ToList();
                if (segs.Any(s => s.Length < 2)) break;              // some files sit at the top — nothing to peel
                string first = segs[0][0];
                if (!segs.All(s => s[0].Equals(first, StringComparison.OrdinalIgnoreCase))) break;
                if (first.Equals("BepInEx", StringComparison.OrdinalIgnoreCase) || BepSubdirs.Contains(first)
                    || first.EndsWith("_Data", StringComparison.OrdinalIgnoreCase)) break;
                paths = paths.Select(p => p.Substring(p.IndexOf('/') + 1)).ToList();
            }
            // paths stays index-aligned with items, so the archive name pairs with its peeled
            // path; loader files drop out here.
            var clean = items.Select((e, i) => new { e.Entry, Rel = paths[i] }).Where(i => !IsLoaderFile(i.Rel)).ToList();

            // layout declared inside the file: anything under a BepInEx/ directory goes where BepInEx keeps it
            var hits = clean.Select(i => new { i.Entry, i.Rel, Bep = Array.FindIndex(i.Rel.Split('/'), s => s.Equals("BepInEx", StringComparison.OrdinalIgnoreCase)) })
                            .Where(x => x.Bep >= 0).ToList();
            // The shallowest "BepInEx" segment wins, and the segments before it are taken from the
            // first such path. Entries outside that prefix are dropped: with
            // "x/BepInEx/plugins/a.dll" and "y/notes.txt", the prefix is "x/" and the notes are
            // left out.
            if (hits.Count > 0) {
                int depth = hits.Min(x => x.Bep);
                var first = hits.First(x => x.Bep == depth).Rel.Split('/').Take(depth).ToArray();
                string prefix = first.Length == 0 ? "" : string.Join("/", first) + "/";
                foreach (var i in clean)
                    if (i.Rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                        string rel = i.Rel.Substring(prefix.Length);
                        // The result keeps the "BepInEx/…" part, and top-level docs and loader
                        // files are still refused.
                        if (!IsRootDoc(rel) && !IsLoaderFile(rel)) result[i.Entry] = rel;
                    }
                return result;                                       // already laid out for the game
            }
            // Example: "plugins/Foo/a.dll" becomes "BepInEx/plugins/Foo/a.dll"; other files,
            // except top-level docs, go into the mod's folder.
            if (clean.Any(i => i.Rel.Contains("/") && BepSubdirs.Contains(i.Rel.Split('/')[0]))) {
                foreach (var i in clean) {
                    string top = i.Rel.Split('/')[0];
                    // The loader check runs on the final path, so a shipped "config/BepInEx.cfg"
                    // is refused.
                    if (i.Rel.Contains("/") && BepSubdirs.Contains(top)) { if (!IsLoaderFile("BepInEx/" + i.Rel)) result[i.Entry] = "BepInEx/" + i.Rel; }
                    else if (!IsRootDoc(i.Rel)) result[i.Entry] = folder + "/" + i.Rel;
                }
                return result;
            }
            // Without any .dll there is nothing to identify as a plugin.
            if (!clean.Any(i => i.Rel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The file has no plugin (.dll) in it, so it can't be installed automatically. Check the mod's page for how to install it.");
            // In this case, top-level docs are wrapped too; "Foo.dll" becomes folder + "/Foo.dll".
            foreach (var i in clean) result[i.Entry] = folder + "/" + i.Rel;         // wrap into BepInEx/plugins/<Name>/
            return result;
        }

        public static string SafeName(string name) {
            // Windows-reserved characters are replaced on every platform, so "A/B: C." becomes
            // "A_B_ C" after trimming.
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' })) name = name.Replace(c, '_');
            name = name.Trim().TrimEnd('.');
            // An empty result falls back to "mod".
            return name.Length > 0 ? name : "mod";
        }

        // path under the game → absolute path inside it (refuses anything that would escape the folder)
        public static string SafeJoin(string root, string rel) {
            rel = Pending.Norm(rel);
            // Rejects empty or rooted paths, any ".." segment and any segment with a colon, before
            // touching the file system.
            if (rel.Length == 0 || Path.IsPathRooted(rel) || rel.Split('/').Any(s => s == ".." || s.Contains(":")))
                throw new InvalidOperationException("Refusing an unsafe path in the file: " + rel);
            // The second check runs on the resolved path, in case Combine or GetFullPath produce a
            // path outside the root anyway.
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a root "Game" from accepting a sibling such as "Game2".
            string basePath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Refusing an unsafe path in the file: " + rel);
            return full;
        }

        /// <summary>
        /// Gives lower-case hex with no dashes, the same form Details stores for the site's digest.
        /// </summary>
        static string Sha256(string path) {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var f = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Deletion errors are ignored, so the file may remain if it is locked.
        /// </summary>
        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
    }
}
