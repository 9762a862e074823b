/*
 * Talks to the Nexus Mods GraphQL API for the Online tab. Every request goes through Query, which
 * POSTs a JSON body and hands back either the response's data or an error text. Search, Lookup and
 * Details build query strings and run them as coroutines. They turn the rows that come back into
 * NexusMod, NexusFile and NexusRequirement objects through Parse, decode HTML entities with Html
 * and flatten BBCode with BbText. Results reach callers only through the done callbacks, once the
 * coroutine finishes. Thumbnails are loaded separately into a static cache shared by Thumb,
 * LoadThumb and ClearThumbs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace NomadModManager
{
    /// <summary>The Nexus Mods API side of the Online tab: search, mod pages and thumbnails.
    /// The API is GraphQL over HTTPS (api.nexusmods.com/v2).</summary>
    internal static class Nexus
    {
        public const string GameDomain = "nomaddrive";
        public const int GameId = 9724;
        public const int DownloaderModId = 51;
        private const string Url = "https://api.nexusmods.com/v2/graphql";
        /// <summary>
        /// The field list requested for each mod in Lookup and Details; ParseRaw reads these same
        /// names back out.
        /// </summary>
        private const string Fields = "modId name summary version author downloads endorsements thumbnailUrl modCategory { name }";

        /// <summary>Sort options, in display order; SortKeys holds the matching API keys.</summary>
        public static readonly string[] SortNames = { "Updated", "Downloads", "Endorsed", "Newest" };
        /// <summary>
        /// Indexed by Search's sort argument after clamping to 0..3, so it must stay in step with
        /// SortNames.
        /// </summary>
        private static readonly string[] SortKeys = { "updatedAt", "downloads", "endorsements", "createdAt" };
        /// <summary>
        /// Extensions that count as program installers when Search decides whether to hide a mod;
        /// they are compared in lower case.
        /// </summary>
        private static readonly HashSet<string> ProgramExt = new HashSet<string> { "exe", "msi" };
        /// <summary>
        /// File categories that check ignores; they are compared in upper case.
        /// </summary>
        private static readonly HashSet<string> OldCategories = new HashSet<string> { "ARCHIVED", "OLD_VERSION", "REMOVED", "DELETED" };

        /// <summary>One page of search results. `text` can be empty (= the front page).
        /// Mods with no downloads are hidden, and so are mods whose remaining files
        /// (ignoring archived/old/removed ones) are all program installers.</summary>
        public static IEnumerator Search(string text, int sort, int offset, int count,
            Action<List<NexusMod>, int, string> done)
        {
            // Every search is limited to this game, and each filter here is an array of value/op
            // pairs.
            JObject filter = new JObject {["gameDomainName"] = new JArray(new JObject { ["value"] = GameDomain, ["op"] = "EQUALS" })};
            // Text that is only whitespace counts as empty, so no name filter is added and the
            // front page comes back.
            if (!string.IsNullOrEmpty(text?.Trim()))
                filter["name"] = new JArray(new JObject { ["value"] = text.Trim(), ["op"] = "WILDCARD" });
            JObject sortObj = new JObject();
            // Out-of-range sort values are clamped: 7 picks index 3 (createdAt) and -1 picks
            // updatedAt. The order is always descending.
            sortObj[SortKeys[Mathf.Clamp(sort, 0, 3)]] = new JObject { ["direction"] = "DESC" };
            JArray sorts = new JArray(sortObj);
            JObject vars = new JObject { ["f"] = filter, ["s"] = sorts, ["o"] = offset, ["c"] = count };
            JToken data = null;
            string err = null;
            // On failure err is set and data stays null.
            yield return Query("query($f: ModsFilter, $s: [ModsSort!], $o: Int, $c: Int) { mods(filter: $f, sort: $s, offset: $o, count: $c) { totalCount nodes { modId name summary version author downloads endorsements thumbnailUrl modCategory { name } } } }",
                vars, d => data = d, e => err = e);
            if (err != null) { done(null, 0, err); yield break; }
            // A response without nodes gives an empty list. Hidden mods stay in the list, only
            // flagged, so callers decide whether to show them.
            List<NexusMod> mods = (data?["mods"]?["nodes"] as JArray ?? new JArray()).Select(Parse).ToList();
            foreach (NexusMod m in mods)
                if (m.Downloads == 0) m.Hidden = true;

            // The file check: one batched query over the still-visible mods, not one per mod.
            if (mods.Any(m => !m.Hidden))
            {
                // Each mod gets its own alias, m<id>, so one request returns every mod's files
                // under a separate key. For example, ids 12 and 40 give "m12: modFiles(...)" and
                // "m40: modFiles(...)".
                List<int> tentative = mods.Where(m => !m.Hidden).Select(m => m.Id).ToList();
                StringBuilder q = new StringBuilder("query {");
                foreach (int id in tentative)
                    q.Append(" m").Append(id).Append(": modFiles(modId: ").Append(id).Append(", gameId: ").Append(GameId).Append(") { category detectedFileExtension }");
                q.Append(" }");
                JToken files = null;
                // Errors are swallowed here: if the file query fails, files stays null and the
                // mods are judged by the downloads rule alone.
                yield return Query(q.ToString(), null, d => files = d, e => { });
                if (files is JObject fields)
                    foreach (NexusMod m in mods)
                    {
                        // A mod whose alias is missing or isn't an array stays visible.
                        if (!(fields["m" + m.Id] is JArray arr)) continue;
                        // Example: a mod with an ARCHIVED zip and a MAIN exe has only the exe
                        // present, so it is hidden. With an OPTIONAL zip beside the exe it stays.
                        // A mod whose files are all in old categories has nothing present and also
                        // stays visible.
                        List<JToken> present = arr.Where(f => !OldCategories.Contains(((string)f["category"] ?? "").ToUpperInvariant())).ToList();
                        if (present.Count > 0 && present.All(f => ProgramExt.Contains(((string)f["detectedFileExtension"] ?? "").ToLowerInvariant())))
                            m.Hidden = true;
                    }
            }

            // The total is the API's count, which includes mods hidden above. If the total is
            // missing, the number of rows received is used instead.
            done(mods, (int?)data?["mods"]?["totalCount"] ?? mods.Count, null);
        }

        /// <summary>Fresh Name/Summary/Version/Thumb for specific mods (at most 40 per call).</summary>
        public static IEnumerator Lookup(IEnumerable<int> ids, Action<List<NexusMod>> done)
        {
            // Duplicates are removed before the cap, and ids past the fortieth are dropped without
            // notice. An empty list returns at once without a request.
            List<int> list = ids.Distinct().Take(40).ToList();
            if (list.Count == 0) { done(new List<NexusMod>()); yield break; }
            StringBuilder q = new StringBuilder("query {");
            foreach (int id in list)
                q.Append(" m").Append(id).Append(": mod(modId: ").Append(id).Append(", gameId: ").Append(GameId).Append(") { ").Append(Fields).Append(" }");
            q.Append(" }");
            JToken data = null;
            // A failed request is only logged: data stays null and done receives an empty list.
            yield return Query(q.ToString(), null, d => data = d, e => ModManagerPlugin.Log.LogWarning("Update check failed: " + e));
            List<NexusMod> mods = new List<NexusMod>();
            // Aliases that came back as something other than an object, such as null for an
            // unknown mod, are skipped, so the result can be shorter than the list of ids.
            if (data is JObject fields)
                foreach (JProperty p in fields.Properties())
                    if (p.Value is JObject) mods.Add(Parse(p.Value));
            done(mods);
        }

        /// <summary>A mod's full page: description (BBCode rendered to plain text), picture, its
        /// requirements, its files, and every <c>[img]</c> in the description, with the cover
        /// picture first.</summary>
        public static IEnumerator Details(int id, Action<NexusDetails, string> done)
        {
            JToken data = null;
            string err = null;
            // The mod and its files arrive in one request, as two top-level fields of the same
            // query.
            string q = "query { mod(modId: " + id + ", gameId: " + GameId + ") { " + Fields + " description pictureUrl updatedAt"
                     + " modRequirements { nexusRequirements { nodes { modId modName gameId externalRequirement url notes } } } } "
                     + "modFiles(modId: " + id + ", gameId: " + GameId + ") { fileId name version category date description changelogText primary sizeInBytes } }";
            yield return Query(q, null, d => data = d, e => err = e);
            // A successful request without a mod also counts as a failure, with a fixed message.
            if (err != null || data?["mod"] == null) { done(null, err ?? "Nexus didn't send the mod's page"); yield break; }
            NexusDetails details = new NexusDetails { Mod = Parse(data["mod"]) };
            details.Description = BbText(Html((string)data["mod"]["description"] ?? ""));
            details.Picture = (string)data["mod"]["pictureUrl"] ?? "";
            // The cover picture goes in first, so it leads the image list, and AddImage's
            // duplicate check keeps a description image with the same URL from appearing again.
            if (details.Picture.Length > 0) details.Images.Add(new KeyValuePair<string, string>(details.Picture, "Main picture"));
            // Images are read from the decoded description before BbText removes [img] tags. The
            // URL stops at whitespace or '[', so it must sit alone between [img] and [/img].
            foreach (Match m in new Regex(@"\[img[^\]]*\]\s*(https?://[^\[\s]+?)\s*\[/img\]", RegexOptions.IgnoreCase).Matches(Html((string)data["mod"]["description"] ?? "")))
                AddImage(details, m.Groups[1].Value, "");
            // If updatedAt is missing or can't be parsed, Updated keeps DateTime's default.
            if (DateTime.TryParse((string)data["mod"]["updatedAt"], out DateTime updated)) details.Updated = updated;
            foreach (JToken r in (data["mod"]["modRequirements"]?["nexusRequirements"]?["nodes"] as JArray ?? new JArray()))
            {
                bool external = (bool?)r["externalRequirement"] ?? false;
                // ModId is 0 for external requirements and for ones whose gameId names another
                // game, so only requirements on this game's mods carry a usable id. A missing
                // gameId doesn't count as another game.
                details.Requirements.Add(new NexusRequirement
                {
                    ModId = (external || ((string)r["gameId"] is string g && g != GameId.ToString())) ? 0 : (int.TryParse((string)r["modId"], out int rid) ? rid : 0),
                    Name = Html((string)r["modName"] ?? ""),
                    Url = (string)r["url"] ?? "",
                    Notes = Html((string)r["notes"] ?? ""),
                    External = external,
                });
            }
            // A response without modFiles gives no files.
            foreach (JToken f in data["modFiles"] as JArray ?? new JArray())
            {
                // The date arrives as Unix seconds and is turned into local time, and a missing
                // date becomes the epoch. Category is upper-cased so NexusFile.IsCurrent can
                // compare it directly.
                NexusFile nf = new NexusFile
                {
                    Id = (int?)f["fileId"] ?? 0,
                    Name = Html((string)f["name"] ?? ""),
                    Version = (string)f["version"] ?? "",
                    Category = ((string)f["category"] ?? "").ToUpperInvariant(),
                    Description = BbText(Html((string)f["description"] ?? "")),
                    Size = (long?)f["sizeInBytes"] ?? 0,
                    Primary = (bool?)f["primary"] ?? false,
                    Date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((long?)f["date"] ?? 0).ToLocalTime(),
                };
                // Each changelog entry is rendered like the description, and entries that end up
                // empty are dropped.
                if (f["changelogText"] is JArray log)
                    nf.Changelog.AddRange(log.Select(x => BbText(Html((string)x ?? ""))).Where(x => x.Length > 0));
                details.Files.Add(nf);
            }
            // Files in a current category come first, then the newest first within each group. For
            // example, an ARCHIVED file from last week sorts after a MAIN file from last year.
            details.Files.Sort((a, b) => b.IsCurrent != a.IsCurrent ? (b.IsCurrent ? 1 : -1) : b.Date.CompareTo(a.Date));
            done(details, null);
        }

        /// <summary>
        /// Sends one GraphQL request and calls exactly one of ok or fail. The body is {query,
        /// variables}, with variables left out when null. A failure is a request that didn't
        /// succeed (a transport or HTTP error), a body that isn't JSON, or a non-empty errors
        /// array, of which only the first message is reported. ok can receive null when the
        /// response has no data.
        /// </summary>
        private static IEnumerator Query(string query, JObject vars, Action<JToken> ok, Action<string> fail)
        {
            JObject body = new JObject { ["query"] = query };
            if (vars != null) body["variables"] = vars;
            using (UnityWebRequest req = new UnityWebRequest(Url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("Application-Name", "NomadModManager");
                req.SetRequestHeader("Application-Version", ModManagerPlugin.Version);
                // The timeout is in seconds, and running out of time shows up as an unsuccessful
                // result.
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { fail("Couldn't reach Nexus Mods (" + req.error + ")"); yield break; }
                JObject resp;
                try { resp = JObject.Parse(req.downloadHandler.text); }
                catch { fail("Nexus sent something unexpected"); yield break; }
                if (resp["errors"] is JArray errs && errs.Count > 0) { fail("Nexus: " + (string)errs[0]["message"]); yield break; }
                ok(resp["data"]);
            }
        }

        /// <summary>Maps a row in the API's shape to a NexusMod; missing fields fall back to defaults.</summary>
        private static NexusMod Parse(JToken n) => Classified(ParseRaw(n));
        /// <summary>
        /// Every missing field becomes 0 or an empty string, so a row with no modId parses to Id 0.
        /// Line breaks in the summary, both "&lt;br /&gt;" and newlines, become spaces so it fits
        /// on one line.
        /// </summary>
        private static NexusMod ParseRaw(JToken n) => new NexusMod
        {
            Id = (int?)n["modId"] ?? 0,
            Name = Html((string)n["name"] ?? ""),
            Summary = Html((string)n["summary"] ?? "").Replace("<br />", " ").Replace("\n", " ").Trim(),
            Version = (string)n["version"] ?? "",
            Author = (string)n["author"] ?? "",
            Downloads = (long?)n["downloads"] ?? 0,
            Endorsements = (long?)n["endorsements"] ?? 0,
            Thumb = (string)n["thumbnailUrl"] ?? "",
        };

        /// <summary>
        /// Category comes from Categories.Classify on the name and summary.
        /// </summary>
        private static NexusMod Classified(NexusMod m)
        {
            m.Category = Categories.Classify(m.Name, m.Summary);
            return m;
        }

        /// <summary>
        /// Decodes HTML entities in one left-to-right pass, and strings without '&amp;' come back
        /// unchanged, null included. An entity is recognised only when its ';' lies at most ten
        /// characters after the '&amp;'. Unknown names, bad numbers and code points that CodePoint
        /// rejects are copied character by character. Decoding isn't repeated: "&amp;amp;lt;"
        /// becomes "&amp;lt;", not "&lt;".
        /// </summary>
        private static string Html(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('&') < 0) return s;
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int semi = s[i] == '&' ? s.IndexOf(';', i) : -1;
                if (semi > i && semi - i <= 10)
                {
                    string ent = s.Substring(i + 1, semi - i - 1);
                    string rep = null;
                    switch (ent)
                    {
                        case "amp": rep = "&"; break;
                        case "lt": rep = "<"; break;
                        case "gt": rep = ">"; break;
                        case "quot": rep = "\""; break;
                        case "apos": rep = "'"; break;
                        // Non-breaking spaces become plain spaces.
                        case "nbsp": rep = " "; break;
                        default:
                            // "#x41" and "#65" both become "A".
                            if (ent.StartsWith("#x") && int.TryParse(ent.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out int hex))
                                rep = CodePoint(hex);
                            else if (ent.StartsWith("#") && int.TryParse(ent.Substring(1), out int dec))
                                rep = CodePoint(dec);
                            break;
                    }
                    // Jumping i to the ';' consumes the whole entity, and the loop's i++ then
                    // moves past it.
                    if (rep != null) { b.Append(rep); i = semi; continue; }
                }
                b.Append(s[i]);
            }
            return b.ToString();
        }

        // ConvertFromUtf32 throws for values outside the Unicode range or in the surrogate block,
        // so those give null and the entity is copied.
        private static string CodePoint(int c) => c >= 0 && c <= 0x10FFFF && (c < 0xD800 || c > 0xDFFF) ? char.ConvertFromUtf32(c) : null;

        /// <summary>Renders Nexus BBCode to plain text: images and YouTube embeds are dropped,
        /// list items become bullets, block tags become line breaks, remaining tags and HTML
        /// are stripped, and runs of blank lines collapse to one.</summary>
        public static string BbText(string s)
        {
            // Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", "");
            // When the text uses <br> tags for line breaks, its raw newlines are dropped so breaks
            // don't double up; otherwise the newlines are the line breaks.
            if (s.IndexOf("<br", StringComparison.OrdinalIgnoreCase) >= 0)
                s = s.Replace("\n", "");
            s = s.Replace("<br />", "\n").Replace("<br/>", "\n").Replace("<br>", "\n");
            // Images and embeds are removed before the generic tag strip, which would remove only
            // their tags and leave the URLs behind as text.
            s = Regex.Replace(s, @"\[img[^\]]*\].*?\[/img\]", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            s = Regex.Replace(s, @"\[youtube\].*?\[/youtube\]", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            s = Regex.Replace(s, @"\[\*\]", "\n•  ");
            s = Regex.Replace(s, @"\[/\*\]", "");
            s = Regex.Replace(s, @"\[/?list[^\]]*\]", "\n");
            s = Regex.Replace(s, @"\[line\]", "\n――――――\n", RegexOptions.IgnoreCase);
            // Block tags, opening or closing, become line breaks.
            s = Regex.Replace(s, @"\[/?(heading|center|quote|spoiler|code)[^\]]*\]", "\n", RegexOptions.IgnoreCase);
            // Any other tag, with or without an =value, is removed and its inner text kept:
            // "[url=...]text[/url]" leaves "text".
            s = Regex.Replace(s, @"\[/?[a-zA-Z]+(=[^\]]*)?\]", "");
            // HTML tags are removed last.
            s = Regex.Replace(s, @"<[^>]+>", "");
            List<string> lines = s.Split('\n').Select(l => l.Trim()).ToList();
            StringBuilder outp = new StringBuilder();
            int blanks = 0;
            foreach (string line in lines)
            {
                // A lone bullet left by an empty list item counts as blank. Only the first blank
                // of a run adds a newline, and only after some text, so "\n\na\n\n\n\nb" becomes
                // "a\n\nb".
                if (line.Length == 0 || line == "•")
                {
                    if (++blanks == 1 && outp.Length > 0) outp.Append('\n');
                    continue;
                }
                blanks = 0;
                outp.Append(line).Append('\n');
            }
            return outp.ToString().Trim();
        }
        public static void AddImage(NexusDetails d, string url, string label)
        {
            // Duplicates are matched on URL ignoring case, so the first label wins. Null or empty
            // URLs are ignored.
            if (string.IsNullOrEmpty(url) || d.Images.Any(i => string.Equals(i.Key, url, StringComparison.OrdinalIgnoreCase))) return;
            d.Images.Add(new KeyValuePair<string, string>(url, label ?? ""));
        }

        #region Thumbnails

        /// <summary>
        /// Returns the cached texture, or null while it loads or after a failed load. The first
        /// call for a URL starts LoadThumb on host, and ThumbLoading keeps later calls from
        /// starting a second load. A failed load is cached as null, so it isn't retried until
        /// ClearThumbs removes it.
        /// </summary>
        public static Texture2D Thumb(MonoBehaviour host, string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (Thumbs.TryGetValue(url, out Texture2D t)) return t;
            if (ThumbLoading.Add(url)) host.StartCoroutine(LoadThumb(url));
            return null;
        }
        /// <summary>
        /// Keyed by the URL as given, without the generation suffix LoadThumb adds.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Thumbs = new Dictionary<string, Texture2D>();
        private static readonly HashSet<string> ThumbLoading = new HashSet<string>();
        /// <summary>
        /// Counts ClearThumbs calls. Once it is above zero, it is appended to every thumbnail
        /// request URL.
        /// </summary>
        private static int _thumbGen;

        /// <summary>Forget cached thumbnails whose url matches; later loads bypass cached copies.</summary>
        public static void ClearThumbs(Func<string, bool> which)
        {
            // The matching keys are copied first because the loop removes from Thumbs.
            // ThumbLoading is cleared for the same URLs so Thumb will load them again.
            foreach (string url in Thumbs.Keys.Where(which).ToList())
            {
                if (Thumbs[url] != null) UnityEngine.Object.Destroy(Thumbs[url]);
                Thumbs.Remove(url);
                ThumbLoading.Remove(url);
            }
            // The generation goes up even when nothing matched.
            _thumbGen++;
        }

        private static IEnumerator LoadThumb(string url)
        {
            // Example: after two clears, "a.png" is requested as "a.png?r=2" and "a.png?s=1" as
            // "a.png?s=1&r=2", so copies cached under the earlier address aren't reused.
            string requestUrl = _thumbGen > 0 ? url + (url.Contains("?") ? "&" : "?") + "r=" + _thumbGen : url;
            using (UnityWebRequest req = UnityWebRequest.Get(requestUrl))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                Texture2D tex = null;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    byte[] data = req.downloadHandler.data;
                    // Nexus serves webp thumbnails, which LoadImage can't read.
                    if (WebP.IsWebP(data)) tex = WebP.Decode(data);
                    else
                    {
                        // The 2x2 size is a placeholder: LoadImage replaces it with the image's
                        // own size, and it returns false for data it can't read, in which case the
                        // texture is destroyed.
                        tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!tex.LoadImage(data)) { UnityEngine.Object.Destroy(tex); tex = null; }
                    }
                    if (tex != null)
                    {
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Bilinear;
                        // Kept across scene loads, since the cache outlives any one scene.
                        UnityEngine.Object.DontDestroyOnLoad(tex);
                    }
                }
                // Stored even when null, which marks the URL as tried and ends its loading.
                Thumbs[url] = tex;
            }
        }
        #endregion
    }
}
