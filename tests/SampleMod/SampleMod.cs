using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.Mono;
using EvilCore.UI.Shared;
using HarmonyLib;
using UnityEngine;

// A small BepInEx 6 mod for the tests' game folders (the tests copy it under other names and
// GUIDs with Cecil): it binds a few settings, patches the game's link button, keeps a helper
// object in the scene, and can keep a worker thread running.
[BepInPlugin("test.samplemod", "Sample Mod", "1.2.0")]
public class SampleMod : BaseUnityPlugin
{
    public enum Mode { Calm, Normal, Wild }

    private void Awake()
    {
        Config.Bind("General", "Enabled", true, "Whether it does anything.");
        Config.Bind("General", "Mode", Mode.Normal, "How much it does.");
        Config.Bind("Numbers", "Speed", 5, new ConfigDescription("How fast.", new AcceptableValueRange<int>(0, 10)));
        Config.Bind("Text", "Greeting", "hello", "What it says.");
        Config.Bind("Controls", "Toggle", KeyCode.None, "The key that toggles it.");
        // Work that never ends: keeps the game's process alive after it quits.
        if (Config.Bind("General", "KeepAlive", false, "Keep a worker running forever.").Value)
            new Thread(() => Thread.Sleep(Timeout.Infinite)) { IsBackground = false }.Start();
        new Harmony(Info.Metadata.GUID).CreateClassProcessor(typeof(LinkPatch)).Patch();
        new GameObject("SampleMod helper").AddComponent<SampleHelper>();
        Logger.LogInfo("awake");
    }

    public class SampleHelper : MonoBehaviour { }

    [HarmonyPatch(typeof(ExternalLinkButton), "Open")]
    public static class LinkPatch
    {
        private static void Postfix() => Debug.Log("A sample mod saw a link open.");
    }
}
