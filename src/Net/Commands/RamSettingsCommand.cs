using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Host side of the settings push: a complete Admin Menu settings document to adopt. All-or-nothing -
    /// partial state would corrupt the host's actual game configuration when applied.
    /// </summary>
    internal sealed class RamSettingsCommand : ICommandHandler
    {
        internal const string WireName = "RamSettings";

        /// <summary>A payload this large is not a settings file.</summary>
        private const int MaxJsonLength = 16 * 1024;

        public string Name => WireName;

        public int MinArgs => 1;

        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.AdminMenu;

        public void Execute(CommandContext ctx)
        {
            int sender = ctx.SenderActorNumber;
            string json = ctx.ArgString(0);
            // The limit counts UTF-16 characters, not bytes: 1 to 16384 characters.
            if (json.Length == 0 || json.Length > MaxJsonLength)
            {
                RamRateLimit.LogRefusal(sender, $"RamSettings from {ctx.SenderName} dropped - payload length {json.Length} outside 1..{MaxJsonLength}");
                return;
            }
            // Queued rather than dropped for the same reason as the value commands: the menu pushes on every edit, and
            // dropping an edit would leave the host's game configuration one click behind what the user asked for.
            if (RamRateLimit.HasPendingSettings(sender) || !RamRateLimit.TryTake(sender, RamRateLimit.Lane.Settings))
            {
                // Once a push waits, newer ones replace it instead of running past it. Otherwise
                // an older queued document could later overwrite a newer applied one.
                RamRateLimit.DeferSettings(ctx, json);
                return;
            }
            Apply(sender, ctx.SenderName, ctx.SenderSteamId, json);
        }

        /// <summary>Validate, apply, re-broadcast and audit; also the entry point for a queued push once its lane refills.</summary>
        internal static void Apply(int senderActor, string senderName, string senderSteamId, string json)
        {
            // The grant is checked here rather than in Execute because a deferred push runs from
            // Tick, possibly after the grant was turned off.
            if (!LobbyRules.GrantAdminMenu)
            {
                RamRateLimit.LogRefusal(senderActor, "RamSettings from " + senderName + " ignored - admin-menu grant is disabled", false);
                return;
            }
            // Without this a menu-less host adopts the client's settings in the process and then says no, so a later
            // Admin Menu turns up on a host that already carries someone else's configuration.
            if (!AdminMenuBridge.IsAvailable)
            {
                RamRateLimit.LogRefusal(senderActor, "RamSettings from " + senderName + " ignored - Admin Menu not installed on this host", false);
                return;
            }
            // Identical payload means identical value - don't re-run (or re-log) the same config on every menu open.
            if (json == AdminMenuBridge.GetSettingsJson())
            {
                return;
            }
            // A failed apply is not logged, re-broadcast or audited here.
            if (!AdminMenuBridge.ApplySettingsJson(json))
            {
                return;
            }

            Plugin.Logger.LogInfo("Admin menu settings applied from " + senderName + " (" + senderSteamId + ")");

            // Re-broadcast so every other client picks up the change too.
            AdminMenuBridge.BroadcastSettings();
            // The audit is written only after a successful apply and broadcast.
            AuditEvents.AdminMenuSettingsChanged(senderName, senderSteamId, senderActor);
        }
    }
}
