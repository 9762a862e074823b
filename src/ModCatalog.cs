/*
 * Builds the list of installed BepInEx mods by scanning the plugins folder on each Refresh, making
 * one ModEntry per top-level DLL (enabled or ".dll.disabled") or per folder that holds DLLs. Each
 * entry gets origin and update details from the community host, the downloader's installed.json,
 * Nexus data fed in through SetSiteInfo, SetNexusInfo and LearnNames, and the running BepInEx
 * plugins. It is then given a state from queued Pending actions, live plugin instances and cached
 * per-file checks. Switching mods on or off, removing them and applying staged updates either
 * happens at once through HotLoader or is queued with Pending. Every action ends in Refresh, which
 * replaces Mods. SnapshotStartup is meant to run before any hot-loading, since its record of
 * startup DLLs decides which files count as new.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Mono.Cecil;
using Newtonsoft.Json.Linq;

namespace NomadModManager
{
    /// <summary>
    /// Holds the scanned mod list together with caches that last the whole session, all keyed by
    /// full file path and compared without regard to case.
    /// </summary>
    internal sealed class ModCatalog
    {
        /// <summary>
        /// Refresh replaces this list as a whole and never changes it in place, so an entry taken
        /// from it goes stale after the next Refresh; Find gets the current copy.
        /// </summary>
        public List<ModEntry> Mods { get; private set; } = new List<ModEntry>();
        /// <summary>
        /// Carries the message text and a flag that is true when the change went through or was
        /// scheduled, and false when it couldn't be done now.
        /// </summary>
        public event Action<string, bool> Toast;

        /// <summary>
        /// Entries whose author is this text are left out of NexusOnlyNames, just like entries with
        /// no author.
        /// </summary>
        public const string UnknownAuthor = "Unknown author";

        public string GameRoot { get { return Paths.GameRootPath; } }

        // DLLs that existed when the game started — these are loaded no matter what
        readonly HashSet<string> _startupDlls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // what a mod's DLLs ask for at startup, re-read only when the file changes
        readonly Dictionary<string, HotVerdict> _verdicts = new Dictionary<string, HotVerdict>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a DLL to an empty string once it has been hot-loaded this session, or to a
        /// "Couldn't start: …" message if that failed. Refresh treats the empty value as
        /// StartedNow, and ClassifyNotRunning shows the message as Failed.
        /// </summary>
        readonly Dictionary<string, string> _hotLoaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Path mapped to (size, last write time, number of extra scans it was seen unchanged), for
        /// use by Settled.
        /// </summary>
        readonly Dictionary<string, Tuple<long, DateTime, int>> _settle = new Dictionary<string, Tuple<long, DateTime, int>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Path mapped to (write time, plugin name argument, version argument), filled by
        /// ReadPluginName and also caching a null result.
        /// </summary>
        readonly Dictionary<string, Tuple<DateTime, string, string>> _meta = new Dictionary<string, Tuple<DateTime, string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Nexus id mapped to (version, author, name, summary); every part is stored as "" rather
        /// than null.
        /// </summary>
        readonly Dictionary<int, Tuple<string, string, string, string>> _nexus = new Dictionary<int, Tuple<string, string, string, string>>();
        /// <summary>
        /// Community-host mod id mapped to its latest SiteMod details, as given to SetSiteInfo.
        /// </summary>
        readonly Dictionary<int, SiteMod> _site = new Dictionary<int, SiteMod>();
        /// <summary>
        /// When false, ClassifyNotRunning notes ready mods as "Ready to start" instead of
        /// "Starting…", and StartNewMods does nothing unless forced.
        /// </summary>
        public bool AutoStart = true;  // turn switched-on mods back on at the next game start

        /// <summary>
        /// Records the full path of every DLL under the plugins folder, at any depth. Any error
        /// leaves the set empty or partial, and every DLL missing from it is treated as new this
        /// session.
        /// </summary>
        public void SnapshotStartup()
        {
            try { foreach (var d in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)) _startupDlls.Add(Path.GetFullPath(d)); }
            catch { }
        }

        public IEnumerable<int> NexusIds { get { return Mods.Where(m => m.NexusId > 0).Select(m => m.NexusId).Distinct(); } }
        public IEnumerable<int> SiteIds { get { return Mods.Where(m => m.SiteId > 0).Select(m => m.SiteId).Distinct(); } }
        /// <summary>
        /// Nexus ids of mods with no community-host owner, leaving out this manager's own entry.
        /// </summary>
        public IEnumerable<int> NexusOnlyIds
        {
            get { return Mods.Where(m => m.SiteId == 0 && m.NexusId > 0 && !m.IsSelf).Select(m => m.NexusId).Distinct(); }
        }
        /// <summary>
        /// Builds "name~author" keys from NameKey, so "My Mod!" by "J. Doe" gives "mymod~jdoe". A
        /// key ending in "~" has an author with no letters or digits and is dropped, as are keys of
        /// four characters or fewer.
        /// </summary>
        public IEnumerable<string> NexusOnlyNames
        {
            get { return Mods.Where(m => m.SiteId == 0 && !m.IsSelf && m.Author.Length > 0 && m.Author != UnknownAuthor)
                .Select(m => NameKey(m.Name) + "~" + NameKey(m.Author)).Where(k => k.Length > 4 && !k.EndsWith("~")).Distinct(); }
        }
        public bool KnowsNexus(int id) { return _nexus.ContainsKey(id); }
        public void ForgetVerdicts() { _verdicts.Clear(); }
        /// <summary>
        /// An entry queued for removal already counts as not installed here and in SiteEntry.
        /// </summary>
        public bool IsSiteInstalled(int siteId) { return Mods.Any(m => m.SiteId == siteId && m.State != ModState.WillRemove); }
        public ModEntry SiteEntry(int siteId) { return Mods.FirstOrDefault(m => m.SiteId == siteId && m.State != ModState.WillRemove); }
        public void SetSiteInfo(SiteMod m) { if (m != null && m.Id > 0) _site[m.Id] = m; }
        public bool IsInstalled(int nexusId) { return Mods.Any(m => m.NexusId == nexusId && m.State != ModState.WillRemove); }

        /// <summary>
        /// Keeps only letters and digits, lowercased, so "Better Maps v2" and "better-maps V2" both
        /// give "bettermapsv2"; null gives "".
        /// </summary>
        public static string NameKey(string name)
        {
            var b = new StringBuilder();
            var n = name ?? "";
            for (int i = 0; i < n.Length; i++) { var c = n[i]; if (char.IsLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c)); }
            return b.ToString();
        }
        readonly Dictionary<string, int> _byName = new Dictionary<string, int>();
        /// <summary>
        /// The first id learned for a key is kept and later duplicates are ignored. Keys shorter
        /// than four characters are skipped, so very short names never match in Refresh.
        /// </summary>
        public void LearnNames(IEnumerable<NexusMod> mods)
        {
            foreach (var m in mods) { var k = NameKey(m.Name); if (k.Length >= 4 && !_byName.ContainsKey(k)) _byName[k] = m.Id; }
        }

        public void SetNexusInfo(int id, string version, string author, string name, string summary = null)
        {
            // A null summary keeps the one already stored for this id, or "" if there is none.
            var s = summary ?? (_nexus.TryGetValue(id, out var old) ? old.Item4 : "");
            _nexus[id] = Tuple.Create(version ?? "", author ?? "", name ?? "", s ?? "");
        }

        /// <summary>
        /// Counts mods whose fix needs a restart, not counting those IsHotReady says can start
        /// in-game.
        /// </summary>
        public int RestartItems { get { return Mods.Count(m => m.CanRestartFix && !IsHotReady(m)); } }
        public int ReloadItems { get { return Mods.Count(m => m.LiveLater || IsHotReady(m)); } }
        /// <summary>
        /// Matches the exact notes that ClassifyNotRunning writes. If those texts change, this
        /// check, StartNewMods and Enable stop finding ready mods.
        /// </summary>
        public static bool IsHotReady(ModEntry m) { return m.State == ModState.NeedsRestart && (m.Note.StartsWith("Starting") || m.Note == "Ready to start"); }
        public int UpdateCount { get { return Mods.Count(m => m.UpdateAvailable && !m.UpdateStaged); } }

        /// <summary>
        /// Rebuilds Mods from disk: one pass over the plugins folder's top level makes entries,
        /// fills their identity and update details, picks a state in a fixed order of precedence,
        /// then sorts the list.
        /// </summary>
        public void Refresh()
        {
            // Re-parses the downloader manifest only if its file time changed; MatchDownloader
            // uses it further down.
            ReadDownloaderManifest();
            // Queued actions as pairs of action name and "BepInEx/plugins/…" path; the action is
            // matched to an entry by that path.
            var pending = Pending.Read(GameRoot);
            var staged = Pending.StagedFiles(GameRoot).Select(p => Path.GetFullPath(p)).ToList();

            // The DLLs the game actually has loaded right now (updates staged after
            // startup are not loaded, whatever BepInEx's record says)
            var loadedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Dynamic assemblies have no file, and a Location that throws is skipped, so only real
            // loaded files count as in use.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                try { if (!a.IsDynamic && !string.IsNullOrEmpty(a.Location)) loadedPaths.Add(Path.GetFullPath(a.Location)); } catch { }

            var list = new List<ModEntry>();
            // With no plugins folder, Mods becomes empty and nothing else runs.
            if (!Directory.Exists(Paths.PluginPath)) { Mods = list; return; }
            var sites = Community.Installed();

            // Scan what is actually on disk — trust the files, not the records
            foreach (var path in Directory.GetFileSystemEntries(Paths.PluginPath))
            {
                var full = Path.GetFullPath(path);
                bool isDir = Directory.Exists(full);
                var n = Path.GetFileName(full);
                if (!isDir)
                {
                    // "Foo.dll.disabled" becomes the path of "Foo.dll", so an enabled copy and a
                    // disabled copy of one file share one entry; whichever turns up second is
                    // skipped as a duplicate.
                    if (n.EndsWith(".dll.disabled", StringComparison.OrdinalIgnoreCase)) full = full.Substring(0, full.Length - ".disabled".Length);
                    else if (!n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                    if (list.Any(x => x.Full.Equals(full, StringComparison.OrdinalIgnoreCase))) continue;
                }
                // Rel always uses forward slashes. It is the key matched against Pending records,
                // community ownership and the downloader manifest.
                var m = new ModEntry { Full = full, IsFolder = isDir, Rel = "BepInEx/plugins/" + Path.GetFileName(full) };

                // A folder uses every file inside it at any depth; a single file looks for both
                // its enabled and its disabled name.
                var candidates = isDir ? SafeFiles(full)
                    : new List<string> { full, full + ".disabled" }.Where(File.Exists).ToList();
                m.Dlls.AddRange(candidates.Where(o => o.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)));
                m.OffDlls.AddRange(candidates.Where(f => f.EndsWith(".dll.disabled", StringComparison.OrdinalIgnoreCase)));
                if (m.Dlls.Count == 0 && m.OffDlls.Count == 0) continue; // just a README or config

                // A new version waiting to be applied
                m.UpdateStaged = staged.Any(s => (!isDir ? s.StartsWith(full, StringComparison.OrdinalIgnoreCase) : s.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) && !AlreadyLive(s));

                // In use right now = a DLL the game actually has loaded (recorded at
                // startup, or hot-loaded this session)
                m.InUse = m.Dlls.Concat(m.OffDlls.Select(d => d.Substring(0, d.Length - ".disabled".Length)))
                    .Any(d => loadedPaths.Contains(d));

                // Mods that are loaded or set to load this session
                foreach (var info in Bep.Plugins.Values)
                {
                    // Only plugins with a live instance count, so one that failed to construct
                    // adds no GUID and the entry falls to ClassifyNotRunning.
                    if (info?.Location == null || info.Instance == null) continue;
                    var loc = Path.GetFullPath(info.Location);
                    // A plugin belongs to this entry when its file is the entry itself or lies
                    // inside the entry's folder.
                    if (!loc.Equals(full, StringComparison.OrdinalIgnoreCase) &&
                        !loc.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    m.Guids.Add(info.Metadata.GUID);
                    // The first matching plugin sets the name and version; later ones only add
                    // GUIDs.
                    if (m.Name.Length == 0) { m.Name = info.Metadata.Name; m.Version = info.Metadata.Version.ToString(); }
                }
                // Loaded by that mod's own system — found via its running component
                foreach (var o in Bep.OtherPlugins)
                {
                    // Plugins started by another loader count only while running, with a known
                    // location and a GUID not already taken from BepInEx.
                    if (!o.Running || o.Location.Length == 0 || m.Guids.Contains(o.Guid)) continue;
                    string loc; try { loc = Path.GetFullPath(o.Location); } catch { continue; }
                    if (!loc.Equals(full, StringComparison.OrdinalIgnoreCase) &&
                        !loc.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    m.Guids.Add(o.Guid);
                    if (m.Name.Length == 0) { m.Name = o.Name; m.Version = o.Version; }
                }
                // Falls back first to the plugin attribute read from the file, then to the file or
                // folder name.
                if (m.Name.Length == 0) ReadMeta(m);
                if (m.Name.Length == 0) m.Name = Path.GetFileNameWithoutExtension(full);
                m.IsSelf = m.Guids.Contains(ModManagerPlugin.Guid);

                // Where it came from, and does it know a newer version
                var owner = Community.OwnerOf(sites, m.Rel);
                // Entries owned by the community host take its id, version and author. An update
                // is offered when the host's latest version id is higher than the installed one.
                if (owner != null)
                {
                    m.SiteId = owner.Id; m.SiteVersionId = owner.VersionId; m.UpdateFrom = Community.HostName;
                    if (m.Version.Length == 0) m.Version = owner.Version;
                    if (owner.Author.Length > 0) m.Author = owner.Author;
                    if (_site.TryGetValue(owner.Id, out var sm))
                    {
                        m.SiteLatestId = sm.VersionId;
                        m.NexusVersion = sm.Version; m.Summary = sm.Summary;
                        m.UpdateAvailable = sm.VersionId > owner.VersionId;
                    }
                }
                else MatchDownloader(m);
                // A name-only match to a learned Nexus mod is used as a last resort, when no id
                // was found any other way.
                if (m.SiteId == 0 && m.NexusId == 0 && _byName.TryGetValue(NameKey(m.Name), out var byName)) m.NexusId = byName;
                if (m.IsSelf && m.NexusId == 0) m.NexusId = Nexus.DownloaderModId; // it manages the install, whatever the files say
                // Nexus details apply only to entries not owned by the community host. The
                // manager's own entry is never offered an update here.
                if (m.SiteId == 0 && m.NexusId > 0 && _nexus.TryGetValue(m.NexusId, out var nx))
                {
                    m.NexusVersion = nx.Item1;
                    if (nx.Item2.Length > 0) m.Author = nx.Item2;
                    m.Summary = nx.Item4;
                    m.UpdateAvailable = !m.IsSelf && IsNewer(nx.Item1, m.Version);
                }
                if (!m.IsSelf) CrossCheck(m); // same mod on the other host may know a newer version

                // Category precedence: the manager itself, then the host's category, then a
                // classification of the Nexus name and summary, then one made from the local name
                // and GUIDs.
                m.Category = m.IsSelf ? "Tools & Frameworks"
                    : m.SiteId > 0 && _site.TryGetValue(m.SiteId, out var sc) ? sc.Category
                    : m.NexusId > 0 && _nexus.TryGetValue(m.NexusId, out var nn) && nn.Item3.Length > 0 ? Categories.Classify(nn.Item3, nn.Item4)
                    : Categories.Classify(m.Name, string.Join(" ", m.Guids.ToArray()));

                // Key is null when no action is queued for this path.
                var pendingAction = pending.FirstOrDefault(o => o.Value.Equals(m.Rel, StringComparison.OrdinalIgnoreCase)).Key;
                if (m.InUse) _ranThisSession.Add(full);
                // The first matching rule wins. An entry taken out live shows as off only once no
                // plugin GUID is still attached; after that, queued actions beat the running
                // state.
                if (_stoppedLive.Contains(full) && m.Guids.Count == 0) { m.State = ModState.Disabled; m.Note = "Off now — no restart needed"; }
                else if (pendingAction == "remove") m.State = ModState.WillRemove;
                else if (pendingAction == "disable") m.State = ModState.WillDisable;
                else if (pendingAction == "enable") m.State = ModState.WillEnable;
                else if (m.Guids.Count > 0)
                {
                    // Being hot-loaded counts as loaded now, not as still starting up
                    var starting = m.Dlls.Any(d => _hotLoaded.TryGetValue(d, out var er) && er.Length == 0);
                    m.State = starting ? ModState.StartedNow : ModState.Running;
                    // Plugins are still running but no enabled DLL remains, so the files were
                    // already switched off and the mod leaves at the next start.
                    if (m.Dlls.Count == 0 && m.OffDlls.Count > 0) m.State = ModState.WillDisable;
                }
                else if (m.Dlls.Count == 0) m.State = ModState.Disabled;
                else ClassifyNotRunning(m);

                // Could this change be applied now, without a restart?
                if (m.State == ModState.WillDisable || m.State == ModState.WillEnable || m.State == ModState.WillRemove || m.UpdateStaged)
                {
                    // An entry already taken out live gets "", which is neither null nor AtMenu,
                    // so it is never marked LiveLater.
                    var b = _stoppedLive.Contains(full) ? "" : LiveBlocker(m, m.State == ModState.WillDisable || m.State == ModState.WillRemove);
                    // LiveLater is true when nothing blocks the change, or when only reaching the
                    // main menu is needed.
                    m.LiveLater = b == null || b == AtMenu;
                }
                list.Add(m);
            }
            // Sorted by category rank, then by name without regard to case.
            Mods = list.OrderBy(x => Categories.Rank(x.Category)).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Explains why a mod with enabled DLLs has no running plugin, checking in this order:
        /// present since startup, a hot-load error, files still being written, then what the cached
        /// verdicts say.
        /// </summary>
        void ClassifyNotRunning(ModEntry m)
        {
            var notAlreadyLoaded = m.Dlls.Where(d => !_startupDlls.Contains(d)).ToList();
            // Every DLL was there at startup, so BepInEx had its chance. A plugin verdict means it
            // failed to start; otherwise the DLLs are only support files.
            if (notAlreadyLoaded.Count == 0)
            {
                bool probablyPlugins = m.Dlls.Select(GetVerdict).Any(v => v != null && !v.NotAPlugin);
                m.State = probablyPlugins ? ModState.NotLoaded : ModState.Library;
                m.Note = probablyPlugins ? "BepInEx didn't start it — check BepInEx\\LogOutput.log" : "Support files only";
                return;
            }

            foreach (var d in notAlreadyLoaded)
            {
                // The first DLL with a recorded hot-load error decides the state, and its message
                // is shown as it is.
                if (_hotLoaded.TryGetValue(d, out var er) && er.Length > 0)
                {
                    m.State = ModState.Failed;
                    m.Note = er;  // the real error, not a guess
                    return;
                }
            }

            // New files still changing in size or time are left alone until Settled reports them
            // stable.
            if (notAlreadyLoaded.Any(d => !Settled(d)))
            {
                m.State = ModState.Settling;
                m.Note = "Finishing install…";
                return;
            }

            // Null verdicts and non-plugin DLLs are dropped; with none left the mod is only
            // support files.
            var verdicts = notAlreadyLoaded.Select(GetVerdict).Where(v => v != null).Where(v => !v.NotAPlugin).ToList();
            if (verdicts.Count == 0)
            {
                m.State = ModState.Library;
                m.Note = "Support files only";
            }
            else if (verdicts.All(v => v.WrongGame))
            {
                m.State = ModState.NotLoaded;
                m.Note = "Made for a different game";
            }
            else
            {
                // The first plugin that can't load, for a reason other than being for another
                // game, gives the note; otherwise the mod is ready to hot-start.
                var why = verdicts.FirstOrDefault(v => !v.CanLoad && !v.WrongGame);
                if (why != null) { m.State = ModState.NeedsRestart; m.Note = why.Reason; }
                else { m.State = ModState.NeedsRestart; m.Note = AutoStart ? "Starting…" : "Ready to start"; }
            }
        }

        // Start every mod that is ready to start — for those switched on while the game was open.
        // liveOnly: only the ones that can start right now, without needing the menu.
        public void StartNewMods(bool force = false, bool liveOnly = false)
        {
            if (!AutoStart && !force) return;
            // Snapshotted with ToList because each TryStart calls Refresh and replaces Mods.
            // liveOnly keeps only mods CanGoLive clears from any screen.
            foreach (var m in Mods.Where(x => x.State == ModState.NeedsRestart && (x.Note.StartsWith("Starting") || x.Note == "Ready to start") && (!liveOnly || CanGoLive(x))).ToList())
                TryStart(m);
        }

        /// <summary>
        /// Hot-loads the mod's new DLLs that have never been tried this session, using only
        /// verdicts with CanLoad set. A DLL that failed once is still in _hotLoaded and isn't
        /// retried.
        /// </summary>
        public void TryStart(ModEntry m)
        {
            var notAlreadyLoaded = m.Dlls.Where(d => !_startupDlls.Contains(d) && !_hotLoaded.ContainsKey(d)).ToList();
            var verdicts = notAlreadyLoaded.Select(GetVerdict).Where(v => v != null && v.CanLoad).ToList();
            var started = new List<string>();
            foreach (var v in verdicts)
            {
                // Inspect is cached by write time, so calling it twice costs one read. A Fresh
                // verdict, or a DLL that opts in to hot loading or is a BepInEx 5 mod, goes through
                // LoadFresh with itself as source. Anything else uses Load.
                try { started.AddRange(v.Fresh || Inspect(v.Dll).optIn || Inspect(v.Dll).be5 ? HotLoader.LoadFresh(new[] { (v.Dll, v.Dll) }) : HotLoader.Load(v)); _ranThisSession.Add(m.Full); _hotLoaded[v.Dll] = ""; }
                catch (Exception ex)
                {
                    // Prefers the inner exception, since loader errors often come wrapped; the
                    // stored message becomes the Failed note on the next Refresh.
                    var why = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                    _hotLoaded[v.Dll] = "Couldn't start: " + why;
                    ModManagerPlugin.Log.LogError($"Hot-load of {Path.GetFileName(v.Dll)} failed: {ex}");
                    Toast?.Invoke(m.Name + " couldn't start now — it will start after a restart.", false);
                }
            }
            foreach (var d in notAlreadyLoaded) _startupDlls.Remove(d);
            if (started.Count > 0)
            {
                ModManagerPlugin.Log.LogMessage("Started without a restart: " + string.Join(", ", started.ToArray()));
                Toast?.Invoke(m.Name + " is on — no restart needed.", true);
            }
            // Refreshes even when nothing started, so failure notes show at once.
            Refresh();
        }

        /// <summary>
        /// Makes a save backup first. A queued enable is simply cancelled. A running mod is stopped
        /// live when nothing blocks it, and is otherwise queued. A mod that isn't loaded is
        /// switched off on disk, falling back to a queued disable if that throws.
        /// </summary>
        public void Disable(ModEntry m)
        {
            SaveBackups.Create("before switching off " + m.Name, true);
            Activity.Add("Switched off " + m.Name);
            if (m.State == ModState.WillEnable)
            {
                Pending.Cancel(GameRoot, "enable", m.Rel);
                Refresh();
                return;
            }
            if (m.Guids.Count > 0)
            {
                var blocker = LiveBlocker(m, true);
                if (blocker == null) { DisableLive(m); Refresh(); return; }
                Pending.Add(GameRoot, "disable", m.Rel);
                // The toast says whether going to the main menu is enough or a restart is needed,
                // naming the blocker in the second case.
                Toast?.Invoke(blocker == AtMenu ? m.Name + " turns off when you go to the main menu — no restart needed."
                    : m.Name + " turns off when you restart (" + blocker + ").", true);
            }
            else if (m.InUse)
            {
                // Already running but nothing we could take out on the spot
                Pending.Add(GameRoot, "disable", m.Rel);
                Toast?.Invoke(m.Name + " turns off when you restart.", true);
            }
            else
            {
                try { Pending.SetEnabled(m.Full, false); }
                catch { Pending.Add(GameRoot, "disable", m.Rel); }
            }
            Refresh();
        }

        /// <summary>
        /// Makes a save backup first. A mod taken out live this session, or one already in the
        /// game, is loaded again with StartLive. A queued disable is just cancelled. A mod that was
        /// off at startup is switched on and left to the normal ready-to-start path.
        /// </summary>
        public void Enable(ModEntry m)
        {
            SaveBackups.Create("before switching on " + m.Name, true);
            Activity.Add("Switched on " + m.Name);
            // Re-enabling a mod taken out live this session cancels the queued disable or removal
            // and loads it again.
            if (_stoppedLive.Remove(m.Full))
            {
                // It was taken out a moment ago — that is switched on again, not turned off or removed
                Pending.Cancel(GameRoot, "disable", m.Rel);
                Pending.Cancel(GameRoot, "remove", m.Rel);
                Refresh();
                // Refresh has replaced the entries, so the current copy is looked up, falling back
                // to the old one if it has gone.
                StartLive(Find(m) ?? m, false, null);
                return;
            }
            if (m.State == ModState.WillDisable)
            {
                Pending.Cancel(GameRoot, "disable", m.Rel);
                Refresh();
                return;
            }
            // A mod already loaded this session can't go through TryStart, since its DLLs are in
            // _startupDlls or _hotLoaded, so it reloads through StartLive.
            if (m.InUse || _ranThisSession.Contains(m.Full))
            {
                var blocker = LiveBlocker(m, false);
                if (blocker == null)
                {
                    // If switching the files on throws, an enable is queued for the next start and
                    // the mod isn't loaded now.
                    try { Pending.SetEnabled(m.Full, true); }
                    catch { Pending.Add(GameRoot, "enable", m.Rel); Toast?.Invoke(m.Name + " turns on when you restart.", true); Refresh(); return; }
                    Refresh();
                    StartLive(Find(m) ?? m, false, null);
                    return;
                }
                Pending.Add(GameRoot, "enable", m.Rel);
                Toast?.Invoke(blocker == AtMenu ? m.Name + " turns on when you go to the main menu — no restart needed."
                    : m.Name + " turns on when you restart (" + blocker + ").", true);
                Refresh();
                return;
            }
            try
            {
                Pending.SetEnabled(m.Full, true);
                // Recorded as off at last start — so its files are still out of the loader's way
                foreach (var d in m.OffDlls)
                {
                    // Removed from the startup set so ClassifyNotRunning treats it as new.
                    // Clearing its settle record makes Settled count it again from the next scan.
                    var on = d.Substring(0, d.Length - ".disabled".Length);
                    _startupDlls.Remove(on);
                    MarkSettled(on);
                }
            }
            catch { Pending.Add(GameRoot, "enable", m.Rel); }
            Refresh();

            // If the mod was switched off when the game started, it can hot-load right now
            var entry = Mods.FirstOrDefault(x => x.Full.Equals(m.Full, StringComparison.OrdinalIgnoreCase));
            // Only a "Starting…" note starts it at once; any other ready-but-blocked note is
            // reported with its reason.
            if (entry != null && entry.State == ModState.NeedsRestart && entry.Note.StartsWith("Starting")) TryStart(entry);
            else if (entry != null && entry.State == ModState.NeedsRestart) Toast?.Invoke(m.Name + " needs a restart to turn on (" + entry.Note + ").", false);
        }

        /// <summary>
        /// Makes a save backup first. A mod with running plugins is stopped and removed live if
        /// nothing blocks it. One in use without known plugins is always queued for removal.
        /// Anything else has its files deleted now.
        /// </summary>
        public void Remove(ModEntry m)
        {
            SaveBackups.Create("before removing " + m.Name, true);
            Activity.Add("Removed " + m.Name);
            if (m.Guids.Count > 0 || m.InUse)
            {
                var blocker = m.Guids.Count > 0 ? LiveBlocker(m, true) : "its files are in use";
                if (blocker == null)
                {
                    RemoveLive(m);
                    Refresh();
                    return;
                }
                Pending.Add(GameRoot, "remove", m.Rel);
                Toast?.Invoke(blocker == AtMenu ? m.Name + " is removed when you go to the main menu — no restart needed."
                    : m.Name + " is removed when you restart.", true);
            }
            else DeleteFiles(m);
            Refresh();
        }

        public void UndoRemove(ModEntry m) { Pending.Cancel(GameRoot, "remove", m.Rel); Activity.Add("Kept " + m.Name + " (undid removing it)"); Refresh(); }

        /// <summary>
        /// Any delete error queues the removal for the next start; a folder that was only partly
        /// deleted stays partly deleted until then.
        /// </summary>
        void DeleteFiles(ModEntry m)
        {
            try
            {
                // A folder is deleted whole. Either way, the active, disabled and staged update
                // file names are tried.
                if (m.IsFolder) Directory.Delete(m.Full, true);
                // The staged update copy is deleted too, so no stale update is left behind.
                foreach (var f in new[] { m.Full, m.Full + ".disabled", m.Full + ".nmm-new" }) if (File.Exists(f)) File.Delete(f);
                Toast?.Invoke("Removed " + m.Name + ".", true);
            }
            catch
            {
                Pending.Add(GameRoot, "remove", m.Rel);
                Toast?.Invoke(m.Name + " is removed when you restart.", true);
            }
        }

        /// <summary>
        /// Treats a file as locked when it can't be opened for exclusive read and write. A missing
        /// file counts as unlocked, and any other error counts as locked.
        /// </summary>
        static bool Locked(string file)
        {
            try { using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false; }
            catch (FileNotFoundException) { return false; }
            catch { return true; }
        }

        ModEntry Find(ModEntry m) { return Mods.FirstOrDefault(x => x.Full.Equals(m.Full, StringComparison.OrdinalIgnoreCase)); }

        // Cached per file — the game thread asks this often
        (bool plugin, bool optIn, bool be5) Inspect(string dll)
        {
            DateTime t;
            try { t = File.GetLastWriteTimeUtc(dll); } catch { return (false, false, false); }
            // Cached per file until its write time changes, and a failed time read counts as no
            // plugin.
            if (_inspect.TryGetValue(dll, out var e) && e.time == t) return (e.plugin, e.optIn, e.be5);
            (bool plugin, bool optIn, bool be5) r = HotLoader.Inspect(dll);
            _inspect[dll] = (t, r.plugin, r.optIn, r.be5);
            return r;
        }
        readonly Dictionary<string, (DateTime time, bool plugin, bool optIn, bool be5)> _inspect = new Dictionary<string, (DateTime time, bool plugin, bool optIn, bool be5)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Blocker text per DLL together with the write time it was computed for; a null text,
        /// meaning no blocker, is cached too.
        /// </summary>
        readonly Dictionary<string, Tuple<DateTime, string>> _blockers = new Dictionary<string, Tuple<DateTime, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same caching as Inspect. An unreadable write time gives null, meaning no blocker from
        /// this file.
        /// </summary>
        string Blocker(string dll)
        {
            DateTime t;
            try { t = File.GetLastWriteTimeUtc(dll); } catch { return null; }
            if (_blockers.TryGetValue(dll, out var e) && e.Item1 == t) return e.Item2;
            var r = HotLoader.RefreshBlocker(dll);
            _blockers[dll] = Tuple.Create(t, r);
            return r;
        }

        /// <summary>
        /// True only when LiveBlocker finds nothing, with the main menu not counting, so in
        /// practice every plugin file must opt in to hot loading.
        /// </summary>
        public bool CanGoLive(ModEntry m) { return LiveBlocker(m, false, true) == null; }

        // nothing in the way right now — the loader is waiting at the main menu
        public Func<bool> AtMainMenu = () => false;
        /// <summary>
        /// Callers compare a blocker against this text to tell "wait for the menu" apart from
        /// "needs a restart".
        /// </summary>
        public const string AtMenu = "at the main menu";

        // Why this mod can't be put in, taken out, swapped or restarted right now — null if it can.
        // anywhereOnly: only act while it is safe from ANY screen, not just the main menu.
        public string LiveBlocker(ModEntry m, bool stopping = false, bool anywhereOnly = false)
        {
            // The manager's own entry can never be changed live.
            if (m.IsSelf) return "the Mods menu itself";
            var other = Bep.OtherDict(out _);
            // A GUID known to neither BepInEx nor the other registry means something else owns the
            // plugin, so it is left alone.
            if (m.Guids.Any(g => !Bep.Plugins.ContainsKey(g) && (other == null || !other.Contains(g)))) return "started by another loader";
            var all = m.Dlls.Concat(m.OffDlls).ToList();
            // Staged ".nmm-new" copies are checked too, so an update is judged before it is
            // swapped in.
            var staged = all.Select(d => d + ".nmm-new").Where(File.Exists).ToList();
            // Only files Inspect marks as plugins are judged; support DLLs never block.
            var check = all.Concat(staged).Where(d => Inspect(d).plugin).ToList();
            // With no plugin file on disk, the mod is never treated as live-ready.
            if (check.Count == 0) return m.InUse ? "its files are in use" : "Support files only";

            if (stopping)
            {
                // Stopping is blocked by any mod that hard-depends on one of this mod's GUIDs.
                // Soft dependents are handled by ApplyWaiting instead.
                var needed = DependentsOf(m, true).Select(x => x.Name).ToList();
                if (needed.Count > 0) return "needed by " + string.Join(", ", needed.ToArray());
            }

            // Nothing but mods that opt in to hot loading — safe from anywhere
            if (check.All(d => Inspect(d).optIn)) return null;
            // A menu wait counts as blocked when the caller needs a change safe from every screen.
            if (anywhereOnly) return AtMenu;

            // Work out whether the game is mid-startup right now, from what just happened —
            // not "the mod currently has a pending entry", which is circular
            bool ranBefore = m.InUse || m.Guids.Count > 0 || _ranThisSession.Contains(m.Full);
            var startupBlocker = check.Select(Blocker).FirstOrDefault(x => x != null && (!ranBefore || !x.StartsWith("Changes game startup code")));
            if (startupBlocker != null) return startupBlocker;
            // During ReloadNow the menu check is skipped, because the caller is already at the
            // main menu.
            return AtMainMenu() || _reloading ? null : AtMenu;
        }

        // Apply everything that can go in now without a restart — called once the game is at the main menu.
        public int ReloadNow()
        {
            // Set for the whole batch so LiveBlocker doesn't report the menu wait; finally clears
            // it even if a step throws.
            _reloading = true;
            try
            {
                Refresh();
                StartNewMods(true);
                ApplyWaiting();
                Refresh();
            }
            finally { _reloading = false; }
            // Whatever still needs a restart after the batch is reported and returned.
            var left = RestartItems;
            Toast?.Invoke(left == 0 ? "Mods reloaded — no restart needed." : string.Format("Mods reloaded. {0} change(s) still need a restart.", left), left == 0);
            return left;
        }
        bool _reloading;

        // Everything built to use a mod — these would be broken if it is pulled out under them
        List<ModEntry> DependentsOf(ModEntry m, bool hardOnly)
        {
            var mine = new HashSet<string>(m.Guids);
            if (mine.Count == 0) return new List<ModEntry>();
            return Mods.Where(x => x != m && x.Guids.Count > 0 && x.Guids.Any(g => Bep.Plugins.TryGetValue(g, out var info) && info != null && info.Dependencies.Any(d => mine.Contains(d.DependencyGUID) && (!hardOnly || (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)))).ToList();
        }

        /// <summary>
        /// Stops the GUIDs through HotLoader and forgets their hot-load results, so a later
        /// TryStart may try the DLLs again.
        /// </summary>
        void StopLive(ModEntry m)
        {
            _ranThisSession.Add(m.Full);
            var missed = HotLoader.Stop(m.Guids);
            foreach (var d in m.Dlls) _hotLoaded.Remove(d);
            if (missed.Count > 0) ModManagerPlugin.Log.LogMessage("Stopped without a restart: " + string.Join(", ", missed.ToArray()));
        }

        /// <summary>
        /// The mod is already stopped when the file switch-off is tried. If that throws, a disable
        /// is queued and the mod is marked as taken out live, so it shows as off without a restart.
        /// </summary>
        void DisableLive(ModEntry m)
        {
            StopLive(m);
            Pending.Cancel(GameRoot, "disable", m.Rel);
            try { Pending.SetEnabled(m.Full, false); }
            catch { Pending.Add(GameRoot, "disable", m.Rel); _stoppedLive.Add(m.Full); }
            Toast?.Invoke(m.Name + " is off — no restart needed.", true);
        }

        /// <summary>
        /// Deletes the files at once unless one is locked; then deletion waits for the next start,
        /// while the stopped mod already shows as off.
        /// </summary>
        void RemoveLive(ModEntry m)
        {
            StopLive(m);
            Pending.Cancel(GameRoot, "remove", m.Rel);
            if (m.Dlls.Concat(m.OffDlls).Any(Locked))
            {
                Pending.Add(GameRoot, "remove", m.Rel);
                _stoppedLive.Add(m.Full);
                Toast?.Invoke(m.Name + " is off now; its files are deleted next time the game starts.", true);
            }
            else DeleteFiles(m);
        }

        // New versions waiting to be applied, for one mod
        List<string> StagedFor(ModEntry m)
        {
            return Pending.StagedFiles(GameRoot).Select(p => Path.GetFullPath(p))
                .Where(s => m.IsFolder ? s.StartsWith(m.Full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) : s.StartsWith(m.Full, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // This version is already loaded — applied live once, or loaded on the spot
        bool AlreadyLive(string staged)
        {
            try { return _swappedStaged.TryGetValue(staged, out var t) && t == File.GetLastWriteTimeUtc(staged); }
            catch { return false; }
        }
        readonly Dictionary<string, DateTime> _swappedStaged = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _stoppedLive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // taken out this session — switching on is the inverse
        readonly HashSet<string> _ranThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // been in the game at some point this session

        // Load a mod (with whatever must go under it) without a restart
        bool StartLive(ModEntry m, bool update = false, List<ModEntry> with = null)
        {
            var group = new List<ModEntry> { m };
            if (with != null) group.AddRange(with.Where(x => x != m));
            var swaps = new List<(string, string)>();
            foreach (var g in group)
            {
                foreach (var d in g.Dlls)
                {
                    var staged = d + ".nmm-new";
                    var src = File.Exists(staged) ? staged : d;
                    if (Inspect(src).plugin) swaps.Add((d, src));
                }
            }
            var started = new List<string>();
            string why = null;
            if (swaps.Count > 0)
            {
                try
                {
                    started = HotLoader.LoadFresh(swaps);
                    foreach (var s in swaps)
                    {
                        _hotLoaded[s.Item1] = "";
                        _startupDlls.Remove(s.Item1);
                        // Records which staged copy went in, so AlreadyLive stops Refresh from
                        // showing it as a pending update.
                        if (s.Item2 != s.Item1) try { _swappedStaged[s.Item2] = File.GetLastWriteTimeUtc(s.Item2); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    why = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                    // On failure every DLL in the batch gets the same error, so each shows as
                    // Failed.
                    foreach (var s in swaps) { _hotLoaded[s.Item1] = "Couldn't start: " + why; _startupDlls.Remove(s.Item1); }
                    ModManagerPlugin.Log.LogWarning("Couldn't start " + m.Name + " without a restart: " + ex);
                }
            }
            foreach (var g in group) _ranThisSession.Add(g.Full);
            Refresh();
            // An empty result, whether from an error or from no plugin files, is reported as
            // needing a restart.
            if (started.Count == 0)
            {
                Toast?.Invoke(m.Name + " couldn't start now (" + (why ?? "nothing to start") + "). Restart the game to turn it on.", false);
                return false;
            }
            ModManagerPlugin.Log.LogMessage((update ? "Updated" : "Started") + " without a restart: " + string.Join(", ", started.ToArray()));
            Toast?.Invoke(update ? m.Name + " is updated — no restart needed." : m.Name + " is on — no restart needed.", true);
            return true;
        }

        // Take the safe ones out now, and the ones we had to wait with back in
        public void ApplyWaiting()
        {
            // Only mods running now with a staged update are swapped here; mods that aren't
            // running pick it up at start.
            foreach (var m in Mods.Where(x => x.UpdateStaged && (x.State == ModState.Running || x.State == ModState.StartedNow)).ToList())
            {
                var staged = StagedFor(m);
                // Waits until every staged file is present and settled.
                if (staged.Count == 0 || staged.Any(s => !Settled(s))) continue;
                if (LiveBlocker(m) != null) continue;
                // Dependents that can themselves be changed live are stopped first and restarted
                // with the updated mod. Any others keep running.
                var before = DependentsOf(m, false).Where(x => LiveBlocker(x) == null).ToList();
                StopLive(m);
                foreach (var d in before) StopLive(d);
                foreach (var s in staged)
                {
                    // Strips ".nmm-new" and moves the copy over the live file; a failure leaves it
                    // staged for a later pass.
                    var target = s.Substring(0, s.Length - ".nmm-new".Length);
                    try { if (File.Exists(target)) File.Delete(target); File.Move(s, target); }
                    catch { /* still locked — the scan next time decides for itself */ }
                }
                Refresh();
                StartLive(Find(m) ?? m, true, before.Select(d => Find(d) ?? d).ToList());
            }
            // Switched off while the game is open — take it out now, no restart
            foreach (var m in Mods.Where(x => x.State == ModState.WillDisable || x.State == ModState.WillEnable || x.State == ModState.WillRemove).ToList())
            {
                if (_stoppedLive.Contains(m.Full)) continue;
                // A queued enable for a mod never in the game this session is left for the restart
                // path.
                if (m.State == ModState.WillEnable && !m.InUse && !_ranThisSession.Contains(m.Full)) continue;
                // Disable and removal are judged as stopping, so hard dependents block them.
                if (LiveBlocker(m, m.State != ModState.WillEnable) != null) continue;
                // A disable or removal with no running plugins has nothing to stop and is left
                // queued.
                if (m.State == ModState.WillDisable && m.Guids.Count > 0) { DisableLive(m); }
                else if (m.State == ModState.WillRemove && m.Guids.Count > 0) { RemoveLive(m); }
                else if (m.State == ModState.WillEnable)
                {
                    // Switched on again — take off the mark, then load it if the game is running
                    Pending.Cancel(GameRoot, "enable", m.Rel);
                    try { Pending.SetEnabled(m.Full, true); }
                    catch { Pending.Add(GameRoot, "enable", m.Rel); continue; }
                    Refresh();
                    StartLive(Find(m) ?? m, false, null);
                }
                else continue;
                Refresh();
            }
        }

        /// <summary>
        /// Cached with no time check. Settled drops the entry when a file changes, and
        /// ForgetVerdicts clears everything. An inspection error becomes a verdict whose Reason
        /// holds the message.
        /// </summary>
        HotVerdict GetVerdict(string dll)
        {
            if (_verdicts.TryGetValue(dll, out var v)) return v;
            try { v = HotLoader.Check(dll); }
            catch (Exception ex) { v = new HotVerdict { Dll = dll, Reason = "Couldn't inspect: " + ex.Message }; }
            _verdicts[dll] = v;
            return v;
        }

        /// <summary>
        /// Returns true on the third scan or later that sees the same size and write time, and only
        /// if that write is more than 1.5 seconds old. Any change restarts the count and drops the
        /// cached verdict. Errors, such as a missing file, return false.
        /// </summary>
        bool Settled(string dll)
        {
            try
            {
                var fi = new FileInfo(dll);
                var key = Tuple.Create(fi.Length, fi.LastWriteTimeUtc);
                if (_settle.TryGetValue(dll, out var seen) && seen.Item1 == key.Item1 && seen.Item2 == key.Item2)
                {
                    if (seen.Item3 >= 1) return (DateTime.UtcNow - key.Item2).TotalSeconds > 1.5; // unchanged for several scans
                    _settle[dll] = Tuple.Create(seen.Item1, seen.Item2, seen.Item3 + 1); return false;
                }
                _settle[dll] = Tuple.Create(key.Item1, key.Item2, 0);
                _verdicts.Remove(dll);
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Drops the settle record, so the file starts again from the first unchanged scan.
        /// </summary>
        void MarkSettled(string dll) { _settle.Remove(dll); }

        void ReadMeta(ModEntry m)
        {
            // The first DLL, enabled ones before disabled ones, whose plugin attribute gives a
            // non-null name supplies the name and version.
            var dll = m.Dlls.Concat(m.OffDlls).FirstOrDefault(d => ReadPluginName(d) != null);
            if (dll == null) return;
            // ReadPluginName returned non-null, so it has just filled _meta for this file.
            var t = _meta[dll];
            m.Name = t.Item2; m.Version = t.Item3;
        }

        /// <summary>
        /// Reads the first type carrying a three-argument BepInEx.BepInPlugin attribute with
        /// Mono.Cecil, which inspects the file without loading it. Returns the second argument, or
        /// null if none is found or reading fails. Results are cached by write time.
        /// </summary>
        string ReadPluginName(string dll)
        {
            try
            {
                var t = File.GetLastWriteTimeUtc(dll);
                if (_meta.TryGetValue(dll, out var e) && e.Item1 == t) return e.Item2;
                string id = null, v = "";
                using (var asm = AssemblyDefinition.ReadAssembly(dll, BepInEx.Bootstrap.TypeLoader.ReaderParameters))
                    foreach (var td in asm.MainModule.Types)
                    {
                        var attr = td.CustomAttributes.FirstOrDefault(x => x.AttributeType.FullName == "BepInEx.BepInPlugin" && x.ConstructorArguments.Count == 3);
                        if (attr == null) continue;
                        id = attr.ConstructorArguments[1].Value as string;
                        v = attr.ConstructorArguments[2].Value as string ?? "";
                        break;
                    }
                _meta[dll] = Tuple.Create(t, id, v);
                return id;
            }
            catch { return null; }
        }

        // ---------- matching against the other hosts and Nexus ----------

        JArray _downloaderManifest;
        DateTime _manifestTime;

        // the other mod manager's own record of what it has installed
        void ReadDownloaderManifest()
        {
            try
            {
                var f = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NomadModDownloader"), "installed.json");
                if (!File.Exists(f)) { _downloaderManifest = null; return; }
                var t = File.GetLastWriteTimeUtc(f);
                if (_downloaderManifest != null && t == _manifestTime) return;
                _downloaderManifest = (JArray)JObject.Parse(File.ReadAllText(f))["Mods"];
                _manifestTime = t;
            }
            catch { _downloaderManifest = null; }
        }

        void MatchDownloader(ModEntry m)
        {
            if (_downloaderManifest == null) return;
            // The first manifest record listing this entry's path, or a file inside its folder,
            // wins. Backslashes are turned into slashes before comparing.
            foreach (var o in _downloaderManifest.OfType<JObject>())
            {
                var files = o["Files"] as JArray;
                if (files == null) continue;
                if (files.Select(f => ((string)f ?? "").Replace('\\', '/'))
                    .Any(f => f.Equals(m.Rel, StringComparison.OrdinalIgnoreCase) || f.StartsWith(m.Rel + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    // A missing ModId gives 0, which leaves the entry without a Nexus id.
                    m.NexusId = (int?)o["ModId"] ?? 0;   // the other tool's own variable for Nexus id
                    var v = (string)o["Version"];
                    if (!string.IsNullOrEmpty(v) && m.Version.Length == 0) m.Version = v;
                    // An optional-files install goes only as far as the host's chosen download,
                    // not the file's newest — so a version it names always wins
                    if (m.NexusId > 0 && !string.IsNullOrEmpty(v)) m.Version = v;
                    return;
                }
            }
        }

        /// <summary>
        /// Any listing error gives an empty list, so such a folder is skipped as having no DLLs.
        /// </summary>
        static List<string> SafeFiles(string dir) { try { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(p => Path.GetFullPath(p)).ToList(); } catch { return new List<string>(); } }

        public static bool IsNewer(string latest, string current) { return ModVersion.IsNewer(latest, current); }

        // What the other host says about this mod — whichever host it came from
        void CrossCheck(ModEntry m)
        {
            SiteMod alt = null;
            if (m.SiteId > 0) _site.TryGetValue(m.SiteId, out alt);
            else
            {
                var name = NameKey(m.Name); var author = NameKey(m.Author);
                // A Nexus id match is tried first, then an exact NameKey match on both name and
                // author; an empty author key skips the name match.
                alt = _site.Values.FirstOrDefault(s => m.NexusId > 0 && s.NexusId == m.NexusId)
                      ?? (author.Length > 0 ? _site.Values.FirstOrDefault(s => NameKey(s.Name) == name && NameKey(s.Author) == author) : null);
                if (alt != null) m.AltSiteId = alt.Id;     // same mod on the other host, whichever it is
            }
            if (m.NexusId == 0 && alt != null && alt.NexusId > 0) m.NexusId = alt.NexusId; // other host names Nexus's id

            m.SiteLatest = alt != null ? alt.Version ?? "" : "";
            m.NexusLatest = m.NexusId > 0 && _nexus.TryGetValue(m.NexusId, out var nx) ? nx.Item1 : "";

            // A host-owned mod needs a higher version id whose version string isn't lower than the
            // installed one. Otherwise the host's version string must be newer. Example: installed
            // "1.2", host "1.3", Nexus "1.4": both are newer and the tie rule below keeps Nexus.
            bool siteNewer = alt != null && (m.SiteId > 0
                ? alt.VersionId > m.SiteVersionId && !ModVersion.IsNewer(m.Version, alt.Version)
                : ModVersion.IsNewer(alt.Version, m.Version));
            bool nexusNewer = m.NexusLatest.Length > 0 && ModVersion.IsNewer(m.NexusLatest, m.Version);
            if (siteNewer && nexusNewer)
            {
                // One of them is wrong — for the same mod the newer number is the real one.
                // A host still showing its last version only ever undercounts, so that is the
                // side to distrust, not "other" (which meant "on Nexus" badges silently vanished)
                if (ModVersion.IsNewer(m.NexusLatest, alt.Version)) siteNewer = false; else nexusNewer = false;
            }
            bool onSite = m.SiteId > 0;
            // UpdateFromOther marks an update offered by the host the mod wasn't installed from.
            if (siteNewer) { m.UpdateAvailable = true; m.NexusVersion = alt.Version; m.UpdateFrom = Community.HostName; m.UpdateFromOther = !onSite; m.SiteLatestId = alt.VersionId; }
            else if (nexusNewer) { m.UpdateAvailable = true; m.NexusVersion = m.NexusLatest; m.UpdateFrom = "Nexus"; m.UpdateFromOther = onSite; }
            else { m.UpdateAvailable = false; m.UpdateFromOther = false; }
        }
    }
}
