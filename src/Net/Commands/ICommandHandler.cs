using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>
/// One command of the mod's wire protocol. CommandReceiver registers every handler under its
/// Name, drops events with fewer than MinArgs arguments, routes HostOnly commands to the host
/// only, and checks RequiredCaps against the sender's grant before it calls Execute.
/// </summary>
internal interface ICommandHandler
{
    /// <summary>The command's name on the wire; unique among handlers.</summary>
    string Name { get; }

    int MinArgs { get; }

    /// <summary>True for requests the host acts on, false for what the host sends to clients.</summary>
    bool HostOnly { get; }

    /// <summary>The caps an authorized sender must hold; None for no check.</summary>
    ModeratorCaps RequiredCaps { get; }

    void Execute(CommandContext ctx);
}

/// <summary>A command whose required caps also depend on its arguments (added to RequiredCaps).</summary>
internal interface ICapsByArgs
{
    ModeratorCaps CapsFor(CommandContext ctx);
}

/// <summary>Marker: the command is accepted from any sender, with no authorization or caps check.</summary>
internal interface IUnauthenticatedCommand
{
}

/// <summary>Marker: a call-capable player who is not a moderator may send this command.</summary>
internal interface IPlayerCallCommand
{
}
