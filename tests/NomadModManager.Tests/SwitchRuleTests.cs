/*
 * Tests the switching rules in this process, using a GameRun folder rather than a running game.
 * Each case builds small mod DLLs with GameRun.Mod and feeds them to HotLoader.Check,
 * ModCatalog.LiveBlocker or Pending, then compares the exact reason text or queue contents.
 * Bep.Plugins is static and shared, so any test that adds to it removes the entry again. Parallel
 * test runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.Mono.Bootstrap;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>The rules under switching: HotLoader's verdicts, LiveBlocker's reasons, Pending's paths and order.</summary>
    public class SwitchRuleTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own game folder.
        /// </summary>
        private readonly GameRun _game = GameRun.InThisProcess();

        public void Dispose() => _game.Dispose();

        [Fact]
        public void CheckTellsWhatCanStartWithoutARestart()
        {
            // V folds a verdict into one string: "ok" when it can load, otherwise the reason, so
            // each case needs a single assert.
            string V(string file) { var v = HotLoader.Check(file); return v.CanLoad ? "ok" : v.Reason; }
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SemanticVersioning.dll"), Path.Combine(_game.Plugins, "SemanticVersioning.dll"));
            // A library with no plugin class is marked NotAPlugin instead of getting a reason.
            Assert.True(HotLoader.Check(Path.Combine(_game.Plugins, "SemanticVersioning.dll")).NotAPlugin);
            Assert.Equal("ok", V(_game.Mod("BepInEx/plugins/A.dll", "test.a", "A", "1.0.0")));
            Assert.Equal("The mod asks for a restart", V(_game.Mod("BepInEx/plugins/B.dll", "test.b", "B", "1.0.0", hotLoad: "false")));
            Assert.Equal("Changes game startup code (ExternalLinkButton.Awake)", V(_game.Mod("BepInEx/plugins/C.dll", "test.c", "C", "1.0.0", patches: "Awake")));
            // This is the same Awake patch that blocks C, but it passes here; the only difference
            // is the talvotra GUID prefix.
            Assert.Equal("ok", V(_game.Mod("BepInEx/plugins/D.dll", "talvotra.d", "D", "1.0.0", patches: "Awake")));
            Assert.Equal("Needs test.missing, which isn't loaded", V(_game.Mod("BepInEx/plugins/E.dll", "test.e", "E", "1.0.0", needs: "test.missing")));
            // Putting A's plugin info into Bep.Plugins under its GUID makes A look as if it is
            // already running, so Check refuses the same file as a replacement.
            Bep.Plugins["test.a"] = HotLoader.Check(Path.Combine(_game.Plugins, "A.dll")).Plugins[0];
            Assert.Equal("Replaces a mod that's already running", V(Path.Combine(_game.Plugins, "A.dll")));
            Bep.Plugins.Remove("test.a");
        }

        [Fact]
        public void LiveBlockerSaysWhyAChangeMustWait()
        {
            _game.Mod("BepInEx/plugins/Plain.dll", "test.plain", "Plain Mod", "1.0.0");
            _game.Mod("BepInEx/plugins/OptIn.dll", "test.optin", "Opt In Mod", "1.0.0", hotLoad: "true");
            _game.Mod("BepInEx/plugins/Startup.dll", "test.startup", "Startup Mod", "1.0.0", patches: "Start");
            var cat = new ModCatalog();
            cat.Refresh();
            ModEntry M(string name) => cat.Mods.First(m => m.Name == name);
            // A mod that doesn't opt in gets the AtMenu reason until AtMainMenu reports true, as
            // set further down.
            Assert.Equal(ModCatalog.AtMenu, cat.LiveBlocker(M("Plain Mod")));
            // Opting in with hotLoad true lifts the menu rule.
            Assert.Null(cat.LiveBlocker(M("Opt In Mod")));
            // A startup patch blocks even with the opt-in rules and names the patched method, here
            // Start.
            Assert.Equal("Changes game startup code (ExternalLinkButton.Start)", cat.LiveBlocker(M("Startup Mod")));
            cat.AtMainMenu = () => true;
            Assert.Null(cat.LiveBlocker(M("Plain Mod")));
            // The manager's own entry and a default entry with no plugin stay blocked even at the
            // main menu.
            Assert.Equal("the Mods menu itself", cat.LiveBlocker(new ModEntry { IsSelf = true }));
            Assert.Equal("Support files only", cat.LiveBlocker(new ModEntry()));
        }

        [Fact]
        public void PendingStaysInsideBepInExAndQueuesSensibly()
        {
            string root = _game.Dir;
            // Each of these must throw: climbing out with .., an absolute path, an empty path, a
            // look-alike BepInEx2 prefix, or plugins without BepInEx before it.
            foreach (string bad in new[] { "BepInEx/../x.dll", "C:/x.dll", "", "BepInEx2/x.dll", "plugins/x.dll" })
                Assert.Throws<InvalidOperationException>(() => Pending.Full(root, bad));
            // Backslashes are accepted and mapped to the platform separator.
            Assert.EndsWith(Path.Combine("BepInEx", "plugins", "x.dll"), Pending.Full(root, "BepInEx\\plugins\\x.dll"));

            // A disable followed by an enable of the same path cancels out, which leaves the queue
            // empty.
            Pending.Add(root, "disable", "BepInEx/plugins/a.dll");
            Pending.Add(root, "enable", "BepInEx/plugins/a.dll");
            Assert.Empty(Pending.Read(root));
            // A remove replaces an earlier enable for the same path, and a repeated remove adds no
            // duplicate.
            Pending.Add(root, "enable", "BepInEx/plugins/b.dll");
            Pending.Add(root, "remove", "BepInEx/plugins/b.dll");
            Pending.Add(root, "remove", "BepInEx/plugins/b.dll");
            Assert.Equal(new[] { "remove|BepInEx/plugins/b.dll" }, Pending.Read(root).Select(o => o.Key + "|" + o.Value));
        }

        [Fact]
        public void ApplyAllRemovesThenSwapsThenSwitches()
        {
            string root = _game.Dir, plugins = _game.Plugins;
            // The setup pairs old files with staged .nmm-new copies, including some under paths
            // that will be removed. The queue holds a disable, two removals and one path that
            // leaves BepInEx.
            Directory.CreateDirectory(Path.Combine(plugins, "Gone"));
            File.WriteAllText(Path.Combine(plugins, "Gone", "g.dll.nmm-new"), "new");
            File.WriteAllText(Path.Combine(plugins, "off.dll.disabled"), "old");
            File.WriteAllText(Path.Combine(plugins, "off.dll.nmm-new"), "new");
            File.WriteAllText(Path.Combine(plugins, "on.dll"), "old");
            File.WriteAllText(Path.Combine(plugins, "on.dll.nmm-new"), "new");
            File.WriteAllText(Path.Combine(plugins, "rm.dll"), "old");
            File.WriteAllText(Path.Combine(plugins, "rm.dll.nmm-new"), "new");
            Pending.Write(root, new List<KeyValuePair<string, string>>
            {
                new("disable", "BepInEx/plugins/on.dll"), new("remove", "BepInEx/plugins/Gone"), new("remove", "BepInEx/plugins/rm.dll"), new("remove", "BepInEx/../evil"),
            });
            var said = new List<string>();
            // The expected 5 fits this trace: remove Gone and rm.dll, swap in off and on, and
            // disable on.dll. The dropped entry is not counted.
            Assert.Equal(5, Pending.ApplyAll(root, said.Add));
            Assert.False(Directory.Exists(Path.Combine(plugins, "Gone")));
            Assert.False(File.Exists(Path.Combine(plugins, "rm.dll")));
            // A staged copy of a disabled mod replaces the .disabled file and keeps it disabled.
            Assert.Equal("new", File.ReadAllText(Path.Combine(plugins, "off.dll.disabled")));
            // on.dll got its new copy before it was disabled, which shows that swaps run before
            // switches.
            Assert.Equal("new", File.ReadAllText(Path.Combine(plugins, "on.dll.disabled")));
            Assert.False(File.Exists(Path.Combine(plugins, "on.dll")));
            Assert.Contains(said, l => l.StartsWith("Dropped unsafe entry"));
            // Removals run and report first.
            Assert.Equal("Removed BepInEx/plugins/Gone", said[0]);
            Assert.False(Pending.HasWork(root));
        }
    }
}
