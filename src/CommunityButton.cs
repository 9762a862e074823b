using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NomadModManager
{
    /// <summary>
    /// Adds our community button, next to the Discord one on the main menu.
    ///
    /// It is not hand-built UI: we find the game's own Discord button (an ExternalLinkButton
    /// whose url mentions discord), copy the whole thing — so the look, the hover flare,
    /// the pad glyph — and change only what we need: the address, the text, and the tiny
    /// blue Discord logo which is swapped for ours.
    /// </summary>
    internal static class CommunityButton
    {
        private const string ObjectName = "NomadModManager_CommunityButton";
        private const string Label = "Join Modding Community!";
        private static readonly Color Amber = new Color(0.91f, 0.57f, 0.23f, 1f);   // the mod manager's own orange

        private static float _nextLook;
        private static GameObject _made;
        private static RectTransform _src;
        private static CanvasGroup _srcGroup, _group;
        private static Sprite _icon;
        private static bool _logged;

        /// <summary>Called from the main-menu page's Update: keeps the button alive and in place.</summary>
        public static void Keep()
        {
            // Keep last button
            if (_made != null && _src != null)
            {
                // show it again if something hid it
                if (!_made.activeSelf) _made.SetActive(true);
                Follow();
                return;
            }
            // Searching every MonoBehaviour is costly, so while the button is missing the search
            // runs at most once a second.
            if (Time.unscaledTime < _nextLook) return;
            _nextLook = Time.unscaledTime + 1f;
            // After a failure the next try waits 30 seconds, so a broken menu doesn't log a
            // warning every second.
            try { Make(); }
            catch (Exception e) { ModManagerPlugin.Log.LogWarning("Community button: " + e.Message); _nextLook = Time.unscaledTime + 30f; }
        }

        private static void Make()
        {
            // Find Discord button inside main menu
            MonoBehaviour external = null;
            foreach (MonoBehaviour b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                // Only active buttons count, so inactive copies kept in memory by
                // FindObjectsOfTypeAll are passed over.
                if (b == null || b.GetType().Name != "ExternalLinkButton" || !b.gameObject.activeInHierarchy) continue;
                // The url field is private, so it is read by reflection; if the field is renamed
                // no button matches and nothing is added.
                var f = b.GetType().GetField("url", BindingFlags.NonPublic | BindingFlags.Instance);
                string url = f != null ? f.GetValue(b) as string : null;
                if ((url ?? "").IndexOf("discord", StringComparison.OrdinalIgnoreCase) >= 0) { external = b; break; }
            }
            if (external == null) return;

            GameObject src = external.gameObject;
            Transform parent = src.transform.parent;
            Transform existing = parent.Find(ObjectName);
            // A copy from an earlier pass is reused rather than a second one being made, for
            // example after the statics were cleared.
            if (existing != null) { _made = existing.gameObject; Hook(src); return; }

            // Full description of the source button, once, so the game's update can be allowed for.
            if (!_logged) { _logged = true; ModManagerPlugin.Log.LogInfo("Discord button found: " + Describe(src.transform, 0)); }

            // Passing false keeps the copy's local position, scale and anchors the same as the
            // original, so Follow only has to move it.
            var copy = UnityEngine.Object.Instantiate(src, parent, false);
            copy.name = ObjectName;

            // Adjust new button
            var link = copy.GetComponents<MonoBehaviour>().FirstOrDefault(c => c != null && c.GetType().Name == "ExternalLinkButton");
            if (link != null)
            {
                Type t = link.GetType();
                t.GetField("url", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(link, Community.Site);
                // Zeroing steamAppId keeps the copy from opening a Steam page instead of the
                // community address.
                t.GetField("steamAppId", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(link, 0u);
            }
            // Avoid the localization
            foreach (var c in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (c != null && c.GetType().Name.IndexOf("Locali", StringComparison.OrdinalIgnoreCase) >= 0)
                    UnityEngine.Object.DestroyImmediate(c);

            foreach (var txt in copy.GetComponentsInChildren<TMP_Text>(true)) txt.text = Label;

            // Replace Discord logo with ours.
            foreach (var img in copy.GetComponentsInChildren<Image>(true))
            {
                // The root image is the button background and keeps its look; only child images
                // are checked for the logo.
                if (img.gameObject == copy) continue;
                string spr = img.sprite != null ? img.sprite.name : "";
                if (img.gameObject.name == "Logo" || spr.IndexOf("discord", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var icon = Icon();
                    // When the icon cannot be loaded the Discord logo stays in place rather than
                    // leaving an empty image.
                    if (icon != null) { img.sprite = icon; img.overrideSprite = null; img.color = Color.white; img.preserveAspect = true; }
                }
                else if (img.gameObject.name == "LogoBadge")   // badge behind the logo turns orange
                    img.color = new Color(Amber.r, Amber.g, Amber.b, img.color.a);
            }

            // Remove the pad shortcut and appear animation from the copy.
            foreach (var c in copy.GetComponents<MonoBehaviour>())
                if (c != null && (c.GetType().Name == "UIPadShortcut" || c.GetType().Name == "UIAppear"))
                    UnityEngine.Object.DestroyImmediate(c);

            var pad = copy.transform.Find("PadGlyph");   // OK-button hint, only useful on the button under it
            if (pad != null) UnityEngine.Object.DestroyImmediate(pad.gameObject);

            // If the parent is an adjusting list, order them here, otherwise Hook Follow will manually place ours to Y+height+12.
            if (parent.GetComponent<LayoutGroup>() != null)
                copy.transform.SetSiblingIndex(src.transform.GetSiblingIndex());

            copy.SetActive(true);   // a hidden copy is the commonest reason a copied button doesn't show
            _made = copy;
            Hook(src);
            Follow();
            ModManagerPlugin.Log.LogInfo("Added \"Join Modding Community!\" above the Discord button on the main menu.");
        }

        private static void Hook(GameObject src)
        {
            _src = (RectTransform)src.transform;
            _srcGroup = src.GetComponent<CanvasGroup>();
            _group = _made.GetComponent<CanvasGroup>();
        }

        /// <summary>
        /// Keep it where it belongs and doing what it should.
        /// While the parent is a layout group the list owns the position and spacing; only where
        /// there is no layout group do we keep the copy above the Discord button ourselves.
        /// Either way the copy's visibility follows the Discord button's.
        /// </summary>
        private static void Follow()
        {
            var rt = (RectTransform)_made.transform;
            // This is checked every frame, so a layout group added or removed later changes who
            // places the button.
            bool laidOut = _made.transform.parent.GetComponent<LayoutGroup>() != null;
            if (!laidOut)
            {
                // Same anchor, pivot and size mean that same rect maps onto screen pixels.
                rt.anchorMin = _src.anchorMin;
                rt.anchorMax = _src.anchorMax;
                rt.pivot = _src.pivot;
                rt.sizeDelta = _src.sizeDelta;
                // The gap is the button's own height, not a fixed number of pixels, so the same
                // change is right at windowed resolution and at 1080p.
                rt.anchoredPosition = _src.anchoredPosition + new Vector2(0f, _src.rect.height + 12f);
            }
            // Match the Discord button's alpha and clickability, so ours never shows or takes
            // clicks while the game has hidden the original.
            if (_srcGroup != null && _group != null)
            {
                _group.alpha = _srcGroup.alpha;
                _group.interactable = _srcGroup.interactable;
                _group.blocksRaycasts = _srcGroup.blocksRaycasts;
            }
        }

        private static Sprite Icon()
        {
            if (_icon != null) return _icon;
            try
            {
                using (Stream s = typeof(CommunityButton).Assembly.GetManifestResourceStream("community-icon.png"))
                {
                    if (s == null) return null;
                    // A single Read may return fewer bytes than asked; the image is loaded from
                    // whatever arrived.
                    byte[] png = new byte[s.Length];
                    s.Read(png, 0, png.Length);
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);   // Uses embedded image as png file
                    if (!ImageConversion.LoadImage(tex, png)) return null;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    // DontDestroyOnLoad keeps the texture through scene loads, since the sprite is
                    // cached in a static and reused.
                    UnityEngine.Object.DontDestroyOnLoad(tex);
                    _icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);   // Create the icon for button
                    _icon.name = "NomadModManager_CommunityIcon";
                    return _icon;
                }
            }
            catch { return null; }
        }

        private static string Describe(Transform t, int depth)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(t.name).Append(" [").Append(string.Join(", ", t.GetComponents<Component>().Where(c => c != null).Select(c =>
            {
                string s = c.GetType().Name;
                if (c is Image im) s += "(" + (im.sprite != null ? im.sprite.name : "-") + " " + ColorUtility.ToHtmlStringRGBA(im.color) + ")";
                return s;
            }).ToArray())).Append("]");
            // Depth is capped at three levels, which keeps the single log line bounded for deep
            // hierarchies.
            if (depth < 3) foreach (Transform c in t) sb.Append(" { ").Append(Describe(c, depth + 1)).Append(" }");
            return sb.ToString();
        }
    }
}
