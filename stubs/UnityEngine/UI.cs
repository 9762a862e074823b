// Stand-in for Unity's uGUI (UnityEngine.UI), UnityEvent, the EventSystem, TextMesh Pro's text
// and the Localization package: the components the game's menus are built from, holding their
// state; pressing a Button runs its onClick listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => _listeners.Add(a);
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current => FindObjectOfType<EventSystem>();
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>Listeners added at run time are not part of a copy, as in Unity.</summary>
        internal override Component Copy()
        {
            var b = (Button)base.Copy();
            b.onClick = new ButtonClickedEvent();
            return b;
        }

        /// <summary>A click, as the pointer or a pad's submit gives it.</summary>
        public void Press()
        {
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public abstract class LayoutGroup : UIBehaviour { }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code { get; }
        public LocaleIdentifier(string code) { Code = code; }
    }

    public class Locale
    {
        public LocaleIdentifier Identifier { get; set; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; } = new Locale { Identifier = new LocaleIdentifier("en") };
    }
}

namespace UnityEngine.Localization.Components
{
    /// <summary>Writes the localized text into its label: the game's buttons carry one.</summary>
    public class LocalizeStringEvent : MonoBehaviour { }
}
