using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EvilCore.UI.MainMenu.Panels;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace NomadModManager
{
    // A "Mods" entry on the main menu, cloned from Settings, so it wears the game's own look. The localization the
    // clone brings along is stripped, so it keeps its own label instead of snapping back to "Settings".
    internal static class MenuButton
    {
        private const string ObjectName = "NomadModManager_ModsButton";
        private static TMP_Text _label;
        private static string _shown;

        public static void Add(MainMenuPanel panel)
        {
            Button settings = Traverse.Create(panel).Field("settingsButton").GetValue<Button>()
                           ?? Traverse.Create(panel).Field("quitButton").GetValue<Button>();
            if (settings == null) { ModManagerPlugin.Log.LogWarning("Main menu has no Settings button to copy."); return; }

            Transform parent = settings.transform.parent;
            if (parent.Find(ObjectName) != null) return; // Already there (the panel comes around more than once).

            GameObject go = Object.Instantiate(settings.gameObject, parent, false);
            go.name = ObjectName;
            go.transform.SetSiblingIndex(settings.transform.GetSiblingIndex());

            // Drop the copied localization and put our own text in.
            _label        = Relabel(go, settings);

            // The label's casing is read from Settings before the first badge update, so an
            // all-caps menu gets "MODS" and any other text, including an empty one, gets "Mods".
            string raw = settings.GetComponentInChildren<TMP_Text>(true)?.text ?? "";
            _base = raw.Length > 0 && raw == raw.ToUpperInvariant() ? "MODS" : "Mods";
            _shown = null;
            // Clearing _shown first makes this update write the label even when the text matches
            // what a previous clone showed.
            UpdateBadge(ModManagerPlugin.I.Catalog, false);

            // Hold the button back until MakeRoom has had the last word (see MakeRoom below).
            go.SetActive(false);
            ModManagerPlugin.I.StartCoroutine(MakeRoomLater(panel, settings, go));

            Button b = go.GetComponent<Button>();
            // A fresh event drops the listeners copied from Settings, so pressing Mods never also
            // opens the settings panel.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() => ModManagerPlugin.I.Menu.Open(panel));
            b.interactable = true;

            // Gamepad/keyboard users live on .down/.up, not on pointing: without this the dpad never reaches
            // Mods at all - not even as a selection to press A on.
            LinkNavigation(b, settings, below: false);
            ModManagerPlugin.Log.LogInfo("Added the Mods button to the main menu.");
        }

        // The clone carries the source's localization components, which would write the source's text back over
        // ours: remove them, then label the clone in the source's casing.
        internal static TMP_Text Relabel(GameObject go, Button source)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && mb.GetType().Name.IndexOf("Localiz", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    Object.DestroyImmediate(mb);
            TMP_Text label = go.GetComponentInChildren<TMP_Text>(true);
            string raw = source.GetComponentInChildren<TMP_Text>(true)?.text ?? "";
            if (label != null) label.text = raw.Length > 0 && raw == raw.ToUpperInvariant() ? "MODS" : "Mods";
            return label;
        }

        // Down the tier when Mods lands there, up it when it lands on top - so the arrows reach the new button and
        // the button's own arrows continue where the move expects. Only when the neighbour is set by hand: an
        // automatic grid already includes the clone, and one-way links come to no good.
        internal static void LinkNavigation(Button mods, Button source, bool below)
        {
            Navigation old = source.navigation;
            // Automatic or no navigation is left alone; only hand-set links are rewired.
            if (old.mode != Navigation.Mode.Explicit) return;
            Navigation mine = old;
            if (below)
            {   // MODS sits one tier BELOW.
                Selectable oldDown = old.selectOnDown;
                mine.selectOnUp = source;
                mine.selectOnDown = oldDown;
                old.selectOnDown = mods;
                source.navigation = old;
                // The neighbour below is repointed only if it also uses explicit links, which
                // keeps up and down consistent in both directions.
                if (oldDown != null) { Navigation t = oldDown.navigation; if (t.mode == Navigation.Mode.Explicit) { t.selectOnUp = mods; oldDown.navigation = t; } }
            }
            else
            {   // MODS sits ONE TIER ABOVE: the clone already copied the source's own up-link, so MODS's up goes
                // the way the source went, and whatever was above the source now leads down to MODS.
                Selectable oldUp = old.selectOnUp;
                mine.selectOnUp   = oldUp;
                mine.selectOnDown = source;
                old.selectOnUp    = mods;
                source.navigation = old;
                if (oldUp != null) { Navigation t = oldUp.navigation; if (t.mode == Navigation.Mode.Explicit) { t.selectOnDown = mods; oldUp.navigation = t; } }
            }
            mods.navigation = mine;
        }

        // The panel arrives of its own accord, so make the room after it has settled - a few frames, then the
        // end of the frame.
        private static IEnumerator MakeRoomLater(MainMenuPanel panel, Button settings, GameObject mods)
        {
            // The panel moves a few times as it opens, and a move landing after the room is made quietly
            // undoes it - Settings back on top of Mods. Wait it out before making the room.
            for (int i = 0; i < 3; i++) yield return null;
            yield return new WaitForEndOfFrame();
            if (panel == null || mods == null) yield break;
            // Canvas rebuilds are forced first so the world corners read below reflect the settled
            // layout rather than last frame's.
            try { Canvas.ForceUpdateCanvases(); MakeRoom(panel, settings, mods); }
            catch (System.Exception e) { ModManagerPlugin.Log.LogError("Couldn't make room for the Mods button: " + e); }
            // Only now show the button, whether or not the room could be made.
            mods.SetActive(true);
        }

        /// <summary>
        /// Each entry holds a transform with its local position before and after the shift, so
        /// KeepLayout can tell a game re-layout from any other move.
        /// </summary>
        private static readonly List<(RectTransform rt, Vector3 was, Vector3 now)> Moved = new();

        private static void MakeRoom(MainMenuPanel panel, Button settings, GameObject mods)
        {
            // Cleared up front so a run that returns early leaves nothing for KeepLayout to
            // reapply.
            Moved.Clear();
            Transform parent = settings.transform.parent;
            if (parent.GetComponent<LayoutGroup>() != null) return; // A layout will find the new child on its own.

            RectTransform setting = (RectTransform)settings.transform;
            float setY = CenterY(setting);
            Traverse tr = Traverse.Create(panel);
            var known = new[] { "singlePlayerButton", "multiplayerButton", "joinButton", "loadGameButton",
                                "settingsButton", "reportProblemButton", "quitButton" }
                .Select(f => tr.Field(f).GetValue<Button>()).Where(b => b != null).ToList();

            // The horizontal span of the named menu buttons limits which other buttons count as
            // part of the same column.
            float leftEdge = float.MaxValue, rightEdge = float.MinValue;
            foreach (Button b in known)
            { var c = Corners((RectTransform)b.transform); leftEdge = Mathf.Min(leftEdge, c[0].x); rightEdge = Mathf.Max(rightEdge, c[2].x); }
            var others = panel.GetComponentsInChildren<Button>(false)
                .Where(b => !known.Contains(b) && b.gameObject != mods)
                .Where(b => { var c = Corners((RectTransform)b.transform); return c[2].x > leftEdge && c[0].x < rightEdge; });
            foreach (Button b in known.Concat(others))
            {
                var r = (RectTransform)b.transform;
                ModManagerPlugin.Log.LogInfo($"  menu item {b.name}: y {CenterY(r):0}, parent {r.parent?.name}{(r.parent?.GetComponent<LayoutGroup>() != null ? " (layout)" : "")}, active {b.gameObject.activeInHierarchy}");
            }
            List<RectTransform> candidates = known.Concat(others)
                .Where(b => b != settings && b.gameObject != mods).Select(b => (RectTransform)b.transform).ToList();
            // In world space a larger y is higher, so "below" here is the nearest item above
            // Settings on screen and "above" the nearest one under it.
            RectTransform below = candidates.Where(rt => CenterY(rt) > setY + 1f).OrderBy(CenterY).FirstOrDefault();
            RectTransform above = candidates.Where(rt => CenterY(rt) < setY - 1f).OrderByDescending(CenterY).FirstOrDefault();
            // The spacing comes from the nearest neighbour; with neither, it is 110% of Settings'
            // scaled height, e.g. 40 px tall at scale 1 gives a 44 px step.
            float step = below != null ? CenterY(below) - setY
                       : above != null ? setY - CenterY(above)
                       : setting.rect.height * setting.lossyScale.y * 1.1f;

            ((RectTransform)mods.transform).position = setting.position;

            // Settings and everything under it go down one step. A button inside its own layout column moves by
            // that column instead, and each transform moves only once.
            var shifted = new List<RectTransform>();
            // Items lower on screen than Settings, plus Settings itself, are the ones pushed down
            // to free its old slot for Mods.
            foreach (RectTransform rt in candidates.Where(rt => CenterY(rt) < setY - 1f).Concat(new[] { setting }))
            {
                RectTransform t = rt;
                if (rt.parent is RectTransform p && p != parent && p.GetComponent<LayoutGroup>() != null) t = p;
                if (!shifted.Contains(t)) shifted.Add(t);
            }
            foreach (RectTransform t in shifted)
            { Vector3 was = t.localPosition; t.position = t.position - new Vector3(0f, step, 0f); Moved.Add((t, was, t.localPosition)); }
            ModManagerPlugin.Log.LogInfo($"Made room for Mods: moved {shifted.Count} item(s) down {step:0} px.");
        }

        private static Vector3[] Corners(RectTransform rt) { var c = new Vector3[4]; rt.GetWorldCorners(c); return c; }
        private static float CenterY(RectTransform rt) { var c = Corners(rt); return (c[0].y + c[1].y) / 2f; }

        // The game lays the main menu out every once in a while, so each one brings the rows back to ITS layout -
        // with Mods wedged into the middle. Put them back where they went; leave the game carrying on from there.
        public static void KeepLayout()
        {
            foreach ((RectTransform rt, Vector3 was, Vector3 now) in Moved)
                if (rt != null && (rt.localPosition - was).sqrMagnitude < 0.01f) rt.localPosition = now;
        }

        private static string _base = "Mods";

        // The menu is the release's biggest notice board: a number on the button says there is news behind it.
        public static void UpdateBadge(ModCatalog catalog, bool force = false)
        {
            int n = catalog.UpdateCount;
            // With no updates the bare label shows; three updates give e.g. "Mods (3)".
            string text = n > 0 ? $"{_base} ({n})" : _base;
            // The pause label is checked against its own last text, so it refreshes independently
            // of the main-menu label.
            if (PauseLabel != null && (force || text != _pauseShown))
            {
                // Keep the pause label's own casing.
                string before = PauseLabel.text ?? "";
                bool caps = before.Length > 0 && before == before.ToUpperInvariant();
                // The comparison uses the uncased text, so a caps label switching from "MODS (2)"
                // to "MODS (3)" still updates.
                PauseLabel.text = caps ? text.ToUpperInvariant() : text;
                _pauseShown     = text;
            }
            if (_label == null || text == _shown) return;
            _label.text = text;
            _shown      = text;
        }

        // The pause menu's counterpart: the same numbers, in that label's casing.
        internal static TMP_Text PauseLabel;

        private static string _pauseShown;
    }
}
