// Stand-in for BepInEx 6's Unity Mono runtime (BepInEx.Unity.Mono): BaseUnityPlugin with its
// Logger and Config, and the chainloader that reads every plugin DLL under BepInEx/plugins with
// Cecil, skips or fails the ones it can't start with BepInEx's log lines, and adds the rest to
// the manager GameObject in dependency order. Also HarmonyX's PatchAll(Type).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.Mono.Bootstrap;
using Mono.Cecil;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public abstract partial class BaseChainloader<TPlugin>
    {
        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Unity.Mono
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plugin class without BepInPlugin fails here with a NullReferenceException, unlike
            // BepInEx, which throws an InvalidOperationException naming the missing attribute.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = UnityChainloader.Instance?.Plugins.Values.FirstOrDefault(p => p.Metadata.GUID == meta.GUID);
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Unity.Mono.Bootstrap
{
    public class UnityChainloader : BaseChainloader<BaseUnityPlugin>
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static UnityChainloader Instance { get; private set; }
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Makes the manager object and loads every plugin under BepInEx/plugins.</summary>
        public static void Start()
        {
            Instance = new UnityChainloader();
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            Instance.Execute();
        }

        private void Execute()
        {
            Directory.CreateDirectory(Paths.PluginPath);
            TypeLoader.AddSearchDirectory(Paths.PluginPath);
            var found = new List<PluginInfo>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    using var input = new MemoryStream(File.ReadAllBytes(dll));
                    using var asm = AssemblyDefinition.ReadAssembly(input, TypeLoader.ReaderParameters);
                    foreach (TypeDefinition t in asm.MainModule.Types)
                    {
                        PluginInfo p = ToPluginInfo(t, dll);
                        if (p != null) found.Add(p);
                    }
                }
                catch (BadImageFormatException) { }
                catch (Exception e) { Log.LogWarning($"Could not read {Path.GetFileName(dll)}: {e.Message}"); }
            }
            Log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");

            var byGuid = new Dictionary<string, PluginInfo>();
            foreach (var group in found.GroupBy(p => p.Metadata.GUID))
            {
                var newest = group.OrderByDescending(p => p.Metadata.Version).ToList();
                byGuid[group.Key] = newest[0];
                foreach (PluginInfo old in newest.Skip(1))
                    Log.LogWarning($"Skipping [{old}] because a newer version exists ({newest[0]})");
            }
            foreach (PluginInfo p in byGuid.Values.ToList())
            {
                var procs = p.Processes.ToList();
                if (procs.Count > 0 && !procs.Any(x => string.Equals(x.ProcessName.Replace(".exe", ""), Paths.ProcessName, StringComparison.OrdinalIgnoreCase)))
                {
                    Log.LogWarning($"Skipping [{p}] because of process filters ({string.Join(", ", procs.Select(x => x.ProcessName))})");
                    byGuid.Remove(p.Metadata.GUID);
                }
            }

            var failed = new HashSet<string>();
            foreach (PluginInfo p in Sorted(byGuid))
            {
                string guid = p.Metadata.GUID;
                var hard = p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0).ToList();
                var missing = hard.Where(d => !byGuid.TryGetValue(d.DependencyGUID, out PluginInfo have)
                                             || d.VersionRange != null && !d.VersionRange.IsSatisfied(have.Metadata.Version)).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{p}] because it has missing dependencies: " +
                                 string.Join(", ", missing.Select(d => d.VersionRange == null ? d.DependencyGUID : $"{d.DependencyGUID} ({d.VersionRange})")));
                    failed.Add(guid);
                    continue;
                }
                var clash = p.Incompatibilities.Where(i => byGuid.ContainsKey(i.IncompatibilityGUID)).ToList();
                if (clash.Count > 0)
                {
                    Log.LogError($"Could not load [{p}] because it is incompatible with: " + string.Join(", ", clash.Select(i => i.IncompatibilityGUID)));
                    failed.Add(guid);
                    continue;
                }
                if (hard.Any(d => failed.Contains(d.DependencyGUID)))
                {
                    Log.LogWarning($"Skipping [{p}] because it has a dependency that was not loaded. See previous errors for details.");
                    failed.Add(guid);
                    continue;
                }
                try
                {
                    Log.LogInfo($"Loading [{p}]");
                    Plugins[guid] = p;
                    Assembly asm = Assembly.LoadFrom(p.Location);
                    p.Instance = ManagerObject.AddComponent(asm.GetType(p.TypeName, true));
                }
                catch (Exception e)
                {
                    Plugins.Remove(guid);
                    failed.Add(guid);
                    Log.LogError($"Error loading [{p}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Dependencies first; otherwise by GUID.</summary>
        private static IEnumerable<PluginInfo> Sorted(Dictionary<string, PluginInfo> plugins)
        {
            var done = new HashSet<string>();
            var order = new List<PluginInfo>();
            void Visit(PluginInfo p, HashSet<string> path)
            {
                if (done.Contains(p.Metadata.GUID) || !path.Add(p.Metadata.GUID)) return;
                foreach (BepInDependency d in p.Dependencies)
                    if (plugins.TryGetValue(d.DependencyGUID, out PluginInfo dep)) Visit(dep, path);
                done.Add(p.Metadata.GUID);
                order.Add(p);
            }
            foreach (PluginInfo p in plugins.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p, new HashSet<string>());
            return order;
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's PatchAll(Type): applies the patches of one annotated class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
