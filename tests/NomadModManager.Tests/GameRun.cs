using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Xunit;

namespace NomadModManager.Tests
{
    /// <summary>
    /// The stand-in game started on a fresh game folder, as the README's start does: the built
    /// plugin (and any sample mods) in BepInEx/plugins, typed commands on stdin.
    /// </summary>
    internal sealed class GameRun : IDisposable
    {
        private static readonly string Bin = AppContext.BaseDirectory;
        private readonly BlockingCollection<string> _out = new BlockingCollection<string>();
        private Process _p;

        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "nmm-game-" + Guid.NewGuid().ToString("N"));
        public string Plugins => Path.Combine(Dir, "BepInEx", "plugins");
        public string Log => File.ReadAllText(Path.Combine(Dir, "BepInEx", "LogOutput.log"));
        public string Config => File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "talvotra.nomadmodmanager.cfg"));

        public GameRun(params string[] mods)
        {
            Directory.CreateDirectory(Plugins);
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "patchers"));
            File.Copy(Path.Combine(Bin, "NomadModManager.dll"), Path.Combine(Plugins, "NomadModManager.dll"));
            File.Copy(Path.Combine(Bin, "NomadModManager.Patcher.dll"), Path.Combine(Dir, "BepInEx", "patchers", "NomadModManager.Patcher.dll"));
            foreach (string mod in mods) File.Copy(Path.Combine(Bin, mod + ".dll"), Path.Combine(Plugins, mod + ".dll"));
        }

        /// <summary>
        /// A copy of the sample mod under another assembly name, GUID, name and version, written to
        /// a path under the game folder; hotLoad sets its [AssemblyMetadata("NomadHotLoad", ...)],
        /// patches names the game method its Harmony patch targets (a prefix rather than a postfix
        /// with prefix), needs adds a hard dependency.
        /// </summary>
        public string Mod(string rel, string guid, string name, string version, string hotLoad = null, string patches = "Open", string needs = null, bool prefix = false)
            => MakeMod(Path.Combine(Dir, rel), guid, name, version, hotLoad, patches, needs, prefix);

        public static string MakeMod(string path, string guid, string name, string version, string hotLoad = null, string patches = "Open", string needs = null, bool prefix = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var asm = AssemblyDefinition.ReadAssembly(Path.Combine(Bin, "SampleMod.dll"));
            asm.Name.Name = name.Replace(" ", "");
            asm.MainModule.Name = asm.Name.Name + ".dll";
            asm.MainModule.Mvid = Guid.NewGuid();
            CustomAttribute plugin = asm.MainModule.Types.First(t => t.Name == "SampleMod").CustomAttributes.First(a => a.AttributeType.Name == "BepInPlugin");
            TypeReference str = asm.MainModule.TypeSystem.String;
            plugin.ConstructorArguments[0] = new CustomAttributeArgument(str, guid);
            plugin.ConstructorArguments[1] = new CustomAttributeArgument(str, name);
            plugin.ConstructorArguments[2] = new CustomAttributeArgument(str, version);
            TypeDefinition patch = asm.MainModule.GetTypes().First(t => t.Name == "LinkPatch");
            patch.CustomAttributes[0].ConstructorArguments[1] = new CustomAttributeArgument(str, patches);
            if (prefix) patch.Methods.First(m => m.Name == "Postfix").Name = "Prefix";
            if (needs != null)
            {
                var dep = new CustomAttribute(asm.MainModule.ImportReference(typeof(BepInEx.BepInDependency).GetConstructor(new[] { typeof(string), typeof(BepInEx.BepInDependency.DependencyFlags) })));
                dep.ConstructorArguments.Add(new CustomAttributeArgument(str, needs));
                dep.ConstructorArguments.Add(new CustomAttributeArgument(asm.MainModule.ImportReference(typeof(BepInEx.BepInDependency.DependencyFlags)), 1));
                asm.MainModule.Types.First(t => t.Name == "SampleMod").CustomAttributes.Add(dep);
            }
            if (hotLoad != null)
            {
                var meta = new CustomAttribute(asm.MainModule.ImportReference(typeof(AssemblyMetadataAttribute).GetConstructor(new[] { typeof(string), typeof(string) })));
                meta.ConstructorArguments.Add(new CustomAttributeArgument(str, "NomadHotLoad"));
                meta.ConstructorArguments.Add(new CustomAttributeArgument(str, hotLoad));
                asm.CustomAttributes.Add(meta);
            }
            asm.Write(path);
            return path;
        }

        /// <summary>The downloader stand-in, placed as a Store install (a WindowsApps folder) whose version the plugin reads from downloader-version.txt.</summary>
        public string Downloader(string version)
        {
            string exe = Path.Combine(Dir, "WindowsApps", "NomadModDownloader.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(Path.Combine(Bin, "NomadModDownloader.exe"), exe);
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "NomadModManager"));
            File.WriteAllText(Path.Combine(Dir, "BepInEx", "NomadModManager", "downloader-version.txt"), version);
            return Path.Combine(Dir, "WindowsApps", "downloader-calls.txt");
        }

        public void Settings(string text)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.AppendAllText(Path.Combine(Dir, "BepInEx", "config", "talvotra.nomadmodmanager.cfg"), text);
        }

        /// <summary>The game's environment: NOMAD_WEB, LOCALAPPDATA, XDG_CONFIG_HOME...</summary>
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        /// <summary>Online through the web stand-in: the fixed hosts and the Website setting point at it.</summary>
        public GameRun Online(WebRun web)
        {
            Env["NOMAD_WEB"] = web.Url.TrimEnd('/');
            Settings("[Community]\nWebsite = " + web.Url + "\n");
            return this;
        }

        public GameRun Start(string locale = null)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            if (locale != null) psi.Environment["NOMAD_LOCALE"] = locale;
            foreach (var kv in Env) psi.Environment[kv.Key] = kv.Value;
            psi.ArgumentList.Add(Path.Combine(Bin, "NomadDrive.dll"));
            psi.ArgumentList.Add(Dir);
            _p = Process.Start(psi);
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) _out.Add(e.Data); };
            _p.BeginOutputReadLine();
            Until(l => l.Contains("Chainloader startup complete"));
            // The plugin first looks at the menu a second after it starts.
            Send("wait 1.2");
            return this;
        }

        public void Send(string command) => _p.StandardInput.WriteLine(command);

        /// <summary>Reads the game's output up to the first line that matches.</summary>
        public string Until(Func<string, bool> match, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (_out.TryTake(out string line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                if (match(line)) return line;
            throw new TimeoutException("The game never printed the line looked for.");
        }

        /// <summary>The text drawn on the last frame and the scene's buttons ("button: LABEL").</summary>
        public List<string> Screen()
        {
            Send("screen");
            Until(l => l == "--- screen ---");
            var lines = new List<string>();
            for (string l; (l = Until(_ => true)) != "--- end ---";)
                if (!l.StartsWith("[") && !l.StartsWith("---")) lines.Add(l.Contains("  @") ? l.Substring(0, l.LastIndexOf("  @")) : l);
            return lines;
        }

        public bool MenuOpen() => Screen().Contains("MOD MANAGER");

        /// <summary>Opens the Mods menu on Installed, filtered by what is typed.</summary>
        public void Installed(string filter = "")
        {
            Send("press Mods");
            Send("click Installed");
            if (filter.Length > 0) Send("type " + filter);
        }

        /// <summary>
        /// A game folder for tests inside this process: BepInEx's paths point at it and the
        /// chainloader has started, with no plugin in the folder.
        /// </summary>
        public static GameRun InThisProcess()
        {
            var game = new GameRun();
            BepInEx.Paths.SetExecutablePath(Path.Combine(game.Dir, "NomadDrive.exe"));
            File.Delete(Path.Combine(game.Plugins, "NomadModManager.dll"));
            if (BepInEx.Unity.Mono.Bootstrap.UnityChainloader.Instance == null) BepInEx.Unity.Mono.Bootstrap.UnityChainloader.Start();
            ModManagerPlugin.Log ??= BepInEx.Logging.Logger.CreateLogSource("Nomad Mod Manager");
            return game;
        }

        /// <summary>Waits until the log holds the text.</summary>
        public string LogUntil(string text, int seconds = 20)
        {
            Eventually(() => Log.Contains(text), seconds);
            return Log;
        }

        /// <summary>Waits until the condition holds.</summary>
        public static void Eventually(Func<bool> ok, int seconds = 20)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !ok(); System.Threading.Thread.Sleep(200))
                if (DateTime.UtcNow > end) throw new TimeoutException("It never happened.");
        }

        /// <summary>Waits for the game to end by itself.</summary>
        public bool Exited(int seconds = 20) => _p.WaitForExit(seconds * 1000);

        /// <summary>Quits the game and starts it again on the same folder.</summary>
        public GameRun Restart()
        {
            Send("quit");
            Assert.True(Exited());
            return Start();
        }

        public void Dispose()
        {
            try { if (_p != null && !_p.HasExited) _p.Kill(true); } catch (InvalidOperationException) { }
            try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
