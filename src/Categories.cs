/*
 * Sorts mods into categories by testing their name, and then their description, against an ordered
 * list of case-insensitive regex rules. The first rule that matches wins, and anything unmatched
 * is Miscellaneous. Order lists the rule names with Miscellaneous last, and Rank turns a category
 * into that index so categories can be sorted.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace NomadModManager
{
    /// <summary>
    /// Where a mod belongs on the page. The name and the description are read against a short list of
    /// words.
    /// </summary>
    internal static class Categories
    {
        public const string Misc = "Miscellaneous";

        /// <summary>
        /// The list order is the priority order. For "Cheat Mod Menu", Tools &amp; Frameworks
        /// matches "mod menu" before Cheats is tried.
        /// </summary>
        private static readonly System.Collections.Generic.List<(string Name, Regex Pattern)> Rules =
            new System.Collections.Generic.List<(string Name, Regex Pattern)>
        {
            ("Tools & Frameworks", R(@"bepinex|downloader|mod ?sync|vortex|framework|\bsdk\b|mod menu|mod manager|modmenu|loader|\bfixes\b")),
            ("Cheats", R(@"cheat|trainer|spawner|spawn menu|god ?mode|\bfly|noclip|infinite|飞行")),
            ("Multiplayer", R(@"multiplayer|co-?op|more ?players|lobby|playername|player name|together|玩家")),
            ("HUD & Interface", R(@"\bhud\b|\bmap\b|minimap|compass|overlay|\bui\b|interface|highlight|hotbar|dashboard|odometer|menu")),
            ("Vehicles & Driving", R(@"vehicle|\brv\b|\bcar\b|\bvan\b|\bbus\b|gearbox|cruise|\btow\b|autopilot|steering|\bwheel|pedal|shifter|engine|turbo|headlight|driving|自动驾驶")),
            ("Building & Placement", R(@"placement|place any|place every|\bplace\b|build|restoration|spray|paint|polish|摆放|喷漆|打磨|抛光")),
            ("Gameplay", R(@"wildlife|animal|zombie|weapon|rifle|biome|realism|weather|market|survival|loot|hunger|thirst|sleep|world|economy|coins|chest|宝箱")),
            ("Items & Decor", R(@"\bitems?\b|lamp|light\b|pillow|plush|blahaj|blåhaj|boombox|radio|music|furniture|decor|poster|neon|cigar|e-cig|sink|shower|toilet|water tank|wardrobe|outfit|cloth")),
            ("Graphics & Performance", R(@"graphic|lighting|reflection|performance|fps|texture|shader|visual")),
        };

        /// <summary>
        /// Nine rule names followed by Misc, so Misc ranks 9.
        /// </summary>
        public static readonly string[] Order = (Rules.Select(r => r.Name).Concat(new[] { Misc })).ToArray();

        private static Regex R(string pattern) => new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The name first and the description second — a mod named after what it is says so there.
        /// </summary>
        public static string Classify(string name, string summary)
        {
            // The name is tried against every rule before the summary is read. For "Better Lamp"
            // with the summary "adds a cheat", "lamp" gives Items & Decor and Cheats is never
            // tested.
            foreach (var text in new[] { name, summary })
            {
                // A null or empty name and summary both fall through to Misc.
                if (string.IsNullOrEmpty(text)) continue;
                foreach (var rule in Rules)
                {
                    if (rule.Pattern.IsMatch(text)) return rule.Name;
                }
            }
            return Misc;
        }

        public static int Rank(string category)
        {
            // This is an exact, case-sensitive match. An unknown category gets Order.Length (10),
            // which places it after Misc.
            for (int i = 0; i < Order.Length; i++) if (Order[i] == category) return i;
            return Order.Length;
        }
    }
}
