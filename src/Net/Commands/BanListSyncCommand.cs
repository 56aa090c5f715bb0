using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // Host -> mods: the authoritative ban list, streamed in chunks and
    // terminated by a "done" message.
    internal sealed class BanListSyncCommand : ICommandHandler
    {
        internal const string WireName = "BanListSync";

        // Messages with more arguments than this are dropped whole.
        private const int MaxArgsPerMessage = 13;

        // Ceilings on records examined per run and per session, so stray
        // traffic cannot turn into unbounded heap.
        private const int MaxRecordsPerRun = 500;
        private const int MaxRecordsPerSession = 20000;

        // Bounds the messages themselves as well, which counting records
        // alone never stops.
        private const float MessageBurstCapacity = 100f;
        private const float MessageRefillPerSecond = 10f;
        private const int MaxMessagesPerSession = 4000;
        private static float messageTokens = MessageBurstCapacity;
        private static float lastMessageRefillTime;
        private static int messagesThisSession;

        // Multi-message buffering is per run, ended by "done".
        private static bool receiving;
        private static int examinedThisRun;
        private static int examinedThisSession;
        private static bool runTruncated;
        private static bool runSplit;

        // Silence longer than this between messages abandons the partial run
        // and starts a new one, marked truncated and split.
        private const float RunGapSeconds = 2f;
        private static float lastRunMessageAt;

        // Test seam.
        internal static void ResetLimits()
        {
            receiving = false;
            examinedThisRun = 0;
            examinedThisSession = 0;
            runTruncated = false;
            runSplit = false;
            lastRunMessageAt = 0f;
            messageTokens = MessageBurstCapacity;
            lastMessageRefillTime = 0f;
            messagesThisSession = 0;
        }

        // Drops any partial run when the host changes.
        internal static void OnMasterSwitched()
        {
            receiving = false;
            examinedThisRun = 0;
            runTruncated = false;
            runSplit = false;
        }

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // Checked before the bucket, so oversized messages spend no tokens and no session
            // count. Thirteen fields allow up to 10 records in "done" and 12 in any other message.
            if (ctx.Args.Length > MaxArgsPerMessage) return;

            if (!AllowMessage()) return;

            // A "done" message carries its flags in fields 1 and 2 and any
            // records after them; other messages carry records from field 1.
            var done = ctx.ArgString(0) == "done";

            // A new run starts a clean receive, and a stalled run is
            // abandoned in favour of a new one.
            var now = UnityEngine.Time.unscaledTime;
            // Every message refreshes lastRunMessageAt, so a run stays open as long as gaps stay
            // at 2 s or less.
            var stalled = receiving && now - lastRunMessageAt > RunGapSeconds;
            lastRunMessageAt = now;
            if (!receiving || stalled)
            {
                BanListStore.BeginReceive();
                receiving = true;
                examinedThisRun = 0;
                // A restart after a gap is marked truncated and split, because the records sent
                // before the gap belong to the abandoned run.
                runTruncated = stalled;
                runSplit = stalled;
            }

            var firstField = done ? 3 : 1;
            List<BanRecord> carried = null;
            for (var at = firstField; at < ctx.Args.Length; at++)
            {
                // Once either cap is hit, the rest of this message is skipped and the run is
                // marked truncated. The session count resets only in ResetLimits.
                if (examinedThisSession >= MaxRecordsPerSession ||
                    examinedThisRun >= MaxRecordsPerRun)
                {
                    runTruncated = true;
                    break;
                }

                // Fields are counted whether or not they decode, so undecodable text still uses
                // the caps.
                examinedThisRun++;
                examinedThisSession++;
                var record = BanRecordText.Decode(ctx.OptionalArgString(at));
                if (record.HasValue)
                    (carried ?? (carried = new List<BanRecord>())).Add(record.Value);
            }

            if (carried != null) BanListStore.Append(carried);

            if (done)
            {
                var truncated = ctx.OptionalArgString(1);
                var available = ctx.OptionalArgString(2);
                // The run counts as truncated if either this client's caps cut it or the host sent
                // "1".
                var isTruncated = runTruncated || truncated == "1";
                // A missing field 2 counts as available. Only a present value other than "1" marks
                // it unavailable.
                var isAvailable = available == null || available == "1";
                receiving = false;
                BanListStore.Finish(isTruncated, isAvailable, runSplit);
            }
        }

        /// <summary>
        /// Example: a full bucket lets 100 messages through at once, then one every 0.1 s, up to
        /// 4000 in a session.
        /// </summary>
        private static bool AllowMessage()
        {
            // The session ceiling refuses before any refill math.
            if (messagesThisSession >= MaxMessagesPerSession) return false;

            var now = UnityEngine.Time.unscaledTime;
            if (lastMessageRefillTime <= 0f) lastMessageRefillTime = now;
            messageTokens = UnityEngine.Mathf.Min(
                MessageBurstCapacity,
                messageTokens + (now - lastMessageRefillTime) * MessageRefillPerSecond);
            lastMessageRefillTime = now;
            if (messageTokens < 1f) return false;
            messageTokens -= 1f;
            messagesThisSession++;
            return true;
        }
    }
}
