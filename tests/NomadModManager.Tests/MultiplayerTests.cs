/*
 * Covers both ways of comparing mod lists with another player: a code through the clipboard, and
 * lobby member data. "clip" prints the clipboard and "clip text" sets it. Theirs holds Sample Mod
 * as a local mod at 2.0.0 and two mods with ids 77 and 78.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>Mod list codes and the lobby comparison, from the start.</summary>
    public class MultiplayerTests
    {
        // What another player shares: Sample Mod on another version, and two Nexus mods you don't have.
        private const string Theirs = "1|~@2.0.0@Sample Mod|77@1.0@Cool Mod|78@3.1@Neat Mod";

        [Fact]
        public void ACopiedCodeIsComparedWithYourMods()
        {
            using var game = new GameRun("SampleMod").Start();
            game.Send("press Mods");
            game.Send("click Multiplayer");
            game.Send("click Copy my mods as a code");
            game.Send("clip");
            string mine = game.Until(l => l.StartsWith("clipboard: ")).Substring("clipboard: ".Length);
            // The shared code is "NMM:" followed by the Base64 of the wire form.
            Assert.Equal("1|~@1.2.0@Sample Mod", Encoding.UTF8.GetString(Convert.FromBase64String(mine.Substring("NMM:".Length))));

            // The code sits inside other text, as a pasted chat message would.
            game.Send("clip Join me! NMM:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Theirs)));
            game.Send("click Compare with a copied code");
            var screen = game.Screen();
            Assert.Contains("From the code you copied", screen);
            Assert.Contains("You don't have: Cool Mod, Neat Mod", screen);
            Assert.Contains("Other versions: Sample Mod (you v1.2.0, them v2.0.0)", screen);
            game.Send("click Clear");
            Assert.DoesNotContain("From the code you copied", game.Screen());
        }

        [Fact]
        public void TheLobbyComparesPlayersAndHandsTheMissingModsToTheDownloader()
        {
            using var game = new GameRun("SampleMod");
            // Returns the file the downloader writes its arguments to, checked at the end.
            string calls = game.Downloader("2.7.2");
            game.Start();
            game.Send("lobby join L1 Me host");
            game.Send("lobby add p2 Friend " + Theirs);
            // The wait gives the plugin time to publish its own list and compare it with the added
            // member before the lobby is printed.
            game.Send("wait 5");
            game.Send("lobby");
            // The player's own list is stored on the lobby under nmm_mods0.
            Assert.Contains("nmm_mods0=1|~@1.2.0@Sample Mod", game.Until(l => l.StartsWith("member me-")));
            game.Send("press Mods");
            var screen = game.Screen();
            Assert.Contains("Multiplayer (!)", screen);
            Assert.Contains("Friend has 2 mod(s) you don't, 1 on another version. See Mods > Multiplayer.", screen);
            game.Send("click Multiplayer");
            Assert.Contains("Friend", game.Screen());
            game.Send("click Install these (2)");
            GameRun.Eventually(() => File.Exists(calls));
            // Both missing ids go to the downloader in one comma-separated call.
            Assert.Equal("--game-install 77,78", File.ReadAllLines(calls).Last());
        }
    }
}
