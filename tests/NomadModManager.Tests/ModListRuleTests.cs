/*
 * Checks ModList's text form and ModDiff's comparison directly, without a game. The wire form
 * starts with "1|" and lists each mod as id or "~" for id 0, then version and name, joined by "@",
 * with "|" and "@" taken out of the fields.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>The mod list's wire form and the comparison of two lists.</summary>
    public class ModListRuleTests
    {
        private static SharedMod M(int id, string version, string name) => new SharedMod { Id = id, Version = version, Name = name };

        [Fact]
        public void EncodeShortensNamesToFitItsBudgetAndDecodeReadsItBack()
        {
            var mods = new List<SharedMod> { M(12, "1.0", "A Rather Long Nexus Mod Name Here"), M(0, "2|0", "Local@Mod") };
            Assert.Equal("1|12@1.0@A Rather Long Nexus Mod Name Here|~@20@LocalMod", ModList.Encode(mods));
            // A tighter budget first shortens names, then drops them, then cuts the text: at 12
            // the result is exactly the first 12 characters, mid-field.
            Assert.Equal("1|12@1.0@A Rather Long Nexus |~@20@LocalMod", ModList.Encode(mods, 45));
            Assert.Equal("1|12@1.0|~@20@LocalMod", ModList.Encode(mods, 30));
            Assert.Equal("1|12@1.0|~@2", ModList.Encode(mods, 12));

            // Of the four entries only two survive: the empty entry and the nameless "~@3" are
            // skipped, and a local mod's key is its lowercased name.
            var back = ModList.Decode("1|12@1.0|~@20@LocalMod||~@3");
            Assert.Equal(new[] { "#12", "~localmod" }, back.Select(m => m.Key));
            Assert.Null(ModList.Decode("2|12@1.0"));
            // ToCode starts with "NMM:"; FromCode finds the code inside surrounding text.
            Assert.Equal("LocalMod", ModList.FromCode("hey NMM:" + ModList.ToCode(mods).Substring(4) + " bye")[1].Name);
            Assert.Null(ModList.FromCode("NMM:!!!"));
        }

        [Fact]
        public void ADiffMatchesByIdThenByName()
        {
            var mine = new List<SharedMod> { M(5, "1.0", "Five"), M(0, "2.0", "Shared Name"), M(0, "1.0", "Only Mine"), M(9, "", "Nine") };
            var theirs = new List<SharedMod> { M(5, "1.1", "Renamed Five"), M(31, "2.0", "Shared-Name"), M(7, "1.0", "Only Theirs"), M(9, "4.0", "Nine") };
            // Mod 5 matches by id despite the rename and shows as a version change; "Shared Name"
            // and "Shared-Name" match by name although only one has an id; Nine is not listed
            // because its empty version on one side is not counted as a difference.
            var d = ModDiff.Of(mine, theirs);
            Assert.Equal(new[] { "Only Theirs" }, d.TheyHave.Select(m => m.Name));
            Assert.Equal(new[] { "Only Mine" }, d.YouHave.Select(m => m.Name));
            Assert.Equal(new[] { ("1.0", "1.1") }, d.Versions.Select(v => (v.you.Version, v.them.Version)));
            Assert.True(ModDiff.Of(mine, mine).Same);
        }
    }
}
