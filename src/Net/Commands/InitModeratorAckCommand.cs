/*
 * Runs on any peer, with no host or capability gate: adds the Steam id in the first argument to
 * the shared moderator list, keyed with an optional actor number.
 */
using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>Adds a moderator to the local list. Args: <c>[0]steam_id, [1]actor_number (0 = unknown)</c>.</summary>
internal sealed class InitModeratorAckCommand : ICommandHandler
{
    internal const string WireName = "InitModeratorAck";
    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => false;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
        => Moderators.Instance.AddModerator(ctx.ArgString(0), ParseActor(ctx.OptionalArgString(1)));

    /// <summary>
    /// Failed parses, zero and negatives all collapse to 0; for example "7" gives 7, while "-3" or
    /// "abc" give 0.
    /// </summary>
    internal static int ParseActor(string arg)
        => int.TryParse(arg, out var a) && a > 0 ? a : 0;
}
