using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace NomadModManager
{
    /// <summary>
    /// Copies of the save folder, so an auto-save that goes wrong can't be the end.
    ///
    /// Saves live in the game's persistent data folder. We keep our own ring of copies
    /// that nothing else touches, in a "save-backups" folder next to the manager's other data.
    /// </summary>
    internal static class SaveBackups
    {
        public const int Keep = 10;     // most recent, automatic ones (manual ones are yours to delete)

        private static DateTime _last = DateTime.MinValue;

        public static string SaveDir => Application.persistentDataPath;
        public static string BackupDir => Path.Combine(Pending.Dir(BepInEx.Paths.GameRootPath), "save-backups");

        /// <summary>What is a save, and what is not.</summary>
        private static bool Skip(string rel)
        {
            string name = Path.GetFileName(rel);
            // Both separators are split on, so the top folder is found whichever separator the
            // path uses.
            string top = rel.Split('/', '\\')[0];
            return name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                || top.Equals("Unity", StringComparison.OrdinalIgnoreCase)      // Player.log lives here
                || top.Equals("Crashes", StringComparison.OrdinalIgnoreCase)
                || top.Equals("ShaderCache", StringComparison.OrdinalIgnoreCase)
                || top.Equals("il2cpp", StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<(string full, string rel)> SaveFiles(string root)
        {
            if (!Directory.Exists(root)) yield break;
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // Relative paths rely on every file lying under root; the same relative path is
                // later rebuilt under the backup and restore folders.
                string rel = f.Substring(root.Length).TrimStart('\\', '/');
                if (!Skip(rel)) yield return (f, rel);
            }
        }

        public sealed class Backup
        {
            public string Dir = "";
            public DateTime Time;
            public string Reason = "";
            public long Size;
            public int Files;
        }

        /// <summary>Copies the current save folder to a new, dated backup. Returns null if there's nothing worth copying.</summary>
        public static Backup Create(string reason, bool automatic = true, bool announce = false)
        {
            try
            {
                // Only automatic backups are throttled; manual ones and the safety copy before a
                // restore always run.
                if (automatic && (DateTime.Now - _last).TotalMinutes < 5) return null;   // moving a mod copies several files; don't copy the same save five times

                var files = SaveFiles(SaveDir).ToList();
                if (files.Count == 0) return null;

                var now = DateTime.Now;
                string dir = Path.Combine(BackupDir, now.ToString("yyyy-MM-dd_HH-mm-ss") + (automatic ? "_auto" : ""));
                // A second backup in the same second gets a _2, _3 and so on suffix; such names
                // lack _auto, so Prune never removes them.
                for (int n = 2; Directory.Exists(dir); n++) dir = Path.Combine(BackupDir, now.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + n);

                long size = 0;
                foreach (var (full, rel) in files)
                {
                    try
                    {
                        string dst = Path.Combine(dir, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        File.Copy(full, dst, true);
                        size += new FileInfo(dst).Length;
                    }
                    catch (IOException) { /* the game is writing it right now - the next copy will have it */ }
                }
                File.WriteAllText(Path.Combine(dir, ".backup-reason.txt"), reason);
                _last = DateTime.Now;
                if (automatic) Prune();
                Activity.Add("Backed up your saves (" + reason + ")");
                if (announce) ModManagerPlugin.I?.Menu?.Toast("Backed up your saves first.");
                return new Backup { Dir = dir, Reason = reason, Time = now, Size = size, Files = files.Count };
            }
            catch (Exception e) { ModManagerPlugin.Log?.LogWarning("Couldn't back up the saves: " + e.Message); return null; }
        }

        /// <summary>Newest first.</summary>
        public static List<Backup> List()
        {
            var list = new List<Backup>();
            try
            {
                if (!Directory.Exists(BackupDir)) return list;
                foreach (string d in Directory.GetDirectories(BackupDir))
                {
                    var b = new Backup { Dir = d, Time = Directory.GetCreationTime(d) };
                    string rf = Path.Combine(d, ".backup-reason.txt");
                    if (File.Exists(rf)) b.Reason = File.ReadAllText(rf).Trim();
                    // The reason file's write time replaces the folder's creation time, since it
                    // marks when the copy finished.
                    if (File.Exists(rf)) b.Time = File.GetLastWriteTime(rf);
                    foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                        if (!f.EndsWith(".backup-reason.txt")) { b.Files++; b.Size += new FileInfo(f).Length; }
                    list.Add(b);
                }
            }
            catch { }
            return list.OrderByDescending(b => b.Time).ToList();
        }

        private static void Prune()
        {
            // List is newest first, so Skip(Keep) leaves the ten newest automatic backups and
            // deletes the rest.
            foreach (var b in List().Where(b => b.Dir.EndsWith("_auto")).Skip(Keep))
                try { Directory.Delete(b.Dir, true); } catch { }
        }

        /// <summary>Puts a backup back. Takes a safety copy of what is there first, so restoring isn't final either.</summary>
        public static string Restore(Backup b)
        {
            try
            {
                // The safety copy's result is not checked, so the restore goes ahead even when
                // that copy returned null.
                Create("before restoring the backup from " + b.Time.ToString("d MMM HH:mm"), false);
                int n = 0;
                foreach (string src in Directory.GetFiles(b.Dir, "*", SearchOption.AllDirectories))
                {
                    if (src.EndsWith(".backup-reason.txt")) continue;
                    string rel = src.Substring(b.Dir.Length).TrimStart('\\', '/');
                    string dst = Path.Combine(SaveDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // Files are overwritten but never deleted, so save files added after the
                    // backup stay in place.
                    File.Copy(src, dst, true);
                    n++;
                }
                Activity.Add("Restored the save backup from " + b.Time.ToString("d MMM HH:mm"));
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        public static void Delete(Backup b) { try { Directory.Delete(b.Dir, true); } catch { } }
    }
}
