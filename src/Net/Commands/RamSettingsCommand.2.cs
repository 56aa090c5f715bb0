using System;

using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

using Object = UnityEngine.Object;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Host: convergence apply of the Admin Menu config. Wire: [0]=full config
/// JSON. A SET of the whole config: inbound rate limiting queues the latest
/// payload per sender rather than dropping it.
///
/// Admission is fail-closed three ways, matching RamAction: the local
/// admin-menu grant is on, Admin Menu is installed on the host, and the
/// sender's *currently effective* grant includes AdminMenu.
/// </summary>
internal sealed class RamSettingsCommand : ICommandHandler
{
    internal const string WireName = "RamSettings";

    /// <summary>The Admin Menu config serializes to a small object; anything
    /// this large is malformed and dropped before it can be queued.</summary>
    private const int MaxJsonLength = 16 * 1024;

    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => true;
    public ModeratorCaps RequiredCaps => ModeratorCaps.AdminMenu;

    public void Execute(CommandContext ctx)
    {
        int senderActor = ctx.SenderActorNumber;
        string json = ctx.ArgString(0);
        // An empty payload and anything over 16 KiB (16384 characters) are refused before a slot
        // can hold them.
        if (json.Length == 0 || json.Length > MaxJsonLength)
        {
            RamRateLimit.LogRefusal(senderActor,
                $"RamSettings from {ctx.SenderName} dropped - payload length {json.Length} outside 1..{MaxJsonLength}",
                warning: true);
            return;
        }
        // A pending payload is always replaced, even with tokens available, so an older queued
        // config can't overwrite this newer one later.
        if (RamRateLimit.HasPendingSettings(senderActor)
            || !RamRateLimit.TryTake(senderActor, RamRateLimit.Lane.Settings))
        {
            // SET semantics: only the newest payload per sender can be
            // pending, and the action lane is never drawn from here.
            RamRateLimit.DeferSettings(ctx, json);
            return;
        }
        Apply(senderActor, ctx.SenderName, ctx.SenderSteamId, json);
    }

    /// <summary>
    /// Applies the payload under the current grant. Shared with the
    /// queue-drain tick - every gate re-checked then; a payload equal to
    /// the current settings JSON short-circuits.
    /// </summary>
    internal static void Apply(int senderActor, string senderName, string senderSteamId, string json)
    {
        if (!ModConfig.GrantAdminMenu.Value)
        {
            RamRateLimit.LogRefusal(senderActor,
                $"RamSettings from {senderName} ignored - admin-menu grant is disabled", warning: false);
            return;
        }
        if (!AdminMenuBridge.IsAvailable)
        {
            RamRateLimit.LogRefusal(senderActor,
                $"RamSettings from {senderName} ignored - Admin Menu not installed on this host", warning: false);
            return;
        }
        // Idempotency short-circuit: an identical re-push logs and
        // broadcasts nothing.
        if (json == AdminMenuBridge.GetSettingsJson())
        {
            return;
        }
        if (!AdminMenuBridge.ApplySettingsJson(json))
        {
            return;
        }
        Plugin.Logger.LogInfo($"Admin menu settings applied from {senderName} ({senderSteamId})");
        // The broadcast and audit happen only after a successful apply.
        AdminMenuBridge.BroadcastSettings();
        AuditEvents.AdminMenuSettingsChanged(senderName, senderSteamId, senderActor);
    }
}
