// Stand-in for BepInEx's logging: ManualLogSource, whose lines go to the console and to
// BepInEx/LogOutput.log as "[Level  :    Source] message", the form BepInEx writes.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>
    /// ManualLogSource here has no LogFatal and no LogEvent event, both of which BepInEx's
    /// ManualLogSource has.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, ManualLogSource> Sources = new Dictionary<string, ManualLogSource>();

        /// <summary>
        /// Asking again for a name returns the same source here, while BepInEx makes and registers
        /// a new ManualLogSource on each call.
        /// </summary>
        public static ManualLogSource CreateLogSource(string name)
        {
            lock (Lock)
                return Sources.TryGetValue(name, out ManualLogSource s) ? s : Sources[name] = new ManualLogSource(name);
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (Lock)
            {
                Console.WriteLine(line);
                if (Paths.GameRootPath.Length == 0 || level == LogLevel.Debug) return;
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException) { }
            }
        }
    }
}
