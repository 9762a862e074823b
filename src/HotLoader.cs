/*
 * Decides whether a mod DLL can be brought into the running game, loads it, and later stops it
 * again. Check and RefreshBlocker read the DLL with Mono.Cecil without running it and give a
 * verdict or a reason string. Load then loads the checked file as it is and adds plugin components
 * to a host GameObject, registering each plugin in Bep.Plugins just before its component is added.
 * LoadFresh instead renames assemblies with "_live" and the shared _generation counter, so a
 * changed copy can load beside an assembly of the same name, and sends BepInEx 5 mods through the
 * compatibility layer. Stop destroys plugin components and unregisters them, then CleanUp removes
 * Harmony patches, scene components and static event handlers coming from the stopped assemblies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Unity.Mono;
using HarmonyLib;
using Mono.Cecil;
using UnityEngine;

namespace NomadModManager
{
    /// <summary>
    /// Checks, loads and stops mods while the game is running, without a restart.
    /// </summary>
    internal static class HotLoader
    {
        /// <summary>
        /// Set the first time HookResolver runs, so later loads don't add a second AssemblyResolve
        /// handler.
        /// </summary>
        private static bool _resolverHooked;

        /// <summary>
        /// Shared by Rewrite and LoadFreshBe6, and incremented for every renamed assembly, so each
        /// new name in a session is distinct. For example, loading Foo fresh twice gives Foo_live1,
        /// then Foo_live2.
        /// </summary>
        private static int _generation;

        /// <summary>Decides if a DLL can be loaded without restarting the game.</summary>
        public static HotVerdict Check(string dll)
        {
            var v = new HotVerdict { Dll = dll };

            AssemblyDefinition asm;
            try
            {
                // A read failure ends the check at once, with CanLoad still false and the
                // exception type as the reason.
                asm = AssemblyDefinition.ReadAssembly(dll, TypeLoader.ReaderParameters);
            }
            catch (Exception e)
            {
                v.Reason = $"Couldn't read the DLL ({e.GetType().Name})";
                return v;
            }

            // Disposing the definition at the end of every path releases the module Cecil opened.
            using (asm)
            {
                // The simple names of referenced assemblies decide which loader the DLL is written
                // for and whether it is a patcher.
                var refs = asm.MainModule.AssemblyReferences.Select(r => r.Name).ToList();

                // BepInEx 5 mod, run by the compatibility layer
                if (refs.Contains("BepInEx") && !refs.Contains("BepInEx.Core"))
                {
                    // Nested types are searched too. A BepInEx 5 DLL with no concrete type
                    // carrying an attribute named BepInPlugin counts as a library, not as a
                    // refused mod.
                    if (!AllTypes(asm.MainModule.Types).Any(t =>
                        !t.IsAbstract &&
                        t.CustomAttributes.Any(a => a.AttributeType.Name == "BepInPlugin")))
                    {
                        v.NotAPlugin = true;
                        v.Reason = "Support library";
                        return v;
                    }

                    // Be5Blocker returns null when nothing blocks, so CanLoad follows from it, and
                    // Reason is then turned into an empty string. This branch returns before the
                    // GUID, process, dependency and conflict checks further down.
                    v.Reason = Be5Blocker(dll);
                    v.CanLoad = v.Reason == null;
                    v.Reason = v.Reason ?? "";

                    return v;

                }

                // Neither BepInEx 6 nor BepInEx 5: a plain library
                if (!refs.Contains("BepInEx.Core") && !refs.Contains("BepInEx.Unity.Mono"))
                {
                    v.NotAPlugin = true;
                    v.Reason = "Support library";
                    return v;
                }

                // Patchers run before mods and can rewrite any dll - these we can't replace.
                if (refs.Contains("BepInEx.Preloader") || refs.Contains("BepInEx.Preloader.Core") ||
                    HasPatcherEntry(asm))
                {
                    v.Reason = "Preloader patcher";
                    return v;
                }

                // Only top-level types are scanned here. An exception from ToPluginInfo is
                // swallowed, so that type just isn't counted. Location is set to the DLL path on
                // each PluginInfo that is found.
                foreach (var t in asm.MainModule.Types)
                {
                    PluginInfo p = null;
                    try { p = Bep.ToPluginInfo(t, dll); }
                    catch { }
                    if (p != null) { SetProp(p, "Location", dll); v.Plugins.Add(p); }
                }
                // no plugin class, just a library - ignore
                if (v.Plugins.Count == 0)
                {
                    v.NotAPlugin = true;
                    v.Reason = "Support library";
                    return v;
                }

                var name = asm.Name.Name;
                // Fresh tells the caller that an assembly with this simple name is already in the
                // AppDomain. It doesn't block the verdict.
                v.Fresh = AppDomain.CurrentDomain.GetAssemblies().Any(a => SafeName(a) == name);
                // GUIDs defined in this same DLL, so a hard dependency between two of its plugins
                // need not be running yet.
                var sameFile = new HashSet<string>(v.Plugins.Select(p => p.Metadata.GUID));

                foreach (var p in v.Plugins)
                {
                    // A plugin with a process filter must name the current process. ".exe" is
                    // stripped and case is ignored, so "Game.exe" matches the process name "game".
                    // A plugin with no filter passes.
                    var procs = p.Processes.ToList();
                    if (procs.Count > 0 && procs.All(x => !string.Equals(
                            x.ProcessName.Replace(".exe", ""), Paths.ProcessName,
                            StringComparison.OrdinalIgnoreCase)))
                    { v.WrongGame = true; v.Reason = "Made for a different game"; return v; }

                    // Any GUID already in Bep.Plugins blocks the load, whether or not that entry
                    // has an instance.
                    if (Bep.Plugins.ContainsKey(p.Metadata.GUID))
                    { v.Reason = "Replaces a mod that's already running"; return v; }

                    // Only hard dependencies are checked. Each must be registered with a live
                    // Instance and pass Bep.VersionOk, unless it comes from this file.
                    foreach (var d in p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0))
                    {
                        if (sameFile.Contains(d.DependencyGUID)) continue;

                        if (!Bep.Plugins.TryGetValue(d.DependencyGUID, out var ran) || ran.Instance == null)
                        { v.Reason = $"Needs {d.DependencyGUID}, which isn't loaded"; return v; }
                        if (!Bep.VersionOk(d, ran))
                        { v.Reason = $"Needs a newer {ran.Metadata.Name}"; return v; }
                    }
                    // A load is refused as soon as any GUID the plugin declares incompatible is
                    // registered.
                    foreach (var inc in p.Incompatibilities)
                        if (Bep.Plugins.ContainsKey(inc.IncompatibilityGUID))
                        { v.Reason = $"Conflicts with {inc.IncompatibilityGUID}"; return v; }
                }

                // The assembly can opt in or out with [AssemblyMetadata("NomadHotLoad", "true"/"false")].
                string optIn = (asm.CustomAttributes
                    .FirstOrDefault(a => a.AttributeType.FullName == "System.Reflection.AssemblyMetadataAttribute" &&
                                         a.ConstructorArguments.Count == 2 &&
                                         (a.ConstructorArguments[0].Value as string) == "NomadHotLoad")
                    ?.ConstructorArguments[1].Value as string);

                // Compared ignoring case. "false" refuses even when every other check passed. Any
                // value other than "true" or "false" counts as no choice.
                if (string.Equals(optIn, "false", StringComparison.OrdinalIgnoreCase))
                { v.Reason = "The mod asks for a restart"; return v; }

                // byUs holds when the assembly opts in, or when every plugin GUID starts with one
                // of the prefixes in the static array below, ignoring case. Plugins is non-empty
                // at this point, so All can't pass just for lack of plugins.
                var byUs = string.Equals(optIn, "true", StringComparison.OrdinalIgnoreCase) ||
                           v.Plugins.All(p => Trusted.Any(t => p.Metadata.GUID.StartsWith(t, StringComparison.OrdinalIgnoreCase)));
                if (!byUs)
                {
                    // Unless opted in or trusted, a Harmony patch on a startup method needs a restart.
                    var startup = FindStartupPatch(asm);
                    if (startup != null)
                    { v.Reason = $"Changes game startup code ({startup})"; return v; }
                }

                // Reached only after the reference, plugin, process, registry, dependency, opt-out
                // and startup checks have all passed.
                v.CanLoad = true;
                return v;
            }
        }

        /// <summary>Loads the plugins of a checked DLL into the running game.</summary>
        public static List<string> Load(HotVerdict v)
        {
            // Hooked before loading, so references of the new assembly can resolve from loaded
            // assemblies or the plugins folder.
            HookResolver();

            // Loads from the path, under the file's own assembly name. LoadFresh is the renamed
            // route.
            var asm = Assembly.LoadFrom(v.Dll);
            var host = Bep.Manager;
            // plugins go on the manager's object, or on one of our own
            if (host == null)
            {
                // A new persistent object is made on each call while Bep.Manager is null.
                host = new GameObject("NomadModManager_HotLoaded");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }

            var added = new List<string>();
            // Order puts plugins after the dependencies that come in the same batch. Unity runs
            // Awake inside AddComponent on an active object, so a dependency's Awake runs before
            // its dependent's.
            foreach (var p in Order(v.Plugins))
            {
                // throwOnError is true, so a missing type stops the loop. Plugins added before it
                // stay registered and running.
                var type = asm.GetType(GetProp<string>(p, "TypeName"), true);

                // first, so a Dependency wait sees the plugin already
                Bep.Plugins[p.Metadata.GUID] = p;
                // On failure only this plugin's registry entry is removed before the exception is
                // rethrown.
                try
                {
                    var plugin = (BaseUnityPlugin)host.AddComponent(type);
                    SetProp(p, "Instance", plugin);
                    added.Add($"{p.Metadata.Name} {p.Metadata.Version}");
                }
                catch
                {
                    Bep.Plugins.Remove(p.Metadata.GUID);
                    throw;
                }
            }
            return added;
        }

        /// <summary>Reads a DLL without locking it: has a plugin class, opts in to hot loading, is a BepInEx 5 mod.</summary>
        public static (bool plugin, bool optIn, bool be5) Inspect(string dll)
        {
            // The bytes are read into memory first, so Cecil reads no file stream. Any failure
            // makes all three results false.
            try
            {
                using (var input = new MemoryStream(File.ReadAllBytes(dll)))
                using (var asm = AssemblyDefinition.ReadAssembly(input, TypeLoader.ReaderParameters))
                {
                    // The plugin test includes nested types. The opt-in counts only when the value
                    // is exactly "true", ignoring case.
                    return (AllTypes(asm.MainModule.Types).Any(t =>
                                !t.IsAbstract &&
                                t.CustomAttributes.Any(a => a.AttributeType.Name == "BepInPlugin")),
                            string.Equals(OptIn(asm), "true", StringComparison.OrdinalIgnoreCase),
                            IsBe5OnBe6(asm));
                }
            }
            catch
            {
                return (false, false, false);
            }
        }

        /// <summary>
        /// A DLL referencing "BepInEx" but not "BepInEx.Core" is treated as a BepInEx 5 mod on
        /// BepInEx 6.
        /// </summary>
        private static bool IsBe5OnBe6(AssemblyDefinition asm)
        {
            var refs = asm.MainModule.AssemblyReferences.Select(r => r.Name).ToList();
            return refs.Contains("BepInEx") && !refs.Contains("BepInEx.Core");
        }

        /// <summary>
        /// RefreshBlocker is checked first. Then the compatibility layer's dictionary must be found
        /// for the mod to load.
        /// </summary>
        private static string Be5Blocker(string dll)
        {
            var blocker = RefreshBlocker(dll);
            if (blocker != null) return blocker;
            if (Bep.OtherDict(out _) != null) return null;
            return "BepInEx 5 mod (BepInEx 5 Compatibility isn't running)";
        }

        /// <summary>
        /// Returns the second argument of the assembly's AssemblyMetadata("NomadHotLoad", …)
        /// attribute, or null when it is absent or isn't a string.
        /// </summary>
        private static string OptIn(AssemblyDefinition asm) =>
            asm.CustomAttributes
                .FirstOrDefault(a => a.AttributeType.FullName == "System.Reflection.AssemblyMetadataAttribute" &&
                                     a.ConstructorArguments.Count == 2 &&
                                     (a.ConstructorArguments[0].Value as string) == "NomadHotLoad")
                ?.ConstructorArguments[1].Value as string;

        /// <summary>Why a DLL can't be loaded again without a restart, or null if it can.</summary>
        public static string RefreshBlocker(string dll)
        {
            // Checks run in a fixed order: opt-out, BepInEx 5 layer, patcher, startup patch. The
            // first hit is returned. Unlike Check, plugins, dependencies and running GUIDs aren't
            // looked at.
            try
            {
                using (var input = new MemoryStream(File.ReadAllBytes(dll)))
                using (var asm = AssemblyDefinition.ReadAssembly(input, TypeLoader.ReaderParameters))
                {
                    var refs = asm.MainModule.AssemblyReferences.Select(r => r.Name).ToList();
                    var optIn = OptIn(asm);
                    if (string.Equals(optIn, "false", StringComparison.OrdinalIgnoreCase))
                        return "The mod asks for a restart";
                    // This uses OtherRuntime, while Be5Blocker uses OtherDict. Both must
                    // find the layer for a BepInEx 5 refresh to pass.
                    if (IsBe5OnBe6(asm) && Bep.OtherRuntime() == null)
                        return "BepInEx 5 mod (BepInEx 5 Compatibility isn't running)";
                    if (refs.Contains("BepInEx.Preloader") || refs.Contains("BepInEx.Preloader.Core") || HasPatcherEntry(asm))
                        return "Preloader patcher";
                    // Only an explicit "true" skips the startup scan here. The GUID prefix rule in
                    // Check isn't applied.
                    if (!string.Equals(optIn, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        var startup = FindStartupPatch(asm);
                        if (startup != null) return $"Changes game startup code ({startup})";
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                return $"Couldn't read the DLL ({e.GetType().Name})";
            }
        }

        /// <summary>Stops running mods by GUID and removes what their libraries left behind.</summary>
        public static List<string> Stop(IEnumerable<string> guids)
        {
            // Assemblies of destroyed components. As a set, each gets a single CleanUp even when
            // several stopped plugins share it.
            var stopped = new List<string>();
            var owners = new HashSet<Assembly>();

            // guids is enumerated again below for the compatibility layer, so a one-shot sequence
            // would reach only this loop.
            foreach (var guid in guids.ToList())
            {
                if (Bep.Plugins.TryGetValue(guid, out var p) && p != null)
                {
                    // Unity's overloaded == makes a destroyed component equal null, so an instance
                    // already destroyed is skipped.
                    if (p.Instance is Component c && c != null)
                    {
                        owners.Add(c.GetType().Assembly);
                        // A destroy error is only logged. The instance is still cleared and the
                        // entry removed, so the GUID counts as stopped.
                        try { UnityEngine.Object.DestroyImmediate(c); }
                        catch (Exception e) { ModManagerPlugin.Log.LogWarning($"Stopping {p.Metadata.Name}: {e.Message}"); }
                    }
                    SetProp(p, "Instance", null);
                    Bep.Plugins.Remove(guid);
                    stopped.Add(p.Metadata.Name);
                }
            }

            // BepInEx 5 mods run by the compatibility layer
            var dict = Bep.OtherDict(out _);
            if (dict != null)
            {
                foreach (var guid in guids.ToList())
                {
                    if (!dict.Contains(guid)) continue;
                    var info = dict[guid];
                    // Entries belong to the compatibility layer's types, so they are read through
                    // reflection. A missing Instance or a non-Component gives null.
                    var com = info?.GetType().GetProperty("Instance")?.GetValue(info, null) as Component;
                    var name = guid;
                    // The display name falls back to the GUID when Metadata or its Name can't be
                    // read.
                    try { name = (string)info.GetType().GetProperty("Metadata")?.GetValue(info, null)
                            ?.GetType().GetProperty("Name")?.GetValue(
                                info.GetType().GetProperty("Metadata").GetValue(info, null), null) ?? guid; }
                    catch { /* metadata without a readable name */ }

                    if (com != null)
                    {
                        owners.Add(com.GetType().Assembly);
                        try { UnityEngine.Object.DestroyImmediate(com); }
                        catch (Exception e) { ModManagerPlugin.Log.LogWarning($"Stopping {name}: {e.Message}"); }
                    }
                    // Failures are ignored, so the entry is removed even when Instance can't be
                    // cleared.
                    try { SetProp(info, "Instance", null); } catch { }
                    dict.Remove(guid);
                    stopped.Add(name);
                }
            }

            // Called here and at the end of LoadFreshBe5, after the layer's dictionary has been
            // changed.
            Bep.ForgetOthers();

            // Cleanup runs only after every component is destroyed, so no stopped plugin still
            // runs while its patches and handlers are removed.
            foreach (var asm in owners) CleanUp(asm);
            return stopped;
        }

        /// <summary>Removes the Harmony patches, scene components and event handlers a stopped library left behind.</summary>
        private static void CleanUp(Assembly asm)
        {
            // Three passes — Harmony patches, scene components, static delegates — each counted
            // for a single summary message.
            int patches = 0;
            try
            {
                // The patched-method list is copied first, because unpatching changes it.
                foreach (var orig in Harmony.GetAllPatchedMethods().ToList())
                {
                    var info = Harmony.GetPatchInfo(orig);
                    if (info == null) continue;
                    // Prefixes, postfixes, transpilers and finalizers all count when the patch
                    // method is declared in the stopped assembly.
                    var owned = info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                        .Where(p => p.PatchMethod?.DeclaringType != null && p.PatchMethod.DeclaringType.Assembly == asm)
                        .ToList();

                    foreach (var p in owned)
                    {
                        // A Harmony instance with the patch's own owner id removes only that patch
                        // method. Failures are skipped and not counted.
                        try { new Harmony(p.owner).Unpatch(orig, p.PatchMethod); patches++; }
                        catch { }
                    }
                }
            }
            catch (Exception e) { ModManagerPlugin.Log.LogWarning($"Unpatching: {e.Message}"); }

            int comps = 0;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets. Objects without a
                // valid scene are skipped below.
                foreach (var c in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                {
                    if (c == null || c.GetType().Assembly != asm) continue;
                    var go = c.gameObject;
                    // Objects outside a valid scene are assets - leave them.
                    if (go == null || !go.scene.IsValid()) continue;
                    // If the component can't be destroyed, its GameObject is left alone too.
                    try { UnityEngine.Object.DestroyImmediate(c); comps++; } catch { continue; }
                    try
                    {
                        // The GameObject goes too when it is a root with no children, only its
                        // Transform is left (Length == 1), and it isn't the manager's object.
                        if (go != null && go.transform.parent == null && go.transform.childCount == 0
                            && go.GetComponents<Component>().Length == 1 && go != Bep.Manager)
                            UnityEngine.Object.DestroyImmediate(go);
                    }
                    catch { }
                }
            }
            catch (Exception e) { ModManagerPlugin.Log.LogWarning($"Removing leftovers: {e.Message}"); }

            int refs = 0;
            // Public and private static delegate fields on these four Unity types are searched for
            // handlers from the stopped assembly.
            var holders = new Type[] { typeof(UnityEngine.SceneManagement.SceneManager), typeof(Application), typeof(Camera), typeof(Canvas) };
            foreach (var h in holders)
            {
                foreach (var f in h.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    try
                    {
                        if (!(f.GetValue(null) is Delegate d)) continue;
                        // With three handlers of which one is from the assembly, keep has two,
                        // refs grows by one, and the field is set to those two combined. With none
                        // left it becomes null.
                        var keep = d.GetInvocationList().Where(x => !OwnedMethod(x.Method)).ToArray();
                        if (keep.Length == d.GetInvocationList().Length) continue;
                        refs += d.GetInvocationList().Length - keep.Length;
                        f.SetValue(null, keep.Length == 0 ? null : Delegate.Combine(keep));
                    }
                    catch { }
                }
            }

            // A message is logged only when something was removed.
            if (patches + comps + refs > 0)
                ModManagerPlugin.Log.LogMessage($"Cleaned up {asm.GetName().Name}: {patches} patch(es), {comps} component(s), {refs} event handler(s).");

            // A method with no declaring type never counts as owned.
            bool OwnedMethod(MethodBase m) => m != null && m.DeclaringType != null && m.DeclaringType.Assembly == asm;
        }

        /// <summary>Loads DLLs under new assembly names, so a changed version can run without a restart.</summary>
        public static List<string> LoadFresh(IEnumerable<(string name, string path)> items)
        {
            // An item with a null path is read from its name.
            HookResolver();
            var all = items.ToList();
            // BepInEx 5 items are loaded first. Except compares the tuples by value, so duplicate
            // entries in the remaining list collapse into one.
            var be5 = all.Where(it => Inspect(it.path ?? it.name).be5).ToList();
            var added = be5.Count > 0 ? LoadFreshBe5(be5) : new List<string>();
            var native = all.Except(be5).ToList();
            if (native.Count == 0) return added;
            return added.Concat(LoadFreshBe6(native)).ToList();
        }

        private static List<string> LoadFreshBe5(List<(string name, string path)> items)
        {
            // Throws when the compatibility layer's runtime can't be found, before anything is
            // read.
            var rt = Bep.OtherRuntime() ?? throw new InvalidOperationException("BepInEx 5 Compatibility isn't running");
            // The base type comes from the layer's runtime, not from BepInEx 6, so only the
            // layer's plugin subclasses pass the test below.
            var baseType = rt.GetType("BepInEx.BaseUnityPlugin", true);
            var dict = Bep.OtherDict(out var host);
            // With no host from the layer, plugins go on Bep.Manager.
            if (host == null) host = Bep.Manager;
            var added = new List<string>();

            foreach (var rewritten in Rewrite(items))
            {
                foreach (var t in rewritten.types)
                {
                    // Only concrete subclasses carrying an attribute named BepInPlugin are added.
                    if (t.IsAbstract || !baseType.IsAssignableFrom(t)) continue;
                    if (!t.GetCustomAttributes(false).Any(a => a.GetType().Name == "BepInPlugin")) continue;

                    // Info is read after AddComponent, once the component exists.
                    var comp = host.AddComponent(t);
                    var info = baseType.GetProperty("Info")?.GetValue(comp, null);
                    var md = info?.GetType().GetProperty("Metadata")?.GetValue(info, null);
                    var guid = md?.GetType().GetProperty("GUID")?.GetValue(md, null) as string;

                    if (info != null)
                    {
                        // Location is set to the item's name, not to the renamed assembly.
                        SetProp(info, "Location", rewritten.name); SetProp(info, "Instance", comp);
                        // registered with the compatibility layer so it shows as running
                        if (dict != null && guid != null) dict[guid] = info;
                    }
                    // The display falls back to the type name when metadata or its Name can't be
                    // read.
                    added.Add($"{md?.GetType().GetProperty("Name")?.GetValue(md, null) as string ?? t.Name} {md?.GetType().GetProperty("Version")?.GetValue(md, null)}");
                }

            }

            Bep.ForgetOthers();
            return added;
        }

        /// <summary>Loads the DLLs under new names ("_live" and a counter), with their references to each other renamed too.</summary>
        private static List<(string name, Type[] types)> Rewrite(List<(string name, string path)> items)
        {
            // Each definition is kept with its stream, so both are disposed in finally, whether
            // loading succeeds or throws.
            var defs = new List<(string name, AssemblyDefinition asm, MemoryStream input)>();

            try
            {
                foreach (var it in items)
                {
                    var input = new MemoryStream(File.ReadAllBytes(it.path ?? it.name));
                    defs.Add((it.name, AssemblyDefinition.ReadAssembly(input, TypeLoader.ReaderParameters), input));
                }

                // Every simple name is mapped to a new one. If _generation was 2, "Foo_live2"
                // strips to "Foo" and maps to "Foo_live3".
                var map = new Dictionary<string, string>();
                foreach (var d in defs)
                    map[d.asm.Name.Name] = StripLive(d.asm.Name.Name) + "_live" + (++_generation);

                var result = new List<(string name, Type[] types)>();
                foreach (var d in defs)
                {
                    // The module name follows the assembly name.
                    d.asm.Name.Name = map[d.asm.Name.Name];
                    d.asm.MainModule.Name = d.asm.Name.Name + ".dll";
                    foreach (var r in d.asm.MainModule.AssemblyReferences)
                    {
                        // References are compared after stripping, so one to "Foo" or to an older
                        // "Foo_live1" both point to the new name.
                        var hit = map.FirstOrDefault(kv => StripLive(kv.Key) == StripLive(r.Name));
                        if (hit.Value != null) r.Name = hit.Value;
                    }

                    byte[] bytes;
                    using (var ms = new MemoryStream()) { d.asm.Write(ms); bytes = ms.ToArray(); }

                    // Loaded from bytes, in the order given. References to renamed names resolve
                    // through HookResolver's handler, which matches loaded assemblies by simple
                    // name.
                    var asm = Assembly.Load(bytes);
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    result.Add((d.name, types));
                }
                return result;
            }
            finally
            {
                foreach (var d in defs) { try { d.asm.Dispose(); d.input.Dispose(); } catch { } }
            }
        }

        private static List<string> LoadFreshBe6(List<(string name, string path)> list)
        {
            // Every check runs before any assembly is loaded, so a refused batch loads nothing.
            var defs = new List<(string name, AssemblyDefinition asm, MemoryStream input, List<PluginInfo> plugins)>();

            try
            {
                foreach (var it in list)
                {
                    var input = new MemoryStream(File.ReadAllBytes(it.path ?? it.name));
                    var asm = AssemblyDefinition.ReadAssembly(input, TypeLoader.ReaderParameters);
                    var found = new List<PluginInfo>();
                    foreach (var t in asm.MainModule.Types)
                    {
                        PluginInfo p = null;
                        try { p = Bep.ToPluginInfo(t, it.name); }
                        catch { }
                        if (p != null) { SetProp(p, "Location", it.name); found.Add(p); }
                    }
                    defs.Add((it.name, asm, input, found));
                }

                var plugins = defs.SelectMany(d => d.plugins).ToList();
                if (plugins.Count == 0) throw new InvalidOperationException("There's no plugin in it");

                var sameBatch = new HashSet<string>(plugins.Select(p => p.Metadata.GUID));
                foreach (var p in plugins)
                {
                    // A registered GUID with a live instance must be stopped first. A registered
                    // one without an instance is overwritten below.
                    if (Bep.Plugins.TryGetValue(p.Metadata.GUID, out var old) && old?.Instance != null)
                        throw new InvalidOperationException($"{p.Metadata.Name} is still running");

                    // A hard dependency must be in the batch or running. Unlike Check, its version
                    // isn't compared here.
                    foreach (var d in p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0))
                    {
                        if (sameBatch.Contains(d.DependencyGUID)) continue;
                        if (!Bep.Plugins.TryGetValue(d.DependencyGUID, out var ran) || ran.Instance == null)
                            throw new InvalidOperationException($"Needs {d.DependencyGUID}, which isn't running");
                    }
                }

                var map = new Dictionary<string, string>();
                foreach (var d in defs)
                    map[d.asm.Name.Name] = StripLive(d.asm.Name.Name) + "_live" + (++_generation);

                var images = new List<byte[]>();
                foreach (var d in defs)
                {
                    d.asm.Name.Name = map[d.asm.Name.Name];
                    d.asm.MainModule.Name = d.asm.Name.Name + ".dll";
                    foreach (var r in d.asm.MainModule.AssemblyReferences)
                    {
                        var hit = map.FirstOrDefault(kv => StripLive(kv.Key) == StripLive(r.Name));
                        if (hit.Value != null) r.Name = hit.Value;
                    }

                    using (var ms = new MemoryStream()) { d.asm.Write(ms); images.Add(ms.ToArray()); }
                }

                // All images are loaded before any type lookup, so a plugin type can reference
                // another assembly of the batch.
                var loaded = images.Select(bytes => Assembly.Load(bytes)).ToList();

                var host = Bep.Manager;
                if (host == null)
                {
                    host = new GameObject("NomadModManager_HotLoaded");
                    UnityEngine.Object.DontDestroyOnLoad(host);
                }

                var types = new Dictionary<PluginInfo, Type>();
                // defs and loaded share indices, because images were built in defs order.
                for (int i = 0; i < defs.Count; i++)
                    foreach (var p in defs[i].plugins)
                        types[p] = loaded[i].GetType(GetProp<string>(p, "TypeName"), true);

                var added = new List<string>();
                // Same pattern as Load: register first, remove on failure and rethrow.
                foreach (var p in Order(plugins))
                {
                    Bep.Plugins[p.Metadata.GUID] = p;
                    try
                    {
                        var plugin = (BaseUnityPlugin)host.AddComponent(types[p]);
                        SetProp(p, "Instance", plugin);
                        added.Add($"{p.Metadata.Name} {p.Metadata.Version}");
                    }
                    catch
                    {
                        Bep.Plugins.Remove(p.Metadata.GUID);
                        throw;
                    }
                }
                return added;
            }
            finally
            {
                foreach (var d in defs) { try { d.asm.Dispose(); d.input.Dispose(); } catch { } }
            }
        }

        /// <summary>Removes a "_live" suffix with a number, as added by an earlier hot load.</summary>
        private static string StripLive(string name)
        {
            // "Foo_live12" becomes "Foo". "Foo_live" and "Foo_liveX" stay as they are. "_live3"
            // stays too, because the suffix must not start the name.
            var i = name.LastIndexOf("_live", StringComparison.Ordinal);
            return i > 0 && name.Substring(i + 5).All(char.IsDigit) && name.Length > i + 5
                ? name.Substring(0, i) : name;
        }

        /// <summary>Puts plugins after the dependencies that are loaded with them.</summary>
        private static IEnumerable<PluginInfo> Order(List<PluginInfo> plugins)
        {
            // Repeatedly takes the first remaining plugin whose dependencies, soft ones included,
            // are done or aren't in the remaining list. With A depending on B, B comes first. In a
            // cycle, left[0] is taken, so the loop always ends.
            var left = plugins.ToList();
            var done = new HashSet<string>();
            while (left.Count > 0)
            {
                // first whose dependencies are either loaded already or not in this batch
                var p = left.FirstOrDefault(x => x.Dependencies.All(d =>
                    done.Contains(d.DependencyGUID) || !left.Any(o => o.Metadata.GUID == d.DependencyGUID)))
                    ?? left[0];
                left.Remove(p);
                done.Add(p.Metadata.GUID);
                yield return p;
            }
        }

        // ---------------------------------------------------------- install analysis

        private static bool HasPatcherEntry(AssemblyDefinition asm) =>
            asm.MainModule.Types.Any(t => t.Properties.Any(p => p.Name == "TargetDLLs" && p.GetMethod != null && p.GetMethod.IsStatic) &&
                                          t.Methods.Any(m => m.Name == "Patch" && m.IsStatic));

        /// <summary>
        /// The first [HarmonyPatch] on a type or method that targets a startup method by name,
        /// as "Type.Method", or null.
        /// </summary>
        private static string FindStartupPatch(AssemblyDefinition asm)
        {
            // Nested types are included. For each attribute whose type name starts with
            // "HarmonyPatch", the last type argument and the last string argument are kept. Named
            // arguments aren't read.
            foreach (var t in AllTypes(asm.MainModule.Types))
            {
                // The type's own attributes are checked first, then each method's.
                foreach (var a in new[] { t.CustomAttributes }.Concat(t.Methods.Select(m => m.CustomAttributes)))
                    foreach (var c in a)
                    {
                        if (!c.AttributeType.Name.StartsWith("HarmonyPatch")) continue;

                        TypeReference type = null;
                        string method = null;
                        foreach (var arg in c.ConstructorArguments)
                        {
                            if (arg.Value is TypeReference tr) type = tr;
                            else if (arg.Value is string s) method = s;
                        }
                        // [HarmonyPatch(typeof(Foo), "Awake")] gives "Foo.Awake". A string
                        // argument alone gives just the method name.
                        if (method != null && StartupMethods.Contains(method))
                            return (type != null ? type.Name + "." : "") + method;
                    }
            }
            return null;
        }

        /// <summary>
        /// Depth-first: each type comes before its nested types.
        /// </summary>
        private static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> types)
        {
            foreach (var t in types)
            {
                yield return t;
                foreach (var n in AllTypes(t.NestedTypes)) yield return n;
            }
        }

        // ---------------------------------------------------------- naming

        /// <summary>Resolves a library by name from the loaded ones, then from the plugins folder.</summary>
        private static void HookResolver()
        {
            if (_resolverHooked) return;
            _resolverHooked = true;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                try
                {
                    // Only the simple name is matched, so the first loaded assembly with that name
                    // is returned whatever its version. After that, the first name.dll anywhere
                    // under the plugins folder is used.
                    var name = new AssemblyName(e.Name).Name;
                    var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => SafeName(a) == name);
                    if (loaded != null) return loaded;
                    var file = Directory.GetFiles(Paths.PluginPath, name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                    return file != null ? Assembly.LoadFrom(file) : null;
                }
                catch { return null; }
            };
        }

        /// <summary>
        /// Gives an empty string when the name can't be read, so a name comparison skips that
        /// assembly instead of throwing.
        /// </summary>
        private static string SafeName(Assembly a)
        {
            try { return a.GetName().Name; } catch { return ""; }
        }

        /// <summary>
        /// Reads the property through its getter, even a non-public one. A missing property or
        /// getter gives null, cast to T.
        /// </summary>
        internal static T GetProp<T>(object target, string name) =>
            (T)target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetGetMethod(true)?.Invoke(target, null);

        /// <summary>
        /// Writes through the setter, even a non-public one. A missing property or setter makes the
        /// call do nothing.
        /// </summary>
        internal static void SetProp(object target, string name, object value) =>
            target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetSetMethod(true)?.Invoke(target, new[] { value });

        // GUID prefixes of mod authors whose startup patches don't need a restart.
        private static readonly string[] Trusted = { "ixvora.", "talvotra." };

        /// <summary>
        /// Ignores case, so "awake" in a HarmonyPatch argument matches too.
        /// </summary>
        private static readonly HashSet<string> StartupMethods = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Awake", "Start", "OnEnable", "Configure", "Install", "InstallBindings",
            "Initialize", "Init", "Construct", "Bootstrap",
        };
    }
}
