using System.Globalization;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Addressed back to the moderator: the outcome token of his voice-hold request and the target actor.
/// </summary>
internal sealed class VoiceHoldResultCommand : ICommandHandler
{
    internal const string WireName = "VoiceHoldResult";

    public string Name => WireName;
    public int MinArgs => 2;
    public bool HostOnly => false;
    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        // An unknown outcome token is dropped silently.
        if (!VoiceHoldCore.TryParseOutcome(ctx.ArgString(0), out var outcome)) return;
        // An unparsable actor leaves actorNumber at 0.
        int.TryParse(ctx.ArgString(1), NumberStyles.None, CultureInfo.InvariantCulture, out var actorNumber);
        // The level from the list, or else the level the row last asked for.
        var asked = VoiceHoldList.LevelFor(actorNumber);
        // A negative level from the list falls back to the row's last ask; with neither, the
        // negative value is passed on.
        if (asked < 0 && VoiceHoldRow.TryLastAsked(actorNumber, out var row)) asked = row;
        VoiceHoldToasts.Result(outcome, actorNumber, asked);
    }
}
