using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// A player changed their own name color: a CLIENT change signal the HOST owns
    /// and learns from, like OwnHead. The host records it and mirrors it to everyone.
    /// </summary>
    internal sealed class OwnColorCommand : ICommandHandler
    {
        internal const string WireName = "OwnColor";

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
            // A null argument becomes empty and is treated as a request to clear the color.
            string value = ctx.ArgString(0) ?? "";
            // Validate SHAPE at ingress.
            string hex = value.Length == 0
                ? null // silence: clear
                : NameColorsCore.NormalizeHex(value);
            // A non-empty value that fails normalization is dropped, not treated as a clear.
            if (value.Length > 0 && hex == null)
            {
                return;
            }
            Color? color = null;
            // If parsing fails after normalization the color stays null, which clears it.
            if (hex != null && NameColors.TryParseHex(hex, out Color parsed))
            {
                color = parsed;
            }
            if (!NameColors.SetOwnColor(actor, color))
            {
                return; // already that - no rebroadcast, no log
            }
            NameColorSync.MarkDirty();
            if (changeLog.TryTake(actor, UnityEngine.Time.realtimeSinceStartup, out int n))
            {
                Plugin.Logger.LogInfo(
                    $"Own name color from actor {actor}: {(hex != null ? "#" + hex : "cleared")}"
                    + (n > 0
                        ? $" (+{n} more change(s) from this actor in the last "
                          + $"{ChangeLogWindowSeconds:0} s not logged)"
                        : ""));
            }
        }
    }
}
