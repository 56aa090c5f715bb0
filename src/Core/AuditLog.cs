using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SharePermissions.Core
{
    /// <summary>
    /// Audit log of share-permission actions. Each line is sanitized and time-stamped, kept in a bounded
    /// memory buffer for the 'Recent' panel, handed to the persisted history store, optionally appended to
    /// the forensic log file and announced to subscribers of <see cref="EntryWritten"/>.
    /// </summary>
    internal static class AuditLog
    {
        private static string logPath;

        /// <summary> Size of the memory buffer shown by the 'Recent' panel. </summary>
        private const int BufferLimit = 100;

        /// <summary> Single line upper limit — prevents file write cost explosion from maliciously long names. </summary>
        private const int MaxLineLength = 500;

        private static string LogPath
        {
            get
            {
                // Cached after the first call, so the data directory is resolved only once per
                // session.
                if (!string.IsNullOrEmpty(logPath)) return logPath;
                // Resolved once inside the mod's data directory
                logPath = ModPaths.InDataDir("sharepermissions.log", "sharepermissions.log");
                return logPath;
            }
        }

        /// <summary>
        /// Exposed so the history store can match rows that have no scope against this file's
        /// lines.
        /// </summary>
        internal static string ForensicLogPath => LogPath;

        /// <summary> Number of lines appended to the memory buffer so far. </summary>
        internal static int Appended { get; private set; }

        /// <summary> Raised after every written line with (timed line, kind). </summary>
        internal static event Action<string, string> EntryWritten;

        /// <summary>
        /// Neutralize any input — control characters (RTL override, ANSI escapes, newlines) become spaces and the
        /// line is cut to <see cref="MaxLineLength"/>. (IsControl covers the whole Cc category: every newline/TAB.)
        /// </summary>
        private static string Sanitize(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";
            var sb = new System.Text.StringBuilder(line.Length);
            foreach (char c in line) sb.Append(char.IsControl(c) ? ' ' : c);
            var sanitized = sb.ToString();
            // The cut comes after the replacement, so a 600-character line becomes exactly 500
            // characters with no control characters left.
            return sanitized.Length <= MaxLineLength ? sanitized : sanitized.Substring(0, MaxLineLength);
        }

        internal static void Write(string line, string kind = "info")
        {
            // Sanitizing before the timestamp is added keeps the prefix out of the length cut, so
            // every stored line starts with an intact [HH:mm:ss].
            line = Sanitize(line);
            var now = DateTime.Now;
            // The buffer and the store get this time-only form, and the store later reads the
            // prefix back to rebuild the instant.
            var timed = string.Format("[{0:HH:mm:ss}] {1}", now, line);

            // Memory buffer and history store always get the line; the forensic file only when enabled (with full date).
            AppendToBuffer(timed, now);
            // The store gets the same timed text as the buffer and uses it as its dedup key.
            AuditStore.TryAppend(timed, HistoryScope.Current());

            if (ModConfig.WriteForensicLog.Value)
            {
                try
                {
                    var dir = Path.GetDirectoryName(LogPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.AppendAllText(LogPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", now, line) + Environment.NewLine);
                }
                catch (Exception ex) { Plugin.Logger.LogError(string.Format("[SharePermissions] Log save failed: {0}", ex)); }
            }

            // Notify subscribers one by one so a failing subscriber doesn't keep the others from getting the line.
            var handlers = EntryWritten;
            // The event is read into a local first, so the set of subscribers is fixed for this
            // line even if one unsubscribes during the loop.
            if (handlers != null)
            {
                foreach (Action<string, string> h in handlers.GetInvocationList())
                {
                    try { h(timed, kind); }
                    catch (Exception ex) { Plugin.Logger.LogError(string.Format("[SharePermissions] Audit EntryWritten subscriber failed: {0}", ex)); }
                }
            }
        }

        /// <summary> Adds a line received by sync to the history store and the memory buffer, without writing the forensic file or raising the event. </summary>
        internal static void AddSynced(string entry)
        {
            entry = Sanitize(entry); // Sanitized on receipt too: the sender may run another version
            AuditStore.TryAppend(entry, HistoryScope.Current());
            // The buffer time prefers the instant the store resolved, so a synced line keeps that
            // date rather than being placed on today's.
            AppendToBuffer(entry, SyncedTimeOf(entry));
        }

        /// <summary>
        /// Generation instant for a synced line: the instant held by the history store if it has one
        /// (<see cref="AuditStore.TryStoredTimeOf"/>), else the line's own [HH:mm:ss] prefix; null when the line
        /// carries no prefix.
        /// </summary>
        private static DateTime? SyncedTimeOf(string entry)
        {
            if (!AuditStore.TryEventTimeOf(entry, out var parsed)) return null; // no prefix -> Now at receipt
            return AuditStore.TryStoredTimeOf(entry, out var t) ? t : parsed;
        }

        internal static IReadOnlyList<string> GetEntries()
        {
            // Copies into a fresh array so callers never see the queue change while they read it.
            var snap = new string[buffer.Count];
            int i = 0;
            foreach (var (line, _) in buffer) snap[i++] = line; // plain array copy of the lines, for frequent panel polls
            return snap;
        }

        /// <summary> Memory buffer snapshot with creation time (for Finder 'Period' filter). </summary>
        internal static IReadOnlyList<(string line, DateTime? when)> GetTimedEntries() => buffer.ToArray();

        /// <summary>
        /// Clears only the memory buffer. The history store and the forensic file keep their lines.
        /// </summary>
        internal static void Clear() => buffer.Clear();

        private static void AppendToBuffer(string entry, DateTime? when)
        {
            buffer.Enqueue((entry, when));
            // Counts every append ever made, not the buffer size, so a poller still sees new lines
            // once the buffer stays at 100.
            Appended++;
            while (buffer.Count > BufferLimit) buffer.Dequeue();
        }

        private static readonly Queue<(string line, DateTime? when)> buffer = new Queue<(string, DateTime?)>();
    }
}
