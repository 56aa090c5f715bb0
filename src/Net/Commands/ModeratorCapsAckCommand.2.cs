/*
 * Applies a ModeratorCapsAck for the local player: stores the capability string and access end,
 * rearms the head and color reporters, warns once if access ends within a day, then raises
 * LocalCaps.Changed.
 */
using System;
using UnityEngine;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    internal sealed class ModeratorCapsAckCommand : ICommandHandler
    {
        internal const string WireName = "ModeratorCapsAck";
        // Warn once when moderator access ends within a day.
        private const long EndWarningSeconds = 86400L;

        public string Name { get { return WireName; } }
        public int MinArgs { get { return 1; } }
        public bool HostOnly { get { return false; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.None; } }

        public void Execute(CommandContext ctx)
        {
            LocalCaps.Set(ctx.ArgString(0));
            LocalCaps.SetAccessEnd(ctx.OptionalArgString(1));
            OwnHeadReporter.Rearm();
            OwnColorReporter.Rearm();
            long endsUnix = LocalCaps.AccessEndsUnix;
            // An end of 0 or less means no end. If access ends 3600 s from now, 3600 < 86400 warns
            // and sets EndWarned, so later acks do not warn again.
            if (endsUnix > 0 && !LocalCaps.EndWarned &&
                endsUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds() < EndWarningSeconds)
            {
                LocalCaps.EndWarned = true;
                NotificationCenter.EnqueueReply(Loc.T("Your moderator access in this lobby ends in less than a day"), ModStyle.SevRevoke);
            }
            // A failing Changed subscriber is logged here instead of escaping this handler.
            try
            {
                LocalCaps.RaiseChanged();
            }
            catch (Exception subscriberException)
            {
                Plugin.Logger.LogError($"LocalCaps.Changed subscriber failed: {subscriberException}");
            }
        }
    }
}
