// Stand-in for UnityEngine.Debug: log lines are kept for the host (StandInLoop.TakeLog).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        internal static readonly List<string> Lines = new();

        /// <summary>
        /// Stored only; Unity also shows them in its console.
        /// </summary>
        static void Add(string level, object message) { lock (Lines) Lines.Add($"[{level}] {message}"); }

        public static void LogWarning(object message) => Add("Warning", message);
        public static void LogError(object message) => Add("Error", message);
        public static void LogException(Exception exception) => Add("Exception", exception);
    }
}
