using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
            File.Copy(Path.Combine(Bin, "NomadModManager.dll"), Path.Combine(Plugins, "NomadModManager.dll"));
            foreach (string mod in mods) File.Copy(Path.Combine(Bin, mod + ".dll"), Path.Combine(Plugins, mod + ".dll"));
        }

        public void Settings(string text)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "talvotra.nomadmodmanager.cfg"), text);
        }

        public GameRun Start()
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(Bin, "NomadDrive.dll"));
            psi.ArgumentList.Add(Dir);
            _p = Process.Start(psi);
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) _out.Add(e.Data); };
            _p.BeginOutputReadLine();
            Until(l => l.Contains("Chainloader startup complete"));
            Send("wait 0.3");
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

        public void Dispose()
        {
            try { if (_p != null && !_p.HasExited) _p.Kill(true); } catch (InvalidOperationException) { }
            try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
