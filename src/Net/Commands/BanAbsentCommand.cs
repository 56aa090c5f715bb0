using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    // Moderator → host: ban a player by identity rather than picked from the
    // live lobby, so the target need not be in the run.
    //
    // Host-authoritative like every request: `ctx.SenderIsMaster` only decides
    // whether the request counts as a remote one for the refusal check.
    internal sealed class BanAbsentCommand : ICommandHandler
    {
        internal const string WireName = "BanAbsent";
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
            // The stamp is written before any validation, so a refused or failed request still
            // uses the sender's slot. Example: served at 10.0 s, a request at 11.5 s is dropped
            // silently, and one at 12.0 s is served.
            var now = Time.realtimeSinceStartup;
            if (LastServedAt.TryGetValue(ctx.SenderActorNumber, out var last) &&
                now - last < CooldownSeconds)
                return;
            LastServedAt[ctx.SenderActorNumber] = now;

            var text = ctx.ArgString(0);
            // Targets this path may not ban are refused here, so the row's own
            // guard is not the only thing standing between a stale click and
            // the ban list.
            var refusal = ModerationActions.AbsentBanRefusal(text, !ctx.SenderIsMaster);
            if (refusal != null)
            {
                KickRefusals.Refuse(ctx, WireName, refusal,
                    $"Ignoring Ban request for absent player {KickRefusals.SafeArg(text)} from player:{KickRefusals.Requester(ctx)} - {refusal}");
                return;
            }

            // A row's ban duration rides along and is validated. Malformed or
            // out of range refuses the whole ban rather than defaulting.
            if (!BanExpiryCore.TryParseWireHours(ctx.OptionalArgString(2), out var hours))
            {
                KickRefusals.Log(ctx,
                    $"Ignoring Ban request for absent player {KickRefusals.SafeArg(text)} from player:{KickRefusals.Requester(ctx)} - its ban duration is malformed");
                return;
            }
            // A timed ban this host cannot lift is refused rather than stripped
            // of its duration and recorded as permanent.
            if (hours > 0 && !BanExpiryStore.Supported)
            {
                KickRefusals.Refuse(ctx, WireName, "ban_failed",
                    $"Ignoring Ban request for absent player {KickRefusals.SafeArg(text)} from player:{KickRefusals.Requester(ctx)} - this host cannot lift timed bans");
                return;
            }
            // Fields: 0 is the identity, 1 the requester's name for it, 2 the duration in hours, 3
            // the reason.
            var reason = KickRefusals.ReasonArg(ctx, 3);

            // The recent-players record's name leads, then the requester's.
            var known = RecentPlayers.Find(text);
            // A blank or missing recent-record name falls back to field 1. Field 1 may be absent,
            // and then both branches end at "Unknown".
            var name = known != null && !string.IsNullOrWhiteSpace(known.Name)
                ? MenuUiHelpers.SanitizePlayerName(known.Name, "Unknown")
                : MenuUiHelpers.SanitizePlayerName(ctx.OptionalArgString(1), "Unknown");
            var outcome = GameActions.RecordPersistentBan(text, name, ctx.SenderName, ctx.SenderSteamId, hours, reason);
            // Any outcome other than Recorded is a failure. Nothing is audited or fanned out in
            // that case.
            if (outcome != PBanOutcome.Recorded)
            {
                // Said, not left silent: the requester's click otherwise
                // looked accepted and did nothing.
                KickRefusals.Refuse(ctx, WireName, "ban_failed",
                    $"Ban of absent player {name} ({KickRefusals.SafeArg(text)}) requested by player:{KickRefusals.Requester(ctx)} FAILED - no ban list recorded it");
                return;
            }

            AuditEvents.PersistentBanAbsent(name, text, outcome, hours, reason,
                ctx.SenderName, ctx.SenderSteamId);
            Plugin.Logger.LogInfo($"Absent player banned: {name} ({text}) by player:{KickRefusals.Requester(ctx)}");
            // This runs only after a recorded ban, so moderators' lists pick up the new row.
            BanSync.SendListToAllModerators();
        }
    }
}
