using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// A moderator hands their notebook up to the host, which folds it in and forwards
    /// what is new. Host-side and token-gated (the Notes capability).
    ///
    /// Each sender token may apply at most a fixed number of tombstones and new notes per
    /// room; records past that allowance, and notes the sender did not write, are refused
    /// and logged.
    /// </summary>
    internal sealed class NotesUploadCommand : ICommandHandler
    {
        internal const string WireName = "NotesUpload";

        private const float BurstCapacity = 300f;
        private const float RefillPerSecond = 10f;

        /// <summary>
        /// Per-token allowances for one room.
        /// </summary>
        internal const int UploadTombstonesPerToken = 500;
        internal const int UploadNotesPerToken = 500;

        /// <summary>At most one refusal line per actor per window, so a looping sender
        /// does not flood the host log. The count of suppressed lines rides out on the
        /// next emitted one.</summary>
        private const float RefusalLogWindowSeconds = 5f;

        private static readonly Dictionary<int, Bucket> buckets = new Dictionary<int, Bucket>();
        private static readonly Dictionary<string, int> tombstonesApplied = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> notesApplied = new Dictionary<string, int>();
        private static readonly LogThrottle<int>
            refusalLog = new LogThrottle<int>(RefusalLogWindowSeconds);

        /// <summary>Test-only reset seam.</summary>
        internal static void ResetLimits()
        {
            buckets.Clear();
            tombstonesApplied.Clear();
            notesApplied.Clear();
            refusalLog.Clear();
        }

        internal static void ForgetActor(int actor)
        {
            buckets.Remove(actor);
            refusalLog.Forget(actor);
        }

        public string Name => WireName;

        public int MinArgs => 1;

        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.Notes;

        public void Execute(CommandContext ctx)
        {
            int actor = ctx.SenderActorNumber;
            // The per-actor burst is spent before the size check, so oversized uploads still cost
            // a token.
            if (!Allow(actor))
            {
                return;
            }
            if (ctx.Args.Length > 16) return;

            var blobs = new List<string>(ctx.Args.Length - 1);
            for (int i = 1; i < ctx.Args.Length; i++)
            {
                blobs.Add(ctx.Args[i]?.ToString());
            }

            // Allowances are keyed by token, not actor, so rejoining under a new actor number does
            // not reset them; an actor with no token shares the empty-string entry.
            string sender = AuthorizedActors.TokenFor(actor) ?? "";
            tombstonesApplied.TryGetValue(sender, out int soFarT);
            notesApplied.TryGetValue(sender, out int soFarN);

            // One Steam ID, settled once before the fold begins - the same answer as
            // <see cref="NoteDeleteCommand.DeleterIdentity"/>.
            string identity = NoteDeleteCommand.DeleterIdentity(ctx, out bool claimDiffers);
            var vetting = new PlayerNotesCore.UploadVetting(
                identity, UploadTombstonesPerToken - soFarT, UploadNotesPerToken - soFarN);
            NotesStore.ApplyIncoming(blobs, vetting, out var fresh, out var tombstoned);

            // Counters grow only by what was actually applied, never by refused records.
            if (vetting.Applied > 0) tombstonesApplied[sender] = soFarT + vetting.Applied;
            if (vetting.NotesApplied > 0) notesApplied[sender] = soFarN + vetting.NotesApplied;

            if (vetting.RefusedForeign > 0 || vetting.RefusedOverAllowance > 0
                || vetting.NotesRefusedOverAllowance > 0)
            {
                LogRefusals(ctx, vetting);
            }
            // Forwarding excludes the uploading actor, and only records this fold found new are
            // sent on.
            NotesSync.ForwardNew(fresh, tombstoned, actor);
        }

        /// <summary>
        /// One line names everything refused, with the uploader's identity in it.
        /// </summary>
        private static void LogRefusals(CommandContext ctx, PlayerNotesCore.UploadVetting vetting)
        {
            // Returns false inside the window; the number skipped rides out on the next line that
            // is written.
            if (!refusalLog.TryTake(ctx.SenderActorNumber, Time.realtimeSinceStartup, out int suppressed))
            {
                return;
            }

            var parts = new List<string>(3);
            if (vetting.RefusedForeign > 0)
            {
                parts.Add($"{vetting.RefusedForeign} of notes {vetting.Identity} did not write");
            }
            if (vetting.RefusedOverAllowance > 0)
            {
                parts.Add($"{vetting.RefusedOverAllowance} past the {UploadTombstonesPerToken} "
                          + "this moderator's uploads may apply per room");
            }
            if (vetting.NotesRefusedOverAllowance > 0)
            {
                parts.Add($"{vetting.NotesRefusedOverAllowance} new note(s) past the "
                          + $"{UploadNotesPerToken} this moderator's uploads may add per room");
            }
            string suppressedNote = suppressed > 0
                ? $" (+{suppressed} more such chunk(s) from this actor in the last {RefusalLogWindowSeconds:0} s not logged)"
                : "";
            Plugin.Logger.LogWarning(
                $"NotesUpload from {ctx.SenderName} (actor {ctx.SenderActorNumber}): refused - "
                + $"{string.Join("; ", parts)}{suppressedNote}");
        }

        /// <summary>
        /// The per-actor burst rule. The per-token allowances above still bound what is applied.
        /// </summary>
        private static bool Allow(int actor)
        {
            if (!buckets.TryGetValue(actor, out Bucket bucket))
            {
                bucket = new Bucket();
                buckets[actor] = bucket;
            }

            float now = Time.unscaledTime;
            if (bucket.LastRefill <= 0f)
            {
                bucket.LastRefill = now;
            }
            // Per actor: 300 at once, refilling 10 per second.
            bucket.Tokens = Mathf.Min(
                BurstCapacity,
                bucket.Tokens + (now - bucket.LastRefill) * RefillPerSecond);
            bucket.LastRefill = now;
            if (bucket.Tokens < 1f)
            {
                return false;
            }
            bucket.Tokens--;
            return true;
        }

        private sealed class Bucket
        {
            internal float Tokens = BurstCapacity;
            internal float LastRefill;
        }
    }
}
