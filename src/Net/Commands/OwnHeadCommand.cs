using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// A player changed their OWN lobby head: a CLIENT change signal, not a host
    /// command - the client reports, the host records it and mirrors it for everyone.
    /// </summary>
    internal sealed class OwnHeadCommand : ICommandHandler
    {
        internal const string WireName = "OwnHead";

        /// <summary>Per-change log window - see <see cref="OwnAvatarCommand"/>.</summary>
        private const float ChangeLogWindowSeconds = 5f;
        private static readonly LogThrottle<int>
            changeLog = new LogThrottle<int>(ChangeLogWindowSeconds);

        /// <summary>Test-only reset seam.</summary>
        internal static void ResetLimits()
        {
            changeLog.Clear();
        }

        internal static void ForgetActor(int actor)
        {
            changeLog.Forget(actor);
        }

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            int actor = ctx.SenderActorNumber;
            // Validate SHAPE at ingress, so a hostile client bloats nothing.
            if (!HeadStylesCore.TryParseOwnPick(ctx.ArgString(0), out string picked))
            {
                return;
            }
            if (!HeadStyles.SetOwnPick(actor, picked))
            {
                return; // already that - no rebroadcast, no log
            }
            HeadStyleSync.MarkDirty();
            if (changeLog.TryTake(actor, UnityEngine.Time.realtimeSinceStartup, out int n))
            {
                Plugin.Logger.LogInfo(
                    $"Own lobby head from actor {actor}: {picked ?? "cleared"}"
                    + (n > 0
                        ? $" (+{n} more change(s) from this actor in the last "
                          + $"{ChangeLogWindowSeconds:0} s not logged)"
                        : ""));
            }
        }
    }
}
