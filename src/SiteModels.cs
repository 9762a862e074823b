/*
 * Plain data holders for a mod site: list entries, version history, requirement notes, detail
 * pages and installed-mod records. SiteMod is the only type here that parses itself, reading a
 * JSON object key by key. SiteDetails groups one SiteMod with lists of versions, requirements and
 * images.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace NomadModManager
{
    // Mod list item
    internal sealed class SiteMod
    {
        public int Id; public string Name = "", Summary = "", Category = "Miscellaneous", Author = "", Version = "";
        public int NexusId, VersionId, Downloads, Endorsements;
        public long Updated;
        public string Thumb = "", Page = "", Card = "", Header = "";

        /// <summary>
        /// A missing or null key falls back to the field's default: 0 for numbers, an empty string
        /// for text, and "Miscellaneous" for Category. So {"id":5} gives Id 5 and every other field
        /// at its default. A value of the wrong kind, such as a non-numeric string under "id",
        /// makes the cast throw.
        /// </summary>
        public static SiteMod Parse(JToken t) => new SiteMod
        {
            Id = (int?)t["id"] ?? 0, Name = (string)t["name"] ?? "", Summary = (string)t["summary"] ?? "",
            Category = (string)t["category"] ?? "Miscellaneous", Author = (string)t["author"] ?? "",
            Version = (string)t["version"] ?? "", NexusId = (int?)t["nexusId"] ?? 0, VersionId = (int?)t["versionId"] ?? 0,
            Downloads = (int?)t["downloads"] ?? 0, Endorsements = (int?)t["endorsements"] ?? 0, Updated = (long?)t["updated"] ?? 0,
            Thumb = (string)t["thumb"] ?? "", Card = (string)t["card"] ?? "", Header = (string)t["header"] ?? "",
            Page = (string)t["page"] ?? "",
        };
    }

    /// <summary>A file version from the version history.</summary>
    internal sealed class SiteVersion
    {
        public int Id;
        public string Version = "", Changelog = "", File = "", Sha256 = "", Download = "";
        public long Size, Created;
    }

    /// <summary>An external license / requirement note.</summary>
    internal sealed class SiteRequirement
    {
        public int Id;
        public string Name = "", Note = "", Url = "";
    }

    // Mod detail
    internal sealed class SiteDetails
    {
        /// <summary>
        /// Mod starts null, while the lists below start empty, so code reading Mod must check it
        /// first.
        /// </summary>
        public SiteMod Mod;
        public string Description = "", Requirements = "";
        public bool Endorsed, Mine;
        public List<SiteVersion> Versions = new List<SiteVersion>();
        public List<SiteRequirement> Requires = new List<SiteRequirement>();
        public List<KeyValuePair<string, string>> Images = new List<KeyValuePair<string, string>>();
    }

    /// <summary>One installed site mod, from the installed-mods index.</summary>
    internal sealed class SiteInstall
    {
        public int Id, VersionId;
        public string Name = "", Author = "", Version = "";
        public List<string> Files = new List<string>();
        public bool Sub;
    }
}
