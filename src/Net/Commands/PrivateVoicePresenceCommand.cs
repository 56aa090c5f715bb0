/*
 * Host-side handler for a player's presence report: it parses the presence epoch and hands the
 * sender's actor number, the epoch and the synced flag ("1" reads as true) to
 * PrivateVoiceSync.NotePresence.
 */
using Photon.Pun;

using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>Host: a player's per-lobby presence report. Wire: [0]=presence
/// epoch [1]=synced 0|1.</summary>
internal sealed class PrivateVoicePresenceCommand : ICommandHandler, IPlayerCallCommand
{
    internal const string WireName = "PrivateVoicePresence";

    public string Name => WireName;
    public int MinArgs => 2;
    public bool HostOnly => true;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        // A non-numeric or negative epoch drops the whole report.
        if (!int.TryParse(ctx.ArgString(0), out int presenceEpoch) || presenceEpoch < 0)
        {
            return;
        }
        PrivateVoiceSync.NotePresence(ctx.SenderActorNumber, presenceEpoch, ctx.ArgString(1) == "1");
    }
}
