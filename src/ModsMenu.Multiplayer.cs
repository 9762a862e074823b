/*
 * Draws the Multiplayer and Activity pages of the mods menu, plus the toasts, buttons and
 * hand-made scroll areas they are built from. Multiplayer compares your mods with a pasted code
 * and with each lobby player, and offers installs for the gaps. Activity switches between a change
 * log, session errors and save backups, where a restore needs a second click. Every scroll area
 * uses the one `_scrollY` field, so views reset it when they switch content, and each
 * `BeginScroll` must be closed by `EndScroll`. During repaints `Hit` records each button's screen
 * rect in `_navNow`, and `FinishNav` later turns that list into the gamepad focus targets it
 * searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NomadModManager
{
    internal sealed partial class ModsMenu
    {
        /// <summary>
        /// Sizes in this file are multiplied by `_s`, so the layout scales as a whole. The pasted
        /// entry, if any, comes first, then every lobby player except yourself, and each gets one
        /// card in a scroll list.
        /// </summary>
        private void DrawMultiplayer(Rect r)
        {
            Lbl(new Rect(r.x, r.y, r.width, 36f * _s), "Multiplayer", _h2);
            Lbl(new Rect(r.x, r.y + 40f * _s, r.width * 0.8f, 50f * _s),
                "Playing together works best when everyone has the same mods. In a lobby, the players who have this menu are compared automatically. Or share a code.",
                Tint(_wrapSmall, CMuted));

            float y = r.y + 100f * _s;
            var mine = ModList.Mine(_cat);
            if (Btn(new Rect(r.x, y, 300f * _s, 44f * _s), "Copy my mods as a code", true))
            {
                GUIUtility.systemCopyBuffer = ModList.ToCode(mine);
                Toast($"Copied a code for your {mine.Count} mod(s). Paste it to your friends.", true);
            }
            if (Btn(new Rect(r.x + 310f * _s, y, 330f * _s, 44f * _s), "Compare with a copied code", false))
            {
                // `FromCode` returning null is the only thing that sets the error text, and a
                // successful paste clears it. The scroll is reset so the new list starts at the
                // top.
                _pasted = ModList.FromCode(GUIUtility.systemCopyBuffer);
                _pastedError = _pasted == null ? "There's no mod code on the clipboard. Copy the whole code your friend sent (it starts with NMM:), then try again." : null;
                _scrollY = 0;
            }
            // Clear only appears once a pasted list exists, and it drops the error along with it.
            if (_pasted != null && Btn(new Rect(r.x + 650f * _s, y, 120f * _s, 44f * _s), "Clear", false)) { _pasted = null; _pastedError = null; }
            y += 60f * _s;

            if (_pastedError != null)
            {
                Lbl(new Rect(r.x, y, r.width, 40f * _s), _pastedError, Tint(_wrapSmall, CWarn));
                y += 44f * _s;
            }

            // Everyone to compare with: whoever you pasted from, and everyone else in the lobby
            var people = new List<(string name, ModDiff diff, string note)>();
            // The pasted entry's diff is computed here on every draw, while lobby players come
            // with their diff already made in `p.Diff`.
            if (_pasted != null) people.Add(("From the code you copied", ModDiff.Of(mine, _pasted), null));
            // A player whose `Mods` is null gets a note, and the card then shows only that note
            // and no diff.
            foreach (var p in LobbyMods.Players.Where(p => !p.IsMe))
                people.Add((p.Name + (p.IsHost ? "  (host)" : ""), p.Diff,
                    p.Mods == null ? "Doesn't have the Mods menu, so their mods can't be compared. Share a code instead." : null));

            if (people.Count == 0)
            {
                // Error is checked first, so a broken lobby check is reported even while in a
                // lobby.
                string say = LobbyMods.Error != null ? "The lobby check isn't working with this version of the game. Share codes still work."
                    : LobbyMods.InLobby ? "You're in a lobby, but nobody else is here yet (or they haven't shared their mods)."
                    : "Host or join a game, and everyone's mods are compared here.";
                Lbl(new Rect(r.x, y, r.width, 60f * _s), say, Tint(_wrap, CMuted));
                return;
            }

            var view = new Rect(r.x, y, r.width, r.yMax - y);
            // Card heights are measured before drawing so the scroll content height is known in
            // advance. Width minus 18*_s matches the inner width `BeginScroll` returns. The total
            // adds a 10*_s gap per card, the same step `cy` takes below. For example, at _s = 1,
            // cards of 94 and 150 give 264.
            var heights = people.Select(c => DiffHeight(c.diff, c.note, view.width - 18f * _s)).ToList();
            var vr = BeginScroll(view, heights.Sum() + people.Count * 10f * _s);
            float cy = vr.y;
            for (int i = 0; i < people.Count; i++)
            {
                DiffCard(new Rect(0, cy, vr.width, heights[i]), people[i].name, people[i].diff, people[i].note);
                cy += heights[i] + 10f * _s;
            }
            EndScroll();
        }

        /// <summary>
        /// A mod with an empty name is shown by its id, so Id 42 reads "mod #42".
        /// </summary>
        private static string Names(IEnumerable<SharedMod> mods)
            => string.Join(", ", mods.Select(m => m.Name.Length > 0 ? m.Name : "mod #" + m.Id).ToArray());

        /// <summary>
        /// Must mirror `DiffCard`'s layout. A note, a missing diff or an identical list gives a
        /// fixed 94*_s card. Otherwise each line is measured at the width left beside the 280*_s
        /// button column, plus 18*_s spacing, plus 10*_s at the bottom.
        /// </summary>
        private float DiffHeight(ModDiff d, string note, float w)
        {
            float h = 64f * _s;
            if (note != null || d == null || d.Same) return h + 30f * _s;
            foreach (var (text, _) in DiffLines(d))
                h += _wrapSmall.CalcHeight(Lang.C(text), w - 280f * _s) + 18f * _s;
            return h + 10f * _s;
        }

        /// <summary>
        /// Kind 0 is mods only they have (gets an install button), 1 is version mismatches (gets an
        /// update button), 2 is mods only you have (muted, no button). Lines only appear for
        /// non-empty groups, always in this order.
        /// </summary>
        private static List<(string text, int kind)> DiffLines(ModDiff d)
        {
            var rows = new List<(string, int)>();
            if (d.TheyHave.Count > 0) rows.Add(("You don't have: " + Names(d.TheyHave), 0));
            if (d.Versions.Count > 0) rows.Add(("Other versions: " + string.Join(", ", d.Versions.Select(v => $"{v.you.Name} (you v{v.you.Version}, them v{v.them.Version})").ToArray()), 1));
            if (d.YouHave.Count > 0) rows.Add(("They don't have: " + Names(d.YouHave), 2));
            return rows;
        }

        private void DiffCard(Rect r, string title, ModDiff d, string note)
        {
            // Checks go in this order: a note wins over a diff, and a null diff means the list
            // hasn't arrived yet.
            Fill(r, r.Contains(Event.current.mousePosition) ? CCard : CRow, 12f * _s);
            Lbl(new Rect(r.x + 20f * _s, r.y + 12f * _s, r.width * 0.6f, 28f * _s), title, _bold);
            if (note != null) { Lbl(new Rect(r.x + 20f * _s, r.y + 44f * _s, r.width - 40f * _s, 40f * _s), note, Tint(_wrapSmall, CMuted)); return; }
            if (d == null) { Lbl(new Rect(r.x + 20f * _s, r.y + 44f * _s, r.width - 40f * _s, 30f * _s), "Waiting for their mod list…", Tint(_small, CMuted)); return; }

            if (d.Same)
            {
                StatusText(new Rect(r.x + 20f * _s, r.y + 46f * _s, 400f * _s, 24f * _s), "Same mods as you", CGood);
                return;
            }
            float y = r.y + 54f * _s;
            foreach (var (text, kind) in DiffLines(d))
            {
                // Measured exactly as in `DiffHeight`, so the rows fill the height reserved for
                // this card.
                float rowH = _wrapSmall.CalcHeight(Lang.C(text), r.width - 280f * _s);
                Lbl(new Rect(r.x + 20f * _s, y, r.width - 280f * _s, rowH + 4), text, Tint(_wrapSmall, kind == 2 ? CMuted : CWarn));
                var b = new Rect(r.xMax - 244f * _s, y - 4f * _s, 230f * _s, 38f * _s);
                if (kind == 0)
                {
                    // Only mods with a positive id are offered. If none qualify, no button is
                    // drawn for this line.
                    var ids = d.TheyHave.Where(m => m.Id > 0).Select(m => m.Id).ToList();
                    if (ids.Count > 0 && Btn(b, ids.Count == 1 ? "Install it" : $"Install these ({ids.Count})", true))
                        InstallMany(ids, $"{ids.Count} mod(s) to match {title}");
                }
                else if (kind == 1)
                {
                    // The id taken is your own copy's, from the `you` side of each version pair.
                    var ids = d.Versions.Where(v => v.you.Id > 0).Select(v => v.you.Id).ToList();
                    if (ids.Count > 0 && Btn(b, "Get the latest", false))
                        InstallMany(ids, $"{ids.Count} mod(s) on another version");
                }
                y += rowH + 18f * _s;
            }
        }

        // What happened, what went wrong, and rolling back a save
        private void DrawActivity(Rect r)
        {
            Lbl(new Rect(r.x, r.y, r.width, 36f * _s), "Activity", _h2);

            // The log, errors and backups are all re-read on every draw. The error badge counts
            // only entries whose level isn't "Warning".
            var errors = SessionErrors.Read();
            var backups = SaveBackups.List();
            var errCount = errors.Count(e => e.Level != "Warning");
            string[] tabs = { "What happened", errCount > 0 ? $"Errors this session ({errCount})" : "Errors this session", $"Save backups ({backups.Count})" };

            float x = r.x;
            for (int i = 0; i < tabs.Length; i++)
            {
                // Each tab is as wide as its bold text plus 40*_s padding. Clicking one also
                // resets the shared scroll.
                float w = _bold.CalcSize(Lang.C(tabs[i])).x + 40f * _s;
                if (Btn(new Rect(x, r.y + 48f * _s, w, 40f * _s), tabs[i], _activityView == i))
                { _activityView = i; _scrollY = 0; }
                x += w + 8f * _s;
            }

            // The content starts 104*_s down, below the heading and tab row. Any `_activityView`
            // other than 0 or 1 falls through to backups.
            var view = new Rect(r.x, r.y + 104f * _s, r.width, r.height - 104f * _s);
            if (_activityView == 0) { DrawHappened(view); return; }
            if (_activityView == 1) { DrawErrors(view, errors); return; }
            DrawBackups(view, backups);
        }

        private void DrawHappened(Rect view)
        {
            // At most 200 entries, each a fixed 40*_s row, so the content height needs no
            // measuring.
            var log = Activity.Recent(200);
            if (log.Count == 0) { Lbl(new Rect(view.x, view.y, view.width, 40f * _s), "Nothing yet. Installs, updates, switching mods on and off, profiles and setting changes made here show up in this list.", Tint(_wrap, CMuted)); return; }

            var vr = BeginScroll(view, log.Count * 40f * _s);
            float y = vr.y;
            DateTime? lastDay = null;
            foreach (var (t, what) in log)
            {
                // Only rows within one row of the visible band are drawn. `y` already includes the
                // -`_scrollY` offset from `BeginScroll`.
                if (y > -40f * _s && y < view.height + 40f * _s)
                {
                    // The date is shown only when the day differs from the previous row. For
                    // example, 23:50 and then 00:10 the next day gives "d MMM  00:10" on the
                    // second row.
                    Lbl(new Rect(0, y, 150f * _s, 40f * _s), (lastDay == t.Date ? "" : t.ToString("d MMM") + "  ") + t.ToString("HH:mm"), Tint(_small, CMuted));
                    Lbl(new Rect(160f * _s, y, vr.width - 170f * _s, 40f * _s), what, Tint(_small, CText));
                }
                // `lastDay` advances even for rows that aren't drawn, so the first visible row
                // after scrolling still gets the right date decision.
                lastDay = t.Date; y += 40f * _s;
            }
            EndScroll();
        }

        private void DrawErrors(Rect view, List<SessionErrors.Entry> errors)
        {
            if (errors.Count == 0) { StatusText(new Rect(view.x, view.y + 8f * _s, view.width, 26f * _s), "No errors or warnings since the game started.", CGood); return; }

            // Each error row is its wrapped text height plus 52*_s for the source line and
            // padding. The scroll view leaves 54*_s at the bottom for the log button.
            var hs = errors.Select(e => _wrapSmall.CalcHeight(Lang.C(e.Text), view.width - 60f * _s) + 52f * _s).ToList();
            var vr = BeginScroll(new Rect(view.x, view.y, view.width, view.height - 54f * _s), hs.Sum() + errors.Count * 8f * _s);
            float y = vr.y;
            for (int i = 0; i < errors.Count; i++)
            {
                var e = errors[i];
                var row = new Rect(0, y, vr.width, hs[i]);
                // Rows outside the view, plus a 20-unit margin, are skipped.
                if (row.yMax > -20f && row.y < view.height + 20f)
                {
                    Fill(row, CRow, 12f * _s);
                    var col = e.Level == "Warning" ? CWarn : CBad;
                    StatusText(new Rect(row.x + 18f * _s, row.y + 10f * _s, row.width - 40f * _s, 24f * _s),
                        e.Source + (e.Count > 1 ? $"  ·  {e.Count} times" : ""), col);
                    Lbl(new Rect(row.x + 18f * _s, row.y + 38f * _s, row.width - 40f * _s, row.height - 44f * _s), e.Text, Tint(_wrapSmall, CText));
                }
                y += hs[i] + 8f * _s;
            }
            EndScroll();

            if (Btn(new Rect(view.x, view.yMax - 44f * _s, 260f * _s, 42f * _s), "Open the full log", false))
                OpenFolder(StartupLog.LogPath);
        }

        private void DrawBackups(Rect view, List<SaveBackups.Backup> backups)
        {
            Lbl(new Rect(view.x, view.y, view.width - 290f * _s, 44f * _s), "Your saves are copied before this menu changes mods (once every few minutes, the last 10 kept).", Tint(_wrapSmall, CMuted));
            if (Btn(new Rect(view.xMax - 270f * _s, view.y, 270f * _s, 42f * _s), "Back up my saves now", true))
            {
                // `Create` returns null when there was nothing to copy, and the toast's colour
                // follows that.
                var b = SaveBackups.Create("by hand", automatic: false);
                Toast(b != null ? $"Backed up {b.Files} save file(s)." : "There were no saves to back up.", b != null);
            }
            float y = view.y + 58f * _s;
            if (backups.Count == 0) { Lbl(new Rect(view.x, y, view.width, 40f * _s), "No backups yet.", Tint(_body, CMuted)); return; }

            var vr = BeginScroll(new Rect(view.x, y, view.width, view.yMax - y), backups.Count * 78f * _s);
            float cy = vr.y;
            foreach (var b in backups)
            {
                var row = new Rect(0, cy, vr.width, 70f * _s);
                Fill(row, row.Contains(Event.current.mousePosition) ? CCard : CRow, 12f * _s);
                Lbl(new Rect(row.x + 20f * _s, row.y + 8f * _s, row.width * 0.6f, 28f * _s), b.Time.ToString("d MMM yyyy  HH:mm"), _bold);
                Lbl(new Rect(row.x + 20f * _s, row.y + 38f * _s, row.width * 0.6f, 24f * _s), (b.Reason.Length > 0 ? b.Reason + "  ·  " : "") + $"{b.Files} file(s), {b.Size / 1024} KB", Tint(_small, CMuted));

                // A restore takes two clicks. The first arms this backup, keyed by its `Dir`, for
                // 3 seconds of unscaled time. A second click inside that window restores it.
                // Arming another row replaces the armed one.
                bool confirming = _confirmRestore == b.Dir && Time.unscaledTime < _confirmUntil;
                var bRestore = new Rect(row.xMax - 14f * _s - 150f * _s, row.y + 15f * _s, 150f * _s, 40f * _s);
                if (Btn(bRestore, confirming ? "Sure?" : "Restore", confirming))
                {
                    // Nothing is armed or restored while a save is open, only at the main menu.
                    if (!_host.AtMainMenu) Toast("Go back to the main menu first: the game has a save open.", false);
                    else if (!confirming) { _confirmRestore = b.Dir; _confirmUntil = Time.unscaledTime + 3f; }
                    else
                    {
                        // Disarmed before restoring, so a failed restore needs two fresh clicks.
                        _confirmRestore = null;
                        var err = SaveBackups.Restore(b);
                        Toast(err == null ? "Restored. Your saves from before were backed up too." : "Couldn't restore: " + err, err == null);
                    }
                }
                if (Btn(new Rect(bRestore.x - 108f * _s, bRestore.y, 100f * _s, 40f * _s), "Folder", false))
                    OpenFolder(b.Dir);
                cy += 78f * _s;
            }
            EndScroll();
        }

        // Confirmations and errors, so they're seen without opening the errors tab
        private void DrawToasts()
        {
            // Expired toasts are dropped by unscaled time, so they still time out while the game
            // is paused.
            _toasts.RemoveAll(t => Time.unscaledTime > t.until);
            if (_toasts.Count == 0) return;
            Styles();
            float y = Screen.height - 36f * _s;
            // Stacking starts near the bottom of the screen and moves up 58*_s per toast. The
            // list's last entry is drawn lowest.
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                var (text, good, until) = _toasts[i];
                // Width follows the text, capped at the screen width minus 40.
                float w = Mathf.Min(_body.CalcSize(Lang.C(text)).x + 56f * _s, Screen.width - 40);
                var b = new Rect((Screen.width - w) / 2f, y - 52f * _s, w, 48f * _s);
                // Opacity ramps down over the final 0.4 s: 0.2 s left gives a fade of 0.5.
                float fade = Mathf.Clamp01((until - Time.unscaledTime) / 0.4f);
                Fill(b, Alpha(CPanel, 0.96f * fade), 14f * _s);
                Fill(new Rect(b.x + 14f * _s, b.y + 17f * _s, 14f * _s, 14f * _s), Alpha(good ? CGood : CWarn, fade), 7f * _s);
                Lbl(new Rect(b.x + 40f * _s, b.y, b.width - 50f * _s, b.height), text, Tint(_body, Alpha(CText, fade)));
                y -= 58f * _s;
            }
        }

        // A scroll area with our own bar, scrolled by hand
        private Rect BeginScroll(Rect view, float contentH)
        {
            // `max` is how far the content overflows the view, and it is 0 when everything fits.
            // Each wheel notch unit moves 24*_s.
            float max = Mathf.Max(0, contentH - view.height);
            var evt = Event.current;
            if (evt.type == EventType.ScrollWheel && view.Contains(evt.mousePosition))
            { _scrollY += evt.delta.y * 24f * _s; evt.Use(); }

            var track = new Rect(view.xMax - 8f * _s, view.y, 8f * _s, view.height);
            if (max > 0)
            {
                // The handle is sized by the visible fraction with a minimum of 44*_s: a 400 view
                // over 1600 of content gives 100.
                float handle = Mathf.Max(44f * _s, view.height * view.height / contentH);
                // A press within 6*_s of the track starts a drag, and any mouse-up ends it.
                if (evt.type == EventType.MouseDown) { if (Grow(track, 6f * _s).Contains(evt.mousePosition)) _dragBar = true; }
                if (evt.type == EventType.MouseUp) _dragBar = false;
                // While dragging, the handle is centred on the pointer, and its position across
                // the free track length (height minus handle) is scaled to 0..max. This also runs
                // on MouseDown, so a click on the track jumps there.
                if (_dragBar && (evt.type == EventType.MouseDrag || evt.type == EventType.MouseDown)) { _scrollY = (evt.mousePosition.y - view.y - handle / 2) / (view.height - handle) * max; evt.Use(); }
                // Clamped after the wheel and the drag, so the scroll never leaves 0..max.
                _scrollY = Mathf.Clamp(_scrollY, 0, max);
                Fill(track, CField, 4f * _s);
                Fill(new Rect(track.x, view.y + (view.height - handle) * (_scrollY / max), track.width, handle), _dragBar ? CAccent : CEdge, 4f * _s);
            }
            else _scrollY = 0;

            // Rows are drawn at y - _scrollY, so callers can skip anything off the edge.
            var inner = new Rect(view.x, view.y, view.width - 18f * _s, view.height);
            // The view in screen space is kept so `Hit` can record which area clips each control.
            _curView = new Rect(GUIUtility.GUIToScreenPoint(inner.position), inner.size);
            _inScroll = true;
            GUI.BeginGroup(inner, GUIContent.none, GUIStyle.none);
            // The returned rect is in group coordinates, shifted up by the scroll amount. Callers
            // add row offsets to its `y`.
            return new Rect(0, -_scrollY, view.width - 18f * _s, contentH);
        }

        /// <summary>
        /// Closes the group from `BeginScroll` and marks later controls as outside any scroll area.
        /// </summary>
        private void EndScroll() { GUI.EndGroup(); _inScroll = false; }

        // GUI.Button, but with rectangles in screen coordinates so navigation can use any group's
        private bool Hit(Rect r)
        {
            // Recording only on Repaint adds each drawn control once per repaint pass, however
            // many other events the GUI processes.
            if (Event.current.type == EventType.Repaint)
            {
                var s = new Rect(GUIUtility.GUIToScreenPoint(r.position), r.size);
                // What's clipped depends on which scroll view this sits inside, which isn't
                // known until the rect goes through GUIToScreenPoint like this.
                _navNow.Add((s, _inScroll ? _curView : new Rect(0, 0, Screen.width, Screen.height), _inScroll));
                // In pad mode the control matching the focus draws the ring. A pending activation
                // is consumed here, so only one control reports it.
                if (_padMode && _hasFocus && Near(s, _focus))
                {
                    Ring(r);
                    if (_navActivate) { _navActivate = false; return true; }
                }
            }
            // Mouse clicks still go through an invisible `GUI.Button` over the same rect.
            return GUI.Button(r, GUIContent.none, _invisible);
        }

        /// <summary>
        /// Matches within 3 units on x, y and width, and ignores height.
        /// </summary>
        private static bool Near(Rect a, Rect b) => Mathf.Abs(a.x - b.x) < 3 && Mathf.Abs(a.y - b.y) < 3 && Mathf.Abs(a.width - b.width) < 3;

        // A plain accent ring around the focused control.
        private void Ring(Rect r)
        {
            float t = 3f * _s;
            Fill(new Rect(r.x - t, r.y - t, r.width + 2 * t, t), CAccent, 0);
            Fill(new Rect(r.x - t, r.yMax, r.width + 2 * t, t), CAccent, 0);
            Fill(new Rect(r.x - t, r.y, t, r.height), CAccent, 0);
            Fill(new Rect(r.x + r.width, r.y, t, r.height), CAccent, 0);
        }

        /// <summary>
        /// Swaps the rects gathered during this repaint into `_navLast`, which all the searches
        /// below use.
        /// </summary>
        private void FinishNav()
        {
            _navLast = new List<(Rect r, Rect clip, bool clipped)>(_navNow);
            _navNow.Clear();
            // Outside pad mode, or with no controls, any pending move or press is dropped.
            if (!_padMode || _navLast.Count == 0) { _navActivate = false; _navDir = -1; return; }

            // Controls scrolled out of their view don't count as on-screen.
            var shown = _navLast.Where(n => !n.clipped || n.clip.Overlaps(n.r)).ToList();

            // The focus isn't on any control: move it to the nearest one, or pick a first one.
            if (!_hasFocus || !_navLast.Any(n => Near(n.r, _focus)))
            {
                // Visible controls are preferred. A lost focus jumps to the control nearest its
                // old centre. With no focus at all, it picks the top-most, then left-most control,
                // and puts anything in the left 30% of the screen after the rest.
                var placed = shown.Count > 0 ? shown : _navLast;
                Vector2 c = _hasFocus ? _focus.center : new Vector2(0, 0);
                var pick = placed.OrderBy(n => (n.r.center - c).sqrMagnitude).First();
                if (!_hasFocus)
                    pick = placed.OrderBy(n => n.r.x < Screen.width * 0.3f ? 1 : 0)   // left-hand column last
                        .ThenBy(n => n.r.y).ThenBy(n => n.r.x).First();
                _focus = pick.r;
                _hasFocus = true;
            }

            // Directions are 0 up, 1 down, 2 left and anything else right. A candidate must lie at
            // least 4 units ahead. Score is distance ahead plus 2.5 times the sideways offset. For
            // example, going down, a control 100 ahead and in line scores 100, and beats one 40
            // ahead and 30 aside, which scores 115.
            if (_navDir >= 0)
            {
                Vector2 ctr = _focus.center;
                (Rect r, Rect clip, bool clipped)? best = null;
                float bestScore = float.MaxValue;
                foreach (var n in _navLast)
                {
                    if (Near(n.r, _focus)) continue;
                    Vector2 delta = n.r.center - ctr;
                    float dir, across;
                    switch (_navDir)
                    {
                        case 0: dir = -delta.y; across = Mathf.Abs(delta.x); break; // up
                        case 1: dir = delta.y; across = Mathf.Abs(delta.x); break;  // down
                        case 2: dir = -delta.x; across = Mathf.Abs(delta.y); break; // left
                        default: dir = delta.x; across = Mathf.Abs(delta.y); break; // right
                    }
                    if (dir < 4) continue;
                    float score = dir + across * 2.5f; // prefer ones in line, then nearest
                    if (score < bestScore) { bestScore = score; best = n; }
                }
                // Nothing that way: up/down scroll the page instead.
                if (best != null) _focus = best.Value.r;
                else if (_navDir == 1) _scrollY += 220f * _s;
                else if (_navDir == 0) _scrollY -= 220f * _s;
                // Each direction press is handled once.
                _navDir = -1;
            }

            // When the focused control sits in a scroll area within 8*_s of an edge, the area
            // scrolls so it ends up 16*_s inside. `_focus` moves by the same shift, because the
            // control will be drawn there next time. If nothing matches, the default entry has
            // `clipped` false and nothing scrolls.
            var at = _navLast.FirstOrDefault(n => Near(n.r, _focus));
            if (at.clipped)
            {
                float shift = 0;
                if (at.r.y < at.clip.y + 8f * _s) shift = at.r.y - at.clip.y - 16f * _s;
                else if (at.r.yMax > at.clip.yMax - 8f * _s) shift = at.r.yMax - at.clip.yMax + 16f * _s;
                if (Mathf.Abs(shift) > 0.5f) { _scrollY += shift; _focus.y -= shift; }
            }
            _navActivate = false;
        }

        /// <summary>
        /// Every label goes through `Lang.T` before drawing.
        /// </summary>
        private static void Lbl(Rect r, string text, GUIStyle style) => GUI.Label(r, Lang.T(text), style);

        /// <summary>
        /// Primary or active buttons use the accent colours and the others neutral ones. The
        /// pressed look comes from the Input System mouse state, not GUI events.
        /// </summary>
        private bool Btn(Rect r, string text, bool primary = false, bool active = false)
        {
            bool hover = r.Contains(Event.current.mousePosition);
            bool pressed = hover && MouseHeld();
            Color bg;
            Color fg;
            if (primary || active)
            {
                bg = pressed ? CWarn : hover ? CAccentHover : CAccent;
                fg = CInk;
            }
            else
            {
                bg = pressed ? CCard : hover ? CEdge : CLine;
                fg = CText;
            }
            Fill(r, bg, 11f * _s);
            Lbl(r, text, Center(_bold, fg));
            return Hit(r);
        }

        private static bool MouseHeld()
        {
            // No mouse device, or any exception from reading it, counts as not held.
            try { return Mouse.current?.leftButton.isPressed ?? false; }
            catch { return false; }
        }
    }
}
