using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// A live player built their own lobby head from parts. HOST-SIDE: the host records it
    /// among the built heads and mirrors it for everyone - no consent gate, the member's own act.
    /// </summary>
    internal sealed class OwnAvatarCommand : ICommandHandler, IUnauthenticatedCommand
    {
        internal const string WireName = "OwnAvatar";

        /// <summary>Per-change log window: a change flood would otherwise log once per
        /// change.</summary>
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
            // MASTER SWITCH: dropped when the host left player-built heads off.
            if (!ModConfig.PlayersBuildHeads.Value)
            {
                return;
            }
            // A sender no longer in the room is ignored.
            if (ctx.SenderPlayer == null)
            {
                return;
            }
            int actor = ctx.SenderActorNumber;
            // Only the first field is required; the other eleven are optional parts of the head.
            HeadLook built = AvatarSlotsCore.FromFields(
                ctx.ArgString(0), ctx.OptionalArgString(1), ctx.OptionalArgString(2),
                ctx.OptionalArgString(3), ctx.OptionalArgString(4), ctx.OptionalArgString(5),
                ctx.OptionalArgString(6), ctx.OptionalArgString(7), ctx.OptionalArgString(8),
                ctx.OptionalArgString(9), ctx.OptionalArgString(10), ctx.OptionalArgString(11));
            // A built head past the cap must not evict someone's slot: fail closed.
            // Stock is always allowed - a reset on an already-full host must not be refused.
            if (!built.IsStock && HeadStyles.BuiltListFull(actor))
            {
                if (changeLog.TryTake(actor, UnityEngine.Time.realtimeSinceStartup,
                    out int suppressed))
                {
                    Plugin.Logger.LogWarning(
                        $"Own assembled lobby head from actor {actor} ignored: already at the "
                        + "64 cap"
                        + (suppressed > 0
                            ? $" (+{suppressed} more line(s) from this actor in the last "
                              + $"{ChangeLogWindowSeconds:0} s not logged)"
                            : ""));
                }
                return;
            }
            // SetBuilt returning false means no change, so nothing is marked dirty or logged.
            if (!HeadStyles.SetBuilt(actor, built))
            {
                return;
            }
            // Marks the state dirty rather than broadcasting at once, so a burst of changes can
            // share one sync.
            HeadStyleSync.MarkDirty();
            if (changeLog.TryTake(actor, UnityEngine.Time.realtimeSinceStartup, out int n))
            {
                Plugin.Logger.LogInfo(
                    $"Own assembled lobby head from actor {actor}: "
                    + $"{(built.IsStock ? "cleared" : built.Key)}"
                    + (n > 0
                        ? $" (+{n} more change(s) from this actor in the last "
                          + $"{ChangeLogWindowSeconds:0} s not logged)"
                        : ""));
            }
        }
    }
}
