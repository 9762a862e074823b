/*
 * Saves, loads and applies named sets of enabled mods. All profiles live together as one indented
 * JSON list in profiles.json, and every change reads the whole list, edits it and writes it back.
 * Capture records which catalog entries are on, using IsOn as the single test. Apply enables and
 * disables catalog entries until they match a profile, and reports the profile entries the catalog
 * no longer has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;

namespace NomadModManager
{
    // Named sets of which mods are on. A mod the profile names but the library no longer has is reported
    // back as missing.
    internal sealed class Profile
    {
        public string        Name   = "";
        public DateTime      Saved;
        public List<ProfileMod> On = new();
    }

    internal sealed class ProfileMod
    {
        public int    NexusId;
        public string Rel  = "";
        public string Name = "";
    }

    internal static class Profiles
    {
        private static string FilePath => Path.Combine(Pending.Dir(Paths.GameRootPath), "profiles.json");

        public static List<Profile> Load()
        {
            // A missing file, unreadable JSON or a literal null all give an empty list, so a
            // damaged file reads as no profiles.
            try { return File.Exists(FilePath) ? JsonConvert.DeserializeObject<List<Profile>>(File.ReadAllText(FilePath)) ?? new() : new(); }
            catch { return new List<Profile>(); }
        }

        public static void Save(List<Profile> list)
        {
            // A failure is only logged; callers aren't told.
            try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, JsonConvert.SerializeObject(list, Formatting.Indented)); }
            catch (Exception e) { ModManagerPlugin.Log.LogWarning("Couldn't save profiles: " + e.Message); }
        }

        // Counting in one place: anything not disabled and not on its way out is on.
        public static bool IsOn(ModEntry m) => m.State != ModState.Disabled && m.State != ModState.WillDisable && m.State != ModState.WillRemove;

        /// <summary>
        /// Saving under an existing name replaces that profile, matching names without regard to
        /// case. The manager's own entry is never recorded.
        /// </summary>
        public static Profile Capture(string name, ModCatalog cat)
        {
            var all = Load(); all.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            var p = new Profile
            {
                Name = name, Saved = DateTime.Now,
                On   = cat.Mods.Where(m => !m.IsSelf && IsOn(m))
                              .Select(m => new ProfileMod { Rel = m.Rel, Name = m.Name, NexusId = m.NexusId }).ToList(),
            };
            all.Add(p); Save(all);
            return p;
        }

        /// <summary>
        /// Here the name must match exactly, case included.
        /// </summary>
        public static void Delete(string name) { var all = Load(); all.RemoveAll(p => p.Name == name); Save(all); }
        /// <summary>
        /// Mods are matched to the profile by Rel, ignoring case. Returns how many entries were
        /// toggled and the profile entries with no matching catalog entry. For example, a profile
        /// naming A and B, applied to a catalog where A is off and B doesn't exist, enables A and
        /// returns (1, [B]).
        /// </summary>
        public static (int changed, List<ProfileMod> missing) Apply(Profile p, ModCatalog cat)
        {
            int changed = 0;
            var want = new HashSet<string>(p.On.Select(x => x.Rel), StringComparer.OrdinalIgnoreCase);

            // Toggle only the mods whose state differs from the profile.
            foreach (ModEntry m in cat.Mods.ToList())
            {
                // Entries already on their way out are left alone, and so is the manager itself.
                if (m.IsSelf || m.State == ModState.WillRemove) continue;
                bool on = IsOn(m);
                bool wanted = want.Contains(m.Rel);
                if (wanted && !on)  { cat.Enable(m);  changed++; }
                else if (!wanted && on)
                {
                    // Library entries are left as they are.
                    if (m.State == ModState.Library) continue;
                    cat.Disable(m); changed++;
                }
            }
            var missing = p.On.Where(x => !cat.Mods.Any(m => m.Rel.Equals(x.Rel, StringComparison.OrdinalIgnoreCase))).ToList();
            return (changed, missing);
        }
    }
}
