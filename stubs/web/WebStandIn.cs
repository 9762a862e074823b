// Stand-in for the web: one small local server in place of the community site (its API as the
// plugin calls it, file downloads, the browser's account pairing page), Nexus Mods' GraphQL API,
// GitHub's latest-release API and downloads, and the pictures they link to. Every answer is
// computed from the data folder (site.json, nexus.json, github.json, files/, pictures) and the
// request; a version's sha256 is the one site.json stores for it, else that of its file. Sign-in
// is a plain stand-in: whoever opens the pair page is signed in as site.json's account. The game
// reaches the fixed hosts through NOMAD_WEB (see UnityWebRequest's stand-in): a request for
// https://HOST/PATH arrives here as /HOST/PATH.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;

internal static class WebStandIn
{
    private static string _data;
    private static readonly object Lock = new object();
    private static readonly Dictionary<string, (string Secret, bool Approved)> Pairs = new Dictionary<string, (string, bool)>();
    private static readonly HashSet<string> Keys = new HashSet<string>();
    private static readonly Dictionary<int, bool> Endorsed = new Dictionary<int, bool>();

    private static int Main(string[] args)
    {
        _data = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data"));
        int port = args.Length > 1 ? int.Parse(args[1]) : 5080;
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Console.WriteLine($"Listening on http://127.0.0.1:{port}/ serving {_data}");
        while (true)
        {
            HttpListenerContext ctx = http.GetContext();
            System.Threading.Tasks.Task.Run(() => Serve(ctx));
        }
    }

    private static void Serve(HttpListenerContext ctx)
    {
        HttpListenerRequest req = ctx.Request;
        int status = 200;
        byte[] body;
        string type = "application/json";
        try
        {
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            string form = req.HasEntityBody ? new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd() : "";
            string site = $"http://{req.Url.Authority}/";
            object answer;
            lock (Lock)
            {
                // A GitHub latest-release request gets github.json's release whatever repository
                // it names. A release download is served straight from files/ by its last path
                // segment, with owner, repository and tag ignored and no redirect, where GitHub
                // answers downloads by redirecting to its file host.
                if (path == "/index.php") answer = Site(site, HttpUtility.ParseQueryString(req.Url.Query), HttpUtility.ParseQueryString(form), req.Headers["X-Nomad-Key"], ref status, ref type);
                else if (path == "/api.nexusmods.com/v2/graphql") answer = Graphql(site, JObject.Parse(form));
                else if (path.StartsWith("/api.github.com/repos/") && path.EndsWith("/releases/latest")) answer = Release(path.Split('/')[3] + "/" + path.Split('/')[4]);
                else if (path.StartsWith("/github.com/") && path.Contains("/releases/download/")) answer = File(Path.Combine("files", path.Substring(path.LastIndexOf('/') + 1)), ref status);
                else answer = File(path.TrimStart('/'), ref status);
            }
            if (answer is byte[] bytes) { body = bytes; type = type == "text/html" ? type : "application/octet-stream"; }
            else body = Encoding.UTF8.GetBytes(answer.ToString());
        }
        catch (Exception e)
        {
            status = 500;
            body = Encoding.UTF8.GetBytes(new JObject { ["error"] = e.Message }.ToString());
        }
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    private static JObject Load(string name) => System.IO.File.Exists(Path.Combine(_data, name)) ? JObject.Parse(System.IO.File.ReadAllText(Path.Combine(_data, name))) : new JObject();

    /// <summary>A file of the data folder; nothing outside it.</summary>
    private static object File(string rel, ref int status)
    {
        string full = Path.GetFullPath(Path.Combine(_data, rel));
        if (!full.StartsWith(_data + Path.DirectorySeparatorChar) || !System.IO.File.Exists(full)) { status = 404; return new JObject { ["error"] = "Not found" }; }
        return System.IO.File.ReadAllBytes(full);
    }

    private static string NameKey(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    // ---------------------------------------------------------------- the community site

    private static object Site(string site, System.Collections.Specialized.NameValueCollection q, System.Collections.Specialized.NameValueCollection form, string key, ref int status, ref string type)
    {
        JObject data = Load("site.json");
        var mods = (data["mods"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        JObject account = data["account"] as JObject ?? new JObject { ["id"] = 1, ["name"] = "Player" };
        bool signedIn = key != null && Keys.Contains(key);
        switch (q["p"])
        {
            case "file":
                JObject ver = mods.SelectMany(m => m["versions"] as JArray ?? new JArray()).FirstOrDefault(v => (string)v["id"] == q["id"]) as JObject;
                if (ver == null) { status = 404; return new JObject { ["error"] = "No such file" }; }
                return File(Path.Combine("files", (string)ver["file"]), ref status);
            case "pair":
                type = "text/html";
                if (!Pairs.TryGetValue(q["code"] ?? "", out var pair)) { status = 404; return Encoding.UTF8.GetBytes("<p>That sign-in code has expired.</p>"); }
                Pairs[q["code"]] = (pair.Secret, true);
                return Encoding.UTF8.GetBytes($"<p>Connected as {WebUtility.HtmlEncode((string)account["name"])}. You can go back to the game.</p>");
            case "api": break;
            default: status = 404; return new JObject { ["error"] = "Not found" };
        }
        JObject Mod(JObject m) => Listing(site, m);
        switch (q["do"])
        {
            case "mods":
            {
                string text = (q["q"] ?? "").Trim();
                var found = mods.Where(m => text.Length == 0 || new[] { "name", "summary", "author" }.Any(f => ((string)m[f] ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                var counts = found.GroupBy(m => (string)m["category"] ?? "Miscellaneous").Select(g => new JObject { ["name"] = g.Key, ["count"] = g.Count() });
                if (!string.IsNullOrEmpty(q["cat"])) found = found.Where(m => ((string)m["category"] ?? "Miscellaneous") == q["cat"]).ToList();
                string by = q["sort"] switch { "new" => "created", "downloads" => "downloads", "endorsed" => "endorsements", _ => "updated" };
                found = found.OrderByDescending(m => (long?)m[by] ?? 0).ThenBy(m => (int)m["id"]).ToList();
                int per = int.TryParse(q["per"], out int p1) ? p1 : 48, page = int.TryParse(q["page"], out int p2) ? Math.Max(1, p2) : 1;
                return new JObject { ["mods"] = new JArray(found.Skip((page - 1) * per).Take(per).Select(Mod)), ["total"] = found.Count, ["categories"] = new JArray(counts) };
            }
            case "mod":
            {
                JObject m = mods.FirstOrDefault(x => (string)x["id"] == q["id"]);
                if (m == null) { status = 404; return new JObject { ["error"] = "Mod not found" }; }
                JObject d = Mod(m);
                d["description"] = (string)m["description"] ?? "";
                d["requirements"] = (string)m["requirements"] ?? "";
                d["endorsed"] = signedIn && Endorsed.TryGetValue((int)m["id"], out bool on) && on;
                d["mine"] = signedIn && (string)m["author"] == (string)account["name"];
                var images = (m["images"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                d["images"] = new JArray(images.Select(i => site + (string)i["file"]));
                d["imageLabels"] = new JArray(images.Select(i => (string)i["label"] ?? ""));
                d["requires"] = new JArray((m["requires"] as JArray ?? new JArray()).OfType<JObject>().Where(r => r["id"] != null).Select(r =>
                {
                    JObject other = mods.FirstOrDefault(x => (string)x["id"] == (string)r["id"]);
                    return new JObject { ["id"] = r["id"], ["name"] = (string)other?["name"] ?? "", ["note"] = (string)r["note"] ?? "", ["page"] = site + "index.php?p=mod&id=" + r["id"] };
                }));
                d["requiresOffsite"] = new JArray((m["requires"] as JArray ?? new JArray()).OfType<JObject>().Where(r => r["id"] == null));
                d["versions"] = new JArray(Versions(m).Select(v =>
                {
                    string file = Path.Combine(_data, "files", (string)v["file"]);
                    bool has = System.IO.File.Exists(file);
                    return new JObject
                    {
                        ["id"] = v["id"], ["version"] = v["version"], ["changelog"] = (string)v["changelog"] ?? "", ["file"] = v["file"],
                        ["created"] = (long?)v["created"] ?? 0, ["size"] = has ? new FileInfo(file).Length : 0,
                        ["sha256"] = (string)v["sha256"] ?? (has ? Convert.ToHexString(SHA256.HashData(System.IO.File.ReadAllBytes(file))).ToLowerInvariant() : ""),
                        ["download"] = site + "index.php?p=file&id=" + v["id"],
                    };
                }));
                return d;
            }
            case "check":
            {
                var ids = (q["ids"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                var nexus = (q["nexus"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                var names = (q["names"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                return new JObject
                {
                    ["mods"] = new JArray(mods.Where(m => ids.Contains((string)m["id"]) || nexus.Contains((string)m["nexusId"] ?? "-")
                        || names.Contains(NameKey((string)m["name"]) + "~" + NameKey((string)m["author"]))).Select(Mod)),
                };
            }
            case "account.pair":
            {
                string code = RandomNumberGenerator.GetHexString(8), secret = RandomNumberGenerator.GetHexString(32);
                Pairs[code] = (secret, false);
                return new JObject { ["url"] = site + "index.php?p=pair&code=" + code, ["code"] = code, ["secret"] = secret };
            }
            case "account.pair.check":
            {
                if (!Pairs.TryGetValue(form["code"] ?? "", out var pair) || pair.Secret != form["secret"]) return new JObject { ["status"] = "expired" };
                if (!pair.Approved) return new JObject { ["status"] = "waiting" };
                Pairs.Remove(form["code"]);
                string newKey = RandomNumberGenerator.GetHexString(64).ToLowerInvariant();
                Keys.Add(newKey);
                return new JObject { ["status"] = "done", ["key"] = newKey, ["name"] = account["name"], ["id"] = account["id"] };
            }
        }
        if (!signedIn) { status = 401; return new JObject { ["error"] = "Sign in first." }; }
        switch (q["do"])
        {
            case "account.me":
                return new JObject { ["name"] = account["name"], ["notifications"] = (int?)account["notifications"] ?? 0, ["steamLinked"] = false };
            case "account.login":
                return new JObject { ["url"] = site + "index.php?p=login&next=" + Uri.EscapeDataString(form["next"] ?? "/") };
            case "endorse":
            {
                JObject m = mods.FirstOrDefault(x => (string)x["id"] == form["id"]);
                if (m == null) { status = 404; return new JObject { ["error"] = "Mod not found" }; }
                Endorsed[(int)m["id"]] = form["on"] == "1";
                return new JObject { ["endorsed"] = form["on"] == "1", ["endorsements"] = Listing(site, m)["endorsements"] };
            }
            case "account.subscriptions":
                return new JObject
                {
                    ["mods"] = new JArray((data["subscriptions"] as JArray ?? new JArray()).Select(id => mods.FirstOrDefault(m => (string)m["id"] == (string)id))
                        .Where(m => m != null).Select(m => new JObject { ["id"] = m["id"], ["name"] = m["name"], ["versionId"] = Versions(m).First()["id"] })),
                };
        }
        status = 404;
        return new JObject { ["error"] = "Unknown request" };
    }

    private static List<JObject> Versions(JObject m) => (m["versions"] as JArray ?? new JArray()).OfType<JObject>().OrderByDescending(v => (int)v["id"]).ToList();

    /// <summary>A mod as the site lists it: its newest version, links made absolute, endorsements counted.</summary>
    private static JObject Listing(string site, JObject m)
    {
        JObject latest = Versions(m).FirstOrDefault() ?? new JObject();
        string Url(string key) => string.IsNullOrEmpty((string)m[key]) ? "" : site + (string)m[key];
        int id = (int)m["id"];
        return new JObject
        {
            ["id"] = id, ["name"] = m["name"], ["summary"] = (string)m["summary"] ?? "", ["category"] = (string)m["category"] ?? "Miscellaneous",
            ["author"] = (string)m["author"] ?? "", ["version"] = latest["version"], ["versionId"] = latest["id"], ["nexusId"] = (int?)m["nexusId"] ?? 0,
            ["downloads"] = (int?)m["downloads"] ?? 0, ["endorsements"] = ((int?)m["endorsements"] ?? 0) + (Endorsed.TryGetValue(id, out bool on) && on ? 1 : 0),
            ["updated"] = (long?)m["updated"] ?? 0, ["thumb"] = Url("thumb"), ["card"] = Url("card"), ["header"] = Url("header"),
            ["page"] = site + "index.php?p=mod&id=" + id,
        };
    }

    // ---------------------------------------------------------------- Nexus Mods' GraphQL API

    private static JObject Graphql(string site, JObject body)
    {
        // The query is not parsed as GraphQL: its parts are recognised by matching its text. Every
        // result carries the fixed set of fields built here whatever fields the query selects,
        // where Nexus Mods' API returns just the selected fields.
        string query = (string)body["query"] ?? "";
        var vars = body["variables"] as JObject;
        var mods = (Load("nexus.json")["mods"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        JObject Find(string id) => mods.FirstOrDefault(m => (string)m["modId"] == id);
        var data = new JObject();
        if (query.Contains("mods(filter:"))
        {
            // Only the first name filter value is applied, as a case-insensitive substring match
            // with its asterisks trimmed; any other filter in the variables is ignored.
            string text = (string)vars?["f"]?["name"]?[0]?["value"];
            var found = mods.Where(m => text == null || ((string)m["name"]).IndexOf(text.Trim('*'), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Only the first sort field's name is used and results always run highest first; any
            // direction given with it is ignored.
            string by = (vars?["s"]?[0] as JObject)?.Properties().FirstOrDefault()?.Name ?? "updatedAt";
            found = found.OrderByDescending(m => m[by] as JValue).ToList();
            int offset = (int?)vars?["o"] ?? 0, count = (int?)vars?["c"] ?? 20;
            data["mods"] = new JObject { ["totalCount"] = found.Count, ["nodes"] = new JArray(found.Skip(offset).Take(count).Select(m => Node(site, m))) };
        }
        foreach (Match a in Regex.Matches(query, @"(m\d+): modFiles\(modId: (\d+)"))
            data[a.Groups[1].Value] = new JArray((Find(a.Groups[2].Value)?["files"] as JArray ?? new JArray()).Select(f => new JObject { ["category"] = f["category"], ["detectedFileExtension"] = f["detectedFileExtension"] }));
        foreach (Match a in Regex.Matches(query, @"(m\d+): mod\(modId: (\d+)"))
            data[a.Groups[1].Value] = Find(a.Groups[2].Value) is JObject m ? Node(site, m) : null;
        Match one = Regex.Match(query, @"^query \{ mod\(modId: (\d+)");
        if (one.Success)
        {
            JObject m = Find(one.Groups[1].Value);
            if (m == null) return new JObject { ["errors"] = new JArray(new JObject { ["message"] = "Mod not found" }) };
            JObject node = Node(site, m);
            node["description"] = (string)m["description"] ?? "";
            node["pictureUrl"] = string.IsNullOrEmpty((string)m["picture"]) ? "" : site + (string)m["picture"];
            node["updatedAt"] = m["updatedAt"];
            node["modRequirements"] = new JObject { ["nexusRequirements"] = new JObject { ["nodes"] = new JArray((m["requirements"] as JArray ?? new JArray()).Select(r => new JObject
            {
                ["modId"] = ((int?)r["modId"] ?? 0).ToString(), ["modName"] = r["modName"], ["gameId"] = "9724",
                ["externalRequirement"] = (bool?)r["external"] ?? false, ["url"] = (string)r["url"] ?? "", ["notes"] = (string)r["notes"] ?? "",
            })) } };
            data["mod"] = node;
            data["modFiles"] = new JArray((m["files"] as JArray ?? new JArray()).Select(f => new JObject
            {
                ["fileId"] = f["fileId"], ["name"] = f["name"], ["version"] = f["version"], ["category"] = f["category"], ["date"] = f["date"],
                ["description"] = (string)f["description"] ?? "", ["changelogText"] = f["changelog"] ?? new JArray(), ["primary"] = (bool?)f["primary"] ?? false,
                ["sizeInBytes"] = f["sizeInBytes"],
            }));
        }
        return new JObject { ["data"] = data };
    }

    private static JObject Node(string site, JObject m) => new JObject
    {
        ["modId"] = m["modId"], ["name"] = m["name"], ["summary"] = (string)m["summary"] ?? "", ["version"] = m["version"], ["author"] = m["author"],
        ["downloads"] = (long?)m["downloads"] ?? 0, ["endorsements"] = (long?)m["endorsements"] ?? 0,
        ["thumbnailUrl"] = string.IsNullOrEmpty((string)m["thumb"]) ? "" : site + (string)m["thumb"], ["modCategory"] = new JObject { ["name"] = (string)m["category"] ?? "" },
    };

    // ---------------------------------------------------------------- GitHub

    private static JObject Release(string repo)
    {
        // The same github.json answers for every repository. The answer holds only tag_name and
        // each asset's name, size and download link, while GitHub's own answer for a latest
        // release carries many more fields.
        JObject rel = Load("github.json");
        string tag = (string)rel["tag_name"] ?? "";
        return new JObject
        {
            ["tag_name"] = tag,
            ["assets"] = new JArray((rel["assets"] as JArray ?? new JArray()).Select(a => new JObject
            {
                ["name"] = a["name"], ["size"] = new FileInfo(Path.Combine(_data, "files", (string)a["file"])).Length,
                ["browser_download_url"] = $"https://github.com/{repo}/releases/download/{tag}/{a["file"]}",
            })),
        };
    }
}
