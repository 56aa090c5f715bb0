using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// A moderator withdraws a note they wrote. Host-side and TOKEN-GATED, not an
    /// IUnauthenticatedCommand - deletion is exactly as strong as writing, so the same credential is
    /// required to undo.
    ///
    /// THE AUTHORSHIP CHECK HAPPENS HERE, NOT ON THE CLIENT: the host is the side that cannot be
    /// bypassed. The check reads the identity captured at promotion from
    /// <see cref="PromotedTokenStore"/>, and only falls back to the network Steam ID when none
    /// was captured. A network identity that differs from the promotion-time one is logged.
    /// </summary>
    internal sealed class NoteDeleteCommand : ICommandHandler
    {
        internal const string WireName = "NoteDelete";

        private const float BurstCapacity = 30f;
        private const float RefillPerSecond = 1f;
        private static readonly Dictionary<int, Bucket> buckets = new Dictionary<int, Bucket>();

        /// <summary>Test-only reset seam. Production keeps limiter state for the session.</summary>
        internal static void ResetLimits()
        {
            buckets.Clear();
        }

        internal static void ForgetActor(int actor)
        {
            buckets.Remove(actor);
        }

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.Notes;

        public void Execute(CommandContext ctx)
        {
            // The rate limit comes first, so even malformed or foreign requests spend a token.
            if (!Allow(ctx.SenderActorNumber))
            {
                return;
            }

            string id = ctx.ArgString(0);
            // Ids that are not hex are dropped before any store lookup.
            if (!PlayerNotesCore.IsHexId(id)) return;

            PlayerNote? note = NotesStore.Find(id);
            if (note == null) return; // already gone: nothing to do, and nothing to echo to anyone else
            string actual = DeleterIdentity(ctx, out bool claimDiffers);
            if (claimDiffers)
            {
                Plugin.Logger.LogWarning(
                    $"NoteDelete from {ctx.SenderName} claims Steam ID {ctx.SenderSteamId} but was promoted as {actual} - judging by the promotion-time id");
            }

            // THE INVARIANT, enforced where it cannot be bypassed.
            var found = note.Value;
            // Authorship is judged against the promotion-time identity when one exists, so a
            // changed network Steam ID cannot claim someone else's note.
            if (!PlayerNotesCore.IsAuthoredBy(in found, actual))
            {
                Plugin.Logger.LogWarning(
                    $"NoteDelete for a foreign note from {ctx.SenderName} ({actual}) - dropped");
                return;
            }

            NotesStore.Delete(id);
            // The tombstone is broadcast only after a successful local delete.
            NotesSync.BroadcastTombstone(id);
        }

        /// <summary>
        /// The stored promotion-time Steam ID is the authority for every ownership decision;
        /// the sender's network Steam ID is used only when none was captured.
        /// <paramref name="claimDiffers"/> is set when the two disagree.
        /// </summary>
        internal static string DeleterIdentity(CommandContext ctx, out bool claimDiffers)
        {
            string actual = PromotedTokenStore.Find(
                AuthorizedActors.TokenFor(ctx.SenderActorNumber))?.SteamId ?? "";
            // An empty stored id means none was captured; only then does the network id decide,
            // and no mismatch is reported.
            claimDiffers = actual.Length > 0 && actual != ctx.SenderSteamId;
            return actual.Length > 0 ? actual : ctx.SenderSteamId;
        }

        private static bool Allow(int actor)
        {
            // Session-lifetime buckets: actor numbers are monotonically assigned and
            // never reused, so a map entry can't be inherited by another player.
            if (!buckets.TryGetValue(actor, out Bucket bucket))
            {
                bucket = new Bucket();
                buckets[actor] = bucket;
            }

            float now = UnityEngine.Time.unscaledTime;
            // A zero LastRefill marks a new bucket; starting the clock here avoids crediting
            // refill for all the time since startup.
            if (bucket.LastRefill <= 0f) bucket.LastRefill = now;
            // Full at 30, refilling 1 per second: 30 deletes at once, then one a second; after 10
            // idle seconds an empty bucket holds 10.
            bucket.Tokens = UnityEngine.Mathf.Min(
                BurstCapacity, bucket.Tokens + (now - bucket.LastRefill) * RefillPerSecond);
            bucket.LastRefill = now;
            if (bucket.Tokens < 1f) return false;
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
