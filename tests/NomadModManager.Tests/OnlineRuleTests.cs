/*
 * Runs the plugin's classes inside the test process on a folder from GameRun.InThisProcess, with
 * no game started. Coroutines run through Run, which steps engine frames until they end, and site
 * and search data come from a WebRun. xUnit makes a new instance for each test, so each gets its
 * own folder, deleted in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.Mono.Bootstrap;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>The rules under the online pages: unpacking plans, safe paths, the download check, which site offers an update, hidden Nexus mods, the downloader's ids.</summary>
    public class OnlineRuleTests : IDisposable
    {
        /// <summary>
        /// An empty component used only to own the coroutines started by Run.
        /// </summary>
        private sealed class Host : MonoBehaviour { }

        private readonly GameRun _game = GameRun.InThisProcess();

        public void Dispose() => _game.Dispose();

        /// <summary>Runs a coroutine through the engine's frames until it ends.</summary>
        private static void Run(IEnumerator routine)
        {
            Coroutine c = new GameObject("host").AddComponent<Host>().StartCoroutine(routine);
            // Each check steps one frame and reads the Coroutine's non-public Done field;
            // Eventually gives up after 20 seconds.
            GameRun.Eventually(() => { Engine.Frame(); return typeof(Coroutine).GetField("Done", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c) is true; });
        }

        [Fact]
        public void PlanLaysOutWhatAnArchiveHolds()
        {
            // A shared top folder is left off: "Wrap/Pack/Mod.dll" lands in
            // BepInEx/plugins/Pack/Mod.dll, and the bare directory entry gets no destination.
            Assert.Equal(new Dictionary<string, string> { ["Pack/Mod.dll"] = "BepInEx/plugins/Pack/Mod.dll", ["Pack/docs/readme.txt"] = "BepInEx/plugins/Pack/docs/readme.txt" },
                Community.Plan(new List<string> { "Wrap/Pack/Mod.dll", "Wrap/Pack/docs/readme.txt", "Wrap/Pack/" }.Select(n => n).ToList(), "BepInEx/plugins/Pack")
                    .ToDictionary(kv => kv.Key.Substring(5), kv => kv.Value));
            // From an archive laid out as a whole game folder, only the file under BepInEx/plugins
            // is kept; the readmes, the loader files, BepInEx's own core and the exe are skipped.
            Assert.Equal(new[] { "BepInEx/plugins/X/x.dll" },
                Community.Plan(new List<string> { "README.md", "Game/BepInEx/plugins/X/x.dll", "Game/README.md", "Game/winhttp.dll", "Game/BepInEx/core/BepInEx.Core.dll", "Game/tool.exe" }, "BepInEx/plugins/X").Values);
            // Top-level plugins and config folders map into BepInEx, other dlls go under the
            // target folder, and notes, __MACOSX entries and Thumbs.db are dropped.
            Assert.Equal(new[] { "BepInEx/plugins/x.dll", "BepInEx/config/x.cfg", "BepInEx/plugins/Mine/extra/y.dll" },
                Community.Plan(new List<string> { "plugins/x.dll", "config/x.cfg", "extra/y.dll", "notes.txt", "__MACOSX/plugins/._x.dll", "Thumbs.db" }, "BepInEx/plugins/Mine").Values);
            // An archive with no dll has nothing to install and throws.
            Assert.Throws<InvalidOperationException>(() => Community.Plan(new List<string> { "Pack/readme.txt" }, "BepInEx/plugins/Pack"));

            // Backslashes are read as separators.
            Assert.EndsWith(Path.Combine("BepInEx", "plugins", "a.dll"), Community.SafeJoin(_game.Dir, "BepInEx\\plugins\\a.dll"));
            foreach (string bad in new[] { "../x.dll", "C:/x.dll", "", "BepInEx/../../x" })
                Assert.Throws<InvalidOperationException>(() => Community.SafeJoin(_game.Dir, bad));
        }

        [Fact]
        public void ADownloadThatDoesNotMatchItsHashIsNotInstalled()
        {
            // With nothing listening on that port, Details fails and Site keeps the value it was
            // given.
            Community.Site = "https://localhost:1/";
            Run(Community.Details(1, (d, err) => { }));
            Assert.Equal("https://localhost:1/", Community.Site);

            using var web = new WebRun();
            JObject mod = WebRun.SiteMod(1, "Sample Mod", "test.samplemod", "Gameplay", (11, "1.0.0"));
            // A sha256 the served file does not match, so Install must fail its check.
            mod["versions"][0]["sha256"] = new string('0', 64);
            web.Site(new JObject { ["mods"] = new JArray(mod) });
            web.Start();
            Community.Site = web.Url;
            (bool ok, string msg) result = default;
            Run(Community.Install(1, 0, (ok, msg) => result = (ok, msg)));
            Assert.False(result.ok);
            Assert.Equal("Couldn't install Sample Mod: The download doesn't match the file on the site (it may have been cut off). Try again.", result.msg);
            Assert.False(Directory.Exists(Path.Combine(_game.Plugins, "Sample Mod")));
            // The downloads folder must exist and be empty, so a failed download leaves no file
            // behind.
            Assert.Empty(Directory.GetFiles(Path.Combine(_game.Dir, "BepInEx", "NomadModManager", "downloads")));
        }

        [Fact]
        public void AnUpdateComesFromTheSiteWithTheNewerVersion()
        {
            _game.Mod("BepInEx/plugins/Signs.dll", "test.signs", "Road Signs", "1.0.0");
            _game.Mod("BepInEx/plugins/Kit.dll", "test.kit", "Sign Kit", "1.0.0");
            var cat = new ModCatalog();
            // Order matters: snapshot the installed mods, learn their ids from names, add both
            // sites' versions, then Refresh. Road Signs is newer on the site (3.0.0 against 2.0.0)
            // and Sign Kit on Nexus (3.0.0 against 2.0.0); NexusVersion holds the newer one
            // whichever site has it.
            cat.SnapshotStartup();
            cat.LearnNames(new[] { new NexusMod { Id = 5, Name = "Road Signs" }, new NexusMod { Id = 6, Name = "Sign Kit" } });
            cat.SetNexusInfo(5, "2.0.0", "signmaker", "Road Signs");
            cat.SetNexusInfo(6, "3.0.0", "signmaker", "Sign Kit");
            cat.SetSiteInfo(new SiteMod { Id = 9, Name = "Road Signs", Author = "signmaker", Version = "3.0.0", VersionId = 90 });
            cat.SetSiteInfo(new SiteMod { Id = 10, Name = "Sign Kit", Author = "signmaker", Version = "2.0.0", VersionId = 100 });
            cat.Refresh();
            ModEntry signs = cat.Mods.First(m => m.Name == "Road Signs"), kit = cat.Mods.First(m => m.Name == "Sign Kit");
            Assert.Equal((Community.HostName, "3.0.0", 9), (signs.UpdateFrom, signs.NexusVersion, signs.AltSiteId));
            Assert.Equal(("Nexus", "3.0.0"), (kit.UpdateFrom, kit.NexusVersion));
            Assert.True(signs.UpdateAvailable && kit.UpdateAvailable);
            // A b-suffixed version sorts below its plain release: 1.0.0b5 is newer than 1.0.0b4
            // but older than 1.0.0.
            Assert.True(ModCatalog.IsNewer("1.0.0b5", "1.0.0b4") && ModCatalog.IsNewer("1.0.0", "1.0.0b5"));
        }

        [Fact]
        public void NexusSearchHidesModsThatAreOnlyPrograms()
        {
            using var web = new WebRun();
            JObject Mod(int id, int downloads, params (string category, string ext)[] files) => new JObject
            {
                ["modId"] = id, ["name"] = "Mod " + id + " &#xD83D;", ["version"] = "1.0", ["author"] = "a", ["downloads"] = downloads, ["updatedAt"] = "2026-01-0" + id,
                ["files"] = new JArray(files.Select((f, i) => new JObject { ["fileId"] = id * 10 + i, ["category"] = f.category, ["detectedFileExtension"] = f.ext })),
            };
            web.Write("nexus.json", new JObject { ["mods"] = new JArray(Mod(1, 5, ("MAIN", "zip")), Mod(2, 5, ("MAIN", "exe")), Mod(3, 5, ("MAIN", "exe"), ("OLD_VERSION", "zip")),
                Mod(4, 0, ("MAIN", "zip")), Mod(5, 5, ("MAIN", "exe"), ("OPTIONAL", "7z"))) });
            web.Start();
            Environment.SetEnvironmentVariable("NOMAD_WEB", web.Url.TrimEnd('/'));
            List<NexusMod> found = null;
            // NOMAD_WEB is cleared in finally so later tests in the process don't reach this
            // server.
            try { Run(Nexus.Search("", 0, 0, 100, (list, total, err) => found = list)); }
            finally { Environment.SetEnvironmentVariable("NOMAD_WEB", null); }
            // Mods 1 and 5 stay: 5 has an exe main file but a 7z optional file. Mod 2 has only an
            // exe, mod 3's zip is only in OLD_VERSION, and mod 4 matches mod 1 but has zero
            // downloads.
            Assert.Equal(new[] { 1, 5 }, found.Where(m => !m.Hidden).Select(m => m.Id).OrderBy(i => i));
        }

        [Fact]
        public void TheDownloaderGetsEachModIdOnce()
        {
            string calls = _game.Downloader("2.7.2");
            Downloader.Register(Path.Combine(_game.Dir, "WindowsApps", "NomadModDownloader.exe"));
            // Duplicates and ids of zero or less are dropped: the first call sends 5,7, the second
            // has no valid id and sends nothing, yet both return true.
            Assert.True(Downloader.InstallMany(new[] { 5, 5, 0, -1, 7 }));
            Assert.True(Downloader.InstallMany(new[] { 0, -2 }));
            Assert.True(Downloader.InstallMany(new[] { 3, 3 }));
            GameRun.Eventually(() => File.Exists(calls) && File.ReadAllLines(calls).Length == 2);
            // Lines are sorted first, so the test does not depend on the order the two calls were
            // written.
            Assert.Equal(new[] { "--game-install 3", "--game-install 5,7" }, File.ReadAllLines(calls).OrderBy(l => l));
        }
    }
}
