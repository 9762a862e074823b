using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace NomadModManager
{
    /// <summary>
    /// Decides, from Harmony's own books, where TWO mods change the same game method.
    ///
    /// We never look at what a Harmony patch *does*. This asks Harmony the question it was
    /// built to answer: "what owns the methods in this game, and how many prefixes, postfixes
    /// and transpilers do they carry?" Nothing here is keyed to a Harmony version.
    /// </summary>
    internal static class Conflicts
    {
        internal sealed class Clash
        {
            public string Method = "";
            public List<string> Owners = new List<string>();   // every mod that patches it
        }

        private static List<Clash> _cache;
        private static float _at = -100f;

        /// <summary>Methods being changed by more than one mod, right now. Checked at most every 15s.</summary>
        public static List<Clash> All()
        {
            // The cached list is reused for 15 seconds; _at starting at -100 means the first call
            // always scans.
            if (_cache != null && Time.realtimeSinceStartup - _at < 15f) return _cache;
            _at = Time.realtimeSinceStartup;
            var list = new List<Clash>();
            try
            {
                // ToList takes a snapshot, so patches applied while looping don't change the
                // collection being walked.
                foreach (var m in Harmony.GetAllPatchedMethods().ToList())
                {
                    var info = Harmony.GetPatchInfo(m);
                    if (info == null) continue;
                    // Prefixes and transpilers clash all by themselves; postfixes only do
                    // together with something else. Count the mod owners, not the patches,
                    // so one mod patching a method twice stays quiet.
                    var firing = info.Prefixes.Select(p => p.owner)
                                     .Concat(info.Transpilers.Select(p => p.owner))
                                     .Where(IsModOwner).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    var everyone = firing
                                       .Concat(info.Postfixes.Select(p => p.owner).Where(IsModOwner))
                                       .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    int transp = info.Transpilers.Select(p => p.owner).Where(IsModOwner).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    // Two mods with prefixes or transpilers clash; a single transpiler clashes
                    // with any other mod, even one with only a postfix. Two postfix-only mods
                    // never clash.
                    bool clash = firing.Count >= 2 || (transp >= 1 && everyone.Count >= 2);
                    if (!clash) continue;
                    list.Add(new Clash { Method = (m.DeclaringType != null ? m.DeclaringType.Name : "?") + "." + m.Name, Owners = everyone });
                }
            }
            catch (Exception e) { ModManagerPlugin.Log?.LogDebug("Conflict scan: " + e.Message); }
            return _cache = list;
        }

        private static bool IsModOwner(string owner)
        {
            if (string.IsNullOrEmpty(owner)) return false;
            // BepInEx itself, Harmony, and our own books - not mods.
            return !owner.StartsWith("BepInEx", StringComparison.OrdinalIgnoreCase)
                && !owner.StartsWith("HarmonyX", StringComparison.OrdinalIgnoreCase)
                && owner.IndexOf("nomadmodmanager", StringComparison.OrdinalIgnoreCase) < 0
                // Compatibility shims don't need a note - and nothing can fix one anyway.
                && owner.IndexOf("unitycompat", StringComparison.OrdinalIgnoreCase) < 0
                && owner.IndexOf("bepinex5compat", StringComparison.OrdinalIgnoreCase) < 0
                && owner.IndexOf("bepinex6compat", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static bool Owns(ModEntry m, string owner)
        {
            // A bare prefix match counts only for GUIDs of at least 8 characters, so a short GUID
            // cannot claim unrelated owners.
            return m.Guids.Any(g => owner.Equals(g, StringComparison.OrdinalIgnoreCase)
                                 || owner.StartsWith(g + ".", StringComparison.OrdinalIgnoreCase)
                                 || owner.StartsWith(g, StringComparison.OrdinalIgnoreCase) && g.Length >= 8);
        }

        /// <summary>
        /// Where this mod shares a method with another mod, grouped by that other mod with the
        /// method names - so a mod sharing several methods with another is one group, not
        /// several notes.
        /// </summary>
        public static List<(string, List<string>)> For(ModEntry m, IEnumerable<ModEntry> mods)
        {
            // A mod with no GUIDs can match no owner, so it gets an empty result.
            if (m.Guids.Count == 0) return new List<(string, List<string>)>();
            var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var all = mods.ToList();

            foreach (var c in All())
            {
                if (!c.Owners.Any(o => Owns(m, o))) continue;      // no part of this one is ours
                foreach (string o in c.Owners.Where(o => !Owns(m, o)))
                {
                    // The name comes from a listed mod first, then the loaded plugins, and the raw
                    // owner string last.
                    string theirs = all.FirstOrDefault(x => x != m && Owns(x, o))?.Name ?? NameOfOwner(o);
                    if (!groups.TryGetValue(theirs, out var methods)) groups[theirs] = methods = new List<string>();
                    // Duplicate names are skipped, so an owner seen in one clash several times
                    // lists the method only once.
                    if (!methods.Contains(c.Method)) methods.Add(c.Method);
                }
            }
            return groups.Select(kv => (kv.Key, kv.Value)).ToList();
        }

        private static string NameOfOwner(string owner)
        {
            foreach (var kv in Bep.Plugins)
                if (owner.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase)) return kv.Value.Metadata.Name;
            foreach (var o in Bep.OtherPlugins)
                if (owner.StartsWith(o.Guid, StringComparison.OrdinalIgnoreCase)) return o.Name;
            return owner;
        }
    }
}
