/*
 * Downloads the latest NomadModDownloader executable from the repository's GitHub release feed as
 * a Unity coroutine and installs it under the user's local Programs folder. Start runs Run on the
 * given MonoBehaviour unless a run is already active. Run asks the GitHub API for the latest
 * release and takes the first asset whose name starts with NomadModDownloader and ends in .exe. It
 * accepts that asset only if its download URL lies under the repository's release-download path.
 * The file streams to a temporary name, is checked against the size the API reported, then
 * replaces the installed exe and is handed to Downloader to register and show. Busy, Status,
 * Progress and Size are static state that can be read while the coroutine runs, and each return
 * from Run goes through Finish, which clears Busy and calls the callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NomadModManager
{
    /// <summary>Fetching the mod downloader if it isn't there.</summary>
    internal static class AppFetcher
    {
        public const string Repo = "velriVel/NomadModDownloader";
        public const string ReleasesPage = "https://github.com/velriVel/NomadModDownloader/releases/latest";
        public const string StoreId = "STORE_PRODUCT_ID";
        public const string StoreLink = "ms-windows-store://pdp/?productid=STORE_PRODUCT_ID";
        public const string StorePage = "https://apps.microsoft.com/detail/STORE_PRODUCT_ID";

        private const string Api = "https://api.github.com/repos/" + Repo + "/releases/latest";
        public static bool Busy { get; private set; }
        public static string Status { get; private set; } = "";
        public static float Progress { get; private set; }
        public static long Size { get; private set; }

        /// <summary>
        /// Resolves to LOCALAPPDATA\Programs\NomadModDownloader, or to a
        /// Programs\NomadModDownloader folder under the game root when that variable is unset.
        /// </summary>
        public static string InstallDir => Path.Combine(Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? BepInEx.Paths.GameRootPath, "Programs"), "NomadModDownloader");

        public static void Start(UnityEngine.MonoBehaviour host, Action<bool, string> done)
        {
            // A call while a run is active is dropped without ever calling done.
            if (Busy) return;
            host.StartCoroutine(Run(done));
        }

        private static System.Collections.IEnumerator Run(Action<bool, string> done)
        {
            Busy = true;
            Progress = 0f;
            Status = "Finding the latest version…";

            string url = null, tag = null, assetName = null;
            long size = 0;
            var check = UnityEngine.Networking.UnityWebRequest.Get(Api);
            using (check)
            {
                check.SetRequestHeader("Accept", "application/vnd.github+json");
                check.SetRequestHeader("User-Agent", "NomadModManager/" + ModManagerPlugin.Version);
                check.timeout = 30;
                yield return check.SendWebRequest();
                if (check.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Finish(done, false, "Couldn't reach GitHub (" + check.error + ").");
                    yield break;
                }
                // A malformed response is swallowed and leaves url null, so the run ends with the
                // no-app message below rather than an exception.
                try
                {
                    var rel = Newtonsoft.Json.Linq.JObject.Parse(check.downloadHandler.text);
                    tag = (string)rel["tag_name"] ?? "";
                    var asset = ((rel["assets"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>()
                        .FirstOrDefault(a => ((string)a["name"] ?? "").StartsWith("NomadModDownloader", StringComparison.OrdinalIgnoreCase)
                            && ((string)a["name"] ?? "").EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    // A missing size becomes 0, which turns off both the progress fraction and the
                    // length check after the download.
                    if (asset != null) { url = (string)asset["browser_download_url"]; size = (long?)asset["size"] ?? 0; assetName = (string)asset["name"]; }
                }
                catch { }
            }
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://github.com/" + Repo + "/releases/download/", StringComparison.OrdinalIgnoreCase))
            {
                Finish(done, false, "The latest release has no app to download.");
                yield break;
            }
            tag = (tag ?? "").TrimStart('v', 'V');
            Size = size;
            Directory.CreateDirectory(InstallDir);
            string exe = Path.Combine(InstallDir, "NomadModDownloader.exe");
            // Downloading to a side file means a failed or partial transfer never touches the
            // installed exe.
            string tmp = exe + ".download";
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { }

            Status = "Downloading Nomad Mod Downloader " + tag + "…";
            var get = new UnityEngine.Networking.UnityWebRequest(url, "GET");
            using (get)
            {
                get.downloadHandler = new UnityEngine.Networking.DownloadHandlerFile(tmp, false);
                get.SetRequestHeader("User-Agent", "NomadModManager/" + ModManagerPlugin.Version);
                var send = get.SendWebRequest();
                while (!send.isDone)
                {
                    // For example, 5,000,000 of 20,000,000 bytes gives 0.25, and Clamp01 keeps the
                    // value at most 1.
                    Progress = size > 0 ? UnityEngine.Mathf.Clamp01((float)get.downloadedBytes / size) : 0f;
                    yield return null;
                }
                if (get.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); }
                    catch { }
                    Finish(done, false, "Download failed (" + get.error + ").");
                    yield break;
                }
            }
            try
            {
                long got = new FileInfo(tmp).Length;
                if (size > 0 && got != size) { File.Delete(tmp); Finish(done, false, "The download was incomplete. Try again."); yield break; }
                // The running app can't be replaced while it's open; in that case the new one goes in
                // beside it under the release's own file name.
                if (File.Exists(exe))
                {
                    try { File.Delete(exe); }
                    catch
                    {
                        // An asset named NomadModDownloader-2.exe would land under that name
                        // beside the locked file; with no asset name the fallback is
                        // NomadModDownloader-new.exe.
                        exe = Path.Combine(InstallDir, Path.GetFileNameWithoutExtension(assetName ?? "NomadModDownloader-new") + ".exe");
                        if (File.Exists(exe)) File.Delete(exe);
                    }
                }
                File.Move(tmp, exe);
                Downloader.Register(exe);
                ModManagerPlugin.Log.LogMessage("Downloaded Nomad Mod Downloader " + tag + " from GitHub to " + exe);
            }
            catch (Exception e) { Finish(done, false, "Couldn't save the app: " + e.Message); yield break; }
            Progress = 1f;
            // The result is true only when Show returns true; the message is the same either way,
            // and on false Finish also logs it as a warning.
            bool shown = Downloader.Show();
            Finish(done, shown, "Nomad Mod Downloader " + tag + " is installed in " + InstallDir + ".");
        }

        private static void Finish(Action<bool, string> done, bool ok, string message)
        {
            // Busy is cleared before the callback runs, so done may start another run; any
            // exception it throws is swallowed.
            Busy = false;
            Status = message;
            if (!ok) ModManagerPlugin.Log.LogWarning("Getting the downloader: " + message);
            try { done?.Invoke(ok, message); }
            catch { }
        }
    }
}
