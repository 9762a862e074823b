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
    }
}
