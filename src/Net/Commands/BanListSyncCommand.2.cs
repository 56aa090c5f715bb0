using System.Collections.Generic;
using UnityEngine;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    internal sealed class BanListSyncCommand : ICommandHandler
    {
        internal const string WireName = "BanListSync";

        // Ceilings on this stream: the wire arg count per message, the records examined per
        // receive run and per session, and a token-bucket message rate with a per-session
        // message cap.
        private const int MaxArgsPerMessage = 13;
        private const int MaxRecordsPerRun = 500;
        private const int MaxRecordsPerSession = 20000;
        private const float MessageBurstCapacity = 100f;
        private const float MessageRefillPerSecond = 10f;
        private const int MaxMessagesPerSession = 4000;
        private static float lastMessageRefillTime;
        private static int messagesThisSession;
        private static float messageTokens = MessageBurstCapacity;

        private static bool receiving;
        private static int examinedThisRun;
        private static int examinedThisSession;
        private static bool runTruncated;
        // Set when a run was opened because the previous one went quiet for longer than
        // RunGapSeconds; such a run is also recorded as truncated.
        private static bool runSplit;

        private const float RunGapSeconds = 2f;
        private static float lastRunMessageAt;

        /// <summary>
        /// Clears both the run state and the per-session ceilings, so the next session starts with
        /// a full message bucket and zero examined records.
        /// </summary>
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

        // A master switch discards the run in progress; the per-session counters stay.
        internal static void OnMasterSwitched()
        {
            receiving = false;
            examinedThisRun = 0;
            runTruncated = false;
            runSplit = false;
        }

        public string Name { get { return WireName; } }
        public int MinArgs { get { return 1; } }

        public bool HostOnly { get { return false; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.None; } }

        public void Execute(CommandContext ctx)
        {
            // Bound the per-message work BEFORE anything iterates the arguments.
            if (ctx.Args.Length > MaxArgsPerMessage)
                return;

            if (!AllowMessage())
                return;

            // A "done" message ends the run; its args 1 and 2 are the host's flags, so its records
            // start at index 3 instead of 1.
            bool terminator = ctx.ArgString(0) == "done";
            float now = Time.unscaledTime;
            // A run not refreshed within the gap is closed; these records open a fresh run
            // that is flagged as truncated and split.
            bool gapSplit = receiving && now - lastRunMessageAt > RunGapSeconds;
            lastRunMessageAt = now;
            if (!receiving || gapSplit)
            {
                BanListStore.BeginReceive();
                receiving = true;
                examinedThisRun = 0;
                runTruncated = gapSplit;
                runSplit = gapSplit;
            }
            // Records are appended per message rather than per run, so a run cut short still keeps
            // whatever records arrived before the cut.
            int firstRecord = terminator ? 3 : 1;

            // Decode the message into a local buffer and hand it over as one append.
            List<BanRecord> run = null;
            for (int i = firstRecord; i < ctx.Args.Length; i++)
            {
                // Every arg examined counts against both ceilings, including ones that fail to
                // decode, so junk records still use up the budget.
                if (examinedThisSession >= MaxRecordsPerSession
                    || examinedThisRun >= MaxRecordsPerRun)
                {
                    // Hitting either ceiling marks the run truncated, and the terminator then
                    // reports it to the store as truncated whatever the host's own flag says.
                    runTruncated = true;
                    break;
                }
                examinedThisRun++;
                examinedThisSession++;
                BanRecord? record = BanRecordText.Decode(ctx.OptionalArgString(i));
                if (record.HasValue)
                {
                    if (run == null) run = new List<BanRecord>();
                    run.Add(record.Value);
                }
            }
            if (run != null)
                BanListStore.Append(run);

            if (terminator)
            {
                // Optional args: the host's truncation flag and its masters flag; a missing
                // masters flag counts as truncated.
                string claimed = ctx.OptionalArgString(1);
                string masters = ctx.OptionalArgString(2);
                bool hostTruncated = runTruncated || claimed == "1";
                bool hostMastersTruncated = masters == null || masters == "1";
                // The run closes before Finish, so the next message opens a fresh run even if
                // Finish throws.
                receiving = false;
                BanListStore.Finish(hostTruncated, hostMastersTruncated, runSplit);
            }
        }

        // Token bucket refilled over unscaled time, plus a hard per-session message cap.
        private static bool AllowMessage()
        {
            if (messagesThisSession >= MaxMessagesPerSession) return false;
            float now = Time.unscaledTime;
            // The first message (refill time still 0) seeds the clock rather than crediting the
            // whole uptime as refill.
            if (lastMessageRefillTime <= 0f) lastMessageRefillTime = now;
            // Example: 0 tokens and 3 s since the last refill gives min(100, 0 + 3 × 10) = 30
            // tokens.
            messageTokens = Mathf.Min(MessageBurstCapacity,
                messageTokens + (now - lastMessageRefillTime) * MessageRefillPerSecond);
            lastMessageRefillTime = now;
            if (messageTokens < 1f) return false;
            messageTokens--;
            messagesThisSession++;
            return true;
        }
    }
}
