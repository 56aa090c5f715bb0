using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands;

/// <summary>
/// The host's list of everyone currently heard at less than full volume; clients apply it and
/// refresh their notices.
/// </summary>
internal sealed class VoiceHoldsCommand : ICommandHandler
{
    internal const string WireName = "VoiceHolds";

    public string Name => WireName;

    public int MinArgs => 1;

    public bool HostOnly => false;

    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        // Order matters: the list is replaced first so the holds and notices applied after it read
        // the new list.
        VoiceHoldList.SetFromWire(ctx.ArgString(0), ctx.OptionalArgString(1));
        VoiceHolds.OnListFromMaster();
        VoiceHoldToasts.OnListChanged();
    }
}
