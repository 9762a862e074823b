using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>The community site, Nexus and the downloader, through the web stand-in, from the start.</summary>
    public class OnlineTests
    {
        /// <summary>
        /// Loads the site data, writes nexus.json only when a Nexus list is passed, and calls Start
        /// on the web run before the game run is bound to it with Online(web). Both runs are
        /// returned so the caller owns and disposes them.
        /// </summary>
        private static (WebRun web, GameRun game) Online(JObject site, JObject nexus = null)
        {
            var web = new WebRun();
            web.Site(site);
            if (nexus != null) web.Write("nexus.json", nexus);
            web.Start();
            var game = new GameRun().Online(web);
            return (web, game);
        }

        /// <summary>
        /// Builds the site JSON: a signed-in account with id 7 and the account name the sign-in
        /// test looks for, plus the given mods in order. With no arguments the mods array is empty,
        /// which the Nexus tests use so the community list has nothing in it.
        /// </summary>
        private static JObject Catalog(params JObject[] mods) => new JObject { ["account"] = new JObject { ["id"] = 7, ["name"] = "Wanderer" }, ["mods"] = new JArray(mods) };

        [Fact]
        public void BrowseModsSearchesSortsFiltersAndLoadsMore()
        {
            // Makes 50 mods numbered 1 to 50, each with one version whose id is 1000 + i. Even
            // numbers go to Cheats and odd ones to Gameplay, 25 each, matching the tab counts
            // checked below. Titles are padded to two digits ("Mod 07") so the final regex can
            // pick out mod titles.
            var mods = Enumerable.Range(1, 50).Select(i => WebRun.SiteMod(i, $"Mod {i:00}", $"test.m{i}", i % 2 == 0 ? "Cheats" : "Gameplay", (1000 + i, "1.0.0"))).ToArray();
            var (web, game) = Online(Catalog(mods));
            using (web) using (game)
            {
                game.Start();
                game.Send("press Mods");
                game.Send("wait 1");
                var screen = game.Screen();
                // The header counts all 50 mods, and each category tab shows its count in the
                // label.
                Assert.Contains("50 mods from 127.0.0.1  ·  virus-scanned  ·  install right here", screen);
                Assert.Contains("All (50)", screen);
                Assert.Contains("Cheats (25)", screen);
                // In the default order the first mod line is Mod 50, the last one in the catalog.
                Assert.Equal("Mod 50", screen.First(l => l.StartsWith("Mod ")));

                // Popular order plus one Load more is expected to reach the whole list: Mod 01
                // becomes visible and the Load more button is gone, so the first page and one more
                // page together cover all 50.
                game.Send("click Popular");
                game.Send("wait 0.5");
                game.Send("scroll 5000");
                game.Send("click Load more");
                game.Send("wait 0.5");
                game.Send("scroll 5000");
                screen = game.Screen();
                Assert.Contains("Mod 01", screen);
                Assert.DoesNotContain("Load more", screen);

                game.Send("click Cheats (25)");
                game.Send("wait 0.5");
                // Every mod line under Cheats must carry an even number, the i % 2 == 0 rule used
                // to build the data. Substring(4) drops the "Mod " prefix before parsing.
                Assert.All(game.Screen().Where(l => l.StartsWith("Mod ")), l => Assert.True(int.Parse(l.Substring(4)) % 2 == 0));
                // The tab label is given only up to its count, since the count is part of the
                // label.
                game.Send("click All (");
                game.Send("wait 0.5");
                game.Send("type Mod 07");
                game.Send("key Enter");
                game.Send("wait 0.5");
                // Searching for "Mod 07" must leave exactly one mod title. The ^Mod \d\d$ pattern
                // counts only title lines, not other lines that mention the text.
                Assert.Equal(new[] { "Mod 07" }, game.Screen().Where(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^Mod \d\d$")));
            }
        }

        [Fact]
        public void AModsPageInstallsItWithItsRequirements()
        {
            // Sample Mod has two versions, 11 at 1.0.0 and 12 at 1.2.0, so its page is expected to
            // mark 1.2.0 as latest.
            JObject main = WebRun.SiteMod(1, "Sample Mod", "test.samplemod", "Gameplay", (11, "1.0.0"), (12, "1.2.0"));
            // Requires mod 2 from the site by id, plus an outside pack named by name and link with
            // no id. Only the first can be installed from here, hence "Install with requirements
            // (1)".
            main["requires"] = new JArray(new JObject { ["id"] = 2, ["note"] = "for its helpers" }, new JObject { ["name"] = "A Font Pack", ["url"] = "https://fonts.example/pack", ["note"] = "optional" });
            main["description"] = "# Sample Mod\n- Binds a few settings";
            var (web, game) = Online(Catalog(main, WebRun.SiteMod(2, "Helper Library", "test.helper", "Tools & Frameworks", (21, "1.0.0"))));
            using (web) using (game)
            {
                game.Start();
                game.Send("press Mods");
                game.Send("wait 1");
                game.Send("click Sample Mod");
                game.Send("wait 1");
                var page = game.Screen();
                // The page is expected to show the site requirement under the required mod's name
                // with its note, to mark the outside pack as outside the site, to render the
                // Markdown heading in capitals and the bullet as •, and to list both versions.
                foreach (string s in new[] { "Requirements", "Helper Library  —  for its helpers", "A Font Pack  (outside the site)  —  optional", "Install with requirements (1)",
                                             "SAMPLE MOD / •  Binds a few settings", "v1.2.0   (latest)", "v1.0.0", "Install this one", "View picture", "Images (1)" })
                    Assert.Contains(s, page);
                // Installs Sample Mod together with Helper Library in one click; the wait covers
                // both downloads.
                game.Send("click Install with requirements (1)");
                game.Send("wait 3");
                game.Send("click ‹  Back to mods");
                game.Send("click Installed (");
                var installed = game.Screen();
                Assert.Contains("Sample Mod", installed);
                Assert.Contains("Helper Library", installed);
                // Sample Mod lands in its own folder under plugins, named after the mod.
                Assert.True(File.Exists(Path.Combine(game.Plugins, "Sample Mod", "SampleMod.dll")));
                string manifest = File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "NomadModManager", "community.json"));
                // The manifest records version id 12, the newest one, which is the one the
                // requirements button installs. Installed files are listed by game-relative path
                // with forward slashes.
                Assert.Contains("\"VersionId\": 12", manifest);
                Assert.Contains("BepInEx/plugins/Helper Library/HelperLibrary.dll", manifest);
            }
        }

        [Fact]
        public void UpdatesComeFromTheListThePageAndUpdateAllAndOddFilesAreRefused()
        {
            JObject sample = WebRun.SiteMod(1, "Sample Mod", "test.samplemod", "Gameplay", (11, "1.0.0"));
            JObject other = WebRun.SiteMod(2, "Other Mod", "test.other", "Gameplay", (21, "1.0.0"));
            JObject packed = WebRun.SiteMod(3, "Packed Mod", "test.packed", "Gameplay", (31, "1.0.0"));
            // Packed Mod's only version points at a .rar file.
            packed["versions"][0]["file"] = "Packed.rar";
            var (web, game) = Online(Catalog(sample, other, packed));
            using (web) using (game)
            {
                // Gives the .rar a body on the web side. The check below expects the game to open
                // the mod's site page and explain the file type instead of installing it.
                File.WriteAllText(Path.Combine(web.Data, "files", "Packed.rar"), "Rar!");
                game.Start();
                game.Send("press Mods");
                game.Send("wait 1");
                // Installs Sample Mod and Other Mod one at a time through search. One Backspace
                // per character empties the search box before the next name is typed.
                foreach (string name in new[] { "Sample Mod", "Other Mod" })
                {
                    game.Send("type " + name);
                    game.Send("key Enter");
                    game.Send("wait 0.5");
                    game.Send("click Install");
                    game.Send("wait 2");
                    for (int i = 0; i < name.Length; i++) game.Send("key Backspace");
                }
                game.Send("type Packed");
                game.Send("key Enter");
                game.Send("wait 0.5");
                game.Send("click Install");
                // Instead of installing, the game is expected to open the page of mod 3 on the
                // site.
                Assert.Equal("OpenURL: " + web.Url + "index.php?p=mod&id=3", game.Until(l => l.StartsWith("OpenURL")));
                Assert.Contains("Packed Mod comes as a .rar file, which the game can't unpack. Opened its page: download it there and install it by hand.", game.Screen());

                // After both mods are installed, each gets a second version 1.1.0 (ids 12 and 22),
                // and the catalog is served again so the game has updates to find.
                sample["versions"] = new JArray(sample["versions"][0], new JObject { ["id"] = 12, ["version"] = "1.1.0", ["file"] = "1.1.0/SampleMod.dll", ["created"] = 1760000100 });
                other["versions"] = new JArray(other["versions"][0], new JObject { ["id"] = 22, ["version"] = "1.1.0", ["file"] = "1.1.0/OtherMod.dll", ["created"] = 1760000100 });
                web.Site(Catalog(sample, other, packed));
                // Clears "Packed" from the search box one character at a time.
                for (int i = 0; i < "Packed".Length; i++) game.Send("key Backspace");
                game.Send("type Sample");
                game.Send("key Enter");
                game.Send("wait 0.5");
                // Updating from the mod's list entry is expected to swap it in while the game
                // runs, which the log line confirms.
                game.Send("click Update");
                game.LogUntil("Updated without a restart: Sample Mod 1.1.0");

                // Refresh fetches the catalog again. Sample Mod is already on 1.1.0, so only Other
                // Mod is left and the button reads Update all (1).
                game.Send("click Refresh");
                game.Send("wait 2");
                game.Send("click Installed (");
                game.Send("click Update all (1)");
                game.LogUntil("Updated without a restart: Other Mod 1.1.0");
                // The manifest now holds Other Mod's new version id 22.
                Assert.Contains("\"VersionId\": 22", File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "NomadModManager", "community.json")));
            }
        }

        [Fact]
        public void SigningInPairsTheGameAndTheAccountEndorsesAndSyncsSubscriptions()
        {
            JObject sample = WebRun.SiteMod(1, "Sample Mod", "test.samplemod", "Gameplay", (11, "1.0.0"));
            JObject other = WebRun.SiteMod(2, "Other Mod", "test.other", "Gameplay", (21, "1.0.0"));
            JObject site = Catalog(sample, other);
            // Subscriptions list mod 2, so once signed in the game is expected to install Other
            // Mod without a click.
            site["account"]["notifications"] = 3;
            site["subscriptions"] = new JArray(2);
            var (web, game) = Online(site);
            using (web) using (game)
            {
                game.Start();
                game.Send("press Mods");
                game.Send("wait 1");
                game.Send("click Sign in");
                // Sign-in opens a pairing address on the site carrying a code. The part after
                // "OpenURL: " is kept so the test can act as the browser.
                string pair = game.Until(l => l.StartsWith("OpenURL: ")).Substring("OpenURL: ".Length);
                Assert.StartsWith(web.Url + "index.php?p=pair&code=", pair);
                // Fetching the pairing address stands for the player confirming in a browser. The
                // page must name the account, and the game then picks the pairing up during the
                // wait that follows.
                using (var browser = new HttpClient()) Assert.Contains("Connected as Wanderer", browser.GetStringAsync(pair).Result);
                game.Send("wait 4");
                Assert.Contains("Signed in as “Wanderer”. Mods you install here now count as yours, and the site tells you when they update.", game.Screen());

                game.Send("click Upload a mod");
                // Upload a mod opens the login page with the upload page as next, URL-encoded as
                // %2F.
                Assert.Equal("OpenURL: " + web.Url + "index.php?p=login&next=%2Fupload", game.Until(l => l.StartsWith("OpenURL")));
                game.Send("click Sample Mod");
                game.Send("wait 1");
                game.Send("click Endorse");
                game.Send("wait 1");
                Assert.Contains("Endorsed Sample Mod. Thanks — it helps the author!", game.Screen());

                game.Send("click ‹  Back to mods");
                // The first refresh after sign-in is expected to install the subscribed Other Mod
                // on its own. Eventually polls until its DLL appears.
                game.Send("click Refresh");
                GameRun.Eventually(() => File.Exists(Path.Combine(game.Plugins, "Other Mod", "OtherMod.dll")));

                // Drops the subscription in the served data and restarts the game. It must then
                // delete the mod it installed for that subscription and record the reason in
                // activity.log.
                site["subscriptions"] = new JArray();
                web.Write("site.json", site);
                game.Restart();
                game.Send("press Mods");
                GameRun.Eventually(() => !File.Exists(Path.Combine(game.Plugins, "Other Mod", "OtherMod.dll")));
                GameRun.Eventually(() => File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "NomadModManager", "activity.log")).Contains("Removed Other Mod (unsubscribed on 127.0.0.1)"));
            }
        }

        /// <summary>
        /// Builds one Nexus mod record. Endorsements equal the id, and the day of its dates moves
        /// with id % 28 so records differ. With no files passed it gets one primary MAIN zip whose
        /// file id is id * 10, for example 1010 for mod 101.
        /// </summary>
        private static JObject NexusMod(int id, string name, int downloads, params JObject[] files) => new JObject
        {
            ["modId"] = id, ["name"] = name, ["summary"] = "About " + name, ["version"] = "2.0.0", ["author"] = "signmaker", ["downloads"] = downloads,
            ["endorsements"] = id, ["createdAt"] = $"2026-01-{id % 28 + 1:00}T10:00:00Z", ["updatedAt"] = $"2026-11-{id % 28 + 1:00}T10:00:00Z",
            ["thumb"] = "img/sample.png", ["files"] = new JArray(files.Length > 0 ? files : new[] { NexusFile(id * 10, "2.0.0", "MAIN", "zip") }),
        };

        /// <summary>
        /// Builds one Nexus file entry. Primary is true only for the MAIN category, and the date
        /// grows with the file id, so file 1001 is newer than file 1000.
        /// </summary>
        private static JObject NexusFile(int id, string version, string category, string ext) => new JObject
        {
            ["fileId"] = id, ["name"] = "Main file", ["version"] = version, ["category"] = category, ["date"] = 1760000000 + id, ["sizeInBytes"] = 20480,
            ["primary"] = category == "MAIN", ["detectedFileExtension"] = ext,
        };

        [Fact]
        public void NexusModsAreFoundAndHandedToTheDownloader()
        {
            // Makes 104 filler mods with ids 201 to 304 and downloads 11 to 114, all below the
            // three named mods. Sorting by downloads therefore puts Road Signs (5000) first and
            // Filler 001 last.
            var mods = Enumerable.Range(1, 104).Select(i => NexusMod(200 + i, $"Filler {i:000}", 10 + i)).ToList();
            // Road Signs has a current 2.0.0 file 1001 and an older 1.0.0 file 1000, and it
            // requires Sign Kit (102).
            JObject signs = NexusMod(101, "Road Signs", 5000, NexusFile(1001, "2.0.0", "MAIN", "zip"), NexusFile(1000, "1.0.0", "OLD_VERSION", "zip"));
            signs["requirements"] = new JArray(new JObject { ["modId"] = 102, ["modName"] = "Sign Kit", ["notes"] = "needed" });
            mods.Add(signs);
            mods.Add(NexusMod(102, "Sign Kit", 4000));
            // Save Editor's only file is an .exe. The header expects 106 of the 107 records, and
            // Save Editor is expected to be missing from the list.
            mods.Add(NexusMod(103, "Save Editor", 3000, NexusFile(1201, "1.0.0", "MAIN", "exe")));
            var (web, game) = Online(Catalog(), new JObject { ["mods"] = new JArray(mods) });
            using (web) using (game)
            {
                // Sets up a downloader reporting version 2.7.2 and returns the path of a file that
                // gets one line per call it receives. The end of the test reads that file.
                string calls = game.Downloader("2.7.2");
                game.Start();
                File.AppendAllText(Path.Combine(game.Dir, "BepInEx", "LogOutput.log"),
                    "[Error  :   BepInEx] Error loading [Old Mod 1.0.0]: System.MissingMethodException: Method not found: void UnityEngine.GUI.Strange()\n");
                game.Send("press Mods");
                game.Send("click Nexus mods");
                game.Send("wait 1.5");
                game.Send("click Downloads");
                game.Send("wait 1.5");
                var screen = game.Screen();
                Assert.Contains("106 Nomad Drive mods on Nexus Mods · installed through Nomad Mod Downloader", screen);
                Assert.Equal("Road Signs", screen.First(l => l == "Road Signs" || l.StartsWith("Filler")));
                Assert.DoesNotContain("Save Editor", screen);
                // Load more after scrolling to the bottom must reach Filler 001, the mod with the
                // fewest downloads.
                game.Send("scroll 20000");
                game.Send("click Load more");
                game.Send("wait 1.5");
                game.Send("scroll 20000");
                Assert.Contains("Filler 001", game.Screen());

                game.Send("type Road");
                game.Send("key Enter");
                game.Send("wait 1.5");
                game.Send("click Road Signs");
                game.Send("wait 1.5");
                var page = game.Screen();
                Assert.Contains("Sign Kit", page);
                // Each action here hands work to the downloader instead of installing in the game.
                // The calls expected at the end, in order: requirement and mod together as
                // "102,101", then mod:file "101:1001" for the chosen version, then an endorse
                // call, then a check call.
                game.Send("click Install with requirements");
                game.Send("click Install this one");
                game.Send("click Endorse");
                game.Send("wait 0.5");
                game.Send("click ‹  Back to mods");
                game.Send("click Installed (");
                game.Send("click Open Check BepInEx");
                game.Send("wait 0.5");
                game.Screen();
                // The downloader runs outside the game, so the test polls until all four calls are
                // recorded before comparing them.
                GameRun.Eventually(() => File.Exists(calls) && File.ReadAllLines(calls).Length == 4);
                Assert.Equal(new[] { "--game-install 102,101", "--game-install 101:1001", "--game-endorse 101", "--game-check" }, File.ReadAllLines(calls));
            }
        }

        [Fact]
        public void WithoutTheDownloaderGetFromGitHubFetchesAndRegistersIt()
        {
            var (web, game) = Online(Catalog(), new JObject { ["mods"] = new JArray(NexusMod(101, "Road Signs", 5000)) });
            using (web) using (game)
            {
                // Serves the downloader executable built next to the tests as the GitHub release
                // asset.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "NomadModDownloader.exe"), Path.Combine(web.Data, "files", "NomadModDownloader.exe"));
                // The release data gives a tag of v2.7.2. The log line checked below expects the
                // version without the leading v.
                web.Write("github.json", new JObject { ["tag_name"] = "v2.7.2", ["assets"] = new JArray(new JObject { ["name"] = "NomadModDownloader.exe", ["file"] = "NomadModDownloader.exe" }) });
                // Points LOCALAPPDATA into the game folder, so the downloader is expected under
                // AppData/Programs/NomadModDownloader there.
                game.Env["LOCALAPPDATA"] = Path.Combine(game.Dir, "AppData");
                game.Start();
                game.Send("press Mods");
                game.Send("click Nexus mods");
                game.Send("wait 1");
                Assert.Contains("Road Signs", game.Screen());
                // Empties the Nexus list after the mod is already shown. The details request then
                // fails and the page shows the error, along with the offer to get the downloader.
                web.Write("nexus.json", new JObject { ["mods"] = new JArray() });
                game.Send("click Details");
                game.Send("wait 1");
                Assert.Contains("Nexus: Mod not found", game.Screen());
                game.Send("click Get from GitHub");
                string exe = Path.Combine(game.Dir, "AppData", "Programs", "NomadModDownloader", "NomadModDownloader.exe");
                // Registration writes the executable's full path to downloader.txt, and the
                // fetched file must match the served one byte for byte as text.
                GameRun.Eventually(() => File.Exists(Path.Combine(game.Dir, "BepInEx", "NomadModManager", "downloader.txt")));
                Assert.Equal(exe, File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "NomadModManager", "downloader.txt")));
                Assert.Equal(File.ReadAllText(Path.Combine(web.Data, "files", "NomadModDownloader.exe")), File.ReadAllText(exe));
                Assert.Contains("Downloaded Nomad Mod Downloader 2.7.2 from GitHub to " + exe, game.Log);
            }
        }

        [Fact]
        public void TheUpdateCheckMarksModsWithNewerVersionsAndCountsThemOnTheButton()
        {
            JObject sample = WebRun.SiteMod(1, "Sample Mod", "test.samplemod", "Gameplay", (11, "1.0.0"), (12, "1.1.0"));
            var (web, game) = Online(Catalog(sample), new JObject { ["mods"] = new JArray(NexusMod(101, "Road Signs", 5000)) });
            using (web) using (game)
            {
                // Sample Mod is installed at 1.0.0 and recorded in community.json with version id
                // 11, while the site also offers 12 at 1.1.0.
                game.Mod("BepInEx/plugins/Sample Mod/SampleMod.dll", "test.samplemod", "Sample Mod", "1.0.0");
                // Road Signs is installed at 1.0.0 and recorded in the downloader's
                // installed.json, while Nexus offers 2.0.0.
                game.Mod("BepInEx/plugins/RoadSigns.dll", "test.roadsigns", "Road Signs", "1.0.0");
                Directory.CreateDirectory(Path.Combine(game.Dir, "BepInEx", "NomadModManager"));
                File.WriteAllText(Path.Combine(game.Dir, "BepInEx", "NomadModManager", "community.json"), new JObject { ["Mods"] = new JArray(new JObject
                    { ["Id"] = 1, ["VersionId"] = 11, ["Name"] = "Sample Mod", ["Author"] = "Talvo", ["Version"] = "1.0.0", ["Files"] = new JArray("BepInEx/plugins/Sample Mod/SampleMod.dll") }) }.ToString());
                string config = Path.Combine(game.Dir, "config-home");
                Directory.CreateDirectory(Path.Combine(config, "NomadModDownloader"));
                File.WriteAllText(Path.Combine(config, "NomadModDownloader", "installed.json"), new JObject { ["Mods"] = new JArray(new JObject
                    { ["ModId"] = 101, ["Version"] = "1.0.0", ["Files"] = new JArray("BepInEx/plugins/RoadSigns.dll") }) }.ToString());
                // XDG_CONFIG_HOME points at the scratch folder so the manager reads that
                // installed.json.
                game.Env["XDG_CONFIG_HOME"] = config;
                game.Start();
                var screen = game.Screen();
                // The update check runs in the background after start, so the test polls up to 30
                // for the menu button's count. It expects two, one update from each source.
                GameRun.Eventually(() => (screen = game.Screen()).Contains("button: MODS (2)"), 30);
                Assert.Contains("1 mod update(s) on 127.0.0.1.", screen);
                Assert.Contains("1 mod update(s) on Nexus.", screen);
                game.Send("press Mods");
                game.Send("click Installed (");
                screen = game.Screen();
                // Each installed mod line names the newer version and where it comes from, and
                // Update all counts both.
                Assert.Contains("·  Gameplay  ·  v1.1.0 on 127.0.0.1", screen);
                Assert.Contains(screen, l => l.Contains("v2.0.0 on Nexus"));
                Assert.Contains("Update all (2)", screen);
            }
        }
    }
}
