using BepInEx;
using BepInEx.Unity.Mono;

// A small BepInEx 6 mod for the tests' game folders.
[BepInPlugin("test.samplemod", "Sample Mod", "1.2.0")]
public class SampleMod : BaseUnityPlugin
{
    private void Awake() => Logger.LogInfo("Sample Mod is awake");
}
