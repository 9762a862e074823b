/*
 * Checks the mod manager's rule code directly inside the test process, without scripting the game
 * screen. It covers parsing and editing BepInEx .cfg files, sorting startup log lines into problem
 * kinds, finding Harmony patches that clash, applying a profile, and pruning automatic save
 * backups. xUnit makes a new instance for every test, so each one gets its own in-process GameRun
 * as a scratch game folder, and Dispose releases it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.Mono.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>The rules under the pages: .cfg parsing and writing, the log's problems, clashes, profiles, backups.</summary>
    public class PagesRuleTests : IDisposable
    {
        private readonly GameRun _game = GameRun.InThisProcess();

        public void Dispose() => _game.Dispose();

        /// <summary>
        /// Replaces x.cfg in the game folder with the given text and returns its path. Each call
        /// overwrites whatever the previous call wrote.
        /// </summary>
        private string Write(string text)
        {
            string file = Path.Combine(_game.Dir, "x.cfg");
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void ParseFileReadsWhatBepInExWrote()
        {
            // "##" lines become the description, joined with spaces across lines. "#" lines give
            // type, default, range and allowed values. The "= stray" line has no key and must be
            // skipped, which leaves three settings.
            var list = ModSettings.ParseFile(Write(
                "## Settings file\n[General]\n## How fast it goes,\n## in units.\n# Setting type: Single\n# Default value: 1.5\n# Acceptable value range: From 0.5 to 4\nSpeed = 2\n" +
                "[Look]\n# Setting type: Boolean\n# Acceptable values: true, false\nShiny = true\n# Setting type: String\n# Acceptable values: Red, Green\nColour = Red\n= stray\n"));
            Assert.Equal(3, list.Count);
            Setting speed = list[0], shiny = list[1], colour = list[2];
            Assert.Equal(("General", "Speed", "2", "1.5", "How fast it goes, in units."), (speed.Section, speed.Key, speed.Value, speed.Default, speed.Description));
            // "From 0.5 to 4" fills Min and Max.
            Assert.Equal((0.5, 4.0), (speed.Min, speed.Max));
            Assert.True(shiny.IsBool);
            // A Boolean's "true, false" values mark it IsBool and don't become Options.
            Assert.Null(shiny.Options);
            Assert.Equal(new[] { "Red", "Green" }, colour.Options);
            // A setting with no "##" lines gets an empty description rather than null.
            Assert.Equal("", colour.Description);
        }

        [Fact]
        public void SetClampsRoundsAndRewritesOnlyItsOwnLine()
        {
            // Count exists in both A and B, and B also holds a commented "# Count = 1". Set must
            // pick the live line in the right section only.
            string file = Write("[A]\nCount = 3\n[B]\n# Count = 1\nCount = 3\nRatio = 0.5\n");
            var ms = new ModSettings { File = file };
            var count = new Setting { Section = "B", Key = "Count", TypeName = "Int32", Min = 0, Max = 5 };
            // Text that isn't a number is refused with a message. 7.3 for an Int32 with range 0 to
            // 5 ends up as 5.
            Assert.Equal("Not a number", ms.Set(count, "lots"));
            Assert.Null(ms.Set(count, "7.3"));
            Assert.Equal("5", count.Value);
            var ratio = new Setting { Section = "B", Key = "Ratio", TypeName = "Double", Min = 0, Max = 1 };
            // Doubles are written with four decimals: 0.123456 becomes 0.1235.
            Assert.Null(ms.Set(ratio, "0.123456"));
            var free = new Setting { Section = "A", Key = "Count", TypeName = "Int32" };
            // Without a range, 1.6 for an Int32 rounds to 2.
            Assert.Null(ms.Set(free, "1.6"));
            // Only the two targeted Count lines and the Ratio line change. The commented line in B
            // stays as it was.
            Assert.Equal("[A]\nCount = 2\n[B]\n# Count = 1\nCount = 5\nRatio = 0.1235\n", File.ReadAllText(file).Replace("\r", ""));
            // A section and key not found in the file return a message instead of adding a line.
            Assert.Equal("That setting isn't in the file any more", ms.Set(new Setting { Section = "C", Key = "Gone" }, "1"));
        }

        [Fact]
        public void TheLogsLinesBecomeProblemsOfTheirKind()
        {
            // Each line is tagged with a mod name and version in brackets. The indented "at
            // Broken.Awake()" line carries on Broken's error rather than starting a new entry.
            StartupLog.Parse(string.Join("\n",
                "[Error  :   BepInEx] Could not load [Needy 1.0.0] because it has missing dependencies: test.core (1.2.0), test.other",
                "[Error  :   BepInEx] Could not load [Picky 1.0.0] because it is incompatible with: test.rival",
                "[Warning:   BepInEx] Skipping [Twin 1.0.0] because a newer version exists (Twin 2.0.0)",
                "[Warning:   BepInEx] Skipping [Leaf 1.0.0] because it has a dependency that was not loaded. See previous errors for details.",
                "[Warning:   BepInEx] Skipping [Alien 1.0.0] because of process filters (OtherGame)",
                "[Error  :   BepInEx] Error loading [Broken 1.0.0]: System.Exception: it broke",
                "   at Broken.Awake()",
                "[Info   :   BepInEx] Loading [Fine 1.0.0]"));
            // Single makes each check also require exactly one problem for that mod.
            ProblemKind K(string name) => StartupLog.For(new ModEntry { Name = name }).Single().Kind;
            Assert.Equal(ProblemKind.MissingDependency, K("Needy"));
            // For a missing dependency, Other holds the first GUID without its version in
            // brackets.
            Assert.Equal("test.core", StartupLog.For(new ModEntry { Name = "Needy" })[0].Other);
            Assert.Equal(ProblemKind.Incompatible, K("Picky"));
            Assert.Equal(ProblemKind.NewerCopy, K("Twin"));
            Assert.Equal(ProblemKind.DependencyNotLoaded, K("Leaf"));
            Assert.Equal(ProblemKind.WrongProcess, K("Alien"));
            Assert.Equal(ProblemKind.Error, K("Broken"));
            // A plain loading line gives no problem.
            Assert.Empty(StartupLog.For(new ModEntry { Name = "Fine" }));
        }

        /// <summary>
        /// NoInlining keeps these as real calls so Harmony's patches on them take effect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Both() => 1;
        [MethodImpl(MethodImplOptions.NoInlining)] public static int After() => 2;
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Rewritten() => 3;
        private static void Pre() { }
        private static void Post() { }
        /// <summary>
        /// A transpiler that hands the code back unchanged still counts as rewriting the method.
        /// </summary>
        private static IEnumerable<CodeInstruction> Same(IEnumerable<CodeInstruction> code) => code;

        [Fact]
        public void OnlyPatchesThatBothFireOrRewriteClash()
        {
            var pre = new HarmonyMethod(typeof(PagesRuleTests), nameof(Pre));
            var post = new HarmonyMethod(typeof(PagesRuleTests), nameof(Post));
            var same = new HarmonyMethod(typeof(PagesRuleTests), nameof(Same));
            // Two owners each patch three methods. Both gets two prefixes and is expected to
            // clash. After gets only two postfixes and is expected not to. Rewritten gets a
            // transpiler from one owner and a postfix from the other, and is expected to clash.
            Harmony a = new Harmony("test.clash.a"), b = new Harmony("test.clash.b");
            a.Patch(AccessTools.Method(typeof(PagesRuleTests), nameof(Both)), prefix: pre);
            b.Patch(AccessTools.Method(typeof(PagesRuleTests), nameof(Both)), prefix: pre);
            a.Patch(AccessTools.Method(typeof(PagesRuleTests), nameof(After)), postfix: post);
            b.Patch(AccessTools.Method(typeof(PagesRuleTests), nameof(After)), postfix: post);
            a.Patch(AccessTools.Method(typeof(PagesRuleTests), nameof(Rewritten)), transpiler: same);
            b.Patch(AccessTools.Method(typeof(PagesRuleTests), nameof(Rewritten)), postfix: post);
            try
            {
                // Only this class's methods are compared, because other patches can exist in the
                // same process.
                var clashes = Conflicts.All().Where(c => c.Method.StartsWith(nameof(PagesRuleTests))).Select(c => c.Method).OrderBy(m => m);
                Assert.Equal(new[] { "PagesRuleTests.Both", "PagesRuleTests.Rewritten" }, clashes);
            }
            finally { a.UnpatchAll(a.Id); b.UnpatchAll(b.Id); }
        }

        [Fact]
        public void ApplyingAProfileSwitchesWhatDiffersAndNamesWhatIsMissing()
        {
            ModManagerPlugin.Log = BepInEx.Logging.Logger.CreateLogSource("Nomad Mod Manager");
            _game.Mod("BepInEx/plugins/On.dll", "test.on", "On Mod", "1.0.0");
            _game.Mod("BepInEx/plugins/Off.dll.disabled", "test.off", "Off Mod", "1.0.0");
            // AutoStart is turned off after the startup snapshot, so the check below only looks at
            // file renames.
            var cat = new ModCatalog();
            cat.SnapshotStartup();
            cat.AutoStart = false;
            cat.Refresh();
            // The profile names "off.dll" in lower case while the file is Off.dll.disabled, so
            // matching is expected to ignore case. On Mod isn't in the profile, so it is switched
            // off. That makes two changes, and Gone.dll, which isn't installed, is reported as
            // missing.
            var profile = new Profile { Name = "p", On = { new ProfileMod { Rel = "BepInEx/plugins/off.dll" }, new ProfileMod { Rel = "BepInEx/plugins/Gone.dll" } } };
            var (changed, missing) = Profiles.Apply(profile, cat);
            Assert.Equal(2, changed);
            Assert.Equal("BepInEx/plugins/Gone.dll", missing.Single().Rel);
            Assert.True(File.Exists(Path.Combine(_game.Plugins, "On.dll.disabled")));
            Assert.True(File.Exists(Path.Combine(_game.Plugins, "Off.dll")));
        }

        [Fact]
        public void OnlyTheTenNewestAutomaticBackupsAreKept()
        {
            // Sends the game's save folder to the scratch folder.
            Engine.DataPath = Path.Combine(_game.Dir, "SaveData");
            Directory.CreateDirectory(Engine.DataPath);
            // One .sav and a Player.log. The backup must count one file, so the log is left out.
            File.WriteAllText(Path.Combine(Engine.DataPath, "slot.sav"), "save");
            File.WriteAllText(Path.Combine(Engine.DataPath, "Player.log"), "log");
            // Makes twelve dated _auto backups, each with a reason file whose timestamp follows
            // the folder's date.
            for (int i = 0; i < 12; i++)
            {
                string dir = Path.Combine(SaveBackups.BackupDir, $"2020-01-{i + 1:00}_10-00-00_auto");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, ".backup-reason.txt"), "old");
                File.SetLastWriteTime(Path.Combine(dir, ".backup-reason.txt"), new DateTime(2020, 1, i + 1));
            }
            // A backup without the _auto suffix, older than all the others.
            Directory.CreateDirectory(Path.Combine(SaveBackups.BackupDir, "2019-01-01_10-00-00"));
            // Creating a backup triggers pruning. Ten _auto folders must remain with the two
            // oldest gone, while the non-automatic folder stays despite being the oldest.
            var made = SaveBackups.Create("test");
            Assert.Equal(1, made.Files);
            var left = SaveBackups.List();
            Assert.Equal(10, left.Count(b => b.Dir.EndsWith("_auto")));
            Assert.Contains(left, b => b.Dir.EndsWith("2019-01-01_10-00-00"));
            Assert.DoesNotContain(left, b => b.Dir.Contains("2020-01-01") || b.Dir.Contains("2020-01-02"));
            // A second Create straight away is expected to return null and make no new backup.
            Assert.Null(SaveBackups.Create("again"));
        }
    }
}
