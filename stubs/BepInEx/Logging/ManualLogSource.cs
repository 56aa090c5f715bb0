// Stand-in for BepInEx's logging (BepInEx.Logging: LogLevel, ManualLogSource, Logger). Every line
// goes to the game instance's LogOutput.log under the BepInEx root and is kept in Logger.Lines,
// where the host reads it ("Alice log").
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    /// <summary>A named log source; its lines are written by <see cref="Logger"/>.</summary>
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

    /// <summary>
    /// The instance's log: every source writes here. Host entry (by reflection): the static
    /// <see cref="Lines"/> list ("[Level  :Source] text", one entry per line written, oldest first).
    /// </summary>
    public static class Logger
    {
        private static readonly object gate = new object();
        private static string logFile;

        /// <summary>Every line logged in this game instance, kept for the host to read.</summary>
        public static readonly List<string> Lines = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>Starts a fresh log file (BepInEx overwrites LogOutput.log on every start).</summary>
        internal static void OpenFile(string path)
        {
            lock (gate)
            {
                logFile = path;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "");
            }
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string text = "[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + (data ?? "null");
            lock (gate)
            {
                Lines.Add(text);
                if (logFile != null)
                    File.AppendAllText(logFile, text + Environment.NewLine);
            }
        }
    }
}
