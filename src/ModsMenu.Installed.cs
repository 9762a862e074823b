/*
 * Draws the Installed page of the mod menu and the per-mod settings page reached from it, rebuilt
 * on each GUI pass from Event.current and Time.unscaledTime. DrawInstalled filters and groups the
 * catalog's mods by author and sizes every row with RowHeight, which calls ProblemsOf for expanded
 * rows. It draws only the rows near the visible band, and its "Update all" button sends
 * community-site and Nexus updates down separate install paths. OpenSettings saves the list's
 * scroll position and loads one mod's ModSettings, which DrawSettings and SettingRow show and
 * edit. The editors keep their state in the _editing, _capturing and _dragging fields, and
 * CloseSettings clears that state and restores the scroll. Problem lists and "has settings"
 * answers are cached per mod Rel with an expiry time, so they are not recomputed on every pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace NomadModManager {

    internal sealed partial class ModsMenu {

        // ================= Installed =================

        private void DrawInstalled(Rect r) {
            // Every size and offset is multiplied by _s, so the whole layout scales as one; the
            // subtitle sits 34 units under the heading.
            Lbl(new Rect(r.x, r.y, r.width, 36 * _s), "Installed", _h2);
            Lbl(new Rect(r.x, r.y + 34 * _s, r.width, 22 * _s), "Mods in BepInEx\\plugins", Tint(_small, CMuted));

            // Toggle reports a click rather than the new state, so the stored value is flipped by
            // hand and the config is saved right away to make the choice persist.
            bool auto = _host.AutoStart.Value;
            if (Toggle(new Rect(r.xMax - 380 * _s, r.y + 8 * _s, 380 * _s, 30 * _s), auto,
                "Start new mods without a restart")) {
                _host.AutoStart.Value = !auto; _host.Config.Save();
            }

            // Search box + "Update all" button on one row.
            const float upW = 240f;
            float top = r.y + 70 * _s;

            // Only updates that can still act count: not already staged, with at least one of the
            // three ids to install from, and not on a mod queued for removal.
            var updates = _cat.Mods.Where(m => m.UpdateAvailable && !m.UpdateStaged && (m.NexusId > 0 || m.SiteId > 0 || m.AltSiteId > 0) && m.State != ModState.WillRemove).ToList();
            // The search box gives up room for the button only when there is something to update;
            // for example, width 1000 at _s 1 leaves 1000 − 250 = 750.
            float searchW = r.width - (updates.Count > 0 ? (upW + 10f) * _s : 0f);

            Rect fRect = new Rect(r.x, top, searchW, 42 * _s);
            Fill(fRect, CField, 11 * _s);
            // The caret is shown for the first half of each second of unscaled time, so it keeps
            // blinking even when the game's time scale is zero.
            string carF = Time.unscaledTime % 1f < 0.5f ? "|" : " ";
            Lbl(new Rect(fRect.x + 16 * _s, fRect.y, fRect.width - 56 * _s, fRect.height),
                _filter.Length > 0 ? _filter + carF : "Find an installed mod — just start typing", Tint(_body, _filter.Length > 0 ? CText : CMuted));

            // The clear cross appears only when there is text; it lights up under the mouse, and a
            // click empties the filter.
            if (_filter.Length > 0) {
                Rect clear = new Rect(fRect.xMax - 38 * _s, fRect.y + 7 * _s, 28 * _s, 28 * _s);
                Lbl(clear, "×", Center(_bold, clear.Contains(Event.current.mousePosition) ? CAccent : CMuted));
                if (Hit(clear)) _filter = "";
            }

            if (updates.Count > 0 && Btn(new Rect(fRect.xMax + 10 * _s, top, upW * _s, 42 * _s),
                string.Format("Update all ({0})", updates.Count), active: true)) {
                // Community-site updates install by id; a mod whose update comes under another id
                // gets its old copy removed once the new one is in. Nexus updates go separately.
                var altCopies = updates.Where(m => m.UpdateFrom == Community.HostName && m.SiteId == 0 && m.AltSiteId > 0).ToList();
                foreach (var old in altCopies) {
                    // The callback is keyed by the id that will actually be installed, so the old
                    // copy is removed only after that install finishes; each foreach iteration
                    // gets its own variable, so each callback removes its own mod.
                    _afterSiteInstall[old.AltSiteId] = () => RemoveOldCopy(old);
                }
                // SiteId is preferred and AltSiteId is the fallback; for example, SiteId 0 with
                // AltSiteId 42 installs 42, and a mod with neither is dropped.
                var siteIds = updates.Where(m => m.UpdateFrom == Community.HostName).Select(m => m.SiteId > 0 ? m.SiteId : m.AltSiteId).Where(id => id > 0).ToList();
                var nx   = updates.Where(m => m.UpdateFrom != Community.HostName && m.NexusId > 0).Select(m => m.NexusId).ToList();
                // Both batches can start from one click; a list that is empty simply starts
                // nothing.
                if (siteIds.Count > 0) InstallSiteMany(siteIds, "Updated");
                if (nx.Count > 0) InstallMany(nx, string.Format("{0} update(s)", nx.Count));
            }
            // Moves past the 42-unit search row and a 12-unit gap.
            top += 54 * _s;

            // --- A setup line (a real problem - e.g. Unity gutted and not yet restored:
            //     this isn't a per-mod conflict, so it surfaces here) ---
            string health = HealthBanner(out string fix, out Action action);
            if (health != null) {
                Rect b = new Rect(r.x, top, r.width, 62 * _s);
                Fill(b, Alpha(CWarn, 0.16f), 12 * _s);
                Lbl(new Rect(b.x + 18 * _s, b.y + 8 * _s, b.width - 290 * _s, b.height - 16 * _s), health, Tint(_wrapSmall, CText));
                // The button is drawn only when a fix label came back, and HealthBanner always
                // sets that label together with its action, so action is not null here.
                if (fix != null && Btn(new Rect(b.xMax - 262 * _s, b.y + 10 * _s, 248 * _s, 42 * _s), fix, true)) action();
                // The banner is 62 units tall, plus a 12-unit gap before the list.
                top += 74 * _s;
            }

            // --- Grouped by author, filtered by name or author ---
            var mods = _cat.Mods.Where(m =>
                _filter.Length == 0 ||
                m.Name.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                m.Author.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // Authors are grouped by their lower-cased name, so spellings that differ only in case
            // share one section, and an empty author falls under UnknownAuthor. AuthorName picks
            // the section's title from the group's spellings, and the title then orders the
            // groups, with UnknownAuthor last.
            var groups = mods.GroupBy(m => (m.Author.Length > 0 ? m.Author : ModCatalog.UnknownAuthor).ToLowerInvariant())
                .Select(g => (name: AuthorName(g.Select(m => m.Author).ToList()), mods: g.ToList()))
                .OrderBy(g => g.name == ModCatalog.UnknownAuthor ? 1 : 0)     // Unknown author's group goes last in this order
                .ThenBy(g => g.name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            Rect view = new Rect(r.x, top + 4 * _s, r.width, r.yMax - top - 4 * _s);
            // Heights are worked out once per pass and reused when drawing, so the scroll height
            // and the row positions agree.
            var rowH = mods.ToDictionary(m => m, m => RowHeight(m, view.width - 18 * _s));
            // Rows and their gaps, the section headers, and a little margin.
            float listH = rowH.Values.Sum() + mods.Count * 8 * _s + groups.Count * 44 * _s + 10 * _s /* +in-scroll margins */;
            // Content inside the scroll area is placed in the area's own coordinates, which is why
            // the empty-state labels sit at 0,0.
            Rect inner = BeginScroll(view, listH);

            float y = inner.y;

            // The two empty messages tell "nothing matches the filter" apart from "nothing
            // installed".
            if (mods.Count == 0) {
                if (_filter.Length > 0) {
                    Lbl(new Rect(0, 0, inner.width, 40 * _s), "No installed mod matches \"" + _filter + "\".", Tint(_body, CMuted));
                } else {
                    Lbl(new Rect(0, 0, inner.width, 40 * _s), "No mods yet. Find some under Browse mods.", Tint(_body, CMuted));
                }
            }

            foreach (var (name, gMods) in groups) {
                // Section draws the header and moves y on by reference, so the rows of each group
                // start below their header.
                Section(ref y, inner.width, name + "  (" + gMods.Count + ")");
                foreach (var m in gMods) {
                    float h = rowH[m];
                    // y is compared against the view's own height, so rows more than 40 units
                    // beyond either edge are neither drawn nor hit-tested, while y still advances
                    // past them and later rows keep their places.
                    if (y + h > -40 && y < view.height + 40) ModRow(new Rect(0, y, inner.width, h), m); // only draw/hit rows actually on-screen
                    y += h + 8 * _s;
                }
            }
            EndScroll();
        }

        /// <summary>The one game-wide problem that isn't any particular mod's fault but still wants feedback:
        /// Unity gutted and not yet restored. Conflicts and per-mod errors live on each row.</summary>
        private string HealthBanner(out string fix, out Action action) {
            // Both outputs start as null so that the no-problem path hands back nothing to draw or
            // call.
            fix = null; action = null;
            // The banner shows only while stripped Unity code was seen and the compatibility
            // package is not yet installed; once it is installed, the banner goes away.
            if (StartupLog.AnyStrippedUnity && !StartupLog.UnityCompatInstalled) {
                fix = "Open Check BepInEx"; action = OpenCheck;
                return "Some mods use Unity code that Nomad Drive's build left out. Unity Compatibility (in Nomad Mod Downloader > Check BepInEx) puts it back.";
            }
            return null;
        }

        private void OpenCheck() {
            // When ShowCheck reports false, GetDownloader is called instead of showing the toast.
            if (Downloader.ShowCheck()) Toast("Opened Nomad Mod Downloader: see Check BepInEx.", true);
            else GetDownloader();
        }

        /// <summary>The mod's startup problems and conflicts, cached for a few seconds.</summary>
        private List<StartupProblem> ProblemsOf(ModEntry m) {
            // An entry counts as valid only until its stored expiry time; after that the list is
            // rebuilt and the cache is overwritten.
            if (_problems.TryGetValue(m.Rel, out var hit) && Time.unscaledTime < hit.at) return hit.list;
            List<StartupProblem> probs;
            // The manager itself never lists problems, and a failing startup-log lookup becomes an
            // empty list, so the row still draws.
            try { probs = m.IsSelf ? new List<StartupProblem>() : StartupLog.For(m); }
            catch { probs = new List<StartupProblem>(); }

            // A mod that is running isn't blocked: only its errors and non-blocking notes count.
            if (m.State == ModState.Running || m.State == ModState.StartedNow)
                probs = probs.Where(p => !p.Blocking || p.Kind == ProblemKind.Error).ToList();

            // Conflicts are a note, not a problem: the same game code changed by two mods.
            if (!m.IsSelf && (m.State == ModState.Running || m.State == ModState.StartedNow)) {
                try {
                    // There is one note per other mod. The detail names at most four files and
                    // counts the rest; for example, six shared files read as four names and "and 2
                    // more".
                    foreach (var (other, files) in Conflicts.For(m, _cat.Mods)) {
                        probs.Add(new StartupProblem {
                            Kind = ProblemKind.Conflict, Plugin = m.Name, Other = other, Blocking = false,
                            Title = "Changes the same game code as " + other,
                            Detail = "Both change " + string.Join(", ", files.Take(4).ToArray()) + (files.Count > 4 ? string.Format(" and {0} more", files.Count - 4) : "")
                                + ". That's often fine; if something acts strangely, try with one of them switched off.",
                        });
                    }
                } catch {/* a conflict scan that fails is just no note */}
            }

            // The same list object is returned for three seconds, so RowHeight and the row drawing
            // see the same problems within that window.
            _problems[m.Rel] = (Time.unscaledTime + 3f, probs);
            return probs;
        }

        /// <summary>Whether this mod has any settings, cached for a few seconds.</summary>
        private bool HasSettings(ModEntry m) {
            // Same expiry scheme as ProblemsOf, with a five-second lifetime; an exception from
            // ModSettings.Has is cached as "no settings".
            if (_hasSettings.TryGetValue(m.Rel, out var hit) && Time.unscaledTime < hit.at) return hit.has;
            bool yes;
            try { yes = ModSettings.Has(m); } catch { yes = false; }
            _hasSettings[m.Rel] = (Time.unscaledTime + 5f, yes);
            return yes;
        }

        private float RowHeight(ModEntry m, float width) {
            // The base row, plus the problem notes when they are open.
            float h = 76f * _s;
            // Only expanded rows grow; they add the wrapped height of the text from ProblemText
            // (after Lang.C) at the row width minus 40, plus 18 of padding. An expanded row with
            // no problems stays at 76.
            if (_expanded.Contains(m.Rel)) {
                var probs = ProblemsOf(m);
                if (probs.Count > 0) h += _wrapSmall.CalcHeight(Lang.C(ProblemText(probs)), width - 40 * _s) + 18 * _s;
            }
            return h;
        }

        /// <summary>
        /// At most three problems, one line each, in the form "Title: Detail".
        /// </summary>
        private static string ProblemText(List<StartupProblem> probs) =>
            string.Join("\n", probs.Take(3).Select(p => p.Title + ": " + p.Detail).ToArray());

        // ================= Per-mod settings =================
        //
        // Lives under Installed. Reads and writes each mod's own config file through ModSettings.

        private void OpenSettings(ModEntry m) {
            // _scrollY is shared by both pages, so the list's offset is set aside here and the
            // settings page starts at the top.
            _installedScroll = _scrollY;    // the list's place, restored on the way back
            _scrollY = 0f;
            _hasFocus = false;
            _settingsFor = m;
            // On failure the list is empty rather than null, so DrawSettings shows its "no
            // settings" message instead of failing.
            try { _settings = ModSettings.For(m); }
            catch (Exception e) { _settings = new List<ModSettings>(); ModManagerPlugin.Log.LogWarning("Settings: " + e.Message); }
        }

        private void CloseSettings() {
            _settingsFor = null;
            _settingsFilter = "";
            // Drops every editor's state, so a half-finished edit, key capture or drag cannot
            // carry over to another mod's page.
            _settings = null; _editing = null; _capturing = null; _dragging = null;
            _scrollY = _installedScroll;
            _hasFocus = false;
            _hasSettings.Clear();           // a mod that just gained its config file should show it
        }

        private void DrawSettings(Rect r) {
            // The method returns right after closing, because _settings and _settingsFor are now
            // null and the rest of the method reads them.
            if (Btn(new Rect(r.x, r.y, 220 * _s, 40 * _s), "‹  Back to Installed")) { CloseSettings(); return; }

            ModEntry m = _settingsFor;
            Lbl(new Rect(r.x, r.y + 52 * _s, r.width, 36 * _s), m.Name + " settings", _h2);

            // All() is true on an empty list, so the count check keeps a mod with no config files
            // from being called live.
            bool live = _settings.Count > 0 && _settings.All(x => x.Live);
            Lbl(new Rect(r.x, r.y + 88 * _s, r.width - 240 * _s, 22 * _s), live
                ? "Changes are saved and used right away (some mods only read them when a game loads)."
                : "Changes are saved to the mod's config file and used the next time the mod starts.", Tint(_small, CMuted));

            var first = _settings.FirstOrDefault();
            // Opens the location of the first config file only; a mod with several files still
            // gets one button.
            if (first != null && Btn(new Rect(r.xMax - 220 * _s, r.y + 52 * _s, 220 * _s, 40 * _s), "Config file")) OpenFolder(first.File);

            // Pairs each changed item with the file that owns it, since a reset has to go through
            // that owner.
            var changed = _settings.SelectMany(ms => ms.Items.Where(it => !it.IsDefault).Select(it => (ms: ms, it: it))).ToList();
            if (changed.Count > 0) {
                // Reset takes two clicks within three seconds – confirmation without a popup.
                bool sure = _confirmReset && Time.unscaledTime < _confirmUntil;
                if (Btn(new Rect(r.xMax - 450 * _s, r.y + 52 * _s, 220 * _s, 40 * _s),
                        sure ? "Sure? Reset all" : string.Format("Reset all ({0})", changed.Count), active: sure))
                {
                    // The first click only arms the button for three seconds; if that time runs
                    // out, the label returns to the plain count.
                    if (!sure) { _confirmReset = true; _confirmUntil = Time.unscaledTime + 3f; }
                    else {
                        _confirmReset = false;
                        int skipped = 0;
                        // Reset returns null on success and a reason otherwise; for example, five
                        // changed with one refusal reports "Reset 4; 1 couldn't be changed."
                        foreach (var pair in changed)
                            if (pair.ms.Reset(pair.it) != null) skipped++;
                        Activity.Add(string.Format("Reset {0} setting(s) of {1}", changed.Count - skipped, m.Name));
                        Toast(skipped == 0
                            ? string.Format("Reset {0} setting(s) to their defaults.", changed.Count)
                            : string.Format("Reset {0}; {1} couldn't be changed.", changed.Count - skipped, skipped), ok: skipped == 0);
                    }
                }
            }

            // A box that finds them by key, description, or section.
            Rect f = new Rect(r.x, r.y + 120 * _s, r.width, 42 * _s);
            Fill(f, CField, 11 * _s);
            string carS = Time.unscaledTime % 1f < 0.5f ? "|" : " ";
            Lbl(new Rect(f.x + 16 * _s, f.y, f.width - 56 * _s, f.height),
                _settingsFilter.Length > 0 ? _settingsFilter + carS : "Find a setting — just start typing", Tint(_body, _settingsFilter.Length > 0 ? CText : CMuted));
            if (_settingsFilter.Length > 0) {
                Rect clear = new Rect(f.xMax - 38 * _s, f.y + 7 * _s, 28 * _s, 28 * _s);
                Lbl(clear, "×", Center(_bold, clear.Contains(Event.current.mousePosition) ? CAccent : CMuted));
                if (Hit(clear)) _settingsFilter = "";
            }

            // Everything, grouped by config file then section (a mod can have several files).
            var all = _settings.SelectMany(ms => ms.Items.Select(it => (ms: ms, it: it)))
                .Where(x => _settingsFilter.Length == 0 ||
                    (x.it.Key + " " + x.it.Description + " " + x.it.Section + " " + Pretty(x.it.Key)).IndexOf(_settingsFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            // The list above matches the filter, case-insensitively, against the key, description,
            // section and prettified key joined into one string.
            Rect viewS = new Rect(r.x, r.y + 174 * _s, r.width, r.height - 174 * _s);
            // An empty result caused by the filter and a mod that truly has no settings get
            // different messages, and both stop before any scroll area is opened.
            if (all.Count == 0 && _settingsFilter.Length > 0) {
                Lbl(new Rect(viewS.x, viewS.y, viewS.width, 40 * _s),
                    "No setting matches \"" + _settingsFilter + "\".", Tint(_body, CMuted));
                return;
            }
            if (all.Count == 0) {
                Lbl(new Rect(viewS.x, viewS.y, viewS.width, 60 * _s),
                    "This mod has no settings that BepInEx knows about. Some mods only create their config file after their first start.",
                    Tint(_wrap, CMuted));
                return;
            }
            // One header is counted per distinct file and section pair, because a header is drawn
            // whenever that pair changes. Each row takes a fixed 100 units: 92 for the row and 8
            // for the gap.
            int sections = all.Select(x => (x.ms.Guid, x.it.Section)).Distinct().Count();
            // With more than one config file, headers are prefixed with the file's title so that
            // equally named sections can be told apart.
            bool several = _settings.Count > 1;
            // Rows, section headers, and a little margin.
            Rect inner = BeginScroll(viewS, all.Count * 100 * _s + sections * 44 * _s + 10 * _s);
            float y = inner.y;
            string lastSection = null;
            foreach (var pair in all) {
                ModSettings ms = pair.ms; Setting it = pair.it;
                // The key joins Guid and section, so the same section name in two files still
                // starts a new header.
                string key = ms.Guid + "|" + it.Section;
                if (key != lastSection) {
                    Section(ref y, inner.width, (several ? ms.Title + "  ·  " : "") + it.Section);
                    lastSection = key;
                }
                Rect row = new Rect(0, y, inner.width, 92 * _s);
                // Rows more than 20 units outside the view are skipped, but y still advances past
                // them.
                if (row.yMax > -20 && row.y < viewS.height + 20) SettingRow(row, ms, it);
                y += 100 * _s;
            }
            EndScroll();
        }

        private void SettingRow(Rect r, ModSettings owner, Setting it) {
            // The row is highlighted while the mouse is over it.
            Fill(r, r.Contains(Event.current.mousePosition) ? CCard : CRow, 12 * _s);

            // The left 52% holds the name and description; the control fills what is left, after a
            // 30-unit gap.
            float half = r.width * 0.52f;
            Lbl(new Rect(r.x + 18 * _s, r.y + 8 * _s, half, 28 * _s), Pretty(it.Key), _bold);
            string desc = it.Description.Length > 0 ? it.Description : "(no description)";
            Lbl(new Rect(r.x + 18 * _s, r.y + 38 * _s, half, r.height - 44 * _s), Clip(desc, 170), _wrapSmall);

            float ctrlL = r.x + half + 30 * _s;
            float ctrlW = r.xMax - ctrlL - 16 * _s;
            float cy = r.y + (r.height - 42 * _s) / 2f;
            // Room for Reset, plus an 8-unit gap, is taken from the control only when the value
            // differs from its default.
            float resetW = it.IsDefault ? 0f : 92 * _s;
            Rect ctrl = new Rect(ctrlL, cy, ctrlW - resetW - (resetW > 0 ? 8 * _s : 0), 42 * _s);

            // While _capturing points at this setting, the row shows only a prompt in place of its
            // usual control.
            if (_capturing == it) {                                 // listening for a key
                Fill(ctrl, Alpha(CAccent, 0.25f), 11 * _s);
                Lbl(ctrl, "Press a key…  (Esc to cancel)", Center(_bold, CText));
            }

            else if (_editing == it) {                              // typing
                // While editing, the text field leaves room for the Save and Cancel buttons;
                // Cancel just drops the edit without writing anything.
                Fill(new Rect(ctrl.x, ctrl.y, ctrl.width - 190 * _s, ctrl.height), CField, 11 * _s);
                string car = Time.unscaledTime % 1f < 0.5f ? "|" : " ";
                string line = _editText + car;
                Lbl(new Rect(ctrl.x + 14 * _s, ctrl.y, ctrl.width - 214 * _s, ctrl.height), line, _body);
                if (Btn(new Rect(ctrl.xMax - 182 * _s, ctrl.y, 88 * _s, ctrl.height), "Save", active: true)) CommitEdit();
                if (Btn(new Rect(ctrl.xMax - 86 * _s, ctrl.y, 86 * _s, ctrl.height), "Cancel")) _editing = null;
            }

            else if (it.IsBool) {
                // Any value other than "true" in any case reads as Off, and a click writes the
                // opposite as lower-case text.
                bool on = string.Equals(it.Value, "true", StringComparison.OrdinalIgnoreCase);
                if (Toggle(ctrl, on, on ? "On" : "Off")) owner.Set(it, on ? "false" : "true");
            }

            else if (!it.IsKey && it.Options != null && it.Options.Count > 0) {  // a known list
                // A value not in the list is treated as index 0. With three options at index 0,
                // the back arrow gives (0 − 1 + 3) % 3 = 2 and forward gives 1, so both arrows
                // wrap around.
                int idx = Math.Max(0, it.Options.FindIndex(o => string.Equals(o, it.Value, StringComparison.OrdinalIgnoreCase)));
                if (Btn(new Rect(ctrl.x, ctrl.y, 48 * _s, ctrl.height), "‹")) owner.Set(it, it.Options[(idx - 1 + it.Options.Count) % it.Options.Count]);
                Fill(new Rect(ctrl.x + 54 * _s, ctrl.y, ctrl.width - 108 * _s, ctrl.height), CField, 11 * _s);
                Lbl(new Rect(ctrl.x + 54 * _s, ctrl.y, ctrl.width - 108 * _s, ctrl.height), Pretty(it.Value), Center(_body, CText));
                if (Btn(new Rect(ctrl.xMax - 48 * _s, ctrl.y, 48 * _s, ctrl.height), "›")) owner.Set(it, it.Options[(idx + 1) % it.Options.Count]);
            }

            else if (it.IsNumber) {
                // A value that cannot be parsed counts as 0; during a drag, the label and bar show
                // the drag value instead of the stored one.
                double cur = Setting.Num(it.Value) ?? 0, shown = (_dragging == it) ? _dragValue : cur;
                // The invariant culture keeps a point as the decimal separator, whatever the
                // system locale.
                if (Btn(new Rect(ctrl.x, ctrl.y, 48 * _s, ctrl.height), "−")) owner.Set(it, (cur - it.Step).ToString(CultureInfo.InvariantCulture));

                Rect bar = new Rect(ctrl.x + 54 * _s, ctrl.y, ctrl.width - 108 * _s, ctrl.height);
                Fill(bar, CField, 11 * _s);

                // A slider only where the range has both ends; an unbounded number keeps the − / +.
                if (it.Min.HasValue && it.Max.HasValue && it.Max > it.Min) {
                    // For example, Min 0, Max 10 and a value of 2.5 give 0.25 of the bar; the fill
                    // is at least 16 units wide, so it stays visible at the minimum.
                    float frac = (float)((shown - it.Min.Value) / (it.Max.Value - it.Min.Value));
                    Fill(new Rect(bar.x, bar.y, Mathf.Max(16 * _s, bar.width * Mathf.Clamp01(frac)), bar.height), Alpha(CAccent, 0.45f), 11 * _s);
                    var e = Event.current;
                    // The owner is kept next to the dragged setting so that the right file
                    // receives the value.
                    if (e.type == EventType.MouseDown && bar.Contains(e.mousePosition)) { _dragging = it; _draggingOwner = owner; }
                    // MouseDown also updates the value, so a click jumps straight to that spot;
                    // using the event stops other controls from handling it.
                    if (_dragging == it && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown)) {
                        float f = Mathf.Clamp01((e.mousePosition.x - bar.x) / bar.width);
                        _dragValue = it.Min.Value + f * (it.Max.Value - it.Min.Value);
                        // Integer settings snap while dragging, so the label never shows a
                        // fraction.
                        if (it.IsInteger) _dragValue = Math.Round(_dragValue);
                        e.Use();
                    }
                    // The value is written only on release; until then it lives in _dragValue.
                    if (_dragging == it && e.type == EventType.MouseUp) {
                        _dragging = null; owner.Set(it, _dragValue.ToString(CultureInfo.InvariantCulture)); e.Use();
                    }
                }
                Lbl(bar, Num(shown, it.IsInteger), Center(_bold, CText));

                if (Btn(new Rect(ctrl.xMax - 48 * _s, ctrl.y, 48 * _s, ctrl.height), "+")) owner.Set(it, (cur + it.Step).ToString(CultureInfo.InvariantCulture));
            }

            else if (it.IsKey) {                                    // a key bind: press to choose
                Fill(new Rect(ctrl.x, ctrl.y, ctrl.width - 128 * _s, ctrl.height), CField, 11 * _s);
                Lbl(new Rect(ctrl.x, ctrl.y, ctrl.width - 128 * _s, ctrl.height), it.Value.Length > 0 ? it.Value : "None", Center(_body, CText));
                // This only marks the setting as waiting for a key; the row then shows the capture
                // prompt instead.
                if (Btn(new Rect(ctrl.xMax - 120 * _s, ctrl.y, 120 * _s, ctrl.height), "Change")) { _capturing = it; _capturingOwner = owner; }
            }

            else {                                                  // text
                Fill(new Rect(ctrl.x, ctrl.y, ctrl.width - 108 * _s, ctrl.height), CField, 11 * _s);
                string show = it.Value.Length > 0 ? it.Value : "(empty)";
                Lbl(new Rect(ctrl.x + 14 * _s, ctrl.y, ctrl.width - 130 * _s, ctrl.height), show, Tint(_body, it.Value.Length > 0 ? CText : CMuted));
                // The edit starts from the current value, and the typed text is held in _editText
                // until Save.
                if (Btn(new Rect(ctrl.xMax - 100 * _s, ctrl.y, 100 * _s, ctrl.height), "Edit")) { _editing = it; _editingOwner = owner; _editText = it.Value; }
            }

            // Reset is hidden while this row is being edited or capturing a key, so it cannot be
            // used in the middle of either.
            if (resetW > 0 && _editing != it && _capturing != it &&
                Btn(new Rect(r.xMax - 16 * _s - resetW, cy, resetW, 42 * _s), "Reset"))
            {
                // A refusal comes back as a reason string and is shown as a failed toast; success
                // shows nothing.
                string why = owner.Reset(it);
                if (why != null) Toast(why, ok: false);
            }
        }

        /// <summary>Writes the typed text back to the setting; a refusal shows as a toast.</summary>
        private void CommitEdit() {
            if (_editing == null) return;
            // Set returns a reason when it refuses the text; editing ends either way, so refused
            // text is dropped.
            string why = _editingOwner.Set(_editing, _editText);
            if (why != null) Toast(Pretty(_editing.Key) + ": " + why, ok: false);
            _editing = null;
        }
    }
}
