using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>Stores the host's announced capabilities and owner. Args:
/// <c>[0]capabilities, [1]announced owner (optional)</c>. Re-arms the own avatar report when the
/// host supports it.</summary>
internal sealed class HostCapsAckCommand : ICommandHandler
{
    internal const string WireName = "HostCapsAck";
    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => false;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        HostCapabilities.Set(ctx.ArgString(0));
        HostCapabilities.SetAnnouncedOwner(ctx.OptionalArgString(1));
        // Set runs first so this check reads the capabilities just received; without Avatar
        // support the report is not re-armed.
        if (HostCapabilities.Avatar) OwnAvatarReporter.Rearm();
    }
}
