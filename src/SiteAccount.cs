using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EvilCore.Networking;
using EvilCore.UI;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SemanticVersioning;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Version = SemanticVersioning.Version;

namespace NomadModManager
{
    // The player's account on the mods website, kept in account.json. It
    // signs requests bound for the site and tracks waiting notifications.
    internal static class SiteAccount
    {
        public static string Key = "";      // the account's key; the site signs the Mods menu in as it
        public static string Name = "";
        public static int Id;
        // Notifications it had at the last check, and whether we've asked yet
        // - so switching accounts re-asks, and the ask waits for a login.
        public static int Notifications;
        public static bool SteamLinked;
        public static bool Declined;     // "No thanks" - don't ask again
        public static bool Busy;       // a sign-in is being set up or waiting on the site
        public static bool Checked;    // we've asked the site since signing in
        public static string PairCode; // the code shown while a sign-in waits on the site

        static bool _loaded;
        static string FilePath => Path.Combine(Pending.Dir(Paths.GameRootPath), "account.json");

        /// <summary>
        /// A stored key that isn't exactly 64 characters counts as no account at all; Load clears
        /// such a key to empty.
        /// </summary>
        public static bool Has { get { Load(); return Key.Length == 64; } }

        public static void Load()
        {
            // Reads the file once per run; later edits to account.json on disk are not picked up
            // until restart.
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                var j = JObject.Parse(File.ReadAllText(FilePath));
                Key = (string)j["Key"] ?? "";
                Name = (string)j["Name"] ?? "";
                Id = (int?)j["Id"] ?? 0;
                Declined = (bool?)j["Declined"] ?? false;
                // Anything but a full 64-character key is dropped, so a damaged file reads as
                // signed out rather than sending a bad key.
                if (Key.Length != 64) Key = "";
            }
            catch (Exception e) { ModManagerPlugin.Log?.LogWarning("Couldn't read account.json: " + e.Message); }
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, new JObject
                {
                    ["Key"] = Key,
                    ["Name"] = Name,
                    ["Id"] = Id,
                    ["Declined"] = Declined,
                    ["Note"] = "Your Nomad Drive Mods website account for the Mods menu. Keep this file private: it signs in as you.",
                }.ToString());
            }
            catch (Exception e) { ModManagerPlugin.Log?.LogWarning("Couldn't save account.json: " + e.Message); }
        }

        // "No thanks": remembered, and the ask never comes back on its own.
        public static void Decline()
        {
            Load();
            Declined = true;
            Save();
        }

        // Your Steam name, read from the running game's copy of Steamworks
        // (Facepunch). Reflection keeps the dll optional: empty when it isn't
        // loaded or Steam hasn't handed over a name yet.
        public static string SteamName()
        {
            try
            {
                var t = Type.GetType("Steamworks.SteamClient, Facepunch.Steamworks.Win64");
                if (t == null) return "";
                var valid = t.GetProperty("IsValid")?.GetValue(null, null);
                if (!(valid is bool v && v)) return "";
                return t.GetProperty("Name")?.GetValue(null, null) as string ?? "";
            }
            catch { return ""; }
        }

        // Attach the key to a request that's bound for the site - and only for
        // the site, so it never rides along to other hosts.
        public static void Sign(UnityWebRequest req)
        {
            // Checked per request against the URL's host, so a redirect target or a thumbnail on
            // another host never gets the key header.
            if (Has && SameSite(req.url)) req.SetRequestHeader("X-Nomad-Key", Key);
        }

        static bool SameSite(string url)
        {
            // An unparseable URL counts as another host, so the key is withheld.
            try { return new Uri(url).Host.Equals(Community.HostName, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // POST form-encoded fields to the site's API, with the same failure
        // routing as the mod downloads. `done` runs with the parsed answer.
        internal static IEnumerator Post(string what, Dictionary<string, string> form,
            Action<JObject, long> done)
        {
            string body = string.Join("&", form.Select(kv => Uri.EscapeDataString(kv.Key) + "=" +
                Uri.EscapeDataString(kv.Value ?? "")).ToArray());
            // At most two tries: a response code of 0 means nothing answered, and the retry only
            // happens once a session, to the same https address.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                using (var req = new UnityWebRequest(Community.Site + "index.php?p=api&do=" + what,
                    "POST", new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(body))))
                {
                    req.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                    // Post always builds its URL from Community.Site, so the key goes on without
                    // the host check that Sign does.
                    if (Has) req.SetRequestHeader("X-Nomad-Key", Key);
                    req.timeout = 20;
                    yield return req.SendWebRequest();
                    if (req.responseCode == 0 && attempt == 0 && Community.RetryOnce()) continue;
                    JObject j = null;
                    // A body that isn't JSON leaves j null; callers must handle null alongside the
                    // code.
                    try { j = JObject.Parse(req.downloadHandler.text); } catch { }
                    done(j, req.responseCode);
                    break;
                }
            }
        }

        // A readable line for a failed site call - the site's own message when
        // it gave one, and something honest when it didn't answer at all.
        static string Err(JObject j, long code, string fallback)
        {
            string msg = (string)j?["error"];
            if (msg == null)
                msg = code == 0 ? "Couldn't reach " + Community.HostName + "." : fallback;
            return msg;
        }

        // Sign in through the site: a short code is shown, the player finishes
        // on their own browser, and the game polls until the login lands.
        // `done` runs with (true, message) on a key, or (false, message) with
        // the reason - timeout, no response, or a bad answer.
        public static IEnumerator SignIn(Action<bool, string> done)
        {
            // A second call while one runs returns without ever calling done.
            if (Busy) yield break; // one sign-in at a time
            Busy = true;
            try
            {
                JObject j = null;
                long code = 0;
                yield return Post("account.pair", new Dictionary<string, string>(),
                    (x, c) => { j = x; code = c; });

                string url = (string)j?["url"] ?? "";
                string pc = (string)j?["code"] ?? "";
                string secret = (string)j?["secret"] ?? "";
                // The sign-in page must be on the site itself, so the browser is never sent
                // somewhere else; a missing code or secret also aborts.
                if (code != 200 || !url.StartsWith(Community.Site, StringComparison.OrdinalIgnoreCase)
                    || pc.Length == 0 || secret.Length == 0)
                { done(false, Err(j, code, "Couldn't start signing in.")); yield break; }

                PairCode = pc; // the menu shows the code while this runs
                Application.OpenURL(url);

                const float timeout = 600f; // ten minutes to finish on the website
                float until = Time.realtimeSinceStartup + timeout;
                // PairCode doubles as the cancel flag: CancelSignIn sets it to null and the loop
                // stops at its next check.
                while (Time.realtimeSinceStartup < until && PairCode != null)
                {
                    // Polls every 2.5 seconds, so the ten minutes allow about 240 checks.
                    yield return new WaitForSecondsRealtime(2.5f);
                    if (PairCode == null) break; // cancelled
                    yield return Post("account.pair.check", new Dictionary<string, string>
                    { ["code"] = pc, ["secret"] = secret }, (x, c) => { j = x; code = c; });
                    string status = (string)j?["status"] ?? "";
                    // An expired pair or a malformed key ends the wait early and reports the same
                    // timeout message as running out of time.
                    if (status == "expired") break;
                    if (status != "done") continue;
                    string key = (string)j["key"] ?? "";
                    if (key.Length != 64) break;
                    Key = key;
                    Name = (string)j["name"] ?? "";
                    Id = (int?)j["id"] ?? 0;
                    Declined = false; // signing in on purpose answers the ask
                    // Cleared so Refresh asks the site again for the new account's notifications.
                    Checked = false;
                    Save();
                    PairCode = null;
                    done(true, "Signed in as “" + Name + "”. Mods you install here now count as yours, and the site tells you when they update.");
                    yield break;
                }
                bool cancelled = PairCode == null;
                PairCode = null;
                // A cancel calls done with nothing; only a real timeout reports failure.
                if (!cancelled) done(false, "Signing in timed out. Press Sign in to try again.");
            }
            finally { Busy = false; }
        }

        // Let go of a sign-in that's waiting on the site.
        public static void CancelSignIn() { PairCode = null; }

        // Ask the site once after signing in: the notification count comes
        // back in the same answer. A key the site no longer knows forgets the
        // account here.
        public static IEnumerator Refresh()
        {
            if (!Has || Busy) yield break;
            // Set before the request, so a failed or unreachable check isn't retried on its own
            // until Checked is cleared again.
            Checked = true;
            JObject j = null;
            long code = 0;
            yield return Post("account.me", new Dictionary<string, string>(),
                (x, c) => { j = x; code = c; });
            // Only a 401 forgets the account; other failures keep the key.
            if (code == 401) // removed - the key is no good any more
            {
                ModManagerPlugin.Log?.LogWarning("The website account was removed on the site; the Mods menu forgot it.");
                Key = ""; Name = ""; Id = 0;
                Save();
                yield break;
            }
            if (code != 200 || j == null) yield break; // site unreachable; try again later
            Name = (string)j["name"] ?? Name;
            Notifications = (int?)j["notifications"] ?? 0;
            SteamLinked = (bool?)j["steamLinked"] ?? false;
        }

        // Endorse (or take back) a mod, as the signed-in account. `done`
        // reports whether it worked, whether the account now endorses it,
        // and the mod's new count.
        public static IEnumerator Endorse(int modId, bool on, Action<bool, bool, int, string> done)
        {
            JObject j = null;
            long code = 0;
            yield return Post("endorse",
                new Dictionary<string, string> { ["id"] = modId.ToString(), ["on"] = on ? "1" : "0" },
                (x, c) => { j = x; code = c; });
            if (code != 200 || j == null)
            { done(false, false, 0, Err(j, code, "Couldn't endorse the mod.")); yield break; }
            // When the answer leaves fields out, the requested state and a count of 0 are
            // reported.
            done(true, (bool?)j["endorsed"] ?? on, (int?)j["endorsements"] ?? 0, "");
        }

        // Open a page on the site already signed in: the login is exchanged
        // for a one-use link to it, so the player lands on the page rather
        // than the home page. `page` is a site path such as
        // "/mods/library?p=3847" or "/notifications/follows"; without an
        // account the page is opened as-is.
        public static IEnumerator OpenSignedIn(string page, Action<bool, string> done)
        {
            if (!Has)
            { Application.OpenURL(Community.Site + page.TrimStart('/')); done(true, ""); yield break; }
            JObject j = null;
            long code = 0;
            yield return Post("account.login", new Dictionary<string, string> { ["next"] = page },
                (x, c) => { j = x; code = c; });
            string url = (string)j?["url"] ?? "";
            // The one-use link must point at the site's own host before the browser is opened.
            if (code != 200 || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase) || !SameSite(url))
            {
                done(false, Err(j, code, "Couldn't sign in to the site."));
                yield break;
            }
            Application.OpenURL(url);
            // The page is matched by its prefix, so any notifications page resets the count.
            if (page.StartsWith("/notifications")) Notifications = 0; // looking at them clears them
            done(true, "Opened " + Community.HostName + " in your browser, signed in as " + Name + ".");
        }
    }
}
