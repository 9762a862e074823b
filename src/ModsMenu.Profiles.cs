/*
 * Draws and drives several parts of the mods menu: keybind capture, the Profiles page, the per-mod
 * row with its status chip and repair buttons, and the Changes page of work waiting for Reload or
 * restart. It is immediate-mode GUI, so each draw method runs every frame, lays out rectangles
 * scaled by _s, and acts on a button as soon as it reports a click, calling into the catalog _cat,
 * Profiles, SaveBackups and Downloader. Two-click confirmations share _confirmUntil, a
 * three-second window on Time.unscaledTime; profile deletion remembers the name in
 * _confirmProfile, mod removal the entry in _confirm. CaptureKey relies on _capturing and
 * _capturingOwner having been set before it runs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine;
using System;
using System.Globalization;
using System.Text;




namespace NomadModManager;

internal sealed partial class ModsMenu
{
    /// <summary>
    /// Runs while a binding is being captured and finishes on the first non-modifier key pressed
    /// this frame that has a legacy name, adding whichever Ctrl, Shift and Alt keys are held at
    /// that moment. If no such key was pressed, capture carries on into the next frame. Capture
    /// ends after one key whether or not Set accepts the value; Set's error text, if any, is shown
    /// as a toast.
    /// </summary>
    private void CaptureKey(Keyboard kb)
    {
        // Escape is checked before the key loop, so it cancels without writing anything and can
        // never itself be bound.
        if (kb.escapeKey.wasPressedThisFrame) { _capturing = null; return; }
        foreach (var c in kb.allKeys)
        {
            if (c == null || !c.wasPressedThisFrame) continue;
            var k = c.keyCode;
            // Modifiers are skipped so that pressing Shift alone does not end capture; they only
            // count as held extras. Meta keys are skipped as well but never added as extras.
            if (IsModifier(k)) continue;
            var name = KeyCodeName(k);
            // Keys with no legacy name are passed over and the loop tries the next pressed key.
            if (name == null) continue;
            var mods = new List<string>();
            if (kb.leftCtrlKey.isPressed) mods.Add("LeftControl");
            if (kb.rightCtrlKey.isPressed) mods.Add("RightControl");
            if (kb.leftShiftKey.isPressed) mods.Add("LeftShift");
            if (kb.rightShiftKey.isPressed) mods.Add("RightShift");
            if (kb.leftAltKey.isPressed) mods.Add("LeftAlt");
            if (kb.rightAltKey.isPressed) mods.Add("RightAlt");
            var s = _capturing!;
            // A "KeyCode" setting takes only the key name. Any other setting takes the key first
            // and then the modifiers in a fixed order, e.g. pressing 7 while holding left Ctrl and
            // right Shift gives "Alpha7 + LeftControl + RightShift".
            var value = s.TypeName == "KeyCode" ? name : string.Join(" + ", new[] { name }.Concat(mods));
            var err = _capturingOwner!.Set(s, value);
            if (err != null) Toast(err, false);
            _capturing = null; return;
        }
    }
    /// <summary>
    /// True for the Shift, Ctrl, Alt and Meta keys on both sides.
    /// </summary>
    private static bool IsModifier(Key k) =>
        k == Key.LeftShift || k == Key.RightShift || k == Key.LeftCtrl || k == Key.RightCtrl ||
        k == Key.LeftAlt || k == Key.RightAlt || k == Key.LeftMeta || k == Key.RightMeta;

    /// The name that turns up most often among those given; on a tie,
    /// the one with the fewest capital letters wins.
    private static string AuthorName(List<string> names)
    {
        // Only empty names are dropped here and duplicates are kept, because the vote counts
        // depend on them.
        var distinct = names.Where(n => n.Length > 0).ToList();
        // An empty list, or one holding only empty names, yields ModCatalog.UnknownAuthor.
        if (distinct.Count == 0) return ModCatalog.UnknownAuthor;
        // Example: ["Jo", "jo", "Jo", "jo", "Ann"] has "Jo" and "jo" tied at two each, and "jo"
        // wins with no capitals. On an exact tie, OrderBy is stable and GroupBy keeps first-seen
        // order, so the name seen first wins.
        return distinct.GroupBy(n => n).OrderByDescending(g => g.Count())
                       .ThenBy(g => g.Key.Count(char.IsUpper)).First().Key;
    }

    /// The legacy KeyCode name for an Input System key (Digit7 → Alpha7,
    /// NumpadEnter → KeypadEnter…), or null for keys that have none.
    internal static string? KeyCodeName(Key k)
    {
        // Works on the enum member's name as a string.
        var n = k.ToString();
        // Removes the five-letter "Digit" prefix, so Digit7 becomes Alpha7.
        if (n.StartsWith("Digit")) return "Alpha" + n.Substring(5);
        if (n.StartsWith("Numpad"))
        {
            // Whatever follows "Numpad" gets a "Keypad" prefix, so Numpad5 becomes Keypad5.
            var rest = n.Substring(6);
            return rest switch { "Enter" => "KeypadEnter", "Divide" => "KeypadDivide", "Multiply" => "KeypadMultiply",
                "Plus" => "KeypadPlus", "Minus" => "KeypadMinus", "Period" => "KeypadPeriod", "Equals" => "KeypadEquals",
                _ => "Keypad" + rest };
        }
        // A handful of names are renamed, the listed placeholder and OEM keys return null so
        // CaptureKey skips them, and every other name passes through unchanged, e.g. "Space" stays
        // "Space".
        return n switch
        {
            "Enter" => "Return",
            "Backquote" => "BackQuote",
            "Quote" => "Quote",
            "ContextMenu" => "Menu",
            "PrintScreen" => "Print",
            "IMESelected" or "None" or "OEM1" or "OEM2" or "OEM3" or "OEM4" or "OEM5" => null,
            _ => n,
        };
    }

    /// <summary>
    /// Turns an identifier into readable words. Each underscore becomes a space, and a space goes
    /// before an upper-case letter that follows a lower-case one, so "maxSpeed_limit" becomes "max
    /// Speed limit". Runs of capitals are not split: "HTTPServer" stays as it is. Null or empty
    /// input gives "".
    /// </summary>
    private static string Pretty(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var b = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '_') { b.Append(' '); continue; }
            if (i > 0 && char.IsUpper(c) && char.IsLower(s[i - 1])) b.Append(' ');
            b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>
    /// Formats numbers with '.' as the separator whatever the user's locale is.
    /// </summary>
    private static string Num(double v, bool integer)
    {
        // Magnitudes under 100 keep up to three decimals and larger ones keep one, with trailing
        // zeros dropped: 12.34567 gives "12.346", 123.456 gives "123.5", 2.0 gives "2".
        if (!integer) return v.ToString(Math.Abs(v) >= 100 ? "0.#" : "0.###", CultureInfo.InvariantCulture);
        // Math.Round defaults to round-half-to-even, so 2.5 gives "2" and 3.5 gives "4".
        return Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
    }

    private void DrawProfiles(Rect r)
    {
        Lbl(new Rect(r.x, r.y, r.width, 36 * _s), "Profiles", _h2);
        Lbl(new Rect(r.x, r.y + 40 * _s, r.width * .8f, 50 * _s),
            "Save which mods are on, then switch between sets in one go. Mods that aren't in a profile are switched off when you use it.",
            Tint(_wrapSmall, CMuted));

        // Everything below the heading and blurb starts from this cursor, which moves down one
        // 64-unit band after the save controls.
        var y = r.y + 100 * _s;
        if (_naming)
        {
            var field = new Rect(r.x, y, r.width - 380 * _s, 44 * _s);
            Fill(field, CField, 11 * _s);
            // The caret blinks every half second on unscaled time, so it keeps blinking while the
            // game's time scale is zero.
            var caret = Time.unscaledTime % 1f < .5f ? "|" : " ";
            // While the name is empty, a muted hint is shown in place of the text.
            Lbl(new Rect(field.x + 16 * _s, field.y, field.width - 30 * _s, field.height),
                _profileName.Length > 0 ? _profileName + caret : "Type a name, e.g. \"Vanilla+\" or \"Everything\"",
                Tint(_body, _profileName.Length > 0 ? CText : CMuted));
            // SaveProfile ignores a blank name, so the field stays open until a real name is given
            // or Cancel is pressed.
            if (Btn(new Rect(field.xMax + 10 * _s, y, 180 * _s, 44 * _s), "Save", true)) SaveProfile();
            if (Btn(new Rect(field.xMax + 198 * _s, y, 170 * _s, 44 * _s), "Cancel")) _naming = false;
        }
        else if (Btn(new Rect(r.x, y, 300 * _s, 44 * _s), "Save what's on now…", true))
        {
            _naming = true;
            // The suggested name counts existing profiles, e.g. with two saved it offers "Profile
            // 3".
            _profileName = "Profile " + (Profiles.Load().Count + 1);
        }
        y += 64 * _s;

        // Reloaded and sorted by name, ignoring case, on every frame, so saves, updates and
        // deletes show up straight away.
        var list = Profiles.Load().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0)
        {
            Lbl(new Rect(r.x, y, r.width, 40 * _s), "No profiles yet.", Tint(_body, CMuted));
            return;
        }

        var view = new Rect(r.x, y, r.width, r.yMax - y);
        // Each row reserves 84 units: a 76-unit card plus an 8-unit gap.
        var content = BeginScroll(view, list.Count * 84 * _s);
        var yy = content.y;
        foreach (var p in list)
        {
            var row = new Rect(0, yy, content.width, 76 * _s);
            Fill(row, row.Contains(Event.current.mousePosition) ? CCard : CRow, 12 * _s);
            // Counts the profile's entries whose path matches an installed mod, ignoring case; the
            // shortfall is shown as "not installed".
            var installed = p.On.Count(x => _cat.Mods.Any(m => m.Rel.Equals(x.Rel, StringComparison.OrdinalIgnoreCase)));
            var same = MatchesNow(p);
            Lbl(new Rect(row.x + 20 * _s, row.y + 10 * _s, row.width * .5f, 28 * _s), p.Name, _bold);
            Lbl(new Rect(row.x + 20 * _s, row.y + 42 * _s, row.width * .6f, 24 * _s),
                $"{p.On.Count} mod(s) on" + (installed < p.On.Count ? $"  ·  {p.On.Count - installed} not installed" : "")
                + $"  ·  saved {p.Saved:d MMM}"
                + (same ? "  ·  in use" : ""),
                Tint(_small, same ? CGood : CMuted));

            var bx = row.xMax - 14 * _s;
            var py = row.y + (row.height - 40 * _s) / 2;
            // Places buttons from the right edge leftwards: each call moves bx left by the button
            // width, then by an 8-unit gap. The call order therefore sets the layout: Delete sits
            // rightmost, then Update, then Use.
            bool B(string text, bool primary, float w)
            {
                bx -= w * _s; var p2 = Btn(new Rect(bx, py, w * _s, 40 * _s), text, primary); bx -= 8 * _s; return p2;
            }
            // The first Delete click arms the confirmation for this name for three seconds, and a
            // second click inside that window deletes. After the window closes, the label goes
            // back to "Delete".
            var confirming = _confirmProfile == p.Name && Time.unscaledTime < _confirmUntil;
            if (B(confirming ? "Sure?" : "Delete", confirming, 100)) { if (confirming) { Profiles.Delete(p.Name); _confirmProfile = null; } else { _confirmProfile = p.Name; _confirmUntil = Time.unscaledTime + 3f; } }
            // Overwrites the profile with whatever is switched on now, keeping its name.
            if (B("Update", false, 100)) { Profiles.Capture(p.Name, _cat); Toast("Saved what's on now as \"" + p.Name + "\".", true); }
            // A profile that already matches gets no Use button.
            if (!same && B("Use", true, 90)) UseProfile(p);
            yy += 84 * _s;
        }
        EndScroll();
    }

    private bool MatchesNow(Profile p)
    {
        // Compares profile entries with the catalog by path, ignoring case. The menu itself and
        // mods in the Library state are left out.
        var want = new HashSet<string>(p.On.Select(x => x.Rel), StringComparer.OrdinalIgnoreCase);
        // True only when every remaining mod is on exactly when the profile lists it. Profile
        // entries for mods that aren't installed don't affect the result.
        return _cat.Mods.Where(m => !m.IsSelf && m.State != ModState.Library)
            .All(m => Profiles.IsOn(m) == want.Contains(m.Rel));
    }

    private void SaveProfile()
    {
        // Surrounding spaces are trimmed; a name that is empty after trimming saves nothing and
        // keeps the naming field open.
        var name = _profileName.Trim();
        if (name.Length == 0) return;
        var p = Profiles.Capture(name, _cat);
        _naming = false;
        Toast($"Saved \"{p.Name}\" ({p.On.Count} mod(s) on).", true);
    }

    private void UseProfile(Profile p)
    {
        // The backup is taken before Apply changes anything.
        SaveBackups.Create("before using the profile \"" + p.Name + "\"", announce: true);
        Activity.Add("Used the profile \"" + p.Name + "\"");
        var (changed, missing) = Profiles.Apply(p, _cat);
        // Refreshed before the toast so that ReloadItems and RestartItems describe the state after
        // the switch.
        _cat.Refresh();
        // Zero changes means the profile was already in effect. Otherwise a hint to press Reload
        // takes precedence over the restart hint.
        Toast(changed == 0 ? "\"" + p.Name + "\" was already in use."
            : "Switched to \"" + p.Name + "\"" + (_cat.ReloadItems > 0 ? " — press Reload to apply." : _cat.RestartItems > 0 ? " — some changes apply when you restart." : "."), true);
        // Only missing mods with a positive NexusId are offered for install; the rest are left
        // out.
        var missingIds = missing.Where(x => x.NexusId > 0).Select(x => x.NexusId).ToList();
        if (missingIds.Count > 0) InstallMany(missingIds,
            $"{missingIds.Count} mod(s) from \"{p.Name}\" that aren't installed");
    }

    /// <summary>
    /// An empty list does nothing, not even a backup. With one id, or when the downloader can't
    /// queue, only the first mod is opened, and a toast says so when there were more. Otherwise all
    /// ids are sent at once, and a failed send falls back to GetDownloader.
    /// </summary>
    private void InstallMany(List<int> ids, string what)
    {
        if (ids.Count == 0) return;
        SaveBackups.Create("before installing " + what, announce: true);
        Activity.Add("Sent " + what + " to Nomad Mod Downloader");
        if (ids.Count == 1 || !Downloader.CanQueue)
        {
            InstallFromNexus(ids[0]);
            if (ids.Count > 1) Toast("Update Nomad Mod Downloader to " + Downloader.QueueVersion + " to send all " + ids.Count + " at once. Opened the first one.", ok: false);
            return;
        }
        if (Downloader.InstallMany(ids)) Toast("Sent " + what + " to Nomad Mod Downloader. Click each download button there.", ok: true);
        else GetDownloader();
    }

    /// Asks the downloader for one particular file (version) of a mod,
    /// or opens the mod itself when it can't.
    private void InstallFile(int modId, int fileId)
    {
        // Takes a backup first; if the downloader can't open that exact file, the mod's own page
        // is opened instead.
        SaveBackups.Create("before installing another version of a mod", announce: true);
        Activity.Add("Asked for version " + fileId + " of mod #" + modId);
        if (Downloader.InstallFile(modId, fileId)) Toast("Opened that version in Nomad Mod Downloader — click Nexus's download button there.", ok: true);
        else InstallFromNexus(modId);
    }

    /// <summary>
    /// Moves the caller's layout cursor down 44 units, through ref, so the next row starts below
    /// the heading.
    /// </summary>
    private void Section(ref float y, float w, string text)
    {
        Lbl(new Rect(4 * _s, y + 8 * _s, w, 28 * _s), text, Tint(_bold, CAccent));
        y += 44 * _s;
    }

    /// <summary>
    /// The top 76 units of r hold the header line and buttons; any extra height holds the expanded
    /// problem report.
    /// </summary>
    private void ModRow(Rect r, ModEntry m)
    {
        var hovered = r.Contains(Event.current.mousePosition);
        Fill(r, hovered ? CCard : CRow, 12 * _s);

        var dim = m.State == ModState.Disabled || m.State == ModState.WillRemove;
        var nameStyle = Tint(_bold, dim ? CMuted : CText);
        Lbl(new Rect(r.x + 20 * _s, r.y + 10 * _s, r.width * .5f, 28 * _s), m.Name, nameStyle);

        // Small version number after the name.
        var nameW = nameStyle.CalcSize(Lang.C(m.Name)).x;
        // The version sits 10 units after the measured name. TrimStart means "v1.2" and "1.2" both
        // show as "v1.2".
        if (m.Version.Length > 0)
            Lbl(new Rect(r.x + 30 * _s + nameW, r.y + 13 * _s, 140 * _s, 24 * _s), "v" + m.Version.TrimStart('v'), Tint(_small, CMuted));

        var (chip, color) = StatusChip(m);
        var problems = ProblemsOf(m);
        var problem = problems.FirstOrDefault();
        // A mod the game refused to start reads as stopped, not as empty.
        if (problem != null && problem.Blocking && m.State == ModState.NotLoaded) { chip = "Didn't start: " + problem.Title; color = CBad; }

        var extras = new List<string> { m.Category };
        if (m.UpdateAvailable && !m.UpdateStaged) extras.Add("v" + ModVersion.Clean(m.NexusVersion) + " on " + m.UpdateFrom);
        // When both sites carry the mod: with an update waiting, what the other site has; otherwise how the two compare.
        var otherLatest = m.UpdateFrom == Community.HostName ? m.NexusLatest : m.SiteLatest;
        // Example: with an update from the community site, otherLatest is the Nexus version and is
        // listed only if it differs from the update's version. With no update, matching versions
        // read "same version on both sites".
        if (m.SiteLatest.Length > 0 && m.NexusLatest.Length > 0 && (!m.UpdateAvailable || !ModVersion.Same(otherLatest, m.NexusVersion)))
            extras.Add(m.UpdateAvailable
                ? "v" + ModVersion.Clean(otherLatest) + " on " + (m.UpdateFrom == Community.HostName ? "Nexus" : Community.HostName)
                : ModVersion.Same(m.SiteLatest, m.NexusLatest) ? "same version on both sites"
                : "site v" + ModVersion.Clean(m.SiteLatest) + " · Nexus v" + ModVersion.Clean(m.NexusLatest));
        if (m.UpdateStaged) extras.Add(m.LiveLater ? (_host.AtMainMenu ? "updating…" : "press Reload to update") : "update applies on restart");
        if (problem != null)
        {
            // A blocking problem on a mod that didn't load is already shown in the chip, so it
            // isn't repeated here.
            if (!problem.Blocking || m.State != ModState.NotLoaded) extras.Add(problem.Title);
        }
        else if (m.Note.Length > 0 && m.State != ModState.NotLoaded && m.State != ModState.Settling)
            extras.Add(m.Note);
        var chipW = _smallBold.CalcSize(Lang.C(chip ?? "")).x;
        if (chip != null)
            Lbl(new Rect(r.x + 20 * _s, r.y + 42 * _s, chipW + 4, 24 * _s), chip, Tint(_smallBold, color));
        var detailsRect = new Rect(r.x + 20 * _s + (chip != null ? chipW + 12 * _s : 0), r.y + 42 * _s,
            r.width * .5f - chipW, 24 * _s);
        if (extras.Count > 0)
            Lbl(detailsRect, (chip != null ? "·  " : "") + string.Join("  ·  ", extras),
                Tint(_small, problem != null ? CWarn : CMuted));

        // The expanded state is keyed by the mod's relative path, so it survives catalog
        // refreshes.
        var expanded = _expanded.Contains(m.Rel);
        // The report, shown under the row on demand with Why?.
        if (expanded && problems.Count > 0)
        {
            var text = ProblemText(problems);
            Lbl(new Rect(r.x + 20 * _s, r.y + 72 * _s, r.width - 40 * _s, r.height - 80 * _s), text, Tint(_wrapSmall, CText));
        }

        var bx = r.xMax - 14 * _s;
        // Centred on the 76-unit header line, so buttons don't move when the report expands the
        // row.
        var by = r.y + (76 * _s - 40 * _s) / 2; // centred on the header line, not the whole row
        bool B(string text, bool primary, float w) { bx -= w * _s; var p = Btn(new Rect(bx, by, w * _s, 40 * _s), text, primary); bx -= 8 * _s; return p; }

        // The menu's own row gets no buttons.
        if (m.IsSelf) return;

        // The removal confirmation matches on the mod's full path and lasts the same three-second
        // window.
        var confirming = _confirm != null && _confirm.Full == m.Full && Time.unscaledTime < _confirmUntil;
        switch (m.State)
        {
            case ModState.Running:
            case ModState.StartedNow:
            case ModState.Library:
            case ModState.NotLoaded:
                if (B(confirming ? "Sure?" : "Remove", confirming, 100)) RemoveClicked(m, confirming);
                if (B("Disable", false, 108)) _cat.Disable(m);
                break;
            case ModState.Disabled:
                if (B(confirming ? "Sure?" : "Remove", confirming, 100)) RemoveClicked(m, confirming);
                if (B("Enable", true, 108)) _cat.Enable(m);
                break;
            case ModState.NeedsRestart:
            case ModState.Failed:
                if (B(confirming ? "Sure?" : "Remove", confirming, 100)) RemoveClicked(m, confirming);
                // Start now appears only for mods that can be started without a restart.
                if (ModCatalog.IsHotReady(m) && B("Start now", true, 120)) _cat.TryStart(m);
                break;
            case ModState.WillDisable:
                if (B("Undo", false, 90)) _cat.Enable(m);
                if (m.LiveLater && B("Reload", true, 100)) _cat.ReloadNow();
                break;
            case ModState.WillEnable:
                if (B("Undo", false, 90)) _cat.Disable(m);
                if (m.LiveLater && B("Reload", true, 100)) _cat.ReloadNow();
                break;
            case ModState.WillRemove:
                if (B("Undo", false, 90)) _cat.UndoRemove(m);
                break;
        }
        // No Update button once an update is staged or the mod is set to be removed; the label
        // reads "Updating…" while the community site is busy with this mod.
        if (m.UpdateAvailable && !m.UpdateStaged && m.State != ModState.WillRemove)
            if (B(Community.Busy == m.SiteId && m.SiteId > 0 ? "Updating…" : "Update", true, 110)) UpdateMod(m);

        if (problem != null)
        {
            var (fix, act) = FixFor(m, problem);
            // The fix button is at least 100 units wide, or the label's width plus 30 units of
            // padding when that is wider. FixFor pairs each label with an action, so act is set
            // whenever fix is.
            if (fix != null && B(fix, true, Mathf.Max(100, _bold.CalcSize(Lang.C(fix)).x / _s + 30))) act!();
            if (B(expanded ? "Hide" : "Why?", false, 80)) { if (expanded) _expanded.Remove(m.Rel); else _expanded.Add(m.Rel); }
        }
        if (HasSettings(m) && m.State != ModState.WillRemove && B("Settings", false, 110)) OpenSettings(m);
        // Shown only when there is no problem; the community page is preferred over the Nexus
        // page.
        if (m.SiteId > 0 && problem == null && B("Page", false, 84)) Application.OpenURL(Community.Site + "index.php?p=mod&id=" + m.SiteId);
        else if (m.NexusId > 0 && problem == null && B("Page", false, 84)) Application.OpenURL($"https://www.nexusmods.com/nomaddrive/mods/{m.NexusId}");
    }

    /// The one sensible thing to do about a problem: the label of the
    /// button that does it, and what it does. Null when there's no single
    /// repair: a bug in a mod, or something only that mod's author can fix.
    private (string? label, Action? act) FixFor(ModEntry m, StartupProblem p)
    {
        switch (p.Kind)
        {
            case ProblemKind.MissingDependency:
            {
                // Matches the dependency by normalised name against installed mods other than game
                // libraries. If one is found, its name is clipped to 18 for the button; if not,
                // the button opens a catalog search.
                var key = ModCatalog.NameKey(StartupLog.Friendly(p.Other));
                var off = _cat.Mods.FirstOrDefault(x => x.Category != "Game library" && ModCatalog.NameKey(x.Name) == key);
                return off != null ? ("Turn on " + Clip(off.Name, 18), () => _cat.Enable(off))
                                   : ("Find it", () => OpenCatalog(p.Other));
            }
            case ProblemKind.Incompatible:
            case ProblemKind.WrongProcess:
                // An already disabled mod gets no button.
                return m.State != ModState.Disabled ? ("Turn off", () => _cat.Disable(m)) : (null, null);
            case ProblemKind.NewerCopy:
                return ("Remove copy", () => _cat.Remove(m));
            case ProblemKind.StrippedUnity:
                // Without the compatibility package the button opens the check; with it installed,
                // only a restart remains.
                return !StartupLog.UnityCompatInstalled ? ("Fix it", OpenCheck) : ("Restart", Restarter.Restart);
            case ProblemKind.Error:
                // No fix button is offered while an update is available.
                if (m.UpdateAvailable) return (null, null);
                return m.NexusId > 0 ? ("Check page", () => Application.OpenURL($"https://www.nexusmods.com/nomaddrive/mods/{m.NexusId}"))
                                     : ("Open log", () => OpenFolder(StartupLog.LogPath));
            default:
                return (null, null);
        }
    }

    /// <summary>
    /// A null text means no chip is drawn, and the details start at the left edge of the row.
    /// </summary>
    private (string? text, Color color) StatusChip(ModEntry m)
    {
        if (m.IsSelf) return ("This menu", CAccent);
        switch (m.State)
        {
            case ModState.Running:
                return ("Enabled", CGood);
            case ModState.StartedNow:
                return ("Started — no restart needed", CGood);
            case ModState.Disabled:
                return ("Disabled", CMuted);
            case ModState.Settling:
                return ("Installing…", CAccent);
            case ModState.NeedsRestart:
                // A mod that can start without a restart reads "Ready to start" at the main menu
                // and "Starts on Reload" in game.
                return ModCatalog.IsHotReady(m) ? (_host.AtMainMenu ? "Ready to start" : "Starts on Reload", CAccent) : ("Restart to start", CWarn);
            case ModState.WillDisable:
                return (m.LiveLater ? "Turns off on Reload" : "Disables on restart", m.LiveLater ? CAccent : CWarn);
            case ModState.WillEnable:
                return (m.LiveLater ? "Turns on on Reload" : "Enables on restart", m.LiveLater ? CAccent : CWarn);
            case ModState.WillRemove:
                return (m.LiveLater ? "Removed on Reload" : "Removed on restart", m.LiveLater ? CAccent : CWarn);
            case ModState.Library:
                return ("Support files", CMuted);
            case ModState.NotLoaded:
                return ("Not loaded", CBad);
            case ModState.Failed:
                return ("Restart to start", CWarn);
            default:
                return (null, CMuted);
        }
    }

    /// <summary>
    /// The first click only arms the three-second confirmation; the second click removes the mod
    /// and disarms.
    /// </summary>
    private void RemoveClicked(ModEntry m, bool confirming)
    {
        if (!confirming)
        {
            _confirm = m;
            _confirmUntil = Time.unscaledTime + 3f;
            return;
        }
        _confirm = null;
        _cat.Remove(m);
    }

    private void DrawChanges(Rect r)
    {
        Lbl(new Rect(r.x, r.y, r.width, 36 * _s), "Changes", _h2);
        Lbl(new Rect(r.x, r.y + 40 * _s, r.width * .8f, 50 * _s),
            "Press Reload to apply these now — no restart. Mods are stopped, cleaned up and started fresh in the running game"
            + " (changes made at the main menu happen straight away). "
            + "Only the Mods menu itself, preloader patchers and mods that change the game's startup still need a restart.",
            Tint(_wrapSmall, CMuted));

        // Lists mods that can start right away, are due to change on Reload, or can be fixed by a
        // restart.
        var pending = _cat.Mods.Where(m => (m.CanRestartFix && !ModCatalog.IsHotReady(m)) || m.LiveLater || ModCatalog.IsHotReady(m)).ToList();
        var y = r.y + 108 * _s;
        if (pending.Count == 0)
        {
            Lbl(new Rect(r.x, y, r.width, 40 * _s), "Nothing waiting — every change so far happened right away.", Tint(_body, CMuted));
            return;
        }
        foreach (var m in pending)
        {
            var row = new Rect(r.x, y, r.width, 62 * _s);
            Fill(row, CRow, 12 * _s);
            // The action label is picked in priority order: remove, disable, enable, staged
            // update, then start.
            var what = m.State == ModState.WillRemove ? "Remove" : m.State == ModState.WillDisable ? "Disable" : m.State == ModState.WillEnable ? "Enable" : m.UpdateStaged ? "Update" : "Start";
            // Accent marks work that Reload or a hot start can apply; warning colour marks work
            // that needs a restart.
            Lbl(new Rect(row.x + 20 * _s, row.y, 120 * _s, row.height), what, Tint(_bold, m.LiveLater || ModCatalog.IsHotReady(m) ? CAccent : CWarn));
            Lbl(new Rect(row.x + 140 * _s, row.y, row.width - 280 * _s, row.height),
                m.Name + (what == "Start" && m.Note.Length > 0 ? "  —  " + m.Note : ""), _body);
            var undo = new Rect(row.xMax - 104 * _s, row.y + 11 * _s, 90 * _s, 40 * _s);
            if (m.State == ModState.WillRemove) { if (Btn(undo, "Undo")) _cat.UndoRemove(m); }
            else if (m.State == ModState.WillDisable) { if (Btn(undo, "Undo")) _cat.Enable(m); }
            else if (m.State == ModState.WillEnable) { if (Btn(undo, "Undo")) _cat.Disable(m); }
            y += 70 * _s;
            // Listing stops once the cursor is within 80 units of the bottom, leaving room for the
            // buttons; any further mods are not shown.
            if (y > r.yMax - 80 * _s) break;
        }

        // The buttons go under the last row but never lower than 48 units above the bottom.
        var by = Mathf.Min(y + 12 * _s, r.yMax - 48 * _s);
        if (_cat.ReloadItems > 0 && Btn(new Rect(r.x, by, 220 * _s, 46 * _s), "Reload", true)) _cat.ReloadNow();
        // Restart shifts right when Reload is also shown, and is the primary button only when
        // nothing is waiting for Reload.
        if (_cat.RestartItems > 0 && Btn(new Rect(r.x + (_cat.ReloadItems > 0 ? 236 * _s : 0), by, 220 * _s, 46 * _s), "Restart game", _cat.ReloadItems == 0)) Restarter.Restart();
    }
}
