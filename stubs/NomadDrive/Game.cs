// Stand-in for the game executable with BepInEx installed: the start. It sets BepInEx's paths
// from the game folder, runs the patchers in BepInEx/patchers, then the chainloader on BepInEx/plugins, builds the main menu, then runs
// frames in real time and takes typed commands on stdin as its keyboard, mouse and pad (see
// Help below).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Unity.Mono.Bootstrap;
using EvilCore.Networking;
using EvilCore.UI;
using EvilCore.UI.GameMenu.Panels;
using EvilCore.UI.MainMenu.Panels;
using EvilCore.UI.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

internal static class Game
{
    private const string Help = "commands: screen | click TEXT | press TEXT | type TEXT | key NAME | scroll AMOUNT | pad NAME [SECONDS] | clip [TEXT] | wait SECONDS | pause | resume | lobby join ID NAME [host] | lobby add PUID NAME MODS | lobby leave | lobby | quit";

    private static readonly BlockingCollection<string> Commands = new BlockingCollection<string>();
    private static GameObject _canvas, _mainMenu, _pauseMenu;
    private static EOSLobbyManager _lobby;

    private static int Main(string[] args)
    {
        string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        Directory.CreateDirectory(folder);
        Paths.SetExecutablePath(Path.Combine(folder, "NomadDrive.exe"));
        // BepInEx starts a new LogOutput.log on each launch.
        string log = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        if (File.Exists(log)) File.Delete(log);
        Engine.DataPath = Path.Combine(folder, "SaveData");
        // The game's own language setting: NOMAD_LOCALE (e.g. fr), English when unset.
        string locale = Environment.GetEnvironmentVariable("NOMAD_LOCALE");
        if (!string.IsNullOrEmpty(locale))
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = new UnityEngine.Localization.Locale { Identifier = new UnityEngine.Localization.LocaleIdentifier(locale) };
        Console.WriteLine("Nomad Drive (stand-in) in " + folder);

        BepInEx.Preloader.Core.Patching.AssemblyPatcher.Run();
        UnityChainloader.Start();
        BuildMainMenu();
        _lobby = new GameObject("EOSLobbyManager").AddComponent<EOSLobbyManager>();
        new GameObject("EOSSDK").AddComponent<EpicTransport.EOSSDKComponent>();

        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) Commands.Add(line);
            Commands.Add("quit");
        }) { IsBackground = true }.Start();

        float waitUntil = 0;
        while (!Engine.QuitRequested)
        {
            Engine.Frame();
            if (Time.realtimeSinceStartup >= waitUntil && Commands.TryTake(out string cmd))
                waitUntil = Run(cmd.TrimStart());
            Thread.Sleep(15);
        }
        Console.WriteLine("Nomad Drive has quit.");
        return 0;
    }

    /// <summary>Runs one typed command; returns the time until which no next command is taken.</summary>
    private static float Run(string cmd)
    {
        int sp = cmd.IndexOf(' ');
        string verb = sp < 0 ? cmd : cmd.Substring(0, sp), arg = sp < 0 ? "" : cmd.Substring(sp + 1).Trim();
        switch (verb)
        {
            case "": break;
            case "screen": Screen(); break;
            case "click": Click(arg); break;
            case "press": Press(arg); break;
            case "type": foreach (char c in cmd.Substring(sp + 1)) Keyboard.current.Type(c); break;
            case "key": KeyPress(arg); break;
            case "scroll":
                // The wheel turns with the mouse over the middle of the screen, where the menu's pages are.
                Engine.Mouse = new Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f);
                Engine.Queue(new UnityEngine.Event { type = UnityEngine.EventType.ScrollWheel, mousePosition = Engine.Mouse, delta = new Vector2(0, float.Parse(arg)) });
                break;
            case "pad": return Pad(arg);
            case "clip":
                if (arg.Length > 0) GUIUtility.systemCopyBuffer = arg;
                else Console.WriteLine("clipboard: " + GUIUtility.systemCopyBuffer);
                break;
            case "wait": return Time.realtimeSinceStartup + float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture);
            case "pause": Pause(true); break;
            case "resume": Pause(false); break;
            case "lobby": Lobby(arg); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine(Help); break;
        }
        return 0;
    }

    private static void Screen()
    {
        Console.WriteLine("--- screen ---");
        foreach ((string text, Rect r) in Engine.Drawn) Console.WriteLine($"{text.Replace("\n", " / ")}  @{r.x:0},{r.y:0}");
        Console.WriteLine("--- buttons ---");
        foreach (Button b in UnityEngine.Object.FindObjectsOfType<Button>())
        {
            var art = b.GetComponentsInChildren<Image>().Where(i => i.sprite != null).Select(i => i.sprite.name).ToList();
            Console.WriteLine("button: " + (b.GetComponentInChildren<TMP_Text>()?.text ?? b.name) + (art.Count > 0 ? "  (" + string.Join(", ", art) + ")" : ""));
        }
        Console.WriteLine("--- end ---");
    }

    /// <summary>Clicks the drawn text that is TEXT, else starts with it, else holds it.</summary>
    private static void Click(string text)
    {
        var drawn = Engine.Drawn;
        var hit = drawn.Where(d => d.text == text).Concat(drawn.Where(d => d.text.StartsWith(text, StringComparison.Ordinal)))
            .Concat(drawn.Where(d => d.text.Contains(text, StringComparison.Ordinal))).Select(d => (Rect?)d.rect).FirstOrDefault();
        if (hit == null) { Console.WriteLine("Nothing drawn says \"" + text + "\"."); return; }
        Engine.Click(hit.Value.center);
    }

    private static void Press(string text)
    {
        Button b = UnityEngine.Object.FindObjectsOfType<Button>()
            .FirstOrDefault(x => (x.GetComponentInChildren<TMP_Text>()?.text ?? "").Contains(text, StringComparison.OrdinalIgnoreCase));
        if (b == null) Console.WriteLine("No button says \"" + text + "\".");
        else b.Press();
    }

    private static void KeyPress(string name)
    {
        if (!Enum.TryParse(name, true, out Key k)) { Console.WriteLine("No key " + name + "."); return; }
        Keyboard.current[k].Press();
        if (k == Key.Enter) Keyboard.current.Type('\n');
        if (k == Key.Backspace) Keyboard.current.Type('\b');
        if (Enum.TryParse(k == Key.Enter ? "Return" : name, true, out KeyCode code))
            Engine.Queue(new UnityEngine.Event { type = UnityEngine.EventType.KeyDown, keyCode = code, mousePosition = Engine.Mouse });
    }

    private static float Pad(string arg)
    {
        string[] a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Gamepad g = Gamepad.current;
        ButtonControl b = a.Length == 0 ? null : a[0] switch
        {
            "select" => g.selectButton, "south" => g.buttonSouth, "east" => g.buttonEast, "lb" => g.leftShoulder,
            "rb" => g.rightShoulder, "up" => g.dpad.up, "down" => g.dpad.down, "left" => g.dpad.left, "right" => g.dpad.right, _ => null,
        };
        if (b == null) { Console.WriteLine("pad buttons: select south east lb rb up down left right"); return 0; }
        if (a.Length < 2) { b.Press(); return 0; }
        float hold = float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture);
        b.Hold(true);
        new Timer(_ => b.Hold(false), null, (int)(hold * 1000), Timeout.Infinite);
        return Time.realtimeSinceStartup + hold + 0.1f;
    }

    /// <summary>The pause menu: the first pause leaves the main menu for play.</summary>
    private static void Pause(bool open)
    {
        if (open && _mainMenu.activeSelf) _mainMenu.SetActive(false);
        if (_pauseMenu == null && open)
        {
            _pauseMenu = Panel("PauseMenu");
            Button resume = MenuButton(_pauseMenu.transform, "ResumeButton", "RESUME", 100);
            Button settings = MenuButton(_pauseMenu.transform, "SettingsButton", "SETTINGS", 40);
            MenuButton(_pauseMenu.transform, "QuitButton", "QUIT TO DESKTOP", -20).onClick.AddListener(Application.Quit);
            resume.onClick.AddListener(() => Pause(false));
            _pauseMenu.AddComponent<GameMenuRootPanel>().Set(resume, settings);
        }
        _pauseMenu?.SetActive(open);
    }

    private static void Lobby(string arg)
    {
        string[] a = arg.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length >= 3 && a[0] == "join") _lobby.Join(a[1], "me-" + Environment.ProcessId, a[2], a.Length > 3 && a[3] == "host");
        else if (a.Length >= 4 && a[0] == "add")
        {
            string mods = a[3];
            var attrs = new Dictionary<string, string>();
            for (int i = 0; i * 900 < mods.Length; i++) attrs["nmm_mods" + i] = mods.Substring(i * 900, Math.Min(900, mods.Length - i * 900));
            EOSLobbyManager.AddPlayer(LobbyId(), a[1], a[2], attrs);
        }
        else if (a.Length >= 1 && a[0] == "leave") _lobby.Leave();
        else if (a.Length == 0 && LobbyId() != null)
            foreach (var (id, attrs) in EOSLobbyManager.Members(LobbyId()))
                Console.WriteLine("member " + id + ": " + string.Join("; ", attrs.Select(kv => kv.Key + "=" + kv.Value)));
        else Console.WriteLine("lobby join ID NAME [host] | lobby add PUID NAME MODS | lobby leave | lobby");
    }

    private static string LobbyId() => ((IEOSLobbyManager)_lobby).CurrentLobbyId;

    private static GameObject Panel(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_canvas.transform, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(1920, 1080);
        return go;
    }

    /// <summary>A menu row: a button with its game-localized TMP label, centred at x 300 and the given height.</summary>
    private static Button MenuButton(Transform column, string name, string label, float y)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(column, false);
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(320, 48);
        rt.localPosition = new Vector3(-660, y, 0);
        var text = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LocalizeStringEvent));
        text.transform.SetParent(go.transform, false);
        text.GetComponent<TextMeshProUGUI>().text = label;
        return go.GetComponent<Button>();
    }

    private static void BuildMainMenu()
    {
        _canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        _canvas.transform.localPosition = new Vector3(960, 540, 0);
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        _mainMenu = Panel("MainMenu");
        var logo = new GameObject("logo", typeof(RectTransform), typeof(Image));
        logo.transform.SetParent(_mainMenu.transform, false);
        logo.transform.localPosition = new Vector3(-660, 320, 0);
        ((RectTransform)logo.transform).sizeDelta = new Vector2(420, 180);
        logo.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(420, 180), new Rect(0, 0, 420, 180), new Vector2(0.5f, 0.5f), 100f);
        logo.GetComponent<Image>().sprite.name = "NomadDrive_Logo";

        var column = new GameObject("Buttons", typeof(RectTransform));
        column.transform.SetParent(_mainMenu.transform, false);
        Button single = MenuButton(column.transform, "SinglePlayerButton", "SINGLE PLAYER", 100);
        Button multi = MenuButton(column.transform, "MultiplayerButton", "MULTIPLAYER", 40);
        Button load = MenuButton(column.transform, "LoadGameButton", "LOAD GAME", -20);
        Button settings = MenuButton(column.transform, "SettingsButton", "SETTINGS", -80);
        Button quit = MenuButton(column.transform, "QuitButton", "QUIT", -140);
        quit.onClick.AddListener(Application.Quit);
        _mainMenu.AddComponent<MainMenuPanel>().Set(single, multi, load, settings, quit);

        var links = new GameObject("Links", typeof(RectTransform));
        links.transform.SetParent(_mainMenu.transform, false);
        Button discord = MenuButton(links.transform, "DiscordButton", "Join our Discord", -420);
        discord.transform.localPosition = new Vector3(760, -420, 0);
        discord.gameObject.AddComponent<CanvasGroup>();
        discord.gameObject.AddComponent<UIPadShortcut>();
        discord.gameObject.AddComponent<UIAppear>();
        discord.gameObject.AddComponent<ExternalLinkButton>().Set("https://discord.gg/nomaddrive", 0u);
        var badge = new GameObject("LogoBadge", typeof(RectTransform), typeof(Image));
        badge.transform.SetParent(discord.transform, false);
        var dlogo = new GameObject("Logo", typeof(RectTransform), typeof(Image));
        dlogo.transform.SetParent(badge.transform, false);
        dlogo.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        dlogo.GetComponent<Image>().sprite.name = "discord-logo";
        new GameObject("PadGlyph", typeof(RectTransform), typeof(Image)).transform.SetParent(discord.transform, false);
    }
}
