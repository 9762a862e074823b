/*
 * Wraps the BepInEx 6 Unity chainloader this manager runs under, and reaches any other loaded
 * BepInEx runtime only by reflection. The other runtime is found by scanning the AppDomain for an
 * assembly named "BepInEx" that has a "BepInEx.Bootstrap.Chainloader" type, then reading its
 * static members by name. OtherPlugins caches what it reads and rescans at most every two seconds
 * of real time. ForgetOthers clears that wait so the next read rescans. IsRunning checks both
 * runtimes at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Unity.Mono;
using BepInEx.Unity.Mono.Bootstrap;
using Mono.Cecil;
using UnityEngine;

namespace NomadModManager
{
    /// <summary>
    /// The BepInEx 6 runtime this manager runs under, and any other BepInEx runtime loaded beside it,
    /// which is only reached by reflection.
    /// </summary>
    internal static class Bep
    {
        public const int Major = 6;

        public static Dictionary<string, PluginInfo> Plugins => UnityChainloader.Instance.Plugins;

        public static GameObject Manager => UnityChainloader.ManagerObject;

        public static PluginInfo ToPluginInfo(TypeDefinition type, string dll) => BaseChainloader<BaseUnityPlugin>.ToPluginInfo(type, dll);

        /// <summary>
        /// A dependency with no version range accepts any installed version.
        /// </summary>
        public static bool VersionOk(BepInDependency d, PluginInfo have) => d.VersionRange == null || d.VersionRange.IsSatisfied(have.Metadata.Version, false);

        private static List<Other> _others = new List<Other>();
        /// <summary>
        /// Starting at -100 makes the first read rescan: at realtimeSinceStartup 0.5 the gap is
        /// 100.5, well past two seconds.
        /// </summary>
        private static float _othersAt = -100f;

        // Plugins of the other runtime, read again at most every two seconds.
        public static List<Other> OtherPlugins
        {
            get
            {
                if (Time.realtimeSinceStartup - _othersAt < 2f) return _others;
                // The timestamp is set before scanning, so a scan that fails still holds off the
                // next one for two seconds.
                _othersAt = Time.realtimeSinceStartup;
                var list = new List<Other>();
                try
                {
                    IDictionary infos = null;
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        string name;
                        // An assembly whose name can't be read is skipped rather than stopping the
                        // scan.
                        try { name = asm.GetName().Name; }
                        catch { continue; }
                        if (name != "BepInEx") continue;
                        // The first BepInEx assembly whose Chainloader gives a non-null
                        // PluginInfos is used.
                        infos = asm.GetType("BepInEx.Bootstrap.Chainloader")?.GetProperty("PluginInfos", BindingFlags.Static | BindingFlags.Public)?.GetValue(null, null) as IDictionary;
                        if (infos != null) break;
                    }
                    if (infos != null)
                    {
                        // Any exception in this loop ends the scan quietly, and the entries
                        // collected so far become the cached list.
                        foreach (object info in infos.Values)
                        {
                            if (info == null) continue;
                            Type infoType = info.GetType();
                            object meta = infoType.GetProperty("Metadata")?.GetValue(info, null);
                            if (meta == null) continue;
                            Type metaType = meta.GetType();
                            // A missing property gives an empty string. Running is true only when
                            // the entry's Instance is non-null.
                            list.Add(new Other
                            {
                                Guid = metaType.GetProperty("GUID")?.GetValue(meta, null) as string ?? "",
                                Name = metaType.GetProperty("Name")?.GetValue(meta, null) as string ?? "",
                                Version = metaType.GetProperty("Version")?.GetValue(meta, null)?.ToString() ?? "",
                                Location = infoType.GetProperty("Location")?.GetValue(info, null) as string ?? "",
                                Running = infoType.GetProperty("Instance")?.GetValue(info, null) != null,
                            });
                        }
                    }
                }
                catch { }
                return _others = list;
            }
        }

        /// <summary>
        /// Returns the PluginInfos of the first BepInEx assembly that has it. The ManagerObject is
        /// looked up as a property, public or not, and then as a field.
        /// </summary>
        public static IDictionary OtherDict(out GameObject manager)
        {
            manager = null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                try { name = asm.GetName().Name; }
                catch { continue; }
                if (name != "BepInEx") continue;
                Type chainloader = asm.GetType("BepInEx.Bootstrap.Chainloader");
                if (chainloader == null) continue;
                var infos = chainloader.GetProperty("PluginInfos", BindingFlags.Static | BindingFlags.Public)?.GetValue(null, null) as IDictionary;
                const BindingFlags any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                object obj = chainloader.GetProperty("ManagerObject", any)?.GetValue(null, null);
                if (obj == null) obj = chainloader.GetField("ManagerObject", any)?.GetValue(null);
                manager = obj as GameObject;
                if (infos != null) return infos;
            }
            return null;
        }

        /// <summary>
        /// Matches on the assembly name and the Chainloader type alone, whether or not PluginInfos
        /// is set.
        /// </summary>
        public static Assembly OtherRuntime()
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (asm.GetName().Name == "BepInEx" && asm.GetType("BepInEx.Bootstrap.Chainloader") != null)
                        return asm;
                }
                catch { }
            }
            return null;
        }

        public static void ForgetOthers() => _othersAt = -100f;

        /// <summary>
        /// A GUID counts as running if this runtime holds an instance for it, or if the other
        /// runtime lists a running plugin with that GUID, compared ignoring case.
        /// </summary>
        public static bool IsRunning(string guid) =>
            (Plugins.TryGetValue(guid, out PluginInfo info) && info.Instance != null)
            || OtherPlugins.Any(o => o.Running && string.Equals(o.Guid, guid, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Every string field defaults to empty, so a reader never sees null.
        /// </summary>
        public sealed class Other
        {
            public bool Running;
            public string Guid = "";
            public string Name = "";
            public string Version = "";
            public string Location = "";
        }
    }
}
