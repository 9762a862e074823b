/*
 * Plain data objects for what the Nexus API sends back, filled in by Nexus's parsing methods;
 * their string fields start empty rather than null.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace NomadModManager
{
    internal sealed class NexusMod
    {
        public int    Id;
        public string Name = "", Summary = "", Version = "", Author = "", Thumb = "", Category = "";
        public long   Downloads, Endorsements;
        /// <summary>
        /// Set by Search for mods with no downloads or with only installer files; such mods stay in
        /// the results.
        /// </summary>
        public bool   Hidden;
        /// <summary>
        /// The mod's page on the site, built from Id alone.
        /// </summary>
        public string PageUrl => $"https://www.nexusmods.com/nomaddrive/mods/{Id}";
    }

    internal sealed class NexusFile
    {
        public int    Id;
        public string Name = "", Version = "", Category = "", Description = "";
        /// <summary>
        /// Local time, converted from the API's Unix seconds.
        /// </summary>
        public DateTime Date;
        public long   Size;
        public bool   Primary;
        /// <summary>
        /// Each entry is already rendered to plain text, with empty entries left out.
        /// </summary>
        public List<string> Changelog = new();
        // Only files listed under a current category.
        public bool   IsCurrent => Category == "MAIN" || Category == "OPTIONAL" || Category == "UPDATE" || Category == "MISCELLANEOUS";
    }

    // A requirement listed for a mod.
    internal sealed class NexusRequirement
    {
        /// <summary>
        /// 0 when the requirement is external, is for another game, or its id didn't parse.
        /// </summary>
        public int    ModId;
        public bool   External;   // lives outside the site
        public string Name = "", Url = "", Notes = "";
    }

    internal sealed class NexusDetails
    {
        public NexusMod          Mod;
        public string            Description = "";
        public string            Picture = "";
        /// <summary>
        /// URL and label pairs, with the cover picture first and no URL twice (ignoring case).
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Images = new();
        public readonly List<NexusFile>   Files = new();
        public readonly List<NexusRequirement> Requirements = new();
        public DateTime          Updated;
    }
}
