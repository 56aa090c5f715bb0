using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    // Moderator → host: lift the persistent ban on one steam identity.
    internal sealed class BanLiftCommand : ICommandHandler
    {
        internal const string WireName = "BanLift";
        internal const float CooldownSeconds = 2f;
        private static readonly Dictionary<int, float> LastServedAt = new Dictionary<int, float>();

        // Test seam.
        internal static void ResetRateLimit() => LastServedAt.Clear();
        internal static void ForgetActor(int actor) => LastServedAt.Remove(actor);

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.PersistentBan;

        public void Execute(CommandContext ctx)
        {
            // The string is kept so the log lines can name what was asked for.
            var steamIdText = ctx.ArgString(0);
            // Malformed input is the host's refusal, never a read as zero: id
            // zero is the guest sentinel.
            if (!ulong.TryParse(steamIdText, out var steamId) || steamId == 0UL) return;

            // Stamped only for a valid id. A refused or failed lift still uses the sender's 2 s
            // slot.
            var now = Time.realtimeSinceStartup;
            if (LastServedAt.TryGetValue(ctx.SenderActorNumber, out var last) &&
                now - last < CooldownSeconds)
                return;
            LastServedAt[ctx.SenderActorNumber] = now;

            // A lift of someone who is not banned at all is refused, and a
            // remote requester gets the current list back - but only where the
            // ban list was actually consulted and said so.
            if (Bans.IsBannedAvailable)
            {
                var held = Bans.IsBanned(steamId, out var known);
                // If known is false, the list could not answer, so the lift goes on to TryUnban
                // rather than being refused.
                if (known && !held)
                {
                    Plugin.Logger.LogWarning(
                        $"Ban lift FAILED for {steamIdText} (not currently banned) requested by player:{ctx.SenderName}({ctx.SenderSteamId})");
                    KickRefusals.Reply(ctx, WireName, "not_banned");
                    // Only a remote requester needs the list resent. The host's own panel reads
                    // the list directly.
                    if (!ctx.SenderIsMaster) BanSync.SendListTo(ctx.SenderActorNumber);
                    return;
                }
            }

            // The player's own name leads, for the log and the audit line
            // alike, and only then the bare id.
            var subject = DisplayNameFor(steamId, steamIdText);
            if (!Bans.TryUnban(steamId))
            {
                Plugin.Logger.LogWarning(
                    $"Ban lift FAILED for {subject} ({steamIdText}) requested by player:{ctx.SenderName}({ctx.SenderSteamId})");
                KickRefusals.Reply(ctx, WireName, "lift_failed");
                return;
            }

            AuditEvents.BanLifted(subject, steamIdText, ctx.SenderName, ctx.SenderSteamId);
            Plugin.Logger.LogInfo(
                $"Ban lifted: {subject} ({steamIdText}) by player:{ctx.SenderName}({ctx.SenderSteamId})");
            // Fan out the authoritative list, which now excludes the lifted
            // entry, so every panel drops that row.
            BanSync.SendListToAllModerators();
        }

        // Best available name for this steam: the ban list first, then the
        // received ban list copy, then the bare identity.
        private static string DisplayNameFor(ulong steamId, string steamIdText)
        {
            // When the host's list is unavailable, only the received copy in BanListStore is
            // searched.
            if (Bans.ListAvailable)
            {
                foreach (var record in Bans.Snapshot())
                    if (record.SteamId == steamId) return MenuUiHelpers.SanitizedBanName(record);
            }
            foreach (var record in BanListStore.Records)
                if (record.SteamId == steamId) return MenuUiHelpers.SanitizedBanName(record);
            // The id text is returned as the requester sent it, not reformatted from the parsed
            // value.
            return steamIdText;
        }
    }
}
