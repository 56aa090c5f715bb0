using System;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// The host's answer to a request it refused: the reason, shown to the requester.
    /// </summary>
    internal sealed class ModRequestRefusedCommand : ICommandHandler
    {
        internal const string WireName = "ModRequestRefused";

        /// <summary>The target has already left the room.</summary>
        internal const string ReasonLeft = "left";

        /// <summary>The ban-lift target is no longer banned.</summary>
        internal const string ReasonNotBanned = "not_banned";

        internal const string ReasonLiftFailed = "lift_failed";

        /// <summary>
        /// A ban-lift was refused; raised with the refusal text.
        /// </summary>
        internal static event Action<string> BanLiftRefused;

        /// <summary>The host protects the target.</summary>
        internal const string ReasonProtected = "protected";

        /// <summary>The target is a moderator; only the host can remove one.</summary>
        internal const string ReasonModerator = "moderator";

        /// <summary>Another player in the room claims the same Steam ID.</summary>
        internal const string ReasonSharedId = "shared_id";

        /// <summary>The Steam ID is the host's or a moderator's.</summary>
        internal const string ReasonReservedId = "reserved_id";

        /// <summary>The target's Steam ID changed since the request.</summary>
        internal const string ReasonMismatch = "mismatch";

        /// <summary>The target is still loading; only the host can remove them now.</summary>
        internal const string ReasonLoading = "loading";

        public string Name => WireName;

        public int MinArgs => 2;

        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        /// <summary>
        /// Argument 0 is the refused verb, argument 1 the reason code; both are passed through
        /// SafeArg before logging because they arrive from the wire.
        /// </summary>
        public void Execute(CommandContext ctx)
        {
            string reason = ctx.ArgString(1);
            Plugin.Logger.LogInfo($"The host refused a {KickRefusals.SafeArg(ctx.ArgString(0))} request: {KickRefusals.SafeArg(reason)}");
            string text = TextFor(reason);
            NotificationCenter.EnqueueReply(text, ModStyle.SevRevoke);
            // Only a refused "BanLift" raises the event; other verbs just show the notice.
            if (ctx.ArgString(0) == "BanLift") BanLiftRefused?.Invoke(text);
        }

        /// <summary>
        /// Maps a reason code to localized text; an unknown or future code falls back to the
        /// generic refusal rather than failing.
        /// </summary>
        internal static string TextFor(string code)
        {
            switch (code)
            {
                case ReasonLeft: return Loc.T("That player has already left the room");
                case ReasonMismatch: return Loc.T("Not removed: that player's Steam ID changed. Try again.");
                case ReasonLoading: return Loc.T("Not removed: that player is still loading. Only the host can remove them now.");
                case ReasonProtected: return Loc.T("Not removed: the host protects that player");
                case ReasonModerator: return Loc.T("Not removed: only the host can remove a moderator");
                case ReasonSharedId: return Loc.T("Not banned: another player in the room claims the same Steam ID");
                case ReasonReservedId: return Loc.T("Not banned: that Steam ID is the host's or a moderator's");
                case ReasonNotBanned: return Loc.T("Not lifted: that player is no longer banned");
                case ReasonLiftFailed: return Loc.T("Not lifted: BanEnforcer could not lift that ban");
                default: return Loc.T("The host refused that request");
            }
        }
    }
}
