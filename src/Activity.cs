/*
 * Appends timestamped one-line entries to activity.log in the pending folder under the game root
 * and reads them back newest first. It also scans the log at StartupLog.LogPath for errors and
 * warnings and folds repeats into counted entries. Both readers cache their results. Activity
 * drops its cache on each Add, and SessionErrors reuses its list until the log's write time or
 * size changes. HotVerdict holds data and has no logic.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BepInEx.Configuration;
using BepInEx.Unity.Mono;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using TMPro;
namespace NomadModManager
{
    internal static class Activity
    {
        private static string FilePath => Path.Combine(Pending.Dir(Paths.GameRootPath), "activity.log");

        public static void Add(string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Line breaks in text become spaces so each entry stays on one line. The
                // 19-character timestamp and two spaces form the fixed 21-character prefix that
                // Recent parses.
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ') + "\r\n");
                _cache = null;
                if (new FileInfo(FilePath).Length > 120000)
                {
                    string[] l = File.ReadAllLines(FilePath);
                    File.WriteAllLines(FilePath, l.Skip(Math.Max(0, l.Length - 300)).ToArray());
                }
            }
            catch { }
        }

        private static List<(DateTime, string)> _cache;
        public static List<(DateTime T, string Text)> Recent(int max = 200)
        {
            // The cached list keeps the length set by the max of the call that built it, until the
            // next Add clears it.
            if (_cache != null) return _cache;
            var items = new List<(DateTime, string)>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (string l in File.ReadAllLines(FilePath))
                        if (l.Length >= 21 && DateTime.TryParse(l.Substring(0, 19), out DateTime t)) items.Add((t, l.Substring(21)));
            }
            catch { }
            // The file is oldest first, so reversing before Take keeps the newest max entries.
            items.Reverse();
            return _cache = items.Take(max).ToList();
        }
    }

    /// <summary>Errors and warnings read out of the BepInEx log, with repeated lines folded into one entry.</summary>
    internal static class SessionErrors
    {
        internal sealed class Entry { public int Count; public string Source = "", Level = "", Text = ""; }

        private static List<Entry> _cache;
        private static DateTime _time;
        private static long _size;

        private static readonly Regex Header = new Regex(@"^\[(?<lvl>\w+)\s*:\s*(?<src>[^\]]*?)\s*\]\s?(?<msg>.*)$", RegexOptions.Compiled);

        public static List<Entry> Read()
        {
            try
            {
                FileInfo fi = new FileInfo(StartupLog.LogPath);
                if (!fi.Exists) return new List<Entry>();
                // Write time and length together act as the cache key.
                if (_cache != null && fi.LastWriteTimeUtc == _time && fi.Length == _size) return _cache;
                _time = fi.LastWriteTimeUtc; _size = fi.Length;

                string text;
                // The game is writing into this file while we read it.
                using (FileStream stream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream)) text = reader.ReadToEnd();

                Dictionary<string, Entry> seen = new Dictionary<string, Entry>();
                List<Entry> list = new List<Entry>();
                foreach (string raw in text.Replace("\r", "").Split('\n'))
                {
                    Match m = Header.Match(raw);
                    if (!m.Success) continue;
                    string lvl = m.Groups["lvl"].Value;
                    // Info, Message and Debug lines are ignored.
                    if (lvl != "Error" && lvl != "Fatal" && lvl != "Warning") continue;
                    string msg = m.Groups["msg"].Value.Trim();
                    if (msg.Length == 0 || msg.StartsWith("Unable to start Unity log writer")) continue;
                    string src = m.Groups["src"].Value.Trim();
                    // Same level + same source + same line = one entry.
                    string sig = lvl + "|" + src + "|" + msg;
                    if (seen.TryGetValue(sig, out Entry e)) { e.Count++; continue; }
                    // Deduplication uses the full message, but the stored text is capped. A
                    // 300-character message is kept as 239 characters plus an ellipsis.
                    e = new Entry { Source = src, Level = lvl, Text = msg.Length > 240 ? msg.Substring(0, 239) + "…" : msg, Count = 1 };
                    seen[sig] = e; list.Add(e);
                }
                // OrderBy is stable, so errors and fatals come first in log order, then warnings
                // in log order.
                return _cache = list.OrderBy(e => e.Level == "Warning" ? 1 : 0).ToList();
            }
            catch { return _cache ?? new List<Entry>(); }
        }
    }

    /// <summary>
    /// Reason starts empty, and Plugins always exists; it can be added to but never replaced.
    /// </summary>
    internal sealed class HotVerdict
    {
        public string Dll;
        public bool CanLoad;
        public bool NotAPlugin;
        public bool WrongGame;
        public bool Fresh;
        public string Reason = "";
        public readonly List<PluginInfo> Plugins = new List<PluginInfo>();
    }
}
