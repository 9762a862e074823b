using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace NomadModManager
{
    // Nomad Mod Downloader is a separate app that lists, installs, updates and removes Nomad mods from
    // outside the game. The manager finds its exe and hands work over to it. The exe is found once, by
    // scanning the usual download and install folders, and remembered.
    internal static class Downloader
    {
        // Below this version the downloader counts as outdated.
        public static readonly Version MinVersion = new(2, 4, 0);

        // Version that reads "--game-install id,id,..." and "--game-check".
        public static readonly Version QueueVersion = new(2, 6, 8);

        // Version that reads "--game-endorse id".
        public static readonly Version EndorseVersion = new(2, 7, 2);

        // ---------- finding it ----------
        // The path found last time is remembered here and reused as long as the file still exists.
        private static string RegFile => Path.Combine(Pending.Dir(Paths.GameRootPath), "downloader.txt");
        private static string _cached;
        private static float _nextSearch;
        private static bool _canQueue;
        private static float _canQueueUntil;

        public static string ExePath
        {
            get
            {
                // The order is the in-memory path, then the remembered file, then a fresh scan. A
                // path whose file has gone falls through to the next step.
                if (_cached != null && File.Exists(_cached)) return _cached;
                try
                {
                    if (File.Exists(RegFile))
                    {
                        var p = File.ReadAllText(RegFile).Trim();
                        // A blank or stale remembered path is ignored, not an error, and the scan
                        // below runs instead.
                        if (p.Length > 0 && File.Exists(p)) return _cached = p;
                    }
                }
                catch { }
                // Once a search finds nothing, further searches wait 30 seconds, so a property
                // read every frame does not rescan the disk each time. Until then the answer is
                // null.
                if (Time.realtimeSinceStartup < _nextSearch) return null; // checked lately, none found
                _nextSearch = Time.realtimeSinceStartup + 30f;
                var found = Search();
                if (found != null)
                {
                    _cached = found;
                    try { Directory.CreateDirectory(Pending.Dir(Paths.GameRootPath)); File.WriteAllText(RegFile, found); } catch { }
                    ModManagerPlugin.Log.LogInfo($"Found Nomad Mod Downloader at {found}");
                }
                return found;
            }
        }

        public static bool Available => ExePath != null;

        // The downloader's own installs go through here so our cache stays in step instead of re-searching.
        public static void Register(string exe)
        {
            _cached = exe;
            try { Directory.CreateDirectory(Pending.Dir(Paths.GameRootPath)); File.WriteAllText(RegFile, exe); } catch { }
        }

        // Version from the exe's file version info; when that is blank, the recorded version of a
        // Store install is used instead.
        public static Version VersionOf(string exe)
        {
            try
            {
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
                if (info.FileMajorPart > 0 || info.FileMinorPart > 0) return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
            }
            catch { }
            return StoreVersionOf(exe);
        }

        // The version recorded in downloader-version.txt, only for an exe that lives under WindowsApps.
        private static Version StoreVersionOf(string exe)
        {
            try
            {
                var f = Path.Combine(Pending.Dir(Paths.GameRootPath), "downloader-version.txt");
                // The recorded version applies only when the path contains "WindowsApps". A
                // malformed file throws inside the try and gives null.
                if (exe.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0 && File.Exists(f)) return new Version(File.ReadAllText(f).Trim());
            }
            catch { }
            return null;
        }

        // Outdated = a version we can measure but that's below the floor. Unknown versions don't count.
        public static bool IsOutdated(out Version have)
        {
            have = null;
            var exe = ExePath;
            if (exe == null) return false;
            have = VersionOf(exe);
            // A null version never counts as outdated, so an exe whose version cannot be read is
            // treated as current.
            return have != null && have < MinVersion;
        }

        // Looks in the usual folders a couple of levels deep and picks the newest copy found.
        private static string Search()
        {
            var home = Environment.GetEnvironmentVariable("USERPROFILE") ?? "";
            var local = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
            var roots = new List<string>();
            void Add(string p) { if (p.Length > 0 && Directory.Exists(p)) roots.Add(p); }
            Add(Path.Combine(home, "Desktop"));
            Add(Path.Combine(home, "Downloads"));
            Add(Path.Combine(home, "Documents"));
            // Desktop and Documents may be redirected into OneDrive.
            Add(Path.Combine(home, @"OneDrive\Desktop"));
            Add(Path.Combine(home, @"OneDrive\Documents"));
            Add(Path.Combine(local, "Programs"));
            Add(Path.Combine(Path.Combine(local, "Programs"), "NomadModDownloader"));
            Add(Environment.GetEnvironmentVariable("ProgramFiles") ?? "");
            // The tool may also sit next to the game.
            Add(Paths.GameRootPath);
            // A Store install leaves its launcher under LocalAppData\Microsoft\WindowsApps.
            var storeExe = Path.Combine(local,
                Path.Combine("Microsoft", Path.Combine("WindowsApps", "NomadModDownloader.exe")));
            // A Store launcher, when present, wins at once, before any folder is scanned or any
            // version compared.
            if (local.Length > 0 && File.Exists(storeExe)) return storeExe;

            string best = null; Version bestV = null;
            // A copy with no readable version ranks as 0.0. It is still picked when it is the only
            // one, and on equal versions the first copy found is kept.
            void Consider(string path) { var v = VersionOf(path) ?? new Version(0, 0); if (best == null || v > bestV) { best = path; bestV = v; } }
            // Roots are scanned in the order they were added. A folder can appear twice (for
            // example the game root under Program Files), which yields duplicate paths that
            // compare harmlessly.
            foreach (var r in roots)
                foreach (var path in FindIn(r, 2))
                    Consider(path);
            return best;
        }

        // "NomadModDownloader*.exe", leaving out the ".old.exe" / ".new.exe" copies an update leaves behind.
        private static IEnumerable<string> FindIn(string dir, int depth)
        {
            string[] files = Array.Empty<string>(), dirs = Array.Empty<string>();
            // An unreadable folder gives an empty list rather than stopping the whole search.
            try { files = Directory.GetFiles(dir, "NomadModDownloader*.exe"); } catch { }
            foreach (var f in files)
            {
                var n = Path.GetFileName(f);
                if (n.EndsWith(".old.exe", StringComparison.OrdinalIgnoreCase)) continue;
                if (n.EndsWith(".new.exe", StringComparison.OrdinalIgnoreCase)) continue;
                yield return f;
            }
            // A depth of 2 checks the root and two levels of subfolders below it.
            if (depth <= 0) yield break;
            try { dirs = Directory.GetDirectories(dir); } catch { }
            foreach (var d in dirs)
            {
                var name = Path.GetFileName(d);
                // Hidden dot-folders and node_modules are skipped to keep the deep scan short.
                if (name.StartsWith(".") || name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var f in FindIn(d, depth - 1)) yield return f;
            }
        }

        public static bool Show()
        {
            var exe = ExePath;
            if (exe == null) return false;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) }); return true; }
            catch { return false; }
        }

        // ---------- handing work over ----------
        //   --game-check              the downloader's check screen.
        //   --game-install SPEC       SPEC = mod id ("74") or id:fileId ("142:57").
        //   --game-install id,id,...  several mods in one downloader run.
        // The answer is remembered for ten seconds.
        public static bool CanQueue
        {
            get
            {
                // The version check reads file metadata. Caching it for ten seconds keeps
                // per-frame UI checks cheap, but a downloader update can take up to ten seconds to
                // show.
                if (Time.realtimeSinceStartup < _canQueueUntil) return _canQueue;
                _canQueueUntil = Time.realtimeSinceStartup + 10f;
                var exe = ExePath;
                // This is false when the exe is missing or its version is unknown, so callers fall
                // back to Show or a single install.
                return _canQueue = exe != null && VersionOf(exe) is Version h && h >= QueueVersion;
            }
        }
        public static bool Install(int modId) => Run($"--game-install {modId}", $"install mod {modId}");
        public static bool InstallFile(int modId, int fileId) => Run($"--game-install {modId}:{fileId}", $"install file {fileId} of mod {modId}");

        // One downloader run, many mods: duplicates and non-positive ids are dropped; a single id rides
        // the ordinary install; an empty list is trivially satisfied.
        public static bool InstallMany(IEnumerable<int> modIds)
        {
            // For example, [5, 0, 5, -2, 9] becomes [5, 9]. Distinct keeps the first-seen order.
            var ids = modIds.Where(i => i > 0).Distinct().ToList();
            if (ids.Count == 0) return true;
            if (ids.Count == 1) return Install(ids[0]);
            // Ids are joined with commas and no spaces so the list stays a single argument.
            return Run("--game-install " + string.Join(",", ids.Select(i => i.ToString()).ToArray()), $"install {ids.Count} mods");
        }
        /// <summary>
        /// Older downloaders only get opened, with no check screen.
        /// </summary>
        public static bool ShowCheck() => CanQueue ? Run("--game-check", "open Check BepInEx") : Show();

        /// <summary>
        /// Unlike CanQueue, this is not cached, so each read reads the exe's version again.
        /// </summary>
        public static bool CanEndorse => ExePath is string exe && VersionOf(exe) is Version v && v >= EndorseVersion;

        // Ask the downloader to endorse a mod on Nexus.
        public static bool Endorse(int modId) => Run($"--game-endorse {modId}", $"endorse mod {modId}");

        private static bool Run(string args, string what)
        {
            var exe = ExePath;
            if (exe == null) return false;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                ModManagerPlugin.Log.LogInfo($"Asked Nomad Mod Downloader to {what}.");
                return true;
            }
            catch (Exception e) { ModManagerPlugin.Log.LogWarning($"Couldn't start Nomad Mod Downloader: {e.Message}"); return false; }
        }
    }

    // Restart without the modal quit dialog: spawn an invisible PowerShell that waits for this process to
    // exit, then relaunches the game (through Steam when we can tell the app id), and quit ourselves.
    internal static class Restarter
    {
        public static void Restart()
        {
            var pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            var steam = SteamAppId();
            if (steam != null && !steam.All(char.IsDigit)) steam = null;
            // Launch through Steam when we can tell the app id; the raw executable is the fallback.
            var target = steam != null ? "steam://rungameid/" + steam : BepInEx.Paths.ExecutablePath;
            // Single quotes are doubled because the target sits inside a PowerShell single-quoted
            // string. Wait-Process keeps the new copy from starting while this one still holds its
            // files, and the two-second sleep adds a margin after exit.
            var ps = $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; Start-Sleep -Seconds 2; Start-Process '{target.Replace("'", "''")}'";
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -WindowStyle Hidden -Command \"" + ps + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
            }
            catch (Exception e) { ModManagerPlugin.Log.LogError($"Couldn't set up the relaunch: {e.Message}"); }
            // Quit runs even if PowerShell failed to start, so in that case the game closes
            // without relaunching.
            ModManagerPlugin.Log.LogMessage("Restarting to apply mod changes.");
            Application.Quit();
        }

        private static string SteamAppId()
        {
            // The value "0" counts as unset, here and for the Steamworks id below.
            var env = Environment.GetEnvironmentVariable("SteamAppId") ?? Environment.GetEnvironmentVariable("SteamGameId");
            if (!string.IsNullOrEmpty(env) && env != "0") return env;
            // The Steamworks client, when it is loaded.
            try
            {
                // The Steamworks client is reached by reflection, so nothing here depends on the
                // assembly being present. If any step is missing, the result is null.
                var steamType = Type.GetType("Steamworks.SteamClient, Facepunch.Steamworks.Win64");
                var appId = steamType?.GetProperty("AppId")?.GetValue(null, null);
                var value = appId?.GetType().GetField("Value")?.GetValue(appId);
                if (value != null && value.ToString() != "0") return value.ToString();
            }
            catch { }
            // Last, a steam_appid.txt in the game folder.
            try { var f = Path.Combine(Paths.GameRootPath, "steam_appid.txt"); if (File.Exists(f)) return File.ReadAllText(f).Trim(); } catch { }
            return null;
        }
    }

    // One configurable setting, parsed from one line of a mod's .cfg.
    // Options/Min/Max come from BepInEx's own "# Acceptable values:" /
    // "# Acceptable value range:" comments, which it already wrote into the
    // file, or from the live ConfigEntry when the plugin is loaded.
    internal sealed class Setting
    {
        public string Section = "";
        public string Key = "";
        public string Description = "";
        public string TypeName = "";
        public string Value = "";
        public string Default = "";
        public List<string> Options;         // enum values / .cfg-declared list
        public double? Min, Max;             // .cfg-declared range
        public ConfigEntryBase Live;         // set when read straight out of the loaded game
        public bool IsBool => TypeName == "Boolean";
        public bool IsInteger => TypeName is "Int32" or "Int64" or "Int16" or "Byte" or "UInt32" or "UInt16" or "SByte";
        public bool IsNumber => IsInteger || TypeName is "Single" or "Double" or "Decimal";
        // A key binding.
        public bool IsKey => TypeName is "KeyboardShortcut" or "KeyCode";
        public bool IsDefault => string.Equals(Value, Default, StringComparison.Ordinal);
        // How far one tap of - / + moves the value: whole numbers step by 1, or by about a hundredth of a
        // range wider than 200; ranged decimals by a rounded twentieth of the range; otherwise by the
        // size of the current value.
        public double Step => IsInteger ? (Min.HasValue && Max.HasValue && Max - Min > 200 ? Math.Max(1, Math.Round((Max.Value - Min.Value) / 100)) : 1)
            : Min.HasValue && Max.HasValue ? NiceStep((Max.Value - Min.Value) / 20)
            : Math.Abs(Num(Value) ?? 1) >= 100 ? 10 : Math.Abs(Num(Value) ?? 1) >= 10 ? 1 : 0.1;
        // Rounds a raw step to 1, 2, 5 or 10 times a power of ten.
        private static double NiceStep(double raw)
        {
            // A zero or negative span, such as Min equal to Max, gets 0.1 instead of taking the
            // log of a non-positive number.
            if (raw <= 0) return 0.1;
            var tens = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            var digit = raw / tens;
            // Example: a raw step of 0.37 gives tens = 0.1 and digit 3.7, so the result is 5 × 0.1
            // = 0.5.
            return (digit < 1.5 ? 1 : digit < 3.5 ? 2 : digit < 7.5 ? 5 : 10) * tens;
        }
        /// <summary>
        /// The invariant culture keeps "1.5" parsing the same on comma-decimal systems. Null, blank
        /// or non-numeric text gives null.
        /// </summary>
        public static double? Num(string s) => double.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
    }

    // One plugin's settings: read from the running game's ConfigFile when the plugin is loaded,
    // otherwise parsed straight from its .cfg.
    internal sealed class ModSettings
    {
        public string Guid = "";
        public string Title = "";
        public string File = "";
        public readonly List<Setting> Items = new List<Setting>();

        // True while the game's own live ConfigEntries back this tab.
        public bool Live;

        public static List<ModSettings> For(ModEntry m)
        {
            var tabs = new List<ModSettings>();
            foreach (var (guid, name) in PluginsOf(m))
            {
                var s = Load(guid, name);
                // Plugins with no settings get no tab.
                if (s != null && s.Items.Count > 0) tabs.Add(s);
            }
            return tabs;
        }
        public static bool Has(ModEntry m)
        {
            foreach (var (guid, _) in PluginsOf(m))
            {
                // One .cfg or one non-empty live config is enough. This never parses the file.
                if (System.IO.File.Exists(CfgPath(guid))) return true;
                var live = LiveConfig(guid);
                if (live != null && live.Keys.Count > 0) return true;
            }
            return false;
        }
        public static string CfgPath(string guid) => Path.Combine(BepInEx.Paths.ConfigPath, guid + ".cfg");

        // The plugins a mod ships plus their display names, deduplicated by GUID: first the GUIDs
        // the mod entry knows, then whatever the mod's DLLs declare.
        public static List<(string Guid, string Name)> PluginsOf(ModEntry m)
        {
            var list = new List<(string Guid, string Name)>();
            foreach (var g in m.Guids)
                if (!list.Any(x => x.Guid == g))
                    list.Add((g, Bep.Plugins.TryGetValue(g, out var p) ? p.Metadata.Name : m.Name));
            foreach (var dll in m.Dlls.Concat(m.OffDlls))
                foreach (var p in ReadPlugins(dll))
                    if (!list.Any(x => x.Guid == p.Guid)) list.Add(p);
            return list;
        }

        // Cecil reads assembly metadata from disk, so this never instantiates a plugin; cached per
        // path and write time.
        private static readonly Dictionary<string, (DateTime Mtime, List<(string Guid, string Name)> Plugins)> GuidCache
            = new Dictionary<string, (DateTime, List<(string, string)>)>(StringComparer.OrdinalIgnoreCase);
        private static List<(string Guid, string Name)> ReadPlugins(string dll)
        {
            try
            {
                var mtime = System.IO.File.GetLastWriteTimeUtc(dll);
                // A rewritten DLL gets a new write time and is read again. The cache never drops
                // entries.
                if (GuidCache.TryGetValue(dll, out var hit) && hit.Mtime == mtime) return hit.Plugins;
                var found = new List<(string, string)>();
                using (var a = Mono.Cecil.AssemblyDefinition.ReadAssembly(dll, new Mono.Cecil.ReaderParameters { ReadingMode = Mono.Cecil.ReadingMode.Deferred }))
                    foreach (var type in a.MainModule.Types)
                    {
                        // Only top-level types that carry the three-argument BepInPlugin attribute
                        // count. Nested plugin types are not seen.
                        var attr = type.CustomAttributes.FirstOrDefault(x => x.AttributeType.FullName == "BepInEx.BepInPlugin" && x.ConstructorArguments.Count == 3);
                        if (attr?.ConstructorArguments[0].Value is string guid && guid.Length > 0)
                            found.Add((guid, attr.ConstructorArguments[1].Value as string ?? guid));
                    }
                GuidCache[dll] = (mtime, found);
                return found;
            }
            catch { return new List<(string, string)>(); }
        }

        // The live ConfigFile of a plugin the game has loaded, or null.
        private static ConfigFile LiveConfig(string guid)
        {
            try { return Bep.Plugins.TryGetValue(guid, out var p) && p.Instance is BepInEx.Unity.Mono.BaseUnityPlugin bup ? bup.Config : null; }
            catch { return null; }
        }

        public static ModSettings Load(string guid, string name)
        {
            var ms = new ModSettings { Guid = guid, Title = name, File = CfgPath(guid) };
            var live = LiveConfig(guid);
            // A loaded plugin with zero keys falls back to the file, so the tab is not left empty.
            if (live != null && live.Keys.Count > 0)
            {
                ms.Live = true;
                foreach (var def in live.Keys.ToList())
                {
                    ConfigEntryBase e;
                    // A key that fails to resolve is skipped, not allowed to abort the whole tab.
                    try { e = live[def]; } catch { continue; }
                    ms.Items.Add(FromLive(e));
                }
            }
            else if (System.IO.File.Exists(ms.File))
                ms.Items.AddRange(ParseFile(ms.File));
            // Group entries by section, sections in the order they first appear, entries keeping
            // their own order within a section.
            var order = ms.Items.Select(i => i.Section).Distinct().ToList();
            // OrderBy on the section's first position alone would already be stable. The index
            // tiebreak makes the original order explicit.
            var sorted = ms.Items.Select((x, i) => (x, i)).OrderBy(p => order.IndexOf(p.x.Section)).ThenBy(p => p.i).Select(p => p.x).ToList();
            ms.Items.Clear();
            ms.Items.AddRange(sorted);
            return ms;
        }

        private static Setting FromLive(ConfigEntryBase e)
        {
            var s = new Setting
            {
                Section = e.Definition.Section, Key = e.Definition.Key, Live = e,
                Description = e.Description?.Description ?? "", TypeName = e.SettingType.Name,
                Value = ToText(e.BoxedValue, e.SettingType), Default = ToText(e.DefaultValue, e.SettingType),
            };
            if (e.SettingType.IsEnum) s.Options = System.Enum.GetNames(e.SettingType).ToList();
            var av = e.Description?.AcceptableValues;
            if (av != null)
            {
                var ty = av.GetType();
                // Matching the type by name prefix covers every generic AcceptableValueRange<T>
                // without naming T.
                if (ty.Name.StartsWith("AcceptableValueRange"))
                {
                    s.Min = Setting.Num(Convert.ToString(ty.GetProperty("MinValue")?.GetValue(av, null), System.Globalization.CultureInfo.InvariantCulture));
                    s.Max = Setting.Num(Convert.ToString(ty.GetProperty("MaxValue")?.GetValue(av, null), System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (ty.Name.StartsWith("AcceptableValueList")
                         && ty.GetProperty("AcceptableValues")?.GetValue(av, null) is Array arr)
                    s.Options = arr.Cast<object>().Select(o => ToText(o, e.SettingType)).ToList();
            }
            return s;
        }

        private static string ToText(object v, Type t)
        {
            try { return TomlTypeConverter.ConvertToString(v, t); }
            catch { return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? ""; }
        }

        public static List<Setting> ParseFile(string path)
        {
            var list = new List<Setting>();
            string[] lines;
            try { lines = System.IO.File.ReadAllLines(path); } catch { return list; }
            var section = "";
            var meta = new Setting();
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // A new section drops any comments gathered since the last key, so they never
                // attach to a key in the wrong section.
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); meta = new Setting(); continue; }
                // "##" lines are descriptions and are joined with spaces. This check must come
                // before the single-"#" metadata check.
                if (line.StartsWith("##")) { meta.Description += (meta.Description.Length > 0 ? " " : "") + line.Substring(2).Trim(); continue; }
                if (line.StartsWith("#"))
                {
                    var c = line.Substring(1).Trim();
                    if (c.StartsWith("Setting type:")) meta.TypeName = c.Substring("Setting type:".Length).Trim();
                    else if (c.StartsWith("Default value:")) meta.Default = c.Substring("Default value:".Length).Trim();
                    else if (c.StartsWith("Acceptable values:"))
                        meta.Options = c.Substring("Acceptable values:".Length).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    else if (c.StartsWith("Acceptable value range:"))
                    {
                        // For example, "From 0 to 100" becomes ["0", "100"]. Any other shape
                        // leaves the range unset.
                        var parts = c.Substring("Acceptable value range:".Length).Trim().Replace("From", "").Split(new[] { " to " }, StringSplitOptions.None);
                        if (parts.Length == 2) { meta.Min = Setting.Num(parts[0]); meta.Max = Setting.Num(parts[1]); }
                    }
                    continue;
                }
                var eq = line.IndexOf('=');
                // A line with no key before "=" is ignored.
                if (eq <= 0) continue;
                meta.Section = section;
                meta.Key = line.Substring(0, eq).Trim();
                meta.Value = line.Substring(eq + 1).Trim();
                // A bool is shown as a checkbox, not as a list of values.
                if (meta.TypeName == "Boolean" && meta.Options != null) meta.Options = null;
                list.Add(meta);
                // Each key gets fresh metadata, so the comments above one key never carry over to
                // the next.
                meta = new Setting();
            }
            return list;
        }

        // Writes one value: through the live ConfigEntry (then saving its ConfigFile) when the game
        // has loaded this mod, otherwise by rewriting that one line in the file in place.
        public string Set(Setting s, string value)
        {
            // Numbers with declared bounds get clamped and rounded.
            if (s.Min != null || s.Max != null)
            {
                var n = Setting.Num(value);
                // A ranged setting rejects non-numbers. An unranged integer with bad text is
                // passed through unchanged and left for the writer to deal with.
                if (n == null) return "Not a number";
                var v = n.Value;
                if (s.Min != null && v < s.Min.Value) v = s.Min.Value;
                if (s.Max != null && v > s.Max.Value) v = s.Max.Value;
                // Example: 7.3 with a range of 0..5 becomes 5, and 0.123456 becomes 0.1235.
                value = s.IsInteger ? Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture) : Math.Round(v, 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (s.IsInteger)
            {
                var n = Setting.Num(value);
                if (n != null) value = Math.Round(n.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (s.Live != null)
            {
                try
                {
                    s.Live.BoxedValue = TomlTypeConverter.ConvertToValue(value, s.Live.SettingType);
                    s.Live.ConfigFile.Save();
                    // The value is read back through the converter, so the UI shows what was
                    // actually stored.
                    s.Value = ToText(s.Live.BoxedValue, s.Live.SettingType);
                    return null;
                }
                catch (Exception e) { return "Couldn't use that value (" + e.GetBaseException().Message + ")"; }
            }
            try
            {
                // Only the key under this setting's own [Section] is rewritten.
                var lines = System.IO.File.ReadAllLines(File).ToList();
                var section = "";
                for (int i = 0; i < lines.Count; i++)
                {
                    var t = lines[i].Trim();
                    if (t.StartsWith("[") && t.EndsWith("]")) { section = t.Substring(1, t.Length - 2); continue; }
                    // Commented lines are skipped, so a "# Key = ..." example is never rewritten.
                    if (section != s.Section || t.StartsWith("#")) continue;
                    var eq = t.IndexOf('=');
                    if (eq <= 0 || t.Substring(0, eq).Trim() != s.Key) continue;
                    // Surrounding whitespace on the rewritten line is not kept. Only the first
                    // match is changed.
                    lines[i] = s.Key + " = " + value;
                    System.IO.File.WriteAllLines(File, lines.ToArray());
                    s.Value = value;
                    return null;
                }
                return "That setting isn't in the file any more";
            }
            catch (Exception e) { return "Couldn't save (" + e.Message + ")"; }
        }

        public string Reset(Setting s) => Set(s, s.Default);
    }
}
