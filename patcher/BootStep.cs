using BepInEx;
using BepInEx.Preloader.Core.Patching;

namespace NomadModManager
{
    /// <summary>
    /// The boot step: applies the changes the Mods menu queued (removals, staged updates, switches)
    /// while the game is closed, before a single mod loads.
    /// </summary>
    [PatcherPluginInfo("talvotra.nomadmodmanager.patcher", "Nomad Mod Manager boot step", "1.4.10")]
    public class BootStep : BasePatcher
    {
        public override void Initialize()
        {
            int done = Pending.ApplyAll(Paths.GameRootPath, line => Log.LogInfo(line));
            if (done > 0) Log.LogInfo("Applied " + done + " queued change(s).");
        }
    }
}
