/*
 * Plays the game from the start through the mod manager's pages and checks both the screen text
 * and the files the manager changes. It covers a mod's settings while it runs and while it is off,
 * startup problems and their fixes, clash notes between two mods patching the same method,
 * profiles, the activity list with save backups, and opening the mods folder. Each test makes its
 * own GameRun, adds test mods before Start, then scripts clicks and keys and reads the screen, the
 * log or config files.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>A mod's settings, startup problems, conflicts, profiles, activity and save backups, from the start.</summary>
    public class PagesTests
    {
        /// <summary>
        /// Reads the mod's .cfg from disk each time, so every check sees the file as it stands at
        /// that moment.
        /// </summary>
        private static string Cfg(GameRun game, string guid) => File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "config", guid + ".cfg"));

        [Fact]
        public void ARunningModsSettingsChangeItsLiveConfig()
        {
            using var game = new GameRun("SampleMod").Start();
            game.Installed();
            game.Send("click Settings");
            var screen = game.Screen();
            foreach (string s in new[] { "General", "Enabled", "Mode", "Numbers", "Speed", "Text", "Greeting", "Changes are saved and used right away (some mods only read them when a game loads)." })
                Assert.Contains(s, screen);
            // On switches Enabled off and › steps Mode to its next option, Wild. + raises Speed
            // from 5 to 6. After Edit, "type  there" appends " there" to "hello". Change then
            // waits for a key, and F becomes Toggle.
            game.Send("click On");
            game.Send("click ›");
            game.Send("click +");
            game.Send("click Edit");
            game.Send("type  there");
            game.Send("key Enter");
            game.Send("click Change");
            game.Send("key F");
            screen = game.Screen();
            Assert.Contains("Off", screen);
            Assert.Contains("Wild", screen);
            Assert.Contains("6", screen);
            Assert.Contains("hello there", screen);
            string cfg = Cfg(game, "test.samplemod");
            foreach (string s in new[] { "Enabled = false", "Mode = Wild", "Speed = 6", "Greeting = hello there", "Toggle = F" }) Assert.Contains(s, cfg);
            // Clicking the shown value 6 is expected to put Speed back to 5.
            game.Send("click 6");
            game.Screen();
            Assert.Contains("Speed = 5", Cfg(game, "test.samplemod"));

            // Four settings differ from their defaults at this point (Enabled, Mode, Greeting,
            // Toggle), since Speed is already back to 5. Reset needs a second confirming click.
            game.Send("click Reset all (4)");
            game.Send("click Sure? Reset all");
            game.Screen();
            cfg = Cfg(game, "test.samplemod");
            foreach (string s in new[] { "Enabled = true", "Mode = Normal", "Speed = 5", "Greeting = hello", "Toggle = None" }) Assert.Contains(s, cfg);
        }

        [Fact]
        public void AModThatIsOffGetsItsSettingsFromItsCfgFile()
        {
            using var game = new GameRun();
            // The mod is switched off through its .disabled name, so its settings can only come
            // from the hand-written .cfg file.
            game.Mod("BepInEx/plugins/Off.dll.disabled", "test.off", "Off Mod", "1.0.0");
            Directory.CreateDirectory(Path.Combine(game.Dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(game.Dir, "BepInEx", "config", "test.off.cfg"),
                "[General]\n\n## Whether it runs.\n# Setting type: Boolean\n# Default value: true\nEnabled = true\n\n" +
                "[Keys]\n\n## Opens it.\n# Setting type: KeyboardShortcut\n# Default value: None\nOpen = None\n\n" +
                "## How far.\n# Setting type: Int32\n# Default value: 3\n# Acceptable value range: From 1 to 9\nReach = 3\n");
            game.Start();
            game.Installed();
            game.Send("click Settings");
            Assert.Contains("Changes are saved to the mod's config file and used the next time the mod starts.", game.Screen());
            game.Send("click On");
            game.Send("click Change");
            game.Send("key F");
            // Three − clicks take Reach from 3 to 2 to 1, and the third stays at 1, the range's
            // minimum.
            game.Send("click −");
            game.Send("click −");
            game.Send("click −");
            game.Screen();
            string cfg = Cfg(game, "test.off");
            Assert.Contains("Enabled = false", cfg);
            Assert.Contains("Open = F", cfg);
            Assert.Contains("Reach = 1", cfg);
        }

        [Fact]
        public void AModThatDidNotStartShowsItsProblemAndItsFix()
        {
            using var game = new GameRun();
            // Needy needs a GUID nothing provides. Twin comes in two copies, 1.0.0 and 2.0.0.
            // Waiting needs Dep, which starts out switched off.
            game.Mod("BepInEx/plugins/Needy.dll", "test.needy", "Needy Mod", "1.0.0", needs: "test.missing");
            game.Mod("BepInEx/plugins/Twin.dll", "test.twin", "Twin Mod", "1.0.0");
            game.Mod("BepInEx/plugins/Twin2/Twin.dll", "test.twin", "Twin Mod", "2.0.0");
            game.Mod("BepInEx/plugins/Waiting.dll", "test.waiting", "Waiting Mod", "1.0.0", needs: "test.dep");
            game.Mod("BepInEx/plugins/Dep.dll.disabled", "test.dep", "Dep", "1.0.0");
            // With automatic start off, Dep has to be started by hand after it is enabled.
            game.Settings("[General]\nStartNewModsAutomatically = false\n");
            game.Start();
            Assert.Contains("Could not load [Needy Mod 1.0.0] because it has missing dependencies: test.missing", game.Log);
            game.Installed();
            var screen = game.Screen();
            Assert.Contains("Didn't start: Needs Missing", screen);
            Assert.Contains("Didn't start: Another copy is newer", screen);
            Assert.Contains("Remove copy", screen);

            game.Send("type Dep");
            game.Send("click Enable");
            game.Send("wait 4");
            game.Send("click Start now");
            game.LogUntil("Started without a restart: Dep 1.0.0");
            // Keeps Dep.dll open while removing it. The manager is expected to turn the mod off
            // and put off deleting its files until the next start.
            using (new FileStream(Path.Combine(game.Plugins, "Dep.dll"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                game.Send("click Remove");
                game.Send("wait 1.5");
                game.Send("click Sure?");
                Assert.Contains("Dep is off now; its files are deleted next time the game starts.", game.Screen());
            }
            // Clears "Dep" from the search box.
            for (int i = 0; i < 3; i++) game.Send("key Backspace");
            // Turning Dep back on must cancel the pending removal: pending.txt is either gone or
            // no longer mentions remove.
            game.Send("click Turn on Dep");
            game.Screen();
            string pending = Path.Combine(game.Dir, "BepInEx", "NomadModManager", "pending.txt");
            Assert.False(File.Exists(pending) && File.ReadAllText(pending).Contains("remove"));
            game.Send("click Why?");
            Assert.Contains(game.Screen(), l => l.StartsWith("Needs Missing: It needs another mod that isn't installed or isn't switched on: test.missing."));
            // Find it opens Browse mods with the missing GUID as the search.
            game.Send("click Find it");
            var browse = game.Screen();
            Assert.Contains(browse, l => l.StartsWith("test.missing"));
            Assert.Contains("Browse mods", browse);
        }

        [Fact]
        public void TwoModsPatchingOneGameMethodNameEachOther()
        {
            using var game = new GameRun();
            // Both mods add a prefix to the same game method, so each one's line names the other.
            game.Mod("BepInEx/plugins/Alpha.dll", "test.alpha", "Alpha Mod", "1.0.0", prefix: true);
            game.Mod("BepInEx/plugins/Beta.dll", "test.beta", "Beta Mod", "1.0.0", prefix: true);
            game.Start();
            game.Installed();
            var screen = game.Screen();
            Assert.Contains("·  Miscellaneous  ·  Changes the same game code as Beta Mod", screen);
            Assert.Contains("·  Miscellaneous  ·  Changes the same game code as Alpha Mod", screen);
        }

        [Fact]
        public void AProfileIsSavedUsedUpdatedAndDeleted()
        {
            using var game = new GameRun("SampleMod").Start();
            game.Send("press Mods");
            game.Send("click Profiles");
            game.Send("click Save what's on now");
            // Erases the suggested "Profile 1" one character at a time before typing the new name.
            for (int i = 0; i < "Profile 1".Length; i++) game.Send("key Backspace");
            game.Send("type Everything");
            game.Send("key Enter");
            Assert.Contains("Everything", game.Screen());
            game.Send("click Installed");
            game.Send("click Disable");
            game.Send("click Profiles");
            // Using the profile switches Sample Mod back on and starts it without a restart.
            // Update then overwrites the profile with what's on now.
            game.Send("click Use");
            game.Screen();
            game.LogUntil("Started without a restart: Sample Mod");
            game.Send("click Update");
            Assert.Contains("Saved what's on now as \"Everything\".", game.Screen());
            game.Send("click Delete");
            game.Send("click Sure?");
            Assert.Contains("No profiles yet.", game.Screen());
        }

        [Fact]
        public void ActivityListsWhatHappenedTheErrorsAndTheSaveBackups()
        {
            using var game = new GameRun("SampleMod");
            game.Mod("BepInEx/plugins/Needy.dll", "test.needy", "Needy Mod", "1.0.0", needs: "test.missing");
            // Puts one save in place before start, so switching a mod off has something to back up
            // first.
            string save = Path.Combine(game.Dir, "SaveData", "slot1.sav");
            Directory.CreateDirectory(Path.GetDirectoryName(save));
            File.WriteAllText(save, "day 1");
            game.Start();
            game.Installed("Sample");
            game.Send("click Disable");
            game.Send("click Activity");
            var happened = game.Screen();
            Assert.Contains(happened, l => l == "Switched off Sample Mod");
            Assert.Contains(happened, l => l == "Backed up your saves (before switching off Sample Mod)");
            // The tab counts one error, Needy Mod failing to load.
            game.Send("click Errors this session (1)");
            Assert.Contains(game.Screen(), l => l.StartsWith("Could not load [Needy Mod 1.0.0]"));

            game.Send("click Save backups (1)");
            game.Send("click Back up my saves now");
            Assert.Contains("Backed up 1 save file(s).", game.Screen());
            // Changes the save after the manual backup. Restoring must bring back "day 1" and back
            // up the current saves first.
            File.WriteAllText(save, "day 9");
            game.Send("click Restore");
            game.Send("click Sure?");
            Assert.Contains("Restored. Your saves from before were backed up too.", game.Screen());
            Assert.Equal("day 1", File.ReadAllText(save));
        }

        [Fact]
        public void ModsFolderOpensTheFolderAddress()
        {
            using var game = new GameRun().Start();
            game.Send("press Mods");
            game.Send("click Mods folder");
            Assert.Equal("OpenURL: file:///" + game.Plugins, game.Until(l => l.StartsWith("OpenURL")));
        }
    }
}
