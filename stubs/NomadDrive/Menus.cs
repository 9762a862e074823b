// Stand-in for the game's own menu types (EvilCore.UI): the main menu panel, the pause menu
// panel and the external link button, with the private fields the game's scenes fill in. The
// stand-in game builds them in Game.cs.
using UnityEngine;
using UnityEngine.UI;

namespace EvilCore.UI
{
    /// <summary>A pad glyph shortcut on a menu button.</summary>
    public class UIPadShortcut : MonoBehaviour { }

    /// <summary>Fades a menu element in when its panel opens.</summary>
    public class UIAppear : MonoBehaviour { }
}

namespace EvilCore.UI.Shared
{
    /// <summary>Opens its address (or the game's Steam page) when pressed.</summary>
    public class ExternalLinkButton : MonoBehaviour
    {
        private string url = "";
        private uint steamAppId;

        private void Awake() => GetComponent<Button>()?.onClick.AddListener(Open);

        private void Open() => Application.OpenURL(steamAppId != 0 ? "steam://store/" + steamAppId : url);

        internal void Set(string address, uint appId) { url = address; steamAppId = appId; }
    }
}

namespace EvilCore.UI.MainMenu.Panels
{
    public class MainMenuPanel : MonoBehaviour
    {
        private Button singlePlayerButton;
        private Button multiplayerButton;
        private Button loadGameButton;
        private Button settingsButton;
        private Button quitButton;

        internal void Set(Button single, Button multi, Button load, Button settings, Button quit)
        {
            singlePlayerButton = single; multiplayerButton = multi; loadGameButton = load; settingsButton = settings; quitButton = quit;
        }

        private void Start() { }
    }
}

namespace EvilCore.UI.GameMenu.Panels
{
    public class GameMenuRootPanel : MonoBehaviour
    {
        private Button resumeButton;
        private Button settingsButton;

        internal void Set(Button resume, Button settings) { resumeButton = resume; settingsButton = settings; }

        private void Start() { }
    }
}
