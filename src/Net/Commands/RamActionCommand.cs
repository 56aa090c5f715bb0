using System;
using System.Globalization;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Host side of an Admin Menu entry. A RAM tool runs on the host with the host's authority,
    /// so the menu must ask - this command is the ask. The host checks the menu grant and the
    /// sender's moderator caps before it calls into AdminMenuActions.
    /// </summary>
    internal sealed class RamActionCommand : ICommandHandler
    {
        internal const string WireName = "RamAction";

        /// <summary>How wide an argument may be. Longer means a tampered build; dropped unanswered.</summary>
        private const int MaxArgLength = 128;
        /// <summary>Fallback spawn cap if Admin Menu's cannot be read. Mirrors its normal setting deliberately.</summary>
        private const int DefaultMaxSpawnCount = 10;

        public string Name => WireName;

        /// <summary>The verb is required; the target avatar and the count are optional.</summary>
        public int MinArgs => 2;

        /// <summary>Admin Menu tools are themselves host-only, so this is followed, not invented.</summary>
        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.AdminMenu;

        public void Execute(CommandContext ctx)
        {
            int sender = ctx.SenderActorNumber;
            string verb = ctx.ArgString(0);
            string arg = ctx.ArgString(1);
            // ArgString is read as non-null here. The verb must be 1 to 128 characters, and the
            // argument may be empty but no longer than 128. Either failure is dropped with no
            // reply to the sender.
            if (verb.Length == 0 || verb.Length > MaxArgLength || arg.Length > MaxArgLength)
            {
                RamRateLimit.LogRefusal(sender, "RamAction from " + ctx.SenderName + " dropped - malformed verb/argument length");
                return;
            }

            // Zero means no target. A target that is present must be a positive plain decimal.
            int target = 0;
            string targetArg = ctx.OptionalArgString(2);
            if (targetArg != null)
            {
                // NumberStyles.None rejects a sign, spaces and separators, so "+3", " 3" and
                // "1,000" all fail. Zero is refused as well.
                if (!int.TryParse(targetArg, NumberStyles.None, CultureInfo.InvariantCulture, out target) || target <= 0)
                {
                    RamRateLimit.LogRefusal(sender, "RamAction from " + ctx.SenderName + " dropped - malformed target actor");
                    return;
                }
            }

            // An absent count means one firing. The count only matters for spawn verbs.
            int count = 1;
            string countArg = ctx.OptionalArgString(3);
            if (countArg != null)
            {
                // A count too large for int fails TryParse and is dropped rather than clamped.
                // Only a parsed positive count reaches the spawn cap below.
                if (!int.TryParse(countArg, NumberStyles.None, CultureInfo.InvariantCulture, out count) || count <= 0)
                {
                    RamRateLimit.LogRefusal(sender, "RamAction from " + ctx.SenderName + " dropped - malformed spawn count");
                    return;
                }
                // One firing may burst up to the cap, because that is how Admin Menu fires too (a hold, or spam-clicks).
                // But a legitimate client sends one command per firing, so account a burst as that many commands - or the
                // lane cap is bypassed by asking for a million items in one.
                count = AdminMenuActions.IsSpawnVerb(verb)
                    ? Math.Min(count, AdminMenuBridge.MaxSpawnCount(DefaultMaxSpawnCount))
                    : 1;
            }

            // Value verbs are queued, not dropped: the menu sends one on every change, and dropping a change would leave
            // the assigned value one press behind what the user set. The latest change still goes through, just delayed.
            if (IsValueVerb(verb))
            {
                // Checking for a pending value first keeps order. A fresh value must not run now
                // and then be overwritten when Tick later applies the older queued one.
                if (RamRateLimit.HasPendingValue(sender, verb) || !RamRateLimit.TryTake(sender, RamRateLimit.Lane.Value))
                {
                    RamRateLimit.DeferValue(ctx, verb, arg);
                    return;
                }
            }
            else if (!RamRateLimit.TryTake(sender, RamRateLimit.Lane.Action, count))
            {
                // Action commands are dropped, not queued. A spawn of 10 costs 10 of the 30-token
                // burst.
                RamRateLimit.LogRefusal(sender, "RamAction '" + RamVerbs.Describe(verb) + "' from " + ctx.SenderName + " dropped - over the Admin Menu action rate limit");
                return;
            }
            // Value verbs deferred above reach Run later from Tick, always with target 0 and count
            // 1.
            Run(sender, ctx.SenderName, ctx.SenderSteamId, verb, arg, target, count);
        }

        /// <summary>Validate, execute and audit; also the entry point for a queued command once its lane refills.</summary>
        internal static void Run(int senderActor, string senderName, string senderSteamId, string verb, string arg, int targetActor, int count)
        {
            // The grant and install checks sit here, not in Execute, because a deferred command
            // can run well after its packet arrived and the rules may have changed.
            if (!LobbyRules.GrantAdminMenu)
            {
                // Passing false logs these at info level; they reflect host configuration, not a
                // misbehaving client.
                RamRateLimit.LogRefusal(senderActor, "RamAction from " + senderName + " ignored - admin-menu grant is disabled", false);
                return;
            }
            if (!AdminMenuBridge.IsAvailable)
            {
                RamRateLimit.LogRefusal(senderActor, "RamAction from " + senderName + " ignored - Admin Menu not installed on this host", false);
                return;
            }

            // The request names no avatar, by design - anyone could name anyone. The requester's is the one the
            // host already tracks, so use that and never a number off the wire.
            var avatar = PlayerRegistry.Instance.AvatarForActor(senderActor);
            // A sender with no avatar yet, for example still loading, cannot act.
            if (avatar == null)
            {
                RamRateLimit.LogRefusal(senderActor, "RamAction from " + senderName + " dropped - requester has no avatar");
                return;
            }

            AdminMenuActions.Resolve();
            // A false from Execute is neither logged nor audited here.
            if (!AdminMenuActions.Execute(verb, arg, avatar, targetActor, count))
            {
                return;
            }

            string label = RamVerbs.Describe(verb);
            Plugin.Logger.LogInfo("Admin menu action '" + label + "'" + (count > 1 ? $" x{count}" : "") + " from " + senderName + " (" + senderSteamId + ")");
            // The argument is recorded only for player verbs; for other verbs it is not a player
            // and is left out.
            AuditEvents.AdminMenuAction(label, senderName, senderSteamId, senderActor, IsPlayerVerb(verb) ? arg : null);
        }

        /// <summary>True when the verb acts on a player, so the target is worth recording; false for spawns and the like.</summary>
        private static bool IsPlayerVerb(string verb)
        {
            switch (verb)
            {
                case "kill":
                case "heal":
                case "tpto":
                case "revive":
                case "summon":
                case "crown":
                case "truck":
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsValueVerb(string verb)
        {
            // Only these two verbs take the queued Value lane. Every other verb is charged to the
            // Action lane.
            return verb == "money" || verb == "levelsdone";
        }
    }
}
