/*
 * Runs the in-game mod manager screen: opening and closing it over the game's menu, reading
 * keyboard, mouse and gamepad each frame, routing typed text, checking for updates, searching
 * Nexus, and drawing the sidebar and the current tab. Open saves the cursor, the active
 * EventSystem and the canvas groups it changes, and Close puts them back; a disabled EventSystem
 * is handed to the next closed Tick to be re-enabled. Tick is the per-frame input step and Draw
 * the IMGUI step; coroutine callbacks feed their results into the catalog and the result lists,
 * which later draws read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using EvilCore.UI.MainMenu.Panels;

namespace NomadModManager
{
    internal sealed partial class ModsMenu
    {
        /// <summary>
        /// Tab ids are the values kept in _tab and switched on in DrawScreen; the sidebar lists
        /// them in its own order, and any id without its own case draws the Changes page.
        /// </summary>
        const int TabInstalled = 0, TabBrowse = 1, TabChanges = 2, TabProfiles = 3, TabMultiplayer = 4, TabActivity = 5, TabSite = 6;

        readonly ModManagerPlugin _host;
        readonly ModCatalog _cat;

        public bool IsOpen { get; private set; }
        public bool OpenedFromMainMenu { get; private set; }
        public bool OpenedFromPause { get; private set; }
        /// <summary>
        /// The menu starts on the site tab, so the first Open runs both the site search and the
        /// Nexus search.
        /// </summary>
        int _tab = TabSite;
        /// <summary>
        /// _blocked is the root canvas group whose raycasts are switched off while open, and
        /// _hidden is the opening panel's group faded to zero; _blockedWas and _hiddenAlpha keep
        /// their earlier values for Close.
        /// </summary>
        CanvasGroup _blocked;
        CanvasGroup _hidden;
        bool _blockedWas;
        float _hiddenAlpha = 1f;

        // The mods website tab.
        string _siteSearch = "";
        int _siteSort;
        string _siteCategory;
        readonly List<SiteMod> _siteResults = new List<SiteMod>();
        Dictionary<string, int> _siteCounts = new Dictionary<string, int>();
        bool _siteSearched;
        bool _siteLoading;
        bool _siteEnter;
        string _siteError;
        int _siteTotal;
        int _sitePage;

        // A mod's page on the site.
        SiteDetails _siteDetails;
        int _siteDetailsLoading;

        float _siteScroll;

        // Browse nexus mods.
        string _search = "";
        float _s = 1f, _styleScale = -1f;
        int _sort;
        string _category;
        bool _searchedOnce;

        readonly List<NexusMod> _results = new List<NexusMod>();
        /// <summary>
        /// The result count after hidden mods are taken off, so it can be lower than the site's own
        /// total.
        /// </summary>
        int _total;
        int _fetched;              // how many asked the site so far
        int _skipped;              // hidden mods that had to be dropped
        bool _moreOnNexus;         // the site has more beyond what this account may see
        bool _loading;
        string _error;

        bool _checkedUpdates;
        bool _enterPressed;
        bool _textHooked;

        /// <summary>
        /// Each toast carries its expiry time in unscaled seconds, so toasts still expire while the
        /// game is paused.
        /// </summary>
        readonly List<(string text, bool good, float until)> _toasts = new List<(string, bool, float)>();

        string _filter = "";
        readonly HashSet<string> _expanded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, (float at, bool has)> _hasSettings
            = new Dictionary<string, (float, bool)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cached per mod key, ignoring case, with the time it was read; cleared on Open and
        /// whenever the Installed tab is shown.
        /// </summary>
        readonly Dictionary<string, (float at, List<StartupProblem> list)> _problems
            = new Dictionary<string, (float, List<StartupProblem>)>(StringComparer.OrdinalIgnoreCase);
        float _scrollY;            // scroll of the page shown
        float _installedScroll;    // the installed mods page scroll
        bool _dragBar;

        // One setting being typed into or bound, and the mod being changed.
        Setting _editing;
        Setting _capturing;
        Setting _dragging;
        ModSettings _editingOwner;
        ModSettings _capturingOwner;
        ModSettings _draggingOwner;
        double _dragValue;
        bool _confirmReset;
        string _editText = "";

        // A mod on its own page, with its own settings and the rest of the story.
        ModEntry _settingsFor;
        List<ModSettings> _settings;
        int _activityView;
        string _confirmRestore;
        List<SharedMod> _pasted;
        string _pastedError;
        string _settingsFilter = "";
        string _profileName = "";
        bool _naming;
        string _confirmProfile;
        /// <summary>
        /// -1 means no direction this frame; Tick writes 0 up, 1 down, 2 left and 3 right.
        /// </summary>
        int _navDir = -1;

        // Controller navigation.
        bool _padMode;
        Rect _focus;
        bool _hasFocus;
        bool _navActivate;
        /// <summary>
        /// Zero when no direction is held, otherwise the unscaled time at which the held direction
        /// fires again.
        /// </summary>
        float _navRepeat;
        /// <summary>
        /// Seconds that select has been held; set to -10 after opening, so the same hold would need
        /// eleven more seconds to fire, while letting go resets it to zero.
        /// </summary>
        float _holdOpen;
        Rect _curView;
        bool _inScroll;

        ModEntry _confirm;
        float _confirmUntil;

        // The logo, taken from the game once.
        Sprite _logo;
        Rect _logoRect;
        bool _logoFromGame;

        // The theme, sized to the screen. Glassy text with a shadow.
        Font _font;
        GUIStyle _body, _bold, _small, _smallBold, _nav, _h2, _wrap, _wrapSmall, _invisible;
        Texture2D _px;
        Texture2D _shade;
        readonly List<(Rect r, Rect clip, bool clipped)> _navNow = new List<(Rect, Rect, bool)>();
        List<(Rect r, Rect clip, bool clipped)> _navLast = new List<(Rect, Rect, bool)>();
        CursorLockMode _cursorLock;
        /// <summary>
        /// _events is the EventSystem disabled on Open; on Close it moves to _restoreEvents, which
        /// the next Tick while closed re-enables or the next Open takes back as it is.
        /// </summary>
        EventSystem _events;
        bool _eventsWas;
        EventSystem _restoreEvents;
        float _openedAt;
        bool _cursorVisible;
        bool _cursorSaved;

        // Browsing
        NexusDetails _details;
        int _detailsLoading;
        string _detailsError;
        float _browseScroll;
        int _nexusDetailTab;
        int _siteDetailTab;
        bool _siteAskAccount;
        int _siteEndorsing;
        int _nexusViewer = -1, _siteViewer = -1;
        List<int> _siteMissing = new List<int>();
        Dictionary<int, Action> _afterSiteInstall = new Dictionary<int, Action>();

        public ModsMenu(ModManagerPlugin host, ModCatalog catalog)
        {
            _host = host;
            _cat = catalog;
        }

        // Opened from the pause menu rather than the main menu.
        public void OpenFromPause(Component pause)
        {
            // Open sets OpenedFromMainMenu from the panel type, so the pause flags are written
            // after it; they are written even when the menu was already open.
            Open(pause);
            OpenedFromMainMenu = false;
            OpenedFromPause = true;
        }

        public void Open(Component panel)
        {
            // A second Open does nothing, so saved cursor, event and canvas state are captured
            // only once per opening.
            if (IsOpen) return;
            IsOpen = true;
            OpenedFromMainMenu = panel is MainMenuPanel;
            OpenedFromPause = false;
            _scrollY = 0f;
            HookText();
            _cat.Refresh();
            StartupLog.Refresh();
            _problems.Clear();
            FindGameArt(panel);
            // _cursorSaved is set only when the cursor could be read, and Close restores it only
            // then.
            try { _cursorLock = Cursor.lockState; _cursorVisible = Cursor.visible; _cursorSaved = true; }
            catch { }
            // The system handed back by Close is still disabled, and _eventsWas still holds the
            // value read when it was first disabled, so it is reused rather than read again.
            if (_restoreEvents != null)
            {
                _events = _restoreEvents;
                _restoreEvents = null;
            }
            else
            {
                try
                {
                    _events = EventSystem.current;
                    if (_events != null) { _eventsWas = _events.enabled; _events.enabled = false; }
                }
                catch { _events = null; }
            }
            // Tick ignores pad buttons for 0.25 seconds after this time.
            _openedAt = Time.unscaledTime;

            // Keep the game's controls quiet. Our own box is what reads the mouse now.
            Canvas canvas = panel != null ? panel.GetComponentInParent<Canvas>() : null;
            if (canvas != null)
            {
                GameObject root = canvas.rootCanvas.gameObject;
                _blocked = root.GetComponent<CanvasGroup>() ?? root.AddComponent<CanvasGroup>();
                _blockedWas = _blocked.blocksRaycasts;
                _blocked.blocksRaycasts = false;

                // Fading the opening panel to zero hides the game's own menu behind ours; its
                // earlier alpha is kept so Close can restore it.
                _hidden = panel.GetComponent<CanvasGroup>() ?? panel.gameObject.AddComponent<CanvasGroup>();
                _hiddenAlpha = _hidden.alpha;
                _hidden.alpha = 0f;
            }

            // Each of these runs on the first opening only, because the flags stay true
            // afterwards.
            if (!_checkedUpdates) CheckUpdates();
            if (!_siteSearched) RunSiteSearch(false);
            if (!_searchedOnce) RunSearch(false);
        }

        public void Close()
        {
            IsOpen = false;
            _confirm = null;
            _dragging = _editing = _capturing = null;
            _naming = false;
            try
            {
                // From the main menu Tick never changes the cursor, so there is nothing to put
                // back.
                if (_cursorSaved && !OpenedFromMainMenu)
                {
                    Cursor.lockState = _cursorLock;
                    Cursor.visible = _cursorVisible;
                }
            }
            catch { }
            OpenedFromPause = false;
            _cursorSaved = false;
            // The system is handed on to be re-enabled only if it was enabled before Open; one
            // that was already disabled stays disabled.
            if (_events != null) { _restoreEvents = _eventsWas ? _events : null; _events = null; }
            if (_blocked != null) { _blocked.blocksRaycasts = _blockedWas; _blocked = null; }
            if (_hidden != null) { _hidden.alpha = _hiddenAlpha; _hidden = null; }
        }

        public void Toast(string text, bool ok = true)
        {
            // Each toast lasts five seconds; a fifth toast drops the oldest, so at most four show
            // at once.
            _toasts.Add((text, ok, Time.unscaledTime + 5f));
            if (_toasts.Count > 4) _toasts.RemoveAt(0);
        }

        /// <summary>
        /// Called every frame with the bound open key and whether the select button may open the
        /// menu; it toggles the menu and, while open, turns input into scrolling, tab changes, back
        /// steps and pad navigation.
        /// </summary>
        public void Tick(Key openKey, bool padOpen)
        {
            Keyboard k = null;
            Gamepad g = null;
            try { k = Keyboard.current; g = Gamepad.current; } catch { }

            bool wanted = false;
            try
            {
                // The open key is ignored while a key is being bound, a value edited or a profile
                // named, so typing that letter does not toggle the menu.
                if (k != null && _capturing == null && _editing == null && !_naming
                    && openKey != Key.None && k[openKey].wasPressedThisFrame)
                    wanted = true;
            }
            catch { }

            // Holding select for a moment opens it, so a stray touch does not.
            if (g != null && padOpen)
            {
                if (g.selectButton.isPressed)
                {
                    _holdOpen += Time.unscaledDeltaTime;
                    // At 60 frames a second this takes about sixty frames of holding select.
                    if (_holdOpen >= 1f) { wanted = true; _holdOpen = -10f; }
                }
                else _holdOpen = 0f;
            }

            // The first Tick after Close re-enables the game's EventSystem, unless the menu was
            // reopened first.
            if (_restoreEvents != null && !IsOpen)
            {
                try { _restoreEvents.enabled = true; } catch { }
                _restoreEvents = null;
            }

            if (wanted)
            {
                if (IsOpen) { Close(); return; }
                // Opened by key or pad away from the main menu, no panel is passed, so no canvas
                // is hidden and no logo is searched for.
                Open(_host.AtMainMenu ? _host.MainMenu : null);
                if (g != null && g.selectButton.isPressed) _padMode = true;
                return;
            }

            if (!IsOpen) return;

            // Outside the main menu the cursor is freed while the menu is open.
            if (!OpenedFromMainMenu)
            {
                // This is set every frame, not once, so the cursor stays free the whole time the
                // menu is open.
                try { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
                catch { }
            }

            // While binding, every key goes to CaptureKey, so Escape cannot close the menu
            // mid-bind.
            if (_capturing != null && k != null) { CaptureKey(k); return; }

            // Escape unwinds one layer per press: an open edit, then profile naming, then whatever
            // Back closes.
            if (k != null && k.escapeKey.wasPressedThisFrame)
            {
                if (_editing != null) { _editing = null; return; }
                if (_naming) { _naming = false; return; }
                Back();
                return;
            }

            // Moving the mouse takes over again; a real click wins too.
            try
            {
                Mouse m = Mouse.current;
                // A squared delta above 9 means the mouse moved more than 3 pixels this frame.
                if (m != null && (m.delta.ReadValue().sqrMagnitude > 9f || m.leftButton.wasPressedThisFrame))
                    _padMode = false;
            }
            catch { }

            if (g == null) return;

            // A fresh d-pad press wins at once; otherwise the held d-pad or stick past 0.6 is
            // checked in up, down, left, right order.
            Vector2 ls = g.leftStick.ReadValue();
            int dir = -1;
            if (g.dpad.up.wasPressedThisFrame) dir = 0;
            else if (g.dpad.down.wasPressedThisFrame) dir = 1;
            else if (g.dpad.left.wasPressedThisFrame) dir = 2;
            else if (g.dpad.right.wasPressedThisFrame) dir = 3;
            else
            {
                int held = g.dpad.up.isPressed || ls.y > 0.6f ? 0
                         : g.dpad.down.isPressed || ls.y < -0.6f ? 1
                         : g.dpad.left.isPressed || ls.x < -0.6f ? 2
                         : g.dpad.right.isPressed || ls.x > 0.6f ? 3 : -1;
                // A held direction fires on its first frame, again after 0.35 seconds, then every
                // 0.12 seconds; holding down for half a second fires at 0, 0.35 and 0.47.
                if (held < 0) _navRepeat = 0f;
                else if (_navRepeat == 0f)
                {
                    dir = held;
                    _navRepeat = Time.unscaledTime + 0.35f;
                }
                else if (Time.unscaledTime >= _navRepeat)
                {
                    dir = held;
                    _navRepeat = Time.unscaledTime + 0.12f;
                }
            }
            // A fresh press also arms the repeat timer, so a button kept down waits 0.35 seconds
            // before the held branch repeats it instead of firing on the next frame.
            if (dir >= 0) { _padMode = true; _navDir = dir; if (_navRepeat == 0f) _navRepeat = Time.unscaledTime + 0.35f; }

            // Ignore the frame the menu opened on, so the A that opened it does not also press a button.
            bool ready = Time.unscaledTime - _openedAt > 0.25f;
            if (g.buttonSouth.wasPressedThisFrame && ready) { _padMode = true; _navActivate = true; }
            if (g.buttonEast.wasPressedThisFrame && ready) { _padMode = true; Back(); }

            // An A still held while the menu opens still means the pad is in use.
            if (!ready && g.buttonSouth.isPressed) _padMode = true;

            if (g.leftShoulder.wasPressedThisFrame) { _padMode = true; NextTab(-1); }
            if (g.rightShoulder.wasPressedThisFrame) { _padMode = true; NextTab(1); }

            // The right stick scrolls past a 0.2 dead zone at up to 1400 pixels a second times the
            // scale; pushing up lowers _scrollY.
            float ry = g.rightStick.ReadValue().y;
            if (Mathf.Abs(ry) > 0.2f)
            {
                _scrollY -= ry * 1400f * _s * Time.unscaledDeltaTime;
                _padMode = true;
            }
        }

        /// <summary>
        /// Closes the open sub-page of the current tab first, counting a page still loading as
        /// open; only with none open does it close the menu.
        /// </summary>
        void Back()
        {
            if (_tab == TabSite && (_siteDetails != null || _siteDetailsLoading != 0)) { CloseSiteDetails(); return; }
            if (_tab == TabBrowse && (_details != null || _detailsLoading != 0)) { CloseDetails(); return; }
            if (_tab == TabInstalled && _settingsFor != null) { CloseSettings(); return; }
            Close();
        }

        void NextTab(int d)
        {
            // Adding the array length keeps the index non-negative, so going back from the first
            // tab wraps to the last.
            int i = Array.IndexOf(TabOrder, _tab);
            ShowTab(TabOrder[(i + d + TabOrder.Length) % TabOrder.Length]);
        }

        void ShowTab(int tab)
        {
            // Choosing the tab already shown does nothing, so its scroll and edits are kept.
            if (_tab == tab) return;
            _tab = tab;
            _scrollY = 0f;
            _hasFocus = false;
            _editing = null;
            _naming = false;
            if (tab == TabBrowse && !_searchedOnce) RunSearch(false);
            if (tab == TabSite && !_siteSearched) RunSiteSearch(false);
            // The Installed tab rereads the catalog and startup log every time it is shown.
            if (tab == TabInstalled) { _cat.Refresh(); StartupLog.Refresh(); _problems.Clear(); }
        }

        void HookText()
        {
            // Subscribes once; if no keyboard exists at the time, the next Open tries again.
            if (_textHooked) return;
            try
            {
                Keyboard k = Keyboard.current;
                if (k == null) return;
                k.onTextInput += OnText;
                _textHooked = true;
            }
            catch { }
        }

        // Typing goes to whatever box is open.
        void OnText(char ch)
        {
            if (!IsOpen) return;
            if (_capturing != null) return;

            if (_editing != null)
            {
                // Edits take up to 200 characters, and Enter commits the value.
                Type(ref _editText, ch, 200, () => CommitEdit());
                return;
            }

            if (_tab == TabInstalled && _settingsFor != null)
            {
                Type(ref _settingsFilter, ch, 40, null);
                _scrollY = 0f;
                return;
            }
            if (_tab == TabProfiles && _naming)
            {
                Type(ref _profileName, ch, 40, () => SaveProfile());
                return;
            }
            if (_tab == TabInstalled && _settingsFor == null)
            {
                Type(ref _filter, ch, 40, null);
                _installedScroll = 0f;
                _scrollY = 0f;
                return;
            }
            // Search text is only taken while no mod page is open or loading; Enter marks the
            // search to run rather than running it here.
            if (_tab == TabBrowse && _details == null && _detailsLoading == 0)
                Type(ref _search, ch, 60, () => _enterPressed = true);
            if (_tab == TabSite && _siteDetails == null && _siteDetailsLoading == 0)
                Type(ref _siteSearch, ch, 60, () => _siteEnter = true);
        }

        /// <summary>
        /// Backspace removes the last character, Enter or Return calls the callback if there is
        /// one, other control characters are dropped, and printable ones are added only below max.
        /// </summary>
        static void Type(ref string text, char ch, int max, Action enter)
        {
            if (ch == '\b')
            {
                if (text.Length > 0) text = text.Substring(0, text.Length - 1);
            }
            else if (ch == '\n' || ch == '\r')
            {
                if (enter != null) enter();
            }
            else if (!char.IsControl(ch) && text.Length < max) text += ch;
        }

        public bool CheckedUpdates { get { return _checkedUpdates; } }

        /// <summary>
        /// Starts up to four coroutines: a subscription sync when a site account exists, a site
        /// check of every site id, a Nexus lookup of every Nexus id, and, from the site check's
        /// callback, a lookup of Nexus ids still unknown. Each callback writes to the catalog and
        /// refreshes it.
        /// </summary>
        public void CheckUpdates()
        {
            _checkedUpdates = true;
            _cat.Refresh();
            if (SiteAccount.Has)
                _host.StartCoroutine(Community.SyncSubscriptions(
                    (msg, good) => Toast(msg, good), () => _cat.Refresh(), false));

            _host.StartCoroutine(Community.Check(_cat.SiteIds.ToList(), mods =>
            {
                foreach (SiteMod m in mods) _cat.SetSiteInfo(m);
                _cat.Refresh();
                // Only mods whose update source is the site host, that have an update and do not
                // already have it staged are counted.
                int avail = _cat.Mods.Count(x => x.UpdateFrom == Community.HostName && x.UpdateAvailable && !x.UpdateStaged);
                if (avail > 0) Toast(string.Format("{0} mod update(s) on {1}.", avail, Community.HostName), true);

                List<int> unknown = _cat.NexusIds.Where(id => !_cat.KnowsNexus(id)).ToList();
                if (unknown.Count > 0)
                    _host.StartCoroutine(Nexus.Lookup(unknown, list =>
                    {
                        foreach (NexusMod m in list)
                            _cat.SetNexusInfo(m.Id, m.Version, m.Author, m.Name, m.Summary);
                        _cat.Refresh();
                    }));
            }, _cat.NexusOnlyIds.ToList(), _cat.NexusOnlyNames.ToList()));

            List<int> ids = _cat.NexusIds.ToList();
            // With no Nexus mods installed the Nexus lookup is skipped.
            if (ids.Count == 0) return;
            _host.StartCoroutine(Nexus.Lookup(ids, mods =>
            {
                foreach (NexusMod m in mods) _cat.SetNexusInfo(m.Id, m.Version, m.Author, m.Name, m.Summary);
                _cat.Refresh();
                // The same count as above, for mods updated from Nexus.
                int onNexus = _cat.Mods.Count(x => x.UpdateFrom == "Nexus" && x.UpdateAvailable && !x.UpdateStaged);
                if (onNexus > 0) Toast(string.Format("{0} mod update(s) on Nexus.", onNexus), true);
            }));
        }

        // It skips anything marked hidden, no matter what it is.
        void RunSearch(bool loadMore = false)
        {
            // Only one search runs at a time; loadMore appends the next page of 100 starting at
            // the number already fetched, while a fresh search clears everything first.
            if (_loading) return;
            _loading = true;
            _searchedOnce = true;
            _error = null;
            if (!loadMore) { _results.Clear(); _scrollY = 0f; }
            if (!loadMore) { _fetched = 0; _skipped = 0; }

            _host.StartCoroutine(Nexus.Search(_search, _sort, _fetched, 100, (list, total, err) =>
            {
                _loading = false;
                // On error the earlier results stay, and _loading is cleared so the search can be
                // tried again.
                if (err != null) { _error = err; return; }

                // With 250 on the site and a first page of 100 holding 3 hidden: _fetched is 100,
                // _skipped 3, _total 247, 97 listed and more remain.
                _fetched += list.Count;
                _skipped += list.Count(m => m.Hidden);

                // Skip hidden mods and ones already listed.
                _results.AddRange(list.Where(m => !m.Hidden && _results.All(r => r.Id != m.Id)));

                // What the account is allowed to see, not what is public.
                _total = Math.Max(0, total - _skipped);
                _moreOnNexus = _fetched < total;
                foreach (NexusMod m in list) _cat.SetNexusInfo(m.Id, m.Version, m.Author, m.Name, m.Summary);
                _cat.LearnNames(list);
                _cat.Refresh();
            }));
        }

        // Use the real Nomad Drive logo rather than a guess in text.
        void FindGameArt(Component panel)
        {
            if (panel == null) return;
            try
            {
                Canvas root = panel.GetComponentInParent<Canvas>()?.rootCanvas;
                if (root == null) return;

                UnityEngine.UI.Image best = null;
                foreach (UnityEngine.UI.Image img in root.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                {
                    if (img.sprite == null) continue;
                    string name = (img.name + " " + img.sprite.name).ToLowerInvariant();
                    if (name.Contains("logo")) { best = img; break; }
                }
                if (best == null) return;

                _logo = best.sprite;
                // Overlay canvases map to the screen without a camera; corners 0 and 2 are the
                // bottom-left and top-right corners.
                Camera cam = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
                var corners = new Vector3[4];
                best.rectTransform.GetWorldCorners(corners);
                Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                // Flip Y: game coordinates are bottom-left, IMGUI is top-left.
                _logoRect = Rect.MinMaxRect(a.x, Screen.height - b.y, b.x, Screen.height - a.y);
                // A rectangle 10 pixels or less on a side falls back to the default layout, though
                // the sprite is still drawn there; an Open that finds no logo keeps the sprite and
                // rectangle from before.
                _logoFromGame = _logoRect.width > 10f && _logoRect.height > 10f;
            }
            catch (Exception ex)
            {
                ModManagerPlugin.Log.LogInfo("No logo found: " + ex.Message);
            }
        }

        // -------------------------------------------------------------------
        // Drawing
        // -------------------------------------------------------------------

        public void Draw()
        {
            // Scale follows screen height against 1080 times the user setting, never below 0.6; at
            // 540 with setting 1 it would be 0.5, so 0.6 is used.
            _s = Mathf.Max(0.6f, Screen.height / 1080f * _host.Scale.Value);
            if (IsOpen)
            {
                Styles();
                DrawScreen();
                // IMGUI calls Draw for several events each frame, so navigation is finished only
                // once, on Repaint.
                if (Event.current.type == EventType.Repaint) FinishNav();
            }
            // Toasts are drawn even while the menu is closed.
            DrawToasts();
        }

        void DrawScreen()
        {
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), ShadeTex());
            GUI.Box(new Rect(0, 0, Screen.width, Screen.height), GUIContent.none, _invisible);

            // The sidebar lives in the space the game already has for its logo on the left.
            float sideX = _logoFromGame ? Mathf.Max(24f * _s, _logoRect.center.x - 180f * _s) : 60f * _s;
            Rect sidebar = new Rect(sideX, 0, 360f * _s, Screen.height);
            DrawLeft(sidebar);

            float x = sidebar.xMax + 40f * _s;
            // The content panel starts 40 past the sidebar and keeps 44 from the right, top and
            // bottom edges.
            Rect right = new Rect(x, 44f * _s, Screen.width - x - 44f * _s, Screen.height - 88f * _s);
            Glass(right, 16f);
            Rect content = new Rect(right.x + 28f * _s, right.y + 24f * _s, right.width - 56f * _s, right.height - 48f * _s);

            // A sub-page is drawn while it loads as well, so the list does not flash back before
            // details arrive.
            switch (_tab)
            {
                case TabSite:
                    if (_siteDetails != null || _siteDetailsLoading != 0) DrawSiteDetails(content);
                    else DrawSite(content);
                    break;
                case TabInstalled:
                    if (_settingsFor != null) DrawSettings(content);
                    else DrawInstalled(content);
                    break;
                case TabBrowse:
                    if (_details != null || _detailsLoading != 0) DrawDetails(content);
                    else DrawBrowse(content);
                    break;
                case TabProfiles: DrawProfiles(content); break;
                case TabActivity: DrawActivity(content); break;
                case TabMultiplayer: DrawMultiplayer(content); break;
                default: DrawChanges(content); break;
            }
        }

        // The title and the way around sit in the space the game already uses for its logo.
        void DrawLeft(Rect r)
        {
            // Without a game logo a 200-high box near the top of the sidebar is used instead.
            Rect logoBox = _logoFromGame ? _logoRect : new Rect(r.x + 40f * _s, 50f * _s, r.width - 80f * _s, 200f * _s);

            if (_logo != null) DrawSprite(logoBox, _logo);
            else Lbl(logoBox, "NOMAD DRIVE", Center(Size(_nav, 46), CAccent));

            float y = logoBox.yMax + 6f * _s;
            Lbl(new Rect(r.x, y, r.width, 26f * _s), "MOD MANAGER", Center(_smallBold, CMuted));
            y += 64f * _s;

            int restart = _cat.RestartItems;
            int reload = _cat.ReloadItems;

            (int tab, string label)[] tabs =
            {
                (TabSite, "Browse mods"),
                (TabBrowse, "Nexus mods"),
                (TabInstalled, "Installed (" + _cat.Mods.Count(m => !m.IsSelf) + ")"),
                (TabProfiles, "Profiles"),
                (TabMultiplayer, LobbyMods.Players.Any(p => p.Diff != null && !p.Diff.Same)
                    ? "Multiplayer (!)" : "Multiplayer"),
                (TabChanges, restart + reload > 0
                    ? string.Format("Changes ({0})", restart + reload) : "Changes"),
                (TabActivity, "Activity"),
            };
            foreach ((int tab, string label) in tabs)
            {
                // Each label is centred by its measured width, so only the text itself reacts to
                // the mouse.
                Vector2 sz = _nav.CalcSize(Lang.C(label));
                Rect row = new Rect(r.center.x - sz.x / 2f, y, sz.x, 50f * _s);
                bool hover = row.Contains(Event.current.mousePosition);
                Lbl(row, label, Tint(_nav, (_tab == tab || hover) ? CAccent : CText));
                if (Hit(row)) ShowTab(tab);
                y += 54f * _s;
            }

            if (_padMode) Lbl(new Rect(r.x, y - 6f * _s, r.width, 22f * _s), "LB / RB switch pages   ·   B back", Center(_small, CMuted));

            // "Back" when opened from a game menu, "Close" when opened by key elsewhere.
            string back = OpenedFromMainMenu || OpenedFromPause ? "Back" : "Close";
            Vector2 bz = _nav.CalcSize(Lang.C(back));
            Rect closeRow = new Rect(r.center.x - bz.x / 2f, y + 10f * _s, bz.x, 50f * _s);
            Lbl(closeRow, back, Tint(_nav, closeRow.Contains(Event.current.mousePosition) ? CAccent : CMuted));
            // Returning after Close stops the rest of the sidebar from drawing for this event.
            if (Hit(closeRow)) { Close(); return; }

            // Status and the controls sit at the foot.
            float blockH = (restart + reload > 0 ? 210f : 150f) * _s;
            Rect below = new Rect(r.x + 10f * _s, Screen.height - 44f * _s - blockH, r.width - 20f * _s, blockH);
            Glass(below, 16f);
            float ly = below.y + 18f * _s;
            Row(below, ref ly, "Game", "Nomad Drive");
            Row(below, ref ly, "Downloader", DownloaderStatus(out Color dc), dc);
            Row(below, ref ly, "Changes",
                reload > 0 ? string.Format("{0} waiting — press Reload", reload)
                : restart > 0 ? string.Format("{0} need a restart", restart)
                : "None waiting",
                reload + restart > 0 ? CWarn : CGood);

            float btnW = (below.width - 44f * _s) / 2f;
            // A pending reload takes the button slot before a restart, so only one of them is
            // shown.
            if (reload > 0)
            {
                if (Btn(new Rect(below.x + 16f * _s, below.yMax - 106f * _s, below.width - 32f * _s, 42f * _s),
                    "Reload", true)) _cat.ReloadNow();
            }
            else if (restart > 0 && Btn(new Rect(below.x + 16f * _s, below.yMax - 106f * _s, below.width - 32f * _s, 42f * _s),
                "Restart game", false)) Restarter.Restart();

            if (Btn(new Rect(below.x + 16f * _s, below.yMax - 56f * _s, btnW, 40f * _s), "Mods folder", false))
                OpenFolder(Paths.PluginPath);
            if (Btn(new Rect(below.x + 28f * _s + btnW, below.yMax - 56f * _s, btnW, 40f * _s), "Downloader", false))
            {
                // When Show returns false, GetDownloader is called instead.
                if (!Downloader.Show()) GetDownloader();
            }
        }
    }
}
