// Stand-in for BepInEx 6's core (BepInEx.Core): the game's paths, the plugin attributes, and
// PluginInfo as the chainloader reads it from a DLL with Cecil.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using SemanticVersioning;
using Version = SemanticVersioning.Version;
using Range = SemanticVersioning.Range;

namespace BepInEx
{
    public static class Paths
    {
        public static string ExecutablePath { get; private set; } = "";
        public static string GameRootPath { get; private set; } = "";
        public static string ProcessName { get; private set; } = "";
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Every path follows from the game's executable, as BepInEx's doorstop start sets it.</summary>
        public static void SetExecutablePath(string executablePath)
        {
            ExecutablePath = Path.GetFullPath(executablePath);
            GameRootPath = Path.GetDirectoryName(ExecutablePath);
            ProcessName = Path.GetFileNameWithoutExtension(ExecutablePath);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = TryParse(Version);
        }

        internal static Version TryParse(string v)
        {
            try { return new Version(v, loose: true); }
            catch { return null; }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Range VersionRange { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string DependencyGUID, string VersionRange) : this(DependencyGUID)
        {
            this.VersionRange = Range.Parse(VersionRange, loose: true);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInProcess> Processes { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; }
        public string Location { get; internal set; }
        public object Instance { get; internal set; }
        public string TypeName { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }
}

namespace BepInEx.Bootstrap
{
    public static class TypeLoader
    {
        private static readonly DefaultAssemblyResolver Resolver = MakeResolver();

        public static ReaderParameters ReaderParameters { get; } = new ReaderParameters { AssemblyResolver = Resolver };

        private static DefaultAssemblyResolver MakeResolver()
        {
            var r = new DefaultAssemblyResolver();
            r.AddSearchDirectory(AppContext.BaseDirectory);
            return r;
        }

        internal static void AddSearchDirectory(string dir) => Resolver.AddSearchDirectory(dir);
    }

    public abstract partial class BaseChainloader<TPlugin>
    {
        /// <summary>A plugin type's metadata read from the DLL without loading it, or null when it isn't a plugin.</summary>
        public static PluginInfo ToPluginInfo(TypeDefinition type, string assemblyLocation)
        {
            if (type.IsInterface || type.IsAbstract || !IsPlugin(type)) return null;
            var attrs = type.CustomAttributes;
            CustomAttribute meta = attrs.FirstOrDefault(a => a.AttributeType.FullName == typeof(BepInPlugin).FullName);
            // A type without BepInPlugin is dropped silently in this stub, unlike BepInEx, which
            // logs a warning that it skips the type.
            if (meta == null) return null;
            string Arg(CustomAttribute a, int i) => a.ConstructorArguments.Count > i ? a.ConstructorArguments[i].Value as string : null;
            var deps = new List<BepInDependency>();
            foreach (CustomAttribute a in attrs.Where(a => a.AttributeType.FullName == typeof(BepInDependency).FullName))
                deps.Add(a.ConstructorArguments.Count > 1 && a.ConstructorArguments[1].Value is string range
                    ? new BepInDependency(Arg(a, 0), range)
                    : new BepInDependency(Arg(a, 0), a.ConstructorArguments.Count > 1
                        ? (BepInDependency.DependencyFlags)Convert.ToInt32(a.ConstructorArguments[1].Value)
                        : BepInDependency.DependencyFlags.HardDependency));
            return new PluginInfo
            {
                Metadata = new BepInPlugin(Arg(meta, 0), Arg(meta, 1), Arg(meta, 2)),
                Dependencies = deps,
                Incompatibilities = attrs.Where(a => a.AttributeType.FullName == typeof(BepInIncompatibility).FullName)
                    .Select(a => new BepInIncompatibility(Arg(a, 0))).ToList(),
                Processes = attrs.Where(a => a.AttributeType.FullName == typeof(BepInProcess).FullName)
                    .Select(a => new BepInProcess(Arg(a, 0))).ToList(),
                TypeName = type.FullName,
                Location = assemblyLocation,
            };
        }

        private static bool IsPlugin(TypeDefinition type)
        {
            for (TypeReference b = type.BaseType; b != null;)
            {
                if (b.FullName == typeof(TPlugin).FullName) return true;
                try { b = b.Resolve()?.BaseType; }
                catch { return false; }
            }
            return false;
        }
    }
}
