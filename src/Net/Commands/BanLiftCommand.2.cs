/*
 * Lifts a persistent ban on the host when a moderator with the PersistentBan capability asks. The
 * target ID is parsed first, then a per-actor cooldown applies, then a not-banned check. After
 * that the ban is lifted, audited, and the fresh list is re-sent to moderators. Refusals are
 * answered through KickRefusals.Reply.
 */
using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

internal sealed class BanLiftCommand : ICommandHandler
{
    internal const string WireName = "BanLift";

    // A caller is answered at most once per 2 s, so a looping sender cannot flood
    // its own tablet with replies.
    internal const float CooldownSeconds = 2f;
    /// <summary>
    /// Keyed by sender actor number, holding the realtimeSinceStartup of the last request that got
    /// past the cooldown.
    /// </summary>
    private static readonly Dictionary<int, float> LastServedAt = new();

    internal static void ResetRateLimit() => LastServedAt.Clear();

    // Forgets one actor, so a recycled actor number starts with a clean cooldown.
    internal static void ForgetActor(int actor) => LastServedAt.Remove(actor);

    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => true;
    public ModeratorCaps RequiredCaps => ModeratorCaps.PersistentBan;

    public void Execute(CommandContext ctx)
    {
        string text = ctx.ArgString(0);
        // Non-numeric or zero IDs are dropped before the cooldown, so they never stamp a time.
        if (!ulong.TryParse(text, out var id) || id == 0) return;

        float now = UnityEngine.Time.realtimeSinceStartup;
        // Example: a request served at 10.0 s blocks one at 11.5 s (1.5 < 2); one at 12.0 s
        // passes. The stamp is written even if the lift then fails.
        if (LastServedAt.TryGetValue(ctx.SenderActorNumber, out var last)
            && now - last < CooldownSeconds) return;
        LastServedAt[ctx.SenderActorNumber] = now;

        // Answer "not currently banned" only when the ban list can actually be checked.
        if (Bans.IsBannedAvailable)
        {
            // Only an entry that is present but not banned is refused here; an ID absent from the
            // list falls through to TryUnban.
            bool stillBanned = Bans.IsBanned(id, out bool present);
            if (present && !stillBanned)
            {
                Plugin.Logger.LogWarning($"Ban lift FAILED for {text} (not currently banned) requested by player:{ctx.SenderName}({ctx.SenderSteamId})");
                KickRefusals.Reply(ctx, WireName, "not_banned");
                // A remote sender's copy of the list was stale - send it a fresh one.
                if (!ctx.SenderIsMaster) BanSync.SendListTo(ctx.SenderActorNumber);
                return;
            }
        }

        // Resolve the name BEFORE the lift so the entry says who was unbanned.
        string who = DisplayNameFor(id, text);
        // A failed unban is logged and answered, and no audit entry or list re-send follows.
        if (!Bans.TryUnban(id))
        {
            Plugin.Logger.LogWarning($"Ban lift FAILED for {who} ({text}) requested by player:{ctx.SenderName}({ctx.SenderSteamId})");
            KickRefusals.Reply(ctx, WireName, "lift_failed");
            return;
        }
        AuditEvents.BanLifted(who, text, ctx.SenderName, ctx.SenderSteamId);
        Plugin.Logger.LogInfo($"Ban lifted: {who} ({text}) by player:{ctx.SenderName}({ctx.SenderSteamId})");
        // Re-send to every moderator so no stale copy keeps the lifted entry.
        BanSync.SendListToAllModerators();
    }

    // The ban's name for the audit: the live list first, then the stored records.
    // Cosmetic, never a lookup.
    private static string DisplayNameFor(ulong steamId, string steamIdText)
    {
        if (Bans.ListAvailable)
        {
            foreach (var record in Bans.Snapshot())
                if (record.SteamId == steamId) return UI.MenuUiHelpers.SanitizedBanName(record);
        }
        // The stored records are searched even when the live list was available but had no match;
        // the raw ID text is the last fallback.
        foreach (var record in Players.BanListStore.Records)
            if (record.SteamId == steamId) return UI.MenuUiHelpers.SanitizedBanName(record);
        return steamIdText;
    }
}
