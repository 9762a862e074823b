// Stand-in for BepInEx 6's preloader: patchers (BasePatcher with PatcherPluginInfo) found in
// BepInEx/patchers run before the chainloader loads a single plugin.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Preloader.Core.Patching
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PatcherPluginInfoAttribute : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public PatcherPluginInfoAttribute(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BasePatcher
    {
        /// <summary>
        /// BasePatcher here carries only Log, while BepInEx 6's also gives a patcher its Info,
        /// Context and Config.
        /// </summary>
        public ManualLogSource Log { get; internal set; }
        public virtual void Initialize() { }
        public virtual void Finalizer() { }
    }

    public static class AssemblyPatcher
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("Preloader");

        /// <summary>Loads every patcher DLL in BepInEx/patchers and runs its patchers' Initialize, then their Finalizer.</summary>
        public static void Run()
        {
            if (!Directory.Exists(Paths.PatcherPluginPath)) return;
            var patchers = new System.Collections.Generic.List<BasePatcher>();
            foreach (string dll in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    foreach (Type t in Assembly.LoadFrom(dll).GetTypes().Where(t => !t.IsAbstract && typeof(BasePatcher).IsAssignableFrom(t)))
                    {
                        var info = t.GetCustomAttribute<PatcherPluginInfoAttribute>();
                        if (info == null) continue;
                        var p = (BasePatcher)Activator.CreateInstance(t);
                        p.Log = Logger.CreateLogSource(info.Name);
                        Log.LogInfo($"Loaded patcher [{info.Name} {info.Version}]");
                        patchers.Add(p);
                    }
                }
                catch (Exception e) { Log.LogError($"Could not load patcher {Path.GetFileName(dll)}: {e}"); }
            }
            // BepInEx 6 runs each patcher's assembly-patching methods on the game's assemblies
            // between Initialize and Finalizer; here Finalizer follows at once and no assembly is
            // patched.
            foreach (BasePatcher p in patchers) p.Initialize();
            foreach (BasePatcher p in patchers) p.Finalizer();
        }
    }
}
