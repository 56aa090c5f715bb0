using System;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Client side of the per-peer moderator capability announcement: stores the local capabilities and
/// access end, re-arms the own head and color reports, and warns once when access ends within a day.
/// </summary>
internal sealed class ModeratorCapsAckCommand : ICommandHandler
{
    internal const string WireName = "ModeratorCapsAck";

    /// <summary>Warn about the end of access once, when less than this much time remains.</summary>
    private const long EndWarningSeconds = 86400;
    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => false;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        LocalCaps.Set(ctx.ArgString(0));
        LocalCaps.SetAccessEnd(ctx.OptionalArgString(1));
        OwnHeadReporter.Rearm();
        OwnColorReporter.Rearm();
        long end = LocalCaps.AccessEndsUnix;
        // An end of 0 or less never warns. An end already past warns too; e.g. 3600 s left is
        // under 86400, so it warns once.
        if (end > 0 && !LocalCaps.EndWarned
            && end - DateTimeOffset.UtcNow.ToUnixTimeSeconds() < EndWarningSeconds)
        {
            LocalCaps.EndWarned = true;
            NotificationCenter.EnqueueReply(Loc.T("Your moderator access in this lobby ends in less than a day"), ModStyle.SevRevoke);
        }
        // A throwing subscriber is logged instead of escaping Execute; caps and reports are
        // already updated by then.
        try { LocalCaps.RaiseChanged(); }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"LocalCaps.Changed subscriber failed: {ex}");
        }
    }
}
