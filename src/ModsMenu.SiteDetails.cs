/*
 * Draws the page of one mod from the community site and installs mods from it. DrawSiteDetails
 * lays out the picture, the requirement rows, the mod's facts, the action buttons and two tabs. It
 * hands the Images tab to DrawImages, and both share a viewer index: -1 shows the grid and any
 * valid index shows that picture large. The requirement rows rebuild _siteMissing on every draw,
 * and that list drives the combined "Install with requirements" button. InstallFromSite and
 * InstallSiteMany both refuse while Community.Busy is nonzero, make a save backup, then run the
 * install as a coroutine on _host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EvilCore.Networking;
using EvilCore.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NomadModManager
{
    internal sealed partial class ModsMenu
    {
        // The mod's page on the website: its pictures (the Header first), its description and files, and its
        // requirements, each with one button that installs it or says it is there.
        private void DrawSiteDetails(Rect r)
        {
            // Back is checked before the null test so the page can be left while it is still
            // loading. Returning at once stops drawing a page that has just been closed.
            if (Btn(new Rect(r.x, r.y, 190f * _s, 40f * _s), "‹  Back to mods", false)) { CloseSiteDetails(); return; }
            if (_siteDetails == null) { Lbl(new Rect(r.x, r.y + 60f * _s, r.width, 40f * _s), "Loading the mod's page…", Tint(_body, CMuted)); return; }

            // The endorse callback below captures these locals, so it updates the page and mod it
            // was started from.
            SiteDetails d = _siteDetails;
            SiteMod m = d.Mod;
            float top = r.y + 56f * _s;

            // The picture: the first screenshot where there is one, else the next picture, else the thumbnail.
            float boxW = Mathf.Min(r.width * 0.4f, 640f * _s);
            // The box is 16:9. For example, r.width 1200 at _s 1 gives boxW = min(480, 640) = 480
            // and a height of 270.
            Rect pic = new Rect(r.x, top, boxW, boxW * 9f / 16f);
            Fill(pic, CRow, 12f * _s);
            // This runs on every draw. The Any check stops the Header from being inserted twice,
            // and inserting it into d.Images also puts it in the Images tab count and the grid.
            if (m.Header.Length > 0 && !d.Images.Any(x => x.Key == m.Header)) d.Images.Insert(0, new KeyValuePair<string, string>(m.Header, "Header"));
            // When the Header sits at index 0, the next picture is shown instead. Images [Header,
            // A, B] shows A, and [Header] alone falls back to m.Thumb.
            string picKey = d.Images.Count > 0 && d.Images[0].Key != m.Header ? d.Images[0].Key : d.Images.Count > 1 ? d.Images[1].Key : m.Thumb;
            // The code treats a null texture as one that has not loaded yet. An empty key shows
            // "No picture" instead.
            Texture2D t = Nexus.Thumb(_host, picKey);
            if (t != null) GUI.DrawTexture(pic, t, ScaleMode.ScaleAndCrop, true, 0f, Color.white, 0f, 12f * _s);
            else Lbl(pic, string.IsNullOrEmpty(picKey) ? "No picture" : "Loading picture…", Center(_small, CMuted));
            if (d.Images.Count > 0)
            {
                Rect tag = new Rect(pic.xMax - 150f * _s, pic.yMax - 40f * _s, 140f * _s, 30f * _s);
                Fill(tag, new Color(0f, 0f, 0f, 0.55f), 8f * _s);
                Lbl(tag, d.Images.Count == 1 ? "View picture" : $"All {d.Images.Count} pictures", Center(_smallBold, CText));
                // Clicking anywhere on the picture opens the Images tab with the first picture
                // shown large.
                if (Hit(pic)) { _siteDetailTab = 1; _siteViewer = 0; }
            }

            // Below the picture: the requirements the site lists, each with its own Install button.
            float y = pic.yMax + 20f * _s;
            Lbl(new Rect(r.x, y, boxW, 28f * _s), "Requirements", Tint(_bold, CAccent)); y += 34f * _s;
            // missing collects the ids of listed requirements that are on the site (Id above 0)
            // and not installed. An Id of 0 marks a requirement outside the site, and it never
            // counts as missing.
            List<int> missing = new List<int>();
            // Only the first eight requirements are drawn and checked, so a ninth missing one is
            // not added to _siteMissing.
            foreach (SiteRequirement q in d.Requires.Take(8))
            {
                Rect row = new Rect(r.x, y, boxW, 44f * _s); Fill(row, CRow, 10f * _s);
                bool has = q.Id > 0 && _cat.IsSiteInstalled(q.Id);
                if (q.Id > 0 && !has) missing.Add(q.Id);
                // The dot is green when installed, the warning colour for a site mod still
                // missing, and muted for one outside the site.
                StatusText(new Rect(row.x + 14f * _s, row.y, 30f * _s, row.height), "", has ? CGood : q.Id > 0 ? CWarn : CMuted);
                string line = q.Name + (q.Id == 0 ? "  (outside the site)" : "") + (q.Note.Length > 0 ? "  —  " + q.Note : "");
                Lbl(new Rect(row.x + 34f * _s, row.y, row.width - 170f * _s, row.height), Clip(line, 70), _body);
                Rect b = new Rect(row.xMax - 128f * _s, row.y + 4f * _s, 120f * _s, 36f * _s);
                if (has) Lbl(b, "Installed", Center(_smallBold, CGood));
                else if (q.Id > 0)
                {
                    // Community.Busy is compared with a mod id here and with 0 elsewhere. While it
                    // equals this requirement's id, the row shows progress instead of a button.
                    if (Community.Busy == q.Id) StatusText(b, "Installing…", CAccent);
                    else if (Btn(b, "Install", true)) InstallFromSite(q.Id, 0, q.Name);
                }
                else if (q.Url.Length > 0 && Btn(b, "Open", false)) Application.OpenURL(q.Url);
                y += 50f * _s;
            }
            // This is reassigned on every draw, so it follows installs and uninstalls without any
            // other bookkeeping.
            _siteMissing = missing;

            // The site's own requirements text, cut to the room left below the list.
            string reqText = PlainText(d.Requirements);
            // The site's text wins. If there is none but requirements are listed, nothing is
            // shown. If there are neither, the BepInEx note is shown.
            string fallback = reqText.Length > 0 ? reqText : d.Requires.Count > 0 ? "" : "Just BepInEx (Nomad Mod Downloader sets it up).";
            if (fallback.Length > 0)
            {
                // The height is the wrapped text height, capped by the room left above a 70-unit
                // strip kept for the scan note, with a floor of 24. For example, text 200 high
                // with 120 of room gives 120. Because Min runs before Max, negative room still
                // gives 24.
                float taken = Mathf.Max(24f * _s, Mathf.Min(_wrapSmall.CalcHeight(Lang.C(fallback), boxW), r.yMax - y - 70f * _s));
                Lbl(new Rect(r.x, y, boxW, taken), fallback, reqText.Length > 0 ? _wrapSmall : Tint(_small, CMuted));
                y += taken + 16f * _s;
            }
            Lbl(new Rect(r.x, y, boxW, 44f * _s), $"Every file on {Community.HostName} passed a VirusTotal virus scan before it was listed.", Tint(_wrapSmall, CMuted));

            // The mod itself beside its picture: what it is, who made it, and its actions.
            float rx = pic.xMax + 28f * _s, rw = r.xMax - rx;
            Lbl(new Rect(rx, top - 4f * _s, rw, 36f * _s), m.Name, _h2);
            Lbl(new Rect(rx, top + 34f * _s, rw, 22f * _s), m.Category + "  ·  by " + m.Author + "  ·  v" + m.Version.TrimStart('v', 'V') + "  ·  " + Short(m.Downloads) + " downloads  ·  " + Short(m.Endorsements) + " endorsements", Tint(_small, CMuted));
            // One row of buttons: the install, then its page and endorsement beside it.
            float by = top + 70f * _s, bx = rx;
            // The combined button shows only when the mod is not installed, at least one
            // requirement is missing and nothing is installing.
            if (_cat.SiteEntry(m.Id) == null && _siteMissing.Count > 0 && Community.Busy == 0)
            {
                if (Btn(new Rect(bx, by, 290f * _s, 42f * _s), $"Install with requirements ({_siteMissing.Count})", true))
                    InstallSiteMany(_siteMissing.Concat(new[] { m.Id }).ToList(), "Installed");
                bx += 298f * _s;
            }
            else { SiteInstallButton(new Rect(bx, by, 160f * _s, 42f * _s), m); bx += 168f * _s; }
            if (Btn(new Rect(bx, by, 92f * _s, 42f * _s), "Page", false)) Application.OpenURL(m.Page);
            // d.Mine hides endorsing on the user's own mods.
            if (!d.Mine)
            {
                Rect er = new Rect(bx + 100f * _s, by, 140f * _s, 42f * _s);
                // _siteEndorsing holds the mod id while a request runs. It shows "…" and blocks a
                // second click until the callback clears it.
                if (_siteEndorsing == m.Id) StatusText(er, "…", CAccent);
                else if (Btn(er, d.Endorsed ? "Endorsed" : "Endorse", d.Endorsed, false))
                {
                    // Without an account, the page closes and _siteAskAccount is set. The sign-in
                    // prompt can then be shown on the browse view.
                    if (!SiteAccount.Has) { _siteAskAccount = true; CloseSiteDetails(); Toast("Sign in to your website account first (top of Browse mods), then you can endorse from here.", true); }
                    else
                    {
                        _siteEndorsing = m.Id;
                        // on is the state being requested. The callback then stores the nowOn and
                        // count it is given.
                        bool on = !d.Endorsed;
                        _host.StartCoroutine(SiteAccount.Endorse(m.Id, on, (ok, nowOn, count, err) =>
                        {
                            _siteEndorsing = 0;
                            if (!ok) { Toast(err, false); return; }
                            d.Endorsed = nowOn; m.Endorsements = count;
                            Toast(nowOn ? $"Endorsed {m.Name}. Thanks — it helps the author!" : $"Took back your endorsement of {m.Name}.", true);
                        }));
                    }
                }
            }

            // Below: two tabs, the description with each version's file and changelog, and the pictures.
            float ty = by + 56f * _s;
            string[] tabNames = { "Description & files", d.Images.Count > 0 ? $"Images ({d.Images.Count})" : "Images" };
            float tx = rx;
            for (int i = 0; i < tabNames.Length; i++)
            {
                // Each tab's width is its text width plus 30 units of padding.
                float w = _bold.CalcSize(Lang.C(tabNames[i])).x + 30f * _s;
                // Switching tabs resets the viewer to the grid and the scroll to the top.
                if (Btn(new Rect(tx, ty, w, 36f * _s), tabNames[i], false, _siteDetailTab == i)) { _siteDetailTab = i; _siteViewer = -1; _scrollY = 0f; }
                tx += w + 8f * _s;
            }
            if (Btn(new Rect(r.xMax - 130f * _s, ty, 130f * _s, 36f * _s), "Refresh", false))
            {
                // Drop the site's cached pictures so they load again.
                Nexus.ClearThumbs(u => u.IndexOf(Community.HostName, StringComparison.OrdinalIgnoreCase) >= 0);
                // The tab is saved around OpenSiteDetails and put back afterwards, so the same tab
                // stays open. Drawing stops for this frame because the page is reloading.
                int keepTab = _siteDetailTab; OpenSiteDetails(m); _siteDetailTab = keepTab; Toast($"Refreshing {m.Name}…", true); return;
            }
            if (_siteDetailTab == 1) { DrawImages(new Rect(rx, ty + 48f * _s, rw, r.yMax - ty - 48f * _s), d.Images, ref _siteViewer); return; }
            Rect view = new Rect(rx, ty + 48f * _s, rw, r.yMax - ty - 48f * _s);
            // The 30 units taken from rw keep the text clear of the view's right edge.
            float wrapW = rw - 30f * _s;
            string info = PlainText(d.Description); if (info.Length == 0) info = m.Summary.Length > 0 ? m.Summary : "No description.";
            float descH = _wrap.CalcHeight(Lang.C(info), wrapW);
            List<SiteVersion> shown = d.Versions.Take(8).ToList();
            // Each version row is 64 units, plus the changelog's wrapped height and 8 more when it
            // has one. The changelog wraps 220 units narrower to leave room for the button.
            List<float> verH = shown.Select(v => 64f * _s + (v.Changelog.Length > 0 ? _wrapSmall.CalcHeight(Lang.C(PlainText(v.Changelog)), wrapW - 220f * _s) + 8f * _s : 0f)).ToList();
            // The content height is the description, plus 60 (a 20 gap and 40 for the Files
            // heading), plus every row, plus 10 after each row, plus 20 at the bottom.
            Rect sc = BeginScroll(view, descH + 60f * _s + verH.Sum() + shown.Count * 10 * _s + 20f * _s);
            float ny = sc.y;
            Lbl(new Rect(0f, ny, wrapW, descH), info, _wrap); ny += descH + 20f * _s;
            Lbl(new Rect(0f, ny, wrapW, 28f * _s), "Files", Tint(_bold, CAccent)); ny += 40f * _s;
            ModEntry em = _cat.SiteEntry(m.Id);
            for (int i = 0; i < shown.Count; i++)
            {
                SiteVersion v = shown[i]; Rect vr = new Rect(0f, ny, wrapW, verH[i]);
                // Only rows within 20 units of the visible height are drawn. ny still advances for
                // skipped rows, so later rows keep their place.
                if (vr.yMax > -20f && vr.y < view.height + 20f)
                {
                    Fill(vr, CRow, 12f * _s);
                    // A version counts as installed only when the installed entry's site version
                    // id matches it.
                    bool has = em != null && em.SiteVersionId == v.Id;
                    Lbl(new Rect(vr.x + 16f * _s, vr.y + 8f * _s, vr.width - 220f * _s, 26f * _s), "v" + v.Version.TrimStart('v', 'V') + (i == 0 ? "   (latest)" : "") + (has ? "   · installed" : ""), Tint(_bold, has ? CGood : CText));
                    // v.Created is seconds since the Unix epoch in UTC, shown in local time.
                    DateTime ld = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(v.Created).ToLocalTime();
                    // Bytes divided by 1048576 give MB. For example, 3145728 bytes shows as "3
                    // MB".
                    Lbl(new Rect(vr.x + 16f * _s, vr.y + 34f * _s, vr.width - 220f * _s, 22f * _s), $"{v.File}  ·  {ld:d MMM yyyy}  ·  {v.Size / 1048576f:0.##} MB", Tint(_small, CMuted));
                    if (v.Changelog.Length > 0) Lbl(new Rect(vr.x + 16f * _s, vr.y + 60f * _s, vr.width - 220f * _s, vr.height - 64f * _s), PlainText(v.Changelog), _wrapSmall);
                    Rect bt = new Rect(vr.xMax - 196f * _s, vr.y + 12f * _s, 182f * _s, 40f * _s);
                    // While this mod installs, every version row shows progress instead of its
                    // button.
                    if (Community.Busy == m.Id) StatusText(bt, "Installing…", CAccent);
                    else if (!has && Btn(bt, i == 0 ? "Install" : "Install this one", i == 0)) InstallFromSite(m.Id, v.Id, m.Name);
                }
                ny += verH[i] + 10f * _s;
            }
            EndScroll();
        }

        // The mod's pictures: a grid of them (three across on a wide window, else two). Picking one shows it
        // large with its caption, with Back and Next to move between them and a way back to the grid.
        private void DrawImages(Rect r, List<KeyValuePair<string, string>> images, ref int viewer)
        {
            if (images.Count == 0) { Lbl(new Rect(r.x, r.y + 10f * _s, r.width, 30f * _s), "This mod has no pictures.", Tint(_body, CMuted)); return; }

            // Any viewer outside 0 to Count-1, such as -1, falls through to the grid.
            if (viewer >= 0 && viewer < images.Count)
            {
                var cur = images[viewer];
                // The caption strip takes room only when the picture has a caption.
                float capH = cur.Value.Length > 0 ? 30f * _s : 0f;
                // 56 units are kept below for the button row, plus the caption strip.
                Rect box = new Rect(r.x, r.y, r.width, r.height - 56f * _s - capH);
                Fill(box, new Color(0.06f, 0.07f, 0.1f), 12f * _s);
                Texture2D t = Nexus.Thumb(_host, cur.Key);
                if (t != null) GUI.DrawTexture(new Rect(box.x + 8f * _s, box.y + 8f * _s, box.width - 16f * _s, box.height - 16f * _s), t, ScaleMode.ScaleToFit, true);
                else Lbl(box, "Loading picture…", Center(_small, CMuted));
                if (capH > 0f) Lbl(new Rect(r.x, box.yMax + 6f * _s, r.width, 24f * _s), cur.Value, Center(_body, CText));
                float by = r.yMax - 46f * _s;
                // The Left arrow is checked only past the first picture, so at the first picture
                // the key event is not used up. KeyNow only runs when the button was not clicked.
                if (Btn(new Rect(r.x, by, 120f * _s, 42f * _s), "‹  Back", false) || (viewer > 0 && KeyNow(KeyCode.LeftArrow))) { if (viewer > 0) viewer--; }
                Lbl(new Rect(r.x + 130f * _s, by, r.width - 400f * _s, 42f * _s), $"{viewer + 1} of {images.Count}", Center(_small, CMuted));
                // The Right arrow is used up even on the last picture. The index just stays where
                // it is.
                if (Btn(new Rect(r.xMax - 260f * _s, by, 120f * _s, 42f * _s), "Next  ›", false) || KeyNow(KeyCode.RightArrow)) { if (viewer < images.Count - 1) viewer++; }
                // -1 returns to the grid.
                if (Btn(new Rect(r.xMax - 130f * _s, by, 130f * _s, 42f * _s), "All pictures", false)) viewer = -1;
                return;
            }

            // A width over 900 scaled units gives three columns, otherwise two.
            int cols = r.width > 900f * _s ? 3 : 2;
            float gap = 12f * _s;
            // For example, r.width 1000 at _s 1 gives three columns, tileW = (1000 - 30 - 24) / 3
            // ≈ 315.3 and rowH ≈ 177.4 + 30 = 207.4.
            float tileW = (r.width - 30f * _s - gap * (cols - 1)) / cols;
            float rowH = tileW * 9f / 16f + 30f * _s;
            // This is ceiling division: 7 pictures in 3 columns need 3 rows.
            int rows = (images.Count + cols - 1) / cols;
            Rect sc = BeginScroll(r, rows * (rowH + gap));
            for (int i = 0; i < images.Count; i++)
            {
                Rect cell = new Rect((i % cols) * (tileW + gap), sc.y + (i / cols) * (rowH + gap), tileW, rowH);
                // Tiles more than 20 units outside the view are skipped.
                if (cell.yMax < -20f || cell.y > r.height + 20f) continue;
                Rect pic = new Rect(cell.x, cell.y, tileW, tileW * 9f / 16f);
                Fill(pic, CRow, 10f * _s);
                Texture2D t = Nexus.Thumb(_host, images[i].Key);
                if (t != null) GUI.DrawTexture(pic, t, ScaleMode.ScaleAndCrop, true, 0f, Color.white, 0f, 10f * _s);
                else Lbl(pic, "…", Center(_small, CMuted));
                // Pictures without a caption are labelled by their 1-based position.
                Lbl(new Rect(cell.x, pic.yMax + 4f * _s, tileW, 24f * _s), Clip(images[i].Value.Length > 0 ? images[i].Value : "Picture " + (i + 1), 48), Tint(_small, CMuted));
                if (Hit(pic)) viewer = i;
            }
            EndScroll();
        }

        // Whether the key was just pressed; the event is used up so nothing else acts on it.
        private static bool KeyNow(KeyCode k)
        {
            // Event.current is null outside GUI event handling, and then this returns false.
            Event e = Event.current; if (e == null || e.type != EventType.KeyDown || e.keyCode != k) return false;
            e.Use(); return true;
        }

        // Installs one of the site's mods (a chosen version, or the latest with 0), backing up the saves first.
        private void InstallFromSite(int modId, int versionId, string name, Action afterOk = null)
        {
            // Only one install runs at a time. A second request is turned away with a message
            // rather than queued.
            if (Community.Busy != 0) { Toast("Another mod is still installing — one moment.", false); return; }
            // The backup is made before the install starts.
            SaveBackups.Create("before installing a mod");
            Toast("Installing " + name + "…", true);
            // The callback always shows the message and refreshes the catalog. afterOk runs only
            // on success.
            _host.StartCoroutine(Community.Install(modId, versionId, (ok, msg) =>
            {
                Toast(msg, ok);
                if (ok) afterOk?.Invoke();
                _cat.Refresh();
            }));
        }

        // Signs in to the site account, then reloads the open mod page so it shows the account's state.
        private void SignInSite()
            => _host.StartCoroutine(SiteAccount.SignIn((ok, msg) =>
            {
                Toast(msg, ok);
                // After a successful sign-in, the account state is refreshed and any open mod page
                // is reopened, so it reflects the signed-in account.
                if (ok) { _siteAskAccount = false; _host.StartCoroutine(SiteAccount.Refresh()); if (_siteDetails != null) OpenSiteDetails(_siteDetails.Mod); }
            }));

        // Opens a page of the site already signed in.
        private void OpenSiteSignedIn(string page)
            => _host.StartCoroutine(SiteAccount.OpenSignedIn(page, (ok, msg) => { if (msg.Length > 0) Toast(msg, ok); }));

        // Installs several of the site's mods in a row, then reports how many went in and whether a reload or
        // a restart finishes the job.
        private void InstallSiteMany(List<int> ids, string verb = "Updated")
        {
            if (Community.Busy != 0) { Toast("Another mod is still installing — one moment.", false); return; }
            // The backup's label depends on the verb.
            SaveBackups.Create(verb == "Updated" ? "before updating mods" : "before installing mods");
            _host.StartCoroutine(InstallSiteManyRun(ids, verb));
        }

        /// <summary>
        /// Yielding on each Community.Install waits for one install to finish before starting the
        /// next. Version 0 asks for the latest file.
        /// </summary>
        private IEnumerator InstallSiteManyRun(List<int> ids, string verb)
        {
            int done = 0;
            foreach (int id in ids)
            {
                bool ok = false;
                // A failure shows its own message, and the loop goes on to the next id.
                yield return Community.Install(id, 0, (o, msg) => { ok = o; if (!o) Toast(msg, false); });
                if (ok) done++;
                // A queued follow-up action is removed whether or not its install worked, but it
                // runs only on success.
                if (_afterSiteInstall.TryGetValue(id, out Action after))
                {
                    _afterSiteInstall.Remove(id);
                    if (ok) after();
                }
            }
            _cat.Refresh();
            // The summary appears only if something went in. It suggests Reload when any staged
            // update can go live later, Restart when updates are staged otherwise, and nothing
            // more when none are staged.
            if (done > 0) Toast($"{verb} {done} mod(s) from {Community.HostName}." + (_cat.Mods.Any(m => m.UpdateStaged && m.LiveLater) ? " Press Reload to finish." : _cat.Mods.Any(m => m.UpdateStaged) ? " Restart to finish." : ""), true);
        }

        // ---- The palette: cool, with warm highlights ---------------------------------------------------------
        private static readonly Color CText = Hex(0xFFF9DF), CAccent = Hex(0xFAC16E), CAccentHover = Hex(0xFFD08A),
            CMuted = Hex(0xB9B4A3), CShade = Hex(0x12141E), CPanel = Hex(0x1E2230), CField = Hex(0x232734),
            CRow = Hex(0x262B3A), CCard = Hex(0x2C3241), CLine = Hex(0x3C4154), CEdge = Hex(0x545C73),
            CGood = Hex(0x34B524), CWarn = Hex(0xF2B240), CBad = Hex(0xF06A5A), CInk = Hex(0x1E2230);

        // The order in which the tabs are drawn.
        private static readonly int[] TabOrder = { TabSite, TabBrowse, TabInstalled, TabProfiles, TabMultiplayer, TabChanges, TabActivity };
    }
}
