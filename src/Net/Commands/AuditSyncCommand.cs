using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    // Host -> mod: the host's audit-log line, replayed on a client verbatim.
    //
    // The line is added to the client's synced audit log. When the host also
    // sends a category, the toast runs from that category, so a client's
    // toast settings cannot change what counts as important.
    internal sealed class AuditSyncCommand : ICommandHandler
    {
        /// <summary>
        /// Host to client: replays one line of the host's audit log. Any client accepts it, and no
        /// moderator caps are needed.
        /// </summary>
        internal const string WireName = "AuditSync";

        // Burst 150 tokens, 25 a second, so an unmetered audit feed cannot
        // flood a client.
        private const float BurstCapacity = 150f;
        private const float RefillPerSecond = 25f;
        private static float tokens = BurstCapacity;
        private static float lastRefillTime;

        // The per-session ceiling on synced entries. The bucket above caps the
        // rate; the cap bounds how much a long session can add in total.
        private const int MaxSyncedPerSession = 10000;
        private static int syncedThisSession;
        private static bool ceilingLogged;

        // Test seam.
        internal static void ResetLimits()
        {
            tokens = BurstCapacity;
            lastRefillTime = 0f;
            syncedThisSession = 0;
            ceilingLogged = false;
        }

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            if (!AllowEntry()) return;

            var line = ctx.ArgString(0);
            AuditLog.AddSynced(line);
            // The category is optional. Without it, the line is still added but no toast is raised
            // from here.
            if (ctx.Args.Length > 1)
                NotificationCenter.OnAuditEntry(line, ctx.ArgString(1));
        }

        private static bool AllowEntry()
        {
            // The session cap is checked before the bucket, so once it is reached no tokens are
            // spent. The warning is written only once per session.
            if (syncedThisSession >= MaxSyncedPerSession)
            {
                if (!ceilingLogged)
                {
                    ceilingLogged = true;
                    Core.Plugin.Logger.LogWarning($"AuditSync: per-session cap of {MaxSyncedPerSession} synced entries reached - dropping further entries this session");
                }
                return false;
            }

            var now = UnityEngine.Time.unscaledTime;
            if (lastRefillTime <= 0f) lastRefillTime = now; // fresh bucket: first sync starts with a full burst
            // Example: a bucket at 100 after 2 s idle refills to min(150, 100 + 2 × 25) = 150. An
            // empty bucket takes 6 s to refill fully.
            tokens = Mathf.Min(BurstCapacity, tokens + (now - lastRefillTime) * RefillPerSecond);
            lastRefillTime = now;
            if (tokens < 1f) return false;
            tokens -= 1f;
            // Only accepted entries count toward the session cap. Entries the bucket drops do not
            // use any of it.
            syncedThisSession++;
            return true;
        }
    }
}
