namespace SharePermissions.Net;

internal sealed class CommandContext
{
    internal int SenderActorNumber { get; }
    internal string SenderSteamId { get; }
    internal string SenderName { get; }
    internal bool SenderIsMaster { get; }

    /// <summary>The full Player object for the sender.</summary>
    internal Photon.Realtime.Player SenderPlayer { get; }

    /// <summary>The command arguments.</summary>
    internal object[] Args { get; }

    internal CommandContext(int senderActorNumber, string senderSteamId, string senderName,
        bool senderIsMaster, Photon.Realtime.Player senderPlayer, object[] args)
    {
        SenderActorNumber = senderActorNumber;
        SenderSteamId = senderSteamId;
        SenderName = senderName;
        SenderIsMaster = senderIsMaster;
        SenderPlayer = senderPlayer;
        Args = args;
    }

    /// <summary>The arg at index as a string - empty when the arg is null.</summary>
    internal string ArgString(int index) =>
        Args[index]?.ToString() ?? string.Empty;

    /// <summary>
    /// The string arg at index, or null when the arg is absent.
    /// </summary>
    internal string OptionalArgString(int index)
    {
        // A missing index and a null arg both give null here, unlike ArgString, which returns
        // empty for null.
        if (index < 0 || index >= Args.Length) return null;
        return Args[index]?.ToString();
    }
}
