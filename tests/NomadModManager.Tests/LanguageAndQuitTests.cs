/*
 * Starts the game through GameRun on a fresh folder and checks three startup behaviours: the
 * Language setting or the game's locale translates the Mods menu, the community button carries its
 * icon, and a game a mod keeps alive after quitting is ended by the plugin. Settings and mod
 * configs are written before Start, so the first launch already has them.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>The menu's language, the community icon and the quit watch, from the start.</summary>
    public class LanguageAndQuitTests
    {
        [Fact]
        public void TheLanguageSettingTranslatesTheMenu()
        {
            using var game = new GameRun();
            // Appended before Start so the very first launch reads it; a setting appended
            // afterwards would only count after a Restart.
            game.Settings("[General]\nLanguage = de\n");
            game.Start();
            game.Send("press Mods");
            var screen = game.Screen();
            foreach (string s in new[] { "Mods durchsuchen", "Installiert (0)", "Zurück", "Spiel", "Nichts wartet", "Mod-Ordner" }) Assert.Contains(s, screen);
            game.Send("click Installiert");
            Assert.Contains("Neue Mods ohne Neustart starten", game.Screen());
            // The phrase count is part of the expected log line, so adding or removing a German
            // phrase changes this assertion.
            Assert.Contains("Mods menu language: de (38 phrases).", game.Log);
        }

        [Fact]
        public void WithGameTheMenuFollowsTheGamesLocale()
        {
            // Start passes the locale as NOMAD_LOCALE; with no Language setting written, the
            // French labels come from that alone.
            using var game = new GameRun().Start(locale: "fr-FR");
            game.Send("press Mods");
            var screen = game.Screen();
            Assert.Contains("Parcourir les mods", screen);
            Assert.Contains("Installés (0)", screen);
        }

        [Fact]
        public void TheCommunityButtonWearsTheIcon()
        {
            using var game = new GameRun().Start();
            // Screen only cuts a line at "  @", so the icon name in parentheses stays on the
            // button line and is matched whole.
            Assert.Contains("button: Join Modding Community!  (NomadModManager_CommunityIcon)", game.Screen());
        }

        [Fact]
        public void TheQuitWatchEndsAGameThatAModKeepsAlive()
        {
            using var game = new GameRun("SampleMod");
            Directory.CreateDirectory(Path.Combine(game.Dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(game.Dir, "BepInEx", "config", "test.samplemod.cfg"), "[General]\nKeepAlive = true\n");
            game.Start();
            game.Send("quit");
            game.Until(l => l == "Nomad Drive has quit.");
            // Three seconds is under the six the quit log names, so the game must still be alive
            // here; Exited(0) only checks and does not wait. The following 15-second wait covers
            // the rest.
            Thread.Sleep(3000);
            Assert.False(game.Exited(0));
            Assert.True(game.Exited(15));
            Assert.Contains("The game was still running 6 seconds after quitting, so Nomad Mod Manager ended it.",
                File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "NomadModManager", "quit.log")));
        }
    }
}
