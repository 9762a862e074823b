using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using Epic.OnlineServices.Lobby;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using EvilCore.UI.MainMenu.Panels;
using EvilCore.UI.GameMenu.Panels;
using EvilCore.UI.Shared;
using Key = UnityEngine.InputSystem.Key;

namespace NomadModManager
{
    /// <summary>
    /// Nomad Mod Manager.
    /// The mods screen: open it with the Mods button in the main menu, with the Mods button
    /// in the pause (Esc) menu, or with an optional hotkey. Newly installed mods start
    /// without a restart when the game is at the main menu.
    /// </summary>
    [BepInPlugin(Guid, "Nomad Mod Manager", Version)]
    public class ModManagerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id, so both patch classes are registered under this plugin.
        /// </summary>
        public const string Guid = "talvotra.nomadmodmanager";
        public const string Version = "1.4.10";

        internal static ModManagerPlugin I;
        internal static ManualLogSource Log;
        internal ModCatalog Catalog;
        internal ModsMenu Menu;

        internal ConfigEntry<bool> AutoStart;
        internal ConfigEntry<float> Scale;
        internal ConfigEntry<string> OpenKey;
        internal ConfigEntry<bool> OpenWithController;
        internal MainMenuPanel MainMenu;
        internal GameMenuRootPanel PauseMenu;
        internal ConfigEntry<bool> EndOnQuit;
        internal ConfigEntry<string> CommunitySite;
        internal ConfigEntry<string> Language;

        /// <summary>The quit watch runs once: one game, one process.</summary>
        private static bool _quitWatch;
        /// <summary>
        /// The fallback key when a hotkey name cannot be read; the default config value "None" sets
        /// it to Key.None instead.
        /// </summary>
        private Key _openKey = Key.F8;

        internal bool AtMainMenu => MainMenu != null && MainMenu.isActiveAndEnabled;

        private void Awake()
        {
            I = this;
            Log = Logger;

            AutoStart = Config.Bind("General", "StartNewModsAutomatically", true,
                "Start newly installed mods right away when they can run without a restart (only at the main menu).");
            Scale = Config.Bind("General", "MenuScale", 1f,
                "Size of the Mods menu (1 = 1080p size).");
            OpenKey = Config.Bind("Controls", "Hotkey", "None",
                "Optional key that opens the Mods menu anywhere, also during play (a key name like F8, Home or M). Off by default: the Mods button is on the main menu and in the pause (Esc) menu.");
            OpenWithController = Config.Bind("Controls", "HoldViewToOpen", false,
                "Hold the controller's View (Back) button for a second to open the Mods menu.");

            ReadOpenKey();
            OpenKey.SettingChanged += (_, __) => ReadOpenKey();

            Catalog = new ModCatalog();
            // Must run before any refresh or auto start, so mods loaded by BepInEx are told apart
            // from ones installed later.
            Catalog.SnapshotStartup();   // note the mods already started, before anything else happens
            Catalog.AutoStart = AutoStart.Value;
            Menu = new ModsMenu(this, Catalog);
            // Subscribed after the menu exists; catalog messages are shown by the menu.
            Catalog.Toast += Menu.Toast;

            Harmony harmony = new Harmony(Guid);
            try
            {
                // Each patch is applied in its own try so a failed main menu hook still leaves the
                // pause menu hook in place.
                harmony.PatchAll(typeof(MainMenuStartPatch));
            }
            catch (Exception e)
            {
                Logger.LogError("Couldn't hook the main menu: " + e);
            }
            try
            {
                harmony.PatchAll(typeof(PauseMenuStartPatch));
            }
            catch (Exception e)
            {
                Logger.LogError("Couldn't hook the pause menu: " + e);
            }

            try
            {
                // Needed ahead of time because the quit watch writes quit.log into this folder and
                // swallows a failure.
                Directory.CreateDirectory(Pending.Dir(Paths.GameRootPath));
            }
            catch
            {
            }
            if (!File.Exists(Path.Combine(Paths.PatcherPluginPath, "NomadModManager.Patcher.dll")))
            {
                Logger.LogWarning("NomadModManager.Patcher.dll is missing from BepInEx\\patchers — queued changes won't be applied at launch.");
            }

            Language = Config.Bind("General", "Language", "Game",
                "The Mods menu's language: Game (follow the game's language), or en, de, es, fr, it, ja, ko, pl, pt, ru, tr, zh.");

            // Some mods leave threads running that keep the game process alive after the main window
            // closes, so the quit is watched and finished if needed.
            EndOnQuit = Config.Bind("General", "EndGameAfterQuit", true,
                "Make sure the game really ends after you quit. Some mods leave work running that keeps the game open in the background (Steam still shows it as running).");
            // A static event: the static _quitWatch flag keeps a second plugin instance or a
            // second quit from starting another watcher.
            Application.quitting += OnQuitting;

            CommunitySite = Config.Bind("Community", "Website", "https://mods-community.example/",
                "The Nomad Drive Mods community website the Browse mods page reads from. Its mods install straight from the game.");
            SetSite();
            CommunitySite.SettingChanged += (_, __) => SetSite();

            StartCoroutine(Poll());
            Logger.LogInfo("Nomad Mod Manager loaded. Open it with the Mods button on the main menu or in the pause menu.");
        }


        /// <summary>The site the community page opens and whose mods are listed.</summary>
        private void SetSite()
        {
            string s = (CommunitySite.Value ?? "").Trim();
            if (s.Length == 0)
            {
                s = "https://mods-community.example/";
            }
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                s = "https://" + s;
            }
            // Greater than 0, not at least 0: an address that starts with "index.php" is left as
            // it is.
            int i = s.IndexOf("index.php", StringComparison.OrdinalIgnoreCase);
            if (i > 0)
            {
                s = s.Substring(0, i);   // forgiving: paste the address the browser shows, not just the root
            }
            Community.Site = s.TrimEnd('/') + "/";
        }


        /// <summary>
        /// The game is closing. Say so in the log and, because mods can keep it alive
        /// (a worker thread, a connection, a pending window) with nothing to close it,
        /// end the process if it is still here a few seconds later.
        /// </summary>
        private void OnQuitting()
        {
            // EndOnQuit is checked for null because quitting can fire before Awake has bound it.
            if (_quitWatch || EndOnQuit == null || !EndOnQuit.Value)
            {
                return;
            }
            _quitWatch = true;

            Logger.LogInfo("Game is quitting; will make sure it ends.");

            // Off the main thread: if the game is still running a few seconds later, end the process from here.
            // No Unity objects, no game methods: nothing on this thread needs the main thread.
            new Thread(() =>
                {
                    // Being a background thread, it does not itself keep the process alive; if the
                    // game ends within 6 seconds, this never runs.
                    Thread.Sleep(6000);
                    try
                    {
                        File.AppendAllText(Path.Combine(Pending.Dir(Paths.GameRootPath), "quit.log"),
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  The game was still running 6 seconds after quitting, so Nomad Mod Manager ended it.\r\n");
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Environment.Exit is tried only if Kill throws.
                        Process.GetCurrentProcess().Kill();
                    }
                    catch
                    {
                        try
                        {
                            Environment.Exit(0);
                        }
                        catch
                        {
                        }
                    }
                })
            { IsBackground = true, Name = "NomadModManager quit watch" }.Start();
        }


        private IEnumerator Poll()
        {
            // Waits one real second before the first scan; realtime keeps the polling going while
            // the game is paused with timescale 0.
            yield return new WaitForSecondsRealtime(1f);
            while (true)
            {
                try
                {
                    Catalog.AutoStart = AutoStart.Value;
                    // Set every pass, so the catalog reads the live menu state at the moment it
                    // asks and not a value copied earlier.
                    Catalog.AtMainMenu = () => AtMainMenu;
                    Catalog.Refresh();
                    if (AtMainMenu)
                    {
                        Catalog.StartNewMods(false, false);   // no restart needed: at the main menu
                    }
                    else
                    {
                        Catalog.StartNewMods(false, true);   // while playing: say so, let the button finish it later
                    }
                    Catalog.ApplyWaiting();
                    // Checks updates once per session, only at the main menu and more than 8
                    // seconds after launch.
                    if (AtMainMenu && !Menu.CheckedUpdates && Time.realtimeSinceStartup > 8f)
                    {
                        Menu.CheckUpdates();
                    }
                    MenuButton.UpdateBadge(Catalog, false);
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Mod scan: " + e.Message);
                }
                // Polls every second while the menu is open and every two seconds otherwise.
                yield return new WaitForSecondsRealtime(Menu.IsOpen ? 1f : 2f);
            }
        }


        private void ReadOpenKey()
        {
            string v = (OpenKey.Value ?? "").Trim();
            try
            {
                // An empty value or "None" turns the hotkey off; any other value is parsed as a
                // Key name ignoring case.
                _openKey = v.Length == 0 || v.Equals("None", StringComparison.OrdinalIgnoreCase)
                    ? Key.None : (Key)Enum.Parse(typeof(Key), v, true);
            }
            catch
            {
                // When the enum name fails, display names from ModsMenu.KeyCodeName are tried; if
                // none match, F8 stays.
                _openKey = Key.F8;
                foreach (Key k in Enum.GetValues(typeof(Key)))
                {
                    if (string.Equals(ModsMenu.KeyCodeName(k), v, StringComparison.OrdinalIgnoreCase))
                    {
                        _openKey = k;
                        break;
                    }
                }
            }
        }


        private void Update()
        {
            // The game rebuilds the main menu without the Mods button after the panel sleeps or a load comes back.
            if (AtMainMenu)
            {
                MenuButton.KeepLayout();
                CommunityButton.Keep();
            }

            // Same for the pause menu.
            if (PauseMenu != null && PauseMenu.isActiveAndEnabled)
            {
                PauseButton.KeepLayout();
            }

            // Closes a menu that belongs to a screen that is gone, so it does not stay over
            // gameplay.
            if (Menu.IsOpen && Menu.OpenedFromMainMenu && !AtMainMenu)
            {
                Menu.Close(); // the main menu closed
            }
            if (Menu.IsOpen && Menu.OpenedFromPause && (PauseMenu == null || !PauseMenu.isActiveAndEnabled))
            {
                Menu.Close();  // the pause closed
            }
            try
            {
                LobbyMods.Tick(Catalog);
            }
            catch
            {
            }
            try
            {
                Lang.Update(Language.Value);
            }
            catch
            {
            }
            try
            {
                Menu.Tick(_openKey, OpenWithController.Value);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Mods menu input: " + e.Message);
            }
        }
        private void OnGUI()
        {
            try
            {
                Menu.Draw();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Mods menu draw: " + e.Message);
            }
        }
    }

    /// <summary>Add the Mods button to the main menu when it starts.</summary>
    [HarmonyPatch(typeof(MainMenuPanel), "Start")]
    internal static class MainMenuStartPatch
    {
        private static void Postfix(MainMenuPanel __instance)
        {
            // Stored before the button is added, so AtMainMenu works even if adding the button
            // throws.
            ModManagerPlugin.I.MainMenu = __instance;
            try
            {
                MenuButton.Add(__instance);
            }
            catch (Exception e)
            {
                ModManagerPlugin.Log.LogError("Couldn't add the Mods button: " + e);
            }
        }
    }

    /// <summary>Add the Mods button to the pause (Esc) menu when it starts.</summary>
    [HarmonyPatch(typeof(GameMenuRootPanel), "Start")]
    internal static class PauseMenuStartPatch
    {
        private static void Postfix(GameMenuRootPanel __instance)
        {
            ModManagerPlugin.I.PauseMenu = __instance;
            try
            {
                PauseButton.Add(__instance);
            }
            catch (Exception e)
            {
                ModManagerPlugin.Log.LogError("Couldn't add the Mods button to the pause menu: " + e);
            }
        }
    }

    /// <summary>
    /// The pause menu button: a copy of the Settings button (or the Resume button) placed
    /// right under it. When the menu's buttons are placed by position rather than by a
    /// layout group, the column is re-spaced evenly between its first and last button to
    /// make room, and those moves are kept if the game rebuilds the panel.
    /// </summary>
    internal static class PauseButton
    {
        private const string ObjectName = "NomadModManager_PauseModsButton";

        private static Vector3 Center(RectTransform rt)
        {
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            return (c[0] + c[2]) / 2f;
        }

        private static readonly List<(RectTransform rt, Vector3 from, Vector3 to)> Moved =
            new List<(RectTransform rt, Vector3 from, Vector3 to)>();

        /// <summary>Reapplies the moves if the game rebuilt the panel underneath us.</summary>
        public static void KeepLayout()
        {
            foreach ((RectTransform rt, Vector3 from, Vector3 to) in Moved)
            {
                // Reapplies only while the row still sits at the spot it had before the move,
                // within 0.1 units, so a row the game placed elsewhere keeps the game's placement.
                if (rt != null && (rt.localPosition - from).sqrMagnitude < 0.01f)
                {
                    rt.localPosition = to;
                }
            }
        }

        public static void Add(GameMenuRootPanel panel)
        {
            // Settings is preferred; Resume is used when the panel has no settingsButton field
            // value.
            Button anchor = Traverse.Create(panel).Field("settingsButton").GetValue<Button>()
                         ?? Traverse.Create(panel).Field("resumeButton").GetValue<Button>();
            if (anchor == null)
            {
                ModManagerPlugin.Log.LogWarning("Pause menu has no Settings button to copy.");
                return;
            }
            Transform parent = anchor.transform.parent;  // the same container as the other buttons
            // A panel that starts again keeps its earlier copy, so the button is never added
            // twice.
            if (parent.Find(ObjectName) != null)
            {
                return;
            }

            GameObject go = UnityEngine.Object.Instantiate(anchor.gameObject, parent, false);
            go.name = ObjectName;
            go.transform.SetSiblingIndex(anchor.transform.GetSiblingIndex() + 1);  // the new row goes under the settings row
            MenuButton.PauseLabel = MenuButton.Relabel(go, anchor);
            MenuButton.UpdateBadge(ModManagerPlugin.I.Catalog, true);

            Button btn = go.GetComponent<Button>();
            // A new event replaces the copied one, so a click does not also run the Settings
            // action.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(() => ModManagerPlugin.I.Menu.OpenFromPause(panel));
            btn.interactable = true;
            MenuButton.LinkNavigation(btn, anchor, true);

            // Without a layout group, make room by hand: the buttons of the column are spread evenly
            // between the top and bottom ones, with ours inserted under the settings button.
            if (parent.GetComponent<LayoutGroup>() == null)
            {
                Canvas.ForceUpdateCanvases();
                RectTransform set = (RectTransform)anchor.transform;
                float cx = Center(set).x;
                // Buttons whose centres sit within 60 units of the anchor, scaled but never below
                // half, count as the same column.
                float tol = 60f * Mathf.Max(0.5f, set.lossyScale.x);
                List<RectTransform> column = panel.GetComponentsInChildren<Button>(true)
                    .Where(x => x != btn && x.gameObject.activeInHierarchy &&
                                Mathf.Abs(Center((RectTransform)x.transform).x - cx) < tol)
                    .Select(x => (RectTransform)x.transform)
                    .OrderByDescending(rt => Center(rt).y)
                    .ToList();
                int mi = column.IndexOf(set);
                if (mi >= 0 && column.Count >= 2)
                {
                    float top = Center(column[0]).y;
                    float bottom = Center(column[column.Count - 1]).y;
                    RectTransform me = (RectTransform)go.transform;
                    column.Insert(mi + 1, me);
                    // The copy is placed on the anchor first so it has a valid centre when it is
                    // shifted into its row.
                    me.position = set.position;  // the settings slot for a moment, so the rows measure at their new spots
                    // Spreads over one more gap: 5 rows from 400 to 0 were 100 apart and become 6
                    // rows 80 apart, with the end rows left where they were.
                    float step = (top - bottom) / (column.Count - 1);
                    // Only the latest re-spacing is kept, so KeepLayout never moves rows of a
                    // panel that has been replaced.
                    Moved.Clear();
                    for (int i = 0; i < column.Count; i++)
                    {
                        RectTransform rt = column[i];
                        Vector3 from = rt.localPosition;
                        // Moves in world space by the difference between the target and the
                        // current centre, so pivot and anchor settings do not matter.
                        rt.position += new Vector3(0f, top - i * step - Center(rt).y, 0f);
                        if (rt != me)
                        {
                            Moved.Add((rt, from, rt.localPosition));
                        }
                    }
                    ModManagerPlugin.Log.LogInfo("Pause menu: " + column.Count + " items re-spaced " +
                        step.ToString("0") + " px apart (" + string.Join(", ", column.Select(rt => rt.name).ToArray()) + ").");
                }
            }
            ModManagerPlugin.Log.LogInfo("Added the Mods button to the pause menu (under " +
                anchor.name + ", in " + parent.name + (parent.GetComponent<LayoutGroup>() != null ? ", layout group" : ", placed by position") + ").");
        }
    }
}
