/*
 * Drives a game process through GameRun. Each test starts the game, sends text commands such as
 * click, key, wait and pause, then asserts on the screen text and the log. The tests cover
 * switching a running mod off and on, the two-click remove and its undo, and new mods picked up at
 * the main menu. They also cover changes held for Reload or the next start, and the restart
 * button. A mod built with hotLoad false cannot go live, so it pushes a test onto the
 * restart-queue path.
 */
using System.IO;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>Switching, removing and starting mods without a restart, and what waits for the next start.</summary>
    public class SwitchTests
    {
        [Fact]
        public void ARunningModSwitchesOffAndOnWithoutARestart()
        {
            using var game = new GameRun("SampleMod").Start();
            game.Installed();
            game.Send("click Disable");
            var screen = game.Screen();
            Assert.Contains("Disabled", screen);
            Assert.Contains("Sample Mod is off — no restart needed.", screen);
            // The sample mod adds one Harmony patch and one helper GameObject in Awake, which
            // gives the counts in this cleanup line.
            Assert.Contains("Cleaned up SampleMod: 1 patch(es), 1 component(s)", game.Log);
            // Switching off renames the DLL to .disabled instead of deleting it.
            Assert.True(File.Exists(Path.Combine(game.Plugins, "SampleMod.dll.disabled")));

            game.Send("click Enable");
            Assert.Contains("Started — no restart needed", game.Screen());
            Assert.Contains("Started without a restart: Sample Mod 1.2.0", game.Log);
        }

        [Fact]
        public void RemovingTakesTwoClicksAndAQueuedRemovalCanBeUndone()
        {
            using var game = new GameRun("SampleMod");
            // This mod refuses hot loading, which gives the second half of the test a removal that
            // has to wait for a restart.
            game.Mod("BepInEx/plugins/Stubborn.dll", "test.stubborn", "Stubborn Mod", "1.0.0", hotLoad: "false");
            game.Start();
            game.Installed("Sample");
            game.Send("click Remove");
            game.Send("wait 1.5");
            Assert.Contains("Sure?", game.Screen());
            // A staged update written between the two clicks must go away together with the mod.
            File.WriteAllText(Path.Combine(game.Plugins, "SampleMod.dll.nmm-new"), "staged");
            game.Send("click Sure?");
            Assert.Contains("Removed Sample Mod.", game.Screen());
            Assert.False(File.Exists(Path.Combine(game.Plugins, "SampleMod.dll")));
            Assert.False(File.Exists(Path.Combine(game.Plugins, "SampleMod.dll.nmm-new")));

            // Six Backspaces match the six letters of "Sample" passed to Installed. Clearing that
            // filter brings Stubborn Mod back into reach.
            for (int i = 0; i < 6; i++) game.Send("key Backspace");
            game.Send("click Remove");
            game.Send("click Sure?");
            // Stubborn Mod can't go live, so its removal is only queued, and Undo takes it back
            // out with the file left in place.
            Assert.Contains("Removed on restart", game.Screen());
            game.Send("click Undo");
            Assert.Contains("Enabled", game.Screen());
            Assert.True(File.Exists(Path.Combine(game.Plugins, "Stubborn.dll")));
        }

        [Fact]
        public void AModCopiedInAtTheMainMenuStartsByItself()
        {
            using var game = new GameRun().Start();
            // The mod is copied in while the game sits at the main menu with default settings, so
            // it starts without any click.
            game.Mod("BepInEx/plugins/Late.dll", "test.late", "Late Mod", "1.0.0");
            game.LogUntil("Started without a restart: Late Mod 1.0.0");
        }

        [Fact]
        public void WithAutoStartOffANewModWaitsForStartNow()
        {
            using var game = new GameRun();
            // The settings are written before Start so the game reads them at launch.
            game.Settings("[General]\nStartNewModsAutomatically = false\n");
            game.Start();
            game.Mod("BepInEx/plugins/Late.dll", "test.late", "Late Mod", "1.0.0");
            // The wait gives the game time to notice the file. The log check then shows that
            // auto-start really stayed off.
            game.Send("wait 4");
            game.Installed();
            Assert.Contains("Ready to start", game.Screen());
            Assert.DoesNotContain("Late Mod", game.Log);
            game.Send("click Start now");
            game.LogUntil("Started without a restart: Late Mod 1.0.0");
        }

        [Fact]
        public void ReloadAppliesWhatWaitsAndChangesListsItWithUndo()
        {
            using var game = new GameRun("SampleMod");
            game.Mod("BepInEx/plugins/Other.dll", "test.other", "Other Mod", "1.0.0");
            game.Start();
            // Pausing leaves the main menu, so the disable below is held for Reload instead of
            // being applied.
            game.Send("pause");
            game.Send("wait 0.3");
            // A staged 2.0.0 copy sits beside the running 1.0.0. Together with the disable, it
            // makes the two entries counted by Changes (2).
            game.Mod("BepInEx/plugins/Other.dll.nmm-new", "test.other", "Other Mod", "2.0.0");
            game.Installed("Sample");
            game.Send("click Disable");
            Assert.Contains("Turns off on Reload", game.Screen());
            game.Send("click Changes (2)");
            var changes = game.Screen();
            Assert.Contains("Sample Mod", changes);
            Assert.Contains("Other Mod", changes);
            Assert.Contains("Undo", changes);
            game.Send("wait 3");
            game.Send("click Reload");
            game.LogUntil("Stopped without a restart: Sample Mod");
            game.LogUntil("Updated without a restart: Other Mod 2.0.0");
        }

        [Fact]
        public void ThePatcherAppliesQueuedChangesAtTheNextStart()
        {
            using var game = new GameRun();
            game.Mod("BepInEx/plugins/Stubborn.dll", "test.stubborn", "Stubborn Mod", "1.0.0", hotLoad: "false");
            game.Mod("BepInEx/plugins/Later.dll", "test.later", "Later Mod", "1.0.0", hotLoad: "false");
            game.Start();
            game.Installed("Stubborn");
            game.Send("click Disable");
            Assert.Contains("Disables on restart", game.Screen());
            // An update staged for a mod that refuses hot loading is applied only by the patcher
            // at the next start.
            game.Mod("BepInEx/plugins/Later.dll.nmm-new", "test.later", "Later Mod", "2.0.0", hotLoad: "false");

            game.Restart();
            string log = game.Log;
            // The patcher logs a disable with its path under the game folder and an update with
            // the file name alone.
            Assert.Contains("Disabled BepInEx/plugins/Stubborn.dll", log);
            Assert.Contains("Updated Later.dll", log);
            game.Installed();
            var screen = game.Screen();
            Assert.Contains("Disabled", screen);
            Assert.Contains("v2.0.0", screen);
        }

        [Fact]
        public void AStagedUpdateOfARunningModGoesInAtTheMainMenu()
        {
            using var game = new GameRun("SampleMod").Start();
            // A staged update for a running mod that allows hot loading goes in at the menu and
            // uses up the .nmm-new file.
            game.Mod("BepInEx/plugins/SampleMod.dll.nmm-new", "test.samplemod", "Sample Mod", "2.0.0");
            game.LogUntil("Updated without a restart: Sample Mod 2.0.0");
            Assert.False(File.Exists(Path.Combine(game.Plugins, "SampleMod.dll.nmm-new")));
        }

        [Fact]
        public void RestartGameQuitsWhenTheRelaunchHelperIsAbsent()
        {
            using var game = new GameRun();
            game.Mod("BepInEx/plugins/Stubborn.dll", "test.stubborn", "Stubborn Mod", "1.0.0", hotLoad: "false");
            game.Start();
            game.Installed();
            game.Send("click Disable");
            // There is no relaunch helper in the game folder, so the button only quits. The test
            // therefore checks for the exit and the log line.
            game.Send("click Restart game");
            Assert.True(game.Exited());
            Assert.Contains("Restarting to apply mod changes.", game.Log);
        }
    }
}
