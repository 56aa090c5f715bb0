using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Notes' deletion markers arriving over the wire. Same moderator gate as the
    /// note sync, with its own burst rule and per-session cap.
    /// </summary>
    internal sealed class NoteTombstoneCommand : ICommandHandler
    {
        internal const string WireName = "NoteTombstone";

        private const float BurstCapacity = 60f;
        private const float RefillPerSecond = 5f;

        /// <summary>
        /// Per-SESSION, no refill: once reached, further tombstones are dropped for the session.
        /// </summary>
        private const int MaxPerSession = 2000;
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
            // Defensive size cap.
            if (ctx.Args.Length > 15) return;

            // Notebooks are for moderators: only they apply the sync verbs, so a
            // client that cannot moderate drops the verb before a record is folded in.
            if (!ModerationActions.LocalCanModerate)
            {
                return;
            }

            if (!Allow()) return;

            var args = new List<string>(ctx.Args.Length);
            for (int i = 0; i < ctx.Args.Length; i++)
            {
                args.Add(ctx.Args[i]?.ToString());
            }
            NotesStore.ApplyIncoming(args, out var fresh, out var tombstoned);
        }

        /// <summary>The burst rule, bounded by the per-session cap - see the sibling
        /// NotesSyncCommand.</summary>
        private static bool Allow()
        {
            if (seenThisSession >= MaxPerSession)
            {
                return false;
            }
            float now = Time.unscaledTime;
            if (lastRefillTime <= 0f)
            {
                lastRefillTime = now;
            }
            // Global bucket: 60 at once, refilling 5 per second, within the 2000-per-session cap.
            tokens = Mathf.Min(BurstCapacity, tokens + (now - lastRefillTime) * RefillPerSecond);
            lastRefillTime = now;
            if (tokens < 1f)
            {
                return false;
            }
            tokens--;
            seenThisSession++;
            return true;
        }
    }
}
