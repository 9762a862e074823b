/*
 * Drives the plugin inside the game with typed commands and checks the Mods menu through screen
 * dumps: loading, opening from the main menu, the pause menu, a hotkey and a held pad button, pad
 * movement between pages, scrolling the activity list, the community button and the Installed
 * filter. Assert.Contains on a Screen list compares whole lines, not substrings, so each expected
 * text must be a full drawn line.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>The plugin as the stand-in game starts it, and its Mods menu from the main and pause menus.</summary>
    public class MenuTests
    {
        [Fact]
        public void TheChainloaderLoadsThePlugin()
        {
            using var game = new GameRun().Start();
            // The loader line carries the plugin's version, so this must change with every version
            // bump.
            Assert.Contains("[Info   :   BepInEx] Loading [Nomad Mod Manager 1.4.10]", game.Log);
            Assert.Contains("Nomad Mod Manager loaded", game.Log);
        }

        [Fact]
        public void ModsOnTheMainMenuOpensTheMenuAndBackOrEscapeClosesIt()
        {
            using var game = new GameRun().Start();
            Assert.Contains("button: MODS", game.Screen());
            game.Send("press Mods");
            var screen = game.Screen();
            foreach (string s in new[] { "Browse mods", "Nexus mods", "Installed (0)", "Profiles", "Multiplayer", "Changes", "Activity", "Back", "Game", "Downloader", "None waiting" })
                Assert.Contains(s, screen);
            game.Send("click Back");
            Assert.False(game.MenuOpen());
            game.Send("press Mods");
            Assert.True(game.MenuOpen());
            game.Send("key Escape");
            Assert.False(game.MenuOpen());
        }

        [Fact]
        public void ModsInThePauseMenuOpensItAndResumeClosesIt()
        {
            using var game = new GameRun().Start();
            game.Send("pause");
            // A short wait so the pause menu has drawn its MODS button before the screen is read.
            game.Send("wait 0.3");
            Assert.Contains("button: MODS", game.Screen());
            game.Send("press Mods");
            Assert.True(game.MenuOpen());
            game.Send("resume");
            Assert.False(game.MenuOpen());
        }

        [Fact]
        public void TheHotkeyOpensAndClosesTheMenu()
        {
            using var game = new GameRun();
            // Written before Start, so the hotkey is in place from the first frame.
            game.Settings("[Controls]\nHotkey = F8\n");
            game.Start();
            game.Send("key F8");
            Assert.True(game.MenuOpen());
            game.Send("key F8");
            Assert.False(game.MenuOpen());
        }

        [Fact]
        public void ThePadOpensTheMenuMovesThroughItAndScrolls()
        {
            using var game = new GameRun("SampleMod");
            game.Settings("[Controls]\nHoldViewToOpen = true\n");
            string log = Path.Combine(game.Dir, "BepInEx", "NomadModManager", "activity.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            // Sixty activity entries, numbered 1 to 60, so the list is longer than one page and
            // the newest entry is the last line of the file.
            File.WriteAllLines(log, Enumerable.Range(1, 60).Select(i => $"2026-12-01 10:{i - 1:00}:00  Action number {i}"));
            game.Start();
            // A 0.4-second hold must not open the menu and a 1.2-second hold must, so the hold
            // threshold lies between the two.
            game.Send("pad select 0.4");
            Assert.False(game.MenuOpen());
            game.Send("pad select 1.2");
            Assert.True(game.MenuOpen());

            game.Send("pad rb");
            game.Send("pad rb");
            Assert.Contains("Mods in BepInEx\\plugins", game.Screen());
            // Screen waits for the game's output, so calling it here makes sure the toggle was
            // handled before the config file is read.
            game.Send("pad south");
            game.Send("wait 0.2");
            game.Screen();
            Assert.Contains("StartNewModsAutomatically = false", game.Config);
            // Down moves focus one control further, so the second south press acts on the Sample
            // Mod row instead of the setting just changed.
            game.Send("pad down 0.1");
            game.Send("pad south");
            Assert.Contains("Sample Mod is off — no restart needed.", game.Screen());

            game.Send("pad lb");
            game.Send("pad lb");
            game.Send("pad lb");
            // Unscrolled, entry 60 is on screen; after scrolling it is gone and entry 1 shows.
            Assert.Contains("Action number 60", game.Screen());
            game.Send("scroll 100");
            var scrolled = game.Screen();
            Assert.DoesNotContain("Action number 60", scrolled);
            Assert.Contains("Action number 1", scrolled);

            game.Send("pad east");
            Assert.False(game.MenuOpen());
        }

        [Fact]
        public void TheCommunityButtonOpensTheWebsite()
        {
            using var game = new GameRun().Start();
            // Matched by prefix because the button line also carries the icon name.
            Assert.Contains(game.Screen(), l => l.StartsWith("button: Join Modding Community!"));
            game.Send("press Join Modding");
            Assert.Equal("OpenURL: https://mods-community.example/", game.Until(l => l.StartsWith("OpenURL")));
        }

        [Fact]
        public void InstalledListsTheModsAndTypingFiltersThem()
        {
            using var game = new GameRun("SampleMod").Start();
            game.Send("press Mods");
            game.Send("click Installed");
            var screen = game.Screen();
            Assert.Contains("Installed (1)", screen);
            Assert.Contains("Sample Mod", screen);
            Assert.Contains("v1.2.0", screen);
            Assert.Contains("Enabled", screen);
            game.Send("type zzz");
            Assert.Contains("No installed mod matches \"zzz\".", game.Screen());
            // Three backspaces clear the three typed letters; without them the filter would read
            // "zzzsample" and still match nothing.
            game.Send("key Backspace");
            game.Send("key Backspace");
            game.Send("key Backspace");
            game.Send("type sample");
            Assert.Contains("Sample Mod", game.Screen());
        }
    }
}
