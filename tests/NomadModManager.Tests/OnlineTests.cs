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
        private static (WebRun web, GameRun game) Online(JObject site, JObject nexus = null)
        {
            var web = new WebRun();
            web.Site(site);
            if (nexus != null) web.Write("nexus.json", nexus);
            web.Start();
            var game = new GameRun().Online(web);
            return (web, game);
        }

        private static JObject Catalog(params JObject[] mods) => new JObject { ["account"] = new JObject { ["id"] = 7, ["name"] = "Wanderer" }, ["mods"] = new JArray(mods) };

        [Fact]
        public void BrowseModsSearchesSortsFiltersAndLoadsMore()
        {
            var mods = Enumerable.Range(1, 50).Select(i => WebRun.SiteMod(i, $"Mod {i:00}", $"test.m{i}", i % 2 == 0 ? "Cheats" : "Gameplay", (1000 + i, "1.0.0"))).ToArray();
            var (web, game) = Online(Catalog(mods));
            using (web) using (game)
            {
                game.Start();
                game.Send("press Mods");
                game.Send("wait 1");
                var screen = game.Screen();
                Assert.Contains("50 mods from 127.0.0.1  ·  virus-scanned  ·  install right here", screen);
                Assert.Contains("All (50)", screen);
                Assert.Contains("Cheats (25)", screen);
                Assert.Equal("Mod 50", screen.First(l => l.StartsWith("Mod ")));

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
                Assert.All(game.Screen().Where(l => l.StartsWith("Mod ")), l => Assert.True(int.Parse(l.Substring(4)) % 2 == 0));
                game.Send("click All (");
                game.Send("wait 0.5");
                game.Send("type Mod 07");
                game.Send("key Enter");
                game.Send("wait 0.5");
                Assert.Equal(new[] { "Mod 07" }, game.Screen().Where(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^Mod \d\d$")));
            }
        }

        [Fact]
        public void AModsPageInstallsItWithItsRequirements()
        {
            JObject main = WebRun.SiteMod(1, "Sample Mod", "test.samplemod", "Gameplay", (11, "1.0.0"), (12, "1.2.0"));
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
                foreach (string s in new[] { "Requirements", "Helper Library  —  for its helpers", "A Font Pack  (outside the site)  —  optional", "Install with requirements (1)",
                                             "SAMPLE MOD / •  Binds a few settings", "v1.2.0   (latest)", "v1.0.0", "Install this one", "View picture", "Images (1)" })
                    Assert.Contains(s, page);
                game.Send("click Install with requirements (1)");
                game.Send("wait 3");
                game.Send("click ‹  Back to mods");
                game.Send("click Installed (");
                var installed = game.Screen();
                Assert.Contains("Sample Mod", installed);
                Assert.Contains("Helper Library", installed);
                Assert.True(File.Exists(Path.Combine(game.Plugins, "Sample Mod", "SampleMod.dll")));
                string manifest = File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "NomadModManager", "community.json"));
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
            packed["versions"][0]["file"] = "Packed.rar";
            var (web, game) = Online(Catalog(sample, other, packed));
            using (web) using (game)
            {
                File.WriteAllText(Path.Combine(web.Data, "files", "Packed.rar"), "Rar!");
                game.Start();
                game.Send("press Mods");
                game.Send("wait 1");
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
                Assert.Equal("OpenURL: " + web.Url + "index.php?p=mod&id=3", game.Until(l => l.StartsWith("OpenURL")));
                Assert.Contains("Packed Mod comes as a .rar file, which the game can't unpack. Opened its page: download it there and install it by hand.", game.Screen());

                sample["versions"] = new JArray(sample["versions"][0], new JObject { ["id"] = 12, ["version"] = "1.1.0", ["file"] = "1.1.0/SampleMod.dll", ["created"] = 1760000100 });
                other["versions"] = new JArray(other["versions"][0], new JObject { ["id"] = 22, ["version"] = "1.1.0", ["file"] = "1.1.0/OtherMod.dll", ["created"] = 1760000100 });
                web.Site(Catalog(sample, other, packed));
                for (int i = 0; i < "Packed".Length; i++) game.Send("key Backspace");
                game.Send("type Sample");
                game.Send("key Enter");
                game.Send("wait 0.5");
                game.Send("click Update");
                game.LogUntil("Updated without a restart: Sample Mod 1.1.0");

                game.Send("click Refresh");
                game.Send("wait 2");
                game.Send("click Installed (");
                game.Send("click Update all (1)");
                game.LogUntil("Updated without a restart: Other Mod 1.1.0");
                Assert.Contains("\"VersionId\": 22", File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "NomadModManager", "community.json")));
            }
        }
    }
}
