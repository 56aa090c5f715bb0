using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Moderators' notes arriving over the wire - the full snapshot on join, and from
    /// then on every note as it is saved. Rate-limited by a burst rule and a per-session cap.
    /// </summary>
    internal sealed class NotesSyncCommand : ICommandHandler
    {
        internal const string WireName = "NotesSync";

        private const float BurstCapacity = 300f;
        private const float RefillPerSecond = 20f;

        /// <summary>
        /// Per-SESSION, no refill: once reached, further syncs are dropped for the session.
        /// </summary>
        private const int MaxPerSession = 5000;
        private static float tokens = BurstCapacity;
        private static float lastRefillTime;
        private static int seenThisSession;

        /// <summary>Test-only reset seam. Production keeps limiter state for the session.</summary>
        internal static void ResetLimits()
        {
            tokens = BurstCapacity;
            lastRefillTime = 0f;
            seenThisSession = 0;
        }

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // 16-element cap: a defensive backstop.
            if (ctx.Args.Length > 16) return;

            // Notebooks are for moderators: a client that cannot moderate drops the
            // verb before a record is folded in.
            if (!ModerationActions.LocalCanModerate)
            {
                return;
            }

            // Checked after the moderator gate, so a non-moderator never spends tokens or session
            // count.
            if (!Allow()) return;

            var blobs = new List<string>(ctx.Args.Length - 1);
            for (int i = 1; i < ctx.Args.Length; i++)
            {
                blobs.Add(ctx.Args[i]?.ToString());
            }
            NotesStore.ApplyIncoming(blobs, out List<PlayerNote> fresh, out List<string> tombstoned);
            // The "done" marker closes the snapshot; only then does this client upload its own
            // notebook to the host.
            if (ctx.ArgString(0) == "done") NotesSync.UploadAllToHost();
        }

        /// <summary>
        /// The burst rule, bounded by the per-session cap.
        /// </summary>
        private static bool Allow()
        {
            // The session cap is checked first and never refills: after 5000 accepted messages
            // every later one is dropped, whatever the bucket holds.
            if (seenThisSession >= MaxPerSession)
            {
                return false;
            }
            float now = Time.unscaledTime;
            if (lastRefillTime <= 0f)
            {
                lastRefillTime = now;
            }
            // Global, not per sender: 300 at once, then 20 per second; 5 idle seconds restore 100.
            tokens = Mathf.Min(BurstCapacity, tokens + (now - lastRefillTime) * RefillPerSecond);
            lastRefillTime = now;
            if (tokens < 1f)
            {
                return false;
            }
            tokens--;
            // Only accepted messages count towards the session cap.
            seenThisSession++;
            return true;
        }
    }
}
