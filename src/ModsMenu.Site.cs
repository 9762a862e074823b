/*
 * Provides the IMGUI drawing helpers for the mods menu and draws its page for browsing a community
 * mod site. The helpers cover colours, rounded fills, a toggle switch, status dots, sprite
 * cropping, a shade texture and a scale-keyed set of cached GUIStyles and font. Styles must build
 * those style fields before any drawing method that reads them, such as _small or _bold. DrawSite
 * lays out, from top to bottom, the header buttons, the search row, the sort buttons, the category
 * chips, a sign-in nudge, a progress bar and a grid of cards. Searches run as coroutines on _host,
 * whose callbacks fill _siteResults, _sitePage, _siteTotal and _siteCounts for the next pass to
 * draw. Cards open a details view that saves the list's scroll position in _siteScroll and gets it
 * back on close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace NomadModManager
{
    internal sealed partial class ModsMenu
    {
        /// <summary>
        /// Unpacks a 0xRRGGBB integer into an opaque Color, one byte per channel, and ignores any
        /// bits above the low 24. For example, 0x3366FF gives r = 0x33/255 = 0.2, g = 0x66/255 =
        /// 0.4 and b = 1.
        /// </summary>
        private static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        }

        // Toggle style.
        private bool Toggle(Rect r, bool on, string text)
        {
            // The switch track is 50 by 26 at the row's right edge; the 20-pixel knob sits 3
            // pixels inside the track's right end when on and its left end when off. The label is
            // right-aligned and stops 62 pixels short of the edge, which is the track plus a
            // 12-pixel gap. The result is Hit on the whole row, not the new value of on, so the
            // caller flips the state itself.
            Rect s = new Rect(r.xMax - 50f * _s, r.y + 3f * _s, 50f * _s, 26f * _s);
            Fill(s, on ? CAccent : CLine, 13f * _s);
            Fill(new Rect(on ? s.xMax - 23f * _s : s.x + 3f * _s, s.y + 3f * _s, 20f * _s, 20f * _s),
                on ? CInk : CText, 10f * _s);
            GUIStyle st = new GUIStyle(Tint(_small, CText))
                { alignment = TextAnchor.MiddleRight };
            Lbl(new Rect(r.x, r.y, r.width - 62f * _s, r.height), text, st);
            return Hit(r);
        }

        private void StatusText(Rect r, string text, Color c)
        {
            // The dot is 10 pixels square and centred vertically; its 5-pixel radius is half its
            // size, which makes it a circle. The text starts 18 pixels right of the row's left
            // edge.
            Fill(new Rect(r.x, r.y + r.height / 2f - 5f * _s, 10f * _s, 10f * _s), c, 5f * _s);
            Lbl(new Rect(r.x + 18f * _s, r.y, r.width, r.height), text, Tint(_smallBold, c));
        }

        private void Glass(Rect r, float radius)
        {
            // Unlike Fill, this takes an unscaled radius and multiplies it by _s itself. The panel
            // colour is drawn at an alpha of 236/255, about 0.93.
            Fill(r, Alpha(CPanel, 236f / 255f), radius * _s);
        }

        /// <summary>
        /// Fits the sprite inside r with its aspect ratio kept and centres it. For example, a 32x64
        /// region in a 200x100 rect first tries w = 200 and h = 400, which is too tall, so it
        /// becomes h = 100 and w = 50.
        /// </summary>
        private void DrawSprite(Rect r, Sprite sp)
        {
            Texture2D t = sp.texture;
            if (t == null)
            {
                return;
            }

            Rect tr = sp.textureRect;
            float aspect = tr.width / tr.height;
            float w = r.width;
            float h = w / aspect;
            if (h > r.height)
            {
                h = r.height;
                w = h * aspect;
            }

            Rect dr = new Rect(r.center.x - w / 2f, r.center.y - h / 2f, w, h);
            // A sprite that covers its whole texture can be drawn directly without any cropping.
            if (Mathf.Approximately(tr.width, t.width) && Mathf.Approximately(tr.height, t.height))
            {
                GUI.DrawTexture(dr, t, ScaleMode.StretchToFill, true);
                return;
            }

            // Crop to the sprite's own region of its atlas page: Unity addresses textures bottom-up,
            // so the region's y counts from the bottom.
            float scale = dr.width / tr.width;
            // The group clips everything to dr. The whole texture is then drawn at dr's scale and
            // shifted, so only the sprite's region lands inside. Because dr keeps the region's
            // aspect, the width scale also holds for height. For example, on a 512-tall page, a
            // region with y = 100 and height 50 has a yMax of 150, so it starts 362 texture pixels
            // from the top.
            GUI.BeginGroup(dr, GUIContent.none, GUIStyle.none);
            GUI.DrawTexture(new Rect(-tr.x * scale, -(t.height - tr.yMax) * scale, t.width * scale,
                t.height * scale), t, ScaleMode.StretchToFill, true);
            GUI.EndGroup();
        }

        /// <summary>
        /// Builds all of the text styles from one local factory, with every font size multiplied by
        /// the UI scale _s. For example, a size of 18 at _s = 1.5 becomes 27.
        /// </summary>
        private void Styles()
        {
            GUIStyle S(int size, FontStyle fs, Color c)
            {
                return new GUIStyle
                {
                    font = _font,
                    fontSize = Mathf.RoundToInt(size * _s),
                    fontStyle = fs,
                    alignment = TextAnchor.MiddleLeft,
                    // Clip rather than draw over a neighbour, and show any markup in text as plain text.
                    clipping = TextClipping.Clip,
                    richText = false,
                    normal = { textColor = c }
                };
            }

            // _body serves as the marker that the styles exist, so the styles are only rebuilt on
            // the first call or when the scale changes.
            if (Mathf.Approximately(_styleScale, _s) && _body != null)
            {
                return;
            }

            _styleScale = _s;
            // The font is looked up once and then reused. If GameFont returned null, the next
            // rebuild tries the lookup again.
            if (_font == null)
            {
                _font = GameFont();
            }

            _body = S(18, FontStyle.Normal, CText);
            _bold = S(18, FontStyle.Bold, CText);
            _small = S(15, FontStyle.Normal, CMuted);
            _smallBold = S(15, FontStyle.Bold, CMuted);
            _nav = S(36, FontStyle.Bold, CText);
            _h2 = S(28, FontStyle.Bold, CText);
            _wrap = S(17, FontStyle.Normal, CText);
            _wrap.wordWrap = true;
            _wrap.alignment = TextAnchor.UpperLeft;
            _wrapSmall = S(15, FontStyle.Normal, CMuted);
            _wrapSmall.wordWrap = true;
            _wrapSmall.alignment = TextAnchor.UpperLeft;
            // A style with nothing set, kept for drawing without any visible styling.
            _invisible = new GUIStyle();
        }

        // The game's own dynamic Noto font, preferring the regular face over bold and italic ones;
        // an OS font otherwise.
        private static Font GameFont()
        {
            // Only dynamic fonts are taken, because those render glyphs at whatever fontSize a
            // style asks for. Any exception during the search is swallowed and falls through to
            // the OS font.
            try
            {
                Font found = null;
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f == null || !f.dynamic)
                    {
                        continue;
                    }

                    string n = f.name.ToLowerInvariant();
                    if (!n.Contains("noto"))
                    {
                        continue;
                    }

                    // The first Noto font found is taken, and any later name containing "regular"
                    // replaces it. Otherwise a later font replaces it only if the held font isn't
                    // "regular" and the newcomer is neither bold nor italic. For example, the
                    // order Bold, then Medium, then Regular ends on Regular, and a bold face after
                    // any of them never wins.
                    if (found == null || n.Contains("regular") || (!found.name.ToLowerInvariant().Contains("regular") && !n.Contains("bold") && !n.Contains("italic")))
                    {
                        found = f;
                    }
                }

                if (found != null)
                {
                    ModManagerPlugin.Log.LogInfo("Mods menu font: " + found.name);
                    return found;
                }
            }
            catch
            {
            }

            try
            {
                // Asks the OS for the first of these families it has, at size 18. If that throws
                // as well, the result is null and _font stays empty.
                return Font.CreateDynamicFontFromOSFont(new[] { "Noto Sans", "Segoe UI", "Arial" }, 18);
            }
            catch
            {
                return null;
            }
        }

        // A horizontal shade for behind the panel: its alpha runs in straight lines from stop to stop.
        private Texture2D ShadeTex()
        {
            // Built once and cached. Like _px, it is kept across scene loads by DontDestroyOnLoad.
            if (_shade != null)
            {
                return _shade;
            }

            // A 256x1 strip, stretched by whoever draws it. Clamp stops the edge pixels from
            // wrapping round, and Bilinear smooths between the columns.
            _shade = new Texture2D(256, 1, TextureFormat.RGBA32, false);
            _shade.wrapMode = TextureWrapMode.Clamp;
            _shade.filterMode = FilterMode.Bilinear;
            // Per stop: position 0..1 and alpha 0..255.
            float[] at = { 0f, 0.30f, 0.65f, 1f };
            float[] al = { 240f, 160f, 95f, 150f };
            for (int x = 0; x < 256; x++)
            {
                float u = x / 255f;
                int i = 0;
                // Moves to the segment whose end is at or after u. The bound stops i at the last
                // segment, so i + 1 is always a valid stop.
                while (i < at.Length - 2 && u > at[i + 1])
                {
                    i++;
                }

                // For example, x = 128 gives u ≈ 0.502, which falls in segment 1 (0.30 to 0.65).
                // That gives f ≈ 0.58, an alpha of 160 → 95 lerped to about 122, and about 0.48
                // after dividing by 255.
                float f = (u - at[i]) / (at[i + 1] - at[i]);
                float a = Mathf.Lerp(al[i], al[i + 1], f) / 255f;
                _shade.SetPixel(x, 0, new Color(CShade.r, CShade.g, CShade.b, a));
            }

            _shade.Apply();
            UnityEngine.Object.DontDestroyOnLoad(_shade);
            return _shade;
        }

        /// <summary>
        /// Returns a copy, so the shared cached style never changes colour for other callers.
        /// </summary>
        private static GUIStyle Tint(GUIStyle s, Color c)
        {
            return new GUIStyle(s) { normal = { textColor = c } };
        }

        private static GUIStyle Center(GUIStyle s, Color c)
        {
            GUIStyle x = Tint(s, c);
            x.alignment = TextAnchor.MiddleCenter;
            return x;
        }

        /// <summary>
        /// Takes an unscaled size and scales it by _s, the same way Styles does.
        /// </summary>
        private GUIStyle Size(GUIStyle s, int size)
        {
            return new GUIStyle(s) { fontSize = Mathf.RoundToInt(size * _s) };
        }

        private static Color Alpha(Color c, float a)
        {
            c.a = a;
            return c;
        }

        private static Color Lighten(Color c, float d)
        {
            // Adds d to each colour channel, capped at 1, and keeps alpha as it was. It is used
            // for the slight hover brightening on the cards.
            return new Color(Mathf.Min(1f, c.r + d), Mathf.Min(1f, c.g + d), Mathf.Min(1f, c.b + d), c.a);
        }

        private static Rect Grow(Rect r, float d)
        {
            // Expands the rect by d on every side, so width and height each grow by 2d; a negative
            // d shrinks it.
            return new Rect(r.x - d, r.y - d, r.width + 2f * d, r.height + 2f * d);
        }

        private static string Short(long n)
        {
            // Values under 1000 print as they are. Values up to a million print in thousands and
            // larger ones in millions, each with at most one decimal. For example, 12345 becomes
            // "12.3k" and 2500000 becomes "2.5M".
            if (n < 1000000L)
            {
                return n < 1000L ? n.ToString() : (n / 1000f).ToString("0.#") + "k";
            }

            return (n / 1000000f).ToString("0.#") + "M";
        }

        private static string Clip(string s, int max)
        {
            // A long string keeps its first max - 1 characters, has any trailing spaces trimmed
            // and gets an ellipsis, so the result is at most max characters long. This needs max
            // to be at least 1 when s is longer than max, and s must not be null.
            return s.Length > max ? s.Substring(0, max - 1).TrimEnd() + "…" : s;
        }

        // Flat or rounded rect. IMGUI has no rounded fill, so draw a 1x1 white texture through
        // GUI.DrawTexture, whose cornerRadius works on any colour.
        private void Fill(Rect r, Color c, float radius)
        {
            // The 1x1 white pixel is created lazily on first use and then reused for every fill.
            if (_px == null)
            {
                _px = new Texture2D(1, 1);
                _px.SetPixel(0, 0, Color.white);
                _px.Apply();
                UnityEngine.Object.DontDestroyOnLoad(_px);
            }

            // The rounded path passes the colour and a corner radius of 0 border width straight to
            // DrawTexture. The radius given here is already scaled.
            if (radius > 0.01f)
            {
                GUI.DrawTexture(r, _px, ScaleMode.StretchToFill, true, 0f, c, 0f, radius);
                return;
            }

            // A flat fill tints through GUI.color instead, and restores the old colour so later
            // draws are not tinted.
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _px);
            GUI.color = old;
        }

        // --- site browser ---------------------------------------------------------------------

        private static void OpenFolder(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch
            {
                Application.OpenURL("file:///" + path.Replace('\\', '/'));
            }
        }

        /// <summary>
        /// Runs one search at a time; a call made while one is loading is dropped. If more is
        /// false, it starts again from page 1; if more is true, it asks for the page after
        /// _sitePage.
        /// </summary>
        private void RunSiteSearch(bool more)
        {
            if (_siteLoading)
            {
                return;
            }

            _siteLoading = true;
            _siteSearched = true;
            _siteError = null;
            if (!more)
            {
                _siteResults.Clear();
                _sitePage = 0;
                // A new search returns the list to the top.
                _scrollY = 0f;
            }

            int page = _sitePage + 1;
            _host.StartCoroutine(Community.Search(_siteSearch, _siteSort, _siteCategory, page,
                (list, total, counts, err) =>
                {
                    // On an error, the results and page number stay as they were, so "Try again"
                    // or "Load more" asks for the same page again.
                    _siteLoading = false;
                    if (err != null)
                    {
                        _siteError = err;
                        return;
                    }

                    _sitePage = page;
                    _siteTotal = total;
                    // A reply without counts keeps the previous category counts for the chips.
                    if (counts != null)
                    {
                        _siteCounts = counts;
                    }

                    // A result whose Id is already in the list is skipped, so overlapping pages
                    // don't produce duplicate cards.
                    _siteResults.AddRange(list.Where(m => _siteResults.All(r => r.Id != m.Id)));
                    foreach (SiteMod m in list)
                    {
                        _cat.SetSiteInfo(m);
                    }

                    // Every returned mod is passed to _cat first, then the catalogue is refreshed
                    // once for the whole batch.
                    _cat.Refresh();
                }));
        }

        private void DrawSite(Rect r)
        {
            Lbl(new Rect(r.x, r.y, r.width, 36f * _s), "Browse mods", _h2);
            // The sum of the per-category counts. It feeds both the subtitle and the "All" chip,
            // and is 0 until a search has returned counts.
            int total = _siteCounts.Values.Sum();
            string sub = (total > 0 ? total + " mods" : "Mods") + " from " + Community.HostName +
                         "  ·  virus-scanned  ·  install right here";
            // Starts an account refresh whenever an account is stored but hasn't been checked yet.
            if (SiteAccount.Has && !SiteAccount.Checked)
            {
                _host.StartCoroutine(SiteAccount.Refresh());
            }

            // Who you are, and everything you'd want to reach for while browsing: refresh, your
            // uploads, and what the site has to say about your mods.
            float x = r.xMax;
            // The header buttons are placed from right to left, with x moving past each button
            // plus an 8-pixel gap. For example, at _s = 1 when signed in, the buttons end at
            // r.xMax - 664, which is where the subtitle's width stops, 12 pixels earlier.
            x -= 170f * _s;
            if (Btn(new Rect(x, r.y + 4f * _s, 170f * _s, 40f * _s), "Upload a mod", false))
            {
                OpenSiteSignedIn("/upload");
            }

            if (SiteAccount.Has)
            {
                x -= 218f * _s;
                if (Btn(new Rect(x, r.y + 4f * _s, 210f * _s, 40f * _s), Clip(SiteAccount.Name, 16) + "  ›",
                    false))
                {
                    OpenSiteSignedIn("/account");
                }

                string bell = SiteAccount.Notifications > 0
                    ? string.Format("Alerts ({0})", SiteAccount.Notifications)
                    : "Alerts";
                x -= 138f * _s;
                if (Btn(new Rect(x, r.y + 4f * _s, 130f * _s, 40f * _s), bell,
                    SiteAccount.Notifications > 0))
                {
                    OpenSiteSignedIn("/notifications");
                }
            }
            else
            {
                x -= 248f * _s;
                if (Btn(new Rect(x, r.y + 4f * _s, 240f * _s, 40f * _s),
                    SiteAccount.PairCode != null ? "Cancel sign-in" : "Sign in to the website", false))
                {
                    // While a pairing code is pending, the same button cancels it. A new sign-in
                    // doesn't start while SiteAccount reports Busy.
                    if (SiteAccount.PairCode != null)
                    {
                        SiteAccount.CancelSignIn();
                    }
                    else if (!SiteAccount.Busy)
                    {
                        SignInSite();
                    }
                }
            }

            x -= 138f * _s;
            // The button is still drawn while a search is loading, but a click on it is ignored
            // then.
            if (Btn(new Rect(x, r.y + 4f * _s, 130f * _s, 40f * _s),
                _siteLoading ? "Refreshing…" : "Refresh", false) && !_siteLoading)
            {
                // Clear the site's cached thumbnails too, so re-uploaded pictures show.
                Nexus.ClearThumbs(u =>
                    u.IndexOf(Community.HostName, StringComparison.OrdinalIgnoreCase) >= 0);
                RunSiteSearch(false);
                CheckUpdates();
                Toast("Refreshing " + Community.HostName + "…");
            }

            Lbl(new Rect(r.x, r.y + 34f * _s, x - r.x - 12f * _s, 22f * _s), sub, Tint(_small, CMuted));

            // Search row.
            float top = r.y + 70f * _s;
            float w = 118f * _s;
            // The search box takes whatever width is left after one sort button (w plus an 8-pixel
            // gap) per sort name and 118 pixels for the Search button. For example, a width of
            // 1200 with 3 sorts leaves 1200 - 378 - 118 = 704.
            Rect search = new Rect(r.x, top,
                r.width - Community.SortNames.Length * (w + 8f * _s) - 118f * _s, 42f * _s);
            Fill(search, CField, 11f * _s);
            // The box is a label with a fake caret that blinks every half second. It uses
            // unscaledTime so the caret keeps blinking when timeScale is 0.
            string cursor = Time.unscaledTime % 1f < 0.5f ? "|" : " ";
            Lbl(new Rect(search.x + 16f * _s, search.y, search.width - 56f * _s, search.height),
                _siteSearch.Length > 0 ? _siteSearch + cursor : "Search mods — just start typing",
                Tint(_body, _siteSearch.Length > 0 ? CText : CMuted));
            if (_siteSearch.Length > 0)
            {
                Rect clear = new Rect(search.xMax - 38f * _s, search.y + 7f * _s, 28f * _s, 28f * _s);
                Lbl(clear, "×", Center(_bold, clear.Contains(Event.current.mousePosition) ? CAccent : CMuted));
                if (Hit(clear))
                {
                    _siteSearch = "";
                    RunSiteSearch(false);
                }
            }

            // The button is drawn first, and then the pending _siteEnter flag is consumed, so
            // Enter and a click both run the same search.
            if (Btn(new Rect(search.xMax + 8f * _s, top, 102f * _s, 42f * _s),
                "Search", true) || _siteEnter)
            {
                _siteEnter = false;
                RunSiteSearch(false);
            }

            float sx = search.xMax + 118f * _s;
            for (int i = 0; i < Community.SortNames.Length; i++)
            {
                // Clicking the sort that is already selected doesn't search again.
                if (Btn(new Rect(sx, top, w, 42f * _s), Community.SortNames[i],
                    false, _siteSort == i) && _siteSort != i)
                {
                    _siteSort = i;
                    RunSiteSearch(false);
                }

                sx += w + 8f * _s;
            }

            // Category chips, one per kind of mod, with live counts.
            top += 54f * _s;
            // null stands for "All" and comes first. The categories follow Categories.Order and
            // show only those with a positive count, plus the selected one even at zero, so the
            // active filter stays visible. The && binds before the ||.
            List<string> cats = new List<string> { null };
            cats.AddRange(Categories.Order.Where(c => _siteCounts.TryGetValue(c, out int n) && n > 0
                                                      || c == _siteCategory));
            float cx = r.x;
            foreach (string cat in cats)
            {
                string label = cat == null
                    ? "All (" + total + ")"
                    : cat + " (" + (_siteCounts.TryGetValue(cat, out int n) ? n : 0) + ")";
                float cw = _smallBold.CalcSize(Lang.C(label)).x + 30f * _s;
                // The chips don't wrap, so any chip that would pass the right edge is dropped,
                // along with all the chips after it.
                if (cx + cw > r.xMax)
                {
                    break;
                }

                Rect cr = new Rect(cx, top, cw, 32f * _s);
                bool on = _siteCategory == cat;
                bool over = cr.Contains(Event.current.mousePosition);
                Fill(cr, on ? CAccent : over ? CEdge : CLine, 16f * _s);
                Lbl(cr, label, Center(_smallBold, on ? CInk : CText));
                if (Hit(cr) && !on)
                {
                    _siteCategory = cat;
                    RunSiteSearch(false);
                }

                cx += cw + 8f * _s;
            }

            top += 46f * _s;

            // The sign-in nudge shows before you browse if you've never declined it, when asked for
            // again, or while a sign-in is waiting on the browser.
            if (!SiteAccount.Has && (!SiteAccount.Declined || _siteAskAccount || SiteAccount.PairCode != null))
            {
                Rect nudge = new Rect(r.x, top, r.width, 92f * _s);
                Fill(nudge, Alpha(CAccent, 0.12f), 12f * _s);
                bool waiting = SiteAccount.PairCode != null;
                Lbl(new Rect(nudge.x + 18f * _s, nudge.y + 10f * _s, nudge.width - 420f * _s, 28f * _s),
                    waiting ? "Finish signing in in your browser" : "Sign in to your " + Community.HostName + " account?",
                    Tint(_bold, CAccent));
                Lbl(new Rect(nudge.x + 18f * _s, nudge.y + 38f * _s, nudge.width - 420f * _s, 48f * _s),
                    waiting
                        ? "Log in, or make a free account, then press Connect on the page. The menu picks it up by itself."
                        : "The website opens in your browser: log in, or make a free account there. Then mods you install here count as yours, the site tells you when they update, and you can endorse mods from the game.",
                    _wrapSmall);
                if (waiting)
                {
                    if (Btn(new Rect(nudge.xMax - 392f * _s, nudge.y + 24f * _s, 236f * _s, 44f * _s), "Cancel"))
                    {
                        SiteAccount.CancelSignIn();
                    }
                }
                else
                {
                    if (Btn(new Rect(nudge.xMax - 392f * _s, nudge.y + 24f * _s, 236f * _s, 44f * _s),
                        "Sign in", true) && !SiteAccount.Busy)
                    {
                        SignInSite();
                    }

                    if (Btn(new Rect(nudge.xMax - 146f * _s, nudge.y + 24f * _s, 128f * _s, 44f * _s), "Not now"))
                    {
                        SiteAccount.Decline();
                        _siteAskAccount = false;
                    }
                }

                top += 104f * _s;
            }

            if (Community.Busy != 0)
            {
                Rect prog = new Rect(r.x, top, r.width, 44f * _s);
                Fill(prog, CField, 11f * _s);
                // Busy is nonzero while an install is running. The bar keeps a minimum width of 22
                // so its rounded ends still show at 0%.
                Fill(new Rect(prog.x, prog.y, Mathf.Max(22f * _s, prog.width * Mathf.Clamp01(Community.Progress)), prog.height),
                    Alpha(CAccent, 0.35f), 11f * _s);
                Lbl(new Rect(prog.x + 16f * _s, prog.y, prog.width - 32f * _s, prog.height),
                    Community.Status + string.Format("  {0:0}%", Community.Progress * 100f), Tint(_smallBold, CText));
                top += 56f * _s;
            }

            Rect area = new Rect(r.x, top, r.width, r.yMax - top);
            // An error takes the place of the whole results area, and the return skips the grid.
            if (_siteError != null)
            {
                Lbl(new Rect(area.x, area.y, area.width, 60f * _s), _siteError, Tint(_wrap, CBad));
                if (Btn(new Rect(area.x, area.y + 64f * _s, 140f * _s, 40f * _s), "Try again", true))
                {
                    RunSiteSearch(false);
                }

                if (Btn(new Rect(area.x + 150f * _s, area.y + 64f * _s, 220f * _s, 40f * _s),
                    "Open the website", false))
                {
                    Application.OpenURL(Community.Site);
                }

                return;
            }

            // The empty message depends on the state: loading comes first, then a filtered search
            // that found nothing, and otherwise a site that has no mods yet.
            if (_siteResults.Count == 0)
            {
                Lbl(new Rect(area.x, area.y, area.width, 40f * _s),
                    _siteLoading ? "Loading mods…"
                    : _siteSearch.Length > 0 || _siteCategory != null ? "No mods found."
                    : "No mods on " + Community.HostName + " yet. Be the first to upload one!",
                    Tint(_body, CMuted));
                return;
            }

            // The grid uses three columns once the area is wider than 1300 scaled pixels, and two
            // otherwise. For example, a width of 1000 at _s = 1 gives 2 columns of (1000 - 18 -
            // 14) / 2 = 484. The row count rounds up.
            int cols = area.width > 1300f * _s ? 3 : 2;
            float gw = (area.width - 18f * _s - (cols - 1) * 14f * _s) / cols;
            float ch = 178f * _s;
            int rows = (_siteResults.Count + cols - 1) / cols;
            bool more = _siteResults.Count < _siteTotal;
            // The content height includes 64 extra pixels for the "Load more" button whenever more
            // results exist than are listed.
            Rect view = BeginScroll(area, rows * (ch + 14f * _s) + (more ? 64f * _s : 0f));
            for (int i = 0; i < _siteResults.Count; i++)
            {
                Rect card = new Rect(i % cols * (gw + 14f * _s), view.y + i / cols * (ch + 14f * _s), gw, ch);
                // Cards lying more than 50 unscaled pixels outside the 0 to area.height band are
                // skipped, so only the cards near the visible part are drawn.
                if (card.yMax < -50f || card.y > area.height + 50f)
                {
                    continue;
                }

                SiteCard(card, _siteResults[i]);
            }

            // "Load more" only appears while the list holds fewer mods than the total the site
            // reported.
            if (more && Btn(new Rect((view.width - 220f * _s) / 2f, view.y + rows * (ch + 14f * _s) + 10f * _s,
                220f * _s, 42f * _s), _siteLoading ? "Loading…" : "Load more"))
            {
                RunSiteSearch(true);
            }

            EndScroll();
        }

        private void SiteInstallButton(Rect r, SiteMod m)
        {
            // The checks run in order: an install of this mod in progress, then a staged update,
            // then an older installed version, which offers Update, then installed, and finally
            // Install. For example, a SiteVersionId of 41 against a VersionId of 42 shows Update.
            ModEntry have = _cat.SiteEntry(m.Id);
            if (Community.Busy == m.Id)
            {
                StatusText(r, string.Format("Installing… {0:0}%", Community.Progress * 100f), CAccent);
            }
            else if (have != null && have.UpdateStaged)
            {
                StatusText(r, have.LiveLater ? "Press Reload to finish" : "Restart to finish", CWarn);
            }
            else if (have != null && have.SiteVersionId < m.VersionId)
            {
                if (Btn(r, "Update", true))
                {
                    InstallFromSite(m.Id, 0, m.Name, null);
                }
            }
            else if (have != null)
            {
                StatusText(r, "Installed", CGood);
            }
            else if (Btn(r, "Install", true))
            {
                InstallFromSite(m.Id, 0, m.Name, null);
            }
        }

        private void SiteCard(Rect r, SiteMod m)
        {
            bool over = r.Contains(Event.current.mousePosition);
            Fill(r, over ? Lighten(CCard, 0.03f) : CCard, 14f * _s);
            // The picture is as tall as the card minus 12 pixels at the top and bottom.
            float pic = r.height - 24f * _s;
            // A card picture gets a square frame, a plain thumbnail a wider 16:9 one.
            bool shot = m.Card.Length > 0;
            // For example, a 178-pixel card gives pic = 154, and a thumbnail 154 × 16/9 ≈ 274 wide
            // is capped at 42% of the card's width, about 203 on a 484-wide card.
            Rect icon = new Rect(r.x + 12f * _s, r.y + 12f * _s, shot ? pic : Mathf.Min(pic * 16f / 9f, r.width * 0.42f), pic);
            Fill(icon, CRow, 10f * _s);
            string url = shot ? m.Card : m.Thumb;
            Texture2D thumb = Nexus.Thumb(_host, url);
            if (thumb != null)
            {
                // Fill the frame, cropping what overflows, with corners rounded to match it.
                GUI.DrawTexture(icon, thumb, ScaleMode.ScaleAndCrop, true, 0f, Color.white, 0f, 10f * _s);
            }
            else
            {
                // A missing URL shows "No picture", while a URL whose texture isn't available yet
                // shows "…".
                Lbl(icon, string.IsNullOrEmpty(url) ? "No picture" : "…", Center(_small, CMuted));
            }

            float tx = icon.xMax + 16f * _s;
            float tw = r.xMax - tx - 14f * _s;
            Lbl(new Rect(tx, r.y + 10f * _s, tw, 28f * _s), m.Name, _bold);
            Lbl(new Rect(tx, r.y + 38f * _s, tw, 22f * _s),
                m.Category + "  ·  by " + m.Author + "  ·  v" + m.Version.TrimStart('v', 'V') + "  ·  " +
                Short(m.Downloads) + " downloads", Tint(_small, CMuted));
            Lbl(new Rect(tx, r.y + 64f * _s, tw, 54f * _s), Clip(m.Summary, 140), _wrapSmall);

            float by = r.yMax - 52f * _s;
            SiteInstallButton(new Rect(tx, by, 132f * _s, 40f * _s), m);
            if (Btn(new Rect(tx + 140f * _s, by, 108f * _s, 40f * _s), "Details"))
            {
                OpenSiteDetails(m);
            }

            // A click anywhere on the card also opens the mod's details.
            if (Hit(r))
            {
                OpenSiteDetails(m);
            }
        }

        private void OpenSiteDetails(SiteMod m)
        {
            // Resets the tab and the viewer so each mod's page starts fresh, then asks for the
            // details.
            _siteDetailTab = 0;
            _siteViewer = -1;
            // Details gets its own scroll, so coming back lands where you left the list.
            _siteScroll = _scrollY;
            _scrollY = 0f;
            _siteDetails = null;
            _siteDetailsLoading = m.Id;
            _hasFocus = false;
            int id = m.Id;
            _host.StartCoroutine(Community.Details(id, (d, err) =>
            {
                // Only the answer for the mod still being awaited is used. Opening another mod, or
                // closing the details (which sets the id to 0), makes a late answer get dropped.
                if (_siteDetailsLoading != id)
                {
                    return;
                }

                _siteDetailsLoading = 0;
                _siteDetails = d;
                // A failed load shows the error and goes back to the list, restoring the list's
                // scroll position.
                if (d == null)
                {
                    Toast(err ?? "Couldn't load the mod's page.", false);
                    CloseSiteDetails();
                    return;
                }

                _cat.SetSiteInfo(d.Mod);
                _cat.Refresh();
            }));
        }

        private void CloseSiteDetails()
        {
            // Clearing the awaited id as well makes any details request still in flight get
            // ignored when it answers.
            _siteDetails = null;
            _siteDetailsLoading = 0;
            _scrollY = _siteScroll;
            _hasFocus = false;
        }

        // Description markup (headings, bullets, emphasis) reduced to plain lines for the panel.
        private static string PlainText(string s)
        {
            // Line endings are normalised and each line loses its leading whitespace. Headings
            // lose their # marks and become uppercase, and "- " or "* " bullets become a dot. For
            // example, "## Features" becomes "FEATURES" and "  - **Fast** load" becomes "•  Fast
            // load". Single-asterisk emphasis is left as it is.
            IEnumerable<string> lines = (s ?? "").Replace("\r\n", "\n").Split('\n').Select(l =>
            {
                string t = l.TrimStart();
                if (t.StartsWith("#"))
                {
                    t = t.TrimStart('#').Trim().ToUpperInvariant();
                }
                else if (t.StartsWith("- ") || t.StartsWith("* "))
                {
                    t = "•  " + t.Substring(2);
                }

                return t.Replace("**", "").Replace("`", "");
            });
            // A null input gives an empty string, and the final Trim removes blank lines at the
            // start and end.
            return string.Join("\n", lines.ToArray()).Trim();
        }
    }
}
