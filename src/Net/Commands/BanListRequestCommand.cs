using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
namespace SharePermissions.Net.Commands
{
    // Client -> host: "send me the ban list again."
    //
    // The host's answer is the ordinary ban list shipment, so this command
    // carries nothing back of its own.
    internal sealed class BanListRequestCommand : ICommandHandler
    {
        internal const string WireName = "BanListRequest";
        internal const float CooldownSeconds = 2f;
        private static readonly Dictionary<int, float> LastServedAt = new Dictionary<int, float>();

        public string Name => WireName;
        public int MinArgs => 0;
        public bool HostOnly => true;

        /// <summary>
        /// Any client may ask and needs no caps. The host alone answers.
        /// </summary>
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        // Test seam.
        internal static void ResetRateLimit() => LastServedAt.Clear();
        internal static void ForgetActor(int actor) => LastServedAt.Remove(actor);

        public void Execute(CommandContext ctx)
        {
            var now = UnityEngine.Time.realtimeSinceStartup;
            // Stamped before sending. Example: served at 3.0 s, a repeat at 4.9 s is dropped with
            // no reply, and one at 5.0 s is served.
            if (LastServedAt.TryGetValue(ctx.SenderActorNumber, out var last) &&
                now - last < CooldownSeconds)
                return;
            LastServedAt[ctx.SenderActorNumber] = now;

            BanSync.SendListTo(ctx.SenderActorNumber);
        }
    }
}
