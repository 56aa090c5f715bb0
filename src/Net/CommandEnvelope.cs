namespace SharePermissions.Net;

/// <summary>
/// The on-the-wire custom-data array every command travels in -
/// <c>{ action, authHash, senderSteamId, arg, ... }</c>.
///
/// <para>
/// An array longer than <see cref="MaxPayloadLength"/> is refused outright.
/// </para>
/// </summary>
internal readonly struct CommandEnvelope
{
    /// <summary>The most entries a command's custom data may hold.</summary>
    internal const int MaxPayloadLength = 64;

    internal readonly string Command;
    internal readonly string AuthHash;
    internal readonly string ClaimedSteamId;
    internal readonly object[] Args;

    private CommandEnvelope(string command, string authHash, string claimedSteamId, object[] args)
    {
        Command = command;
        AuthHash = authHash;
        ClaimedSteamId = claimedSteamId;
        Args = args;
    }

    /// <summary>
    /// Parses one wire event's custom data - false on the shapes no well-formed client
    /// sends: no array, fewer than the three framing entries, more than
    /// <see cref="MaxPayloadLength"/>, an empty/null command, or a null auth or Steam id slot.
    /// Args are the entries after the framing, as sent.
    /// </summary>
    internal static bool TryParse(object customData, out CommandEnvelope envelope)
    {
        envelope = default;

        // Three framing slots are required; anything over 64 entries is refused before any
        // copying.
        if (customData is not object[] raw || raw.Length < 3 || raw.Length > MaxPayloadLength) return false;

        string command = raw[0]?.ToString();
        string authHash = raw[1]?.ToString();
        string claimedSteamId = raw[2]?.ToString();
        // An empty auth hash or Steam id still parses; only null is refused, leaving their checks
        // to callers.
        if (string.IsNullOrEmpty(command) || authHash == null || claimedSteamId == null) return false;

        // Args are copied as-is from index 3 on, so a frame of exactly three gives an empty array.
        var args = new object[raw.Length - 3];
        for (int i = 0; i < args.Length; i++) args[i] = raw[i + 3];

        envelope = new CommandEnvelope(command, authHash, claimedSteamId, args);
        return true;
    }
}
