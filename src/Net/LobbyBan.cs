/*
 * An immutable ban record for a lobby's copy; changes produce new values through the With methods.
 */
namespace SharePermissions.Net
{
    /// <summary>One ban in a lobby's copy: who, why, and when it was made and ends (in ticks).</summary>
    internal readonly struct LobbyBan
    {
        /// <summary>
        /// Null text fields are stored as empty strings, so readers never see a null Name, Reason
        /// or ReasonCode.
        /// </summary>
        internal LobbyBan(ulong steamId, string name, string reason, long createdTicks, long endsTicks, string reasonCode)
        {
            SteamId = steamId;
            Name = name ?? "";
            Reason = reason ?? "";
            CreatedTicks = createdTicks;
            EndsTicks = endsTicks;
            ReasonCode = reasonCode ?? "";
        }

        internal ulong SteamId { get; }
        internal string Name { get; }
        internal string Reason { get; }
        internal long CreatedTicks { get; }
        internal long EndsTicks { get; }
        internal string ReasonCode { get; }

        /// <summary>
        /// Returns a copy with a new end time; every other field is kept.
        /// </summary>
        internal LobbyBan WithEnds(long endsTicks)
            => new LobbyBan(SteamId, Name, Reason, CreatedTicks, endsTicks, ReasonCode);

        internal LobbyBan WithReasonCode(string code)
            => new LobbyBan(SteamId, Name, Reason, CreatedTicks, EndsTicks, code);
    }
}
