using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace NomadModManager.Tests
{
    /// <summary>The web stand-in on a free local port, serving a data folder the test writes.</summary>
    internal sealed class WebRun : IDisposable
    {
        private Process _p;
        public string Data { get; } = Path.Combine(Path.GetTempPath(), "nmm-web-" + Guid.NewGuid().ToString("N"));
        public string Url { get; private set; }

        public WebRun()
        {
            Directory.CreateDirectory(Path.Combine(Data, "files"));
            Directory.CreateDirectory(Path.Combine(Data, "img"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sample.png"), Path.Combine(Data, "img", "sample.png"));
        }

        public void Write(string name, JObject json) => File.WriteAllText(Path.Combine(Data, name), json.ToString());

        /// <summary>A site mod whose versions are copies of the sample mod with that GUID and name.</summary>
        public static JObject SiteMod(int id, string name, string guid, string category, params (int id, string version)[] versions)
        {
            var list = new JArray();
            // Each version's file is version/NameWithoutSpaces.dll, so 2.0.0 of "Sample Mod"
            // becomes 2.0.0/SampleMod.dll. The version id is added to the created time, so higher
            // ids read as newer.
            foreach (var (vid, version) in versions) list.Add(new JObject { ["id"] = vid, ["version"] = version, ["file"] = version + "/" + name.Replace(" ", "") + ".dll", ["created"] = 1760000000 + vid });
            return new JObject
            {
                ["id"] = id, ["name"] = name, ["author"] = "Talvo", ["category"] = category, ["summary"] = "About " + name, ["guid"] = guid,
                ["downloads"] = 100 * id, ["endorsements"] = id, ["updated"] = 1765000000 + id, ["created"] = 1760000000 + id, ["thumb"] = "img/sample.png",
                ["images"] = new JArray(new JObject { ["file"] = "img/sample.png", ["label"] = "In game" }), ["requires"] = new JArray(), ["versions"] = list,
            };
        }

        /// <summary>Writes site.json and the files its versions name.</summary>
        public void Site(JObject site)
        {
            // Expects a mods array whose entries each have versions. Only .dll names get a
            // generated mod, and a file already present is kept as the test wrote it.
            foreach (JObject m in site["mods"])
                foreach (JObject v in m["versions"])
                {
                    string file = Path.Combine(Data, "files", (string)v["file"]);
                    if (file.EndsWith(".dll") && !File.Exists(file)) GameRun.MakeMod(file, (string)m["guid"], (string)m["name"], (string)v["version"]);
                }
            Write("site.json", site);
        }

        public WebRun Start()
        {
            // Binding port 0 makes the OS choose a free port. The probe is stopped again so the
            // server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WebStandIn.dll"));
            psi.ArgumentList.Add(Data);
            psi.ArgumentList.Add(port.ToString());
            _p = Process.Start(psi);
            // Reading one line blocks until the server first writes to its output. Start returns
            // only after that line.
            _p.StandardOutput.ReadLine();
            return this;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. If the process is already gone or the folder
            // is still in use, the error is swallowed, so disposal doesn't fail the test.
            try { if (_p != null && !_p.HasExited) _p.Kill(true); } catch (InvalidOperationException) { }
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
