using System;
using System.Globalization;

namespace SharePermissions.Players
{
    // Where a history entry is kept: under Own for one's own lobby, under the SteamID of the lobby's owner
    // for someone else's, or under Other where no owner can be named. An entry shows only in the scope it
    // was filed under, and never when filed under Other.
    internal static class HistoryScopeCore
    {
        /// <summary>
        /// Shows never lets Legacy or Other through, so only Own and a SteamID scope can appear in
        /// a view.
        /// </summary>
        internal const string Own = "me";
        internal const string Other = "other";
        internal const string Legacy = "";

        // The lobby an entry is filed under: Own when this client is not in a room at all or is its master;
        // otherwise the master's SteamID, or Other when that cannot be read.
        internal static string Of(bool inRoom, bool isMaster, string masterSteamId)
        {
            if (!inRoom || isMaster) return Own;
            if (!SteamIdText.TryParse(masterSteamId, out ulong master) || master == 0) return Other;
            return master.ToString(CultureInfo.InvariantCulture);
        }

        // The lobby an entry is filed under, from all a client knows of its room: a master standing in for
        // someone files under that owner; anyone else under the announced lobby owner or, lacking one, the
        // master. A lobby owned by this player counts as Own only where the room was created here.
        internal static string OfLobby(bool inRoom, bool isMaster, bool standingIn, string standInOwner,
            string announcedOwner, string masterSteamId, string localSteamId, bool roomCreatedHere)
        {
            if (!inRoom) return Own;
            if (isMaster)
            {
                if (!standingIn) return Own;
                if (!SteamIdText.TryParse(standInOwner, out ulong owner) || owner == 0) return Other;
                return owner.ToString(CultureInfo.InvariantCulture);
            }
            // The announced owner is used only when well formed; otherwise the room's master
            // stands in as the lobby.
            string named = SteamIdText.IsWellFormed(announcedOwner) ? announcedOwner : masterSteamId;
            if (!SteamIdText.TryParse(named, out ulong lobby) || lobby == 0) return Other;
            // This player's own lobby, when its room was not created on this client, files under
            // Other and so never shows.
            if (SteamIdText.TryParse(localSteamId, out ulong self) && self == lobby)
                return roomCreatedHere ? Own : Other;
            return lobby.ToString(CultureInfo.InvariantCulture);
        }

        // A stored scope, normalized: Legacy for none, Own and Other as they are, a SteamID in its plain
        // digits, and Other for anything unreadable.
        internal static string Clean(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return Legacy;
            if (stored == Own || stored == Other) return stored;
            if (!SteamIdText.TryParse(stored, out ulong steam) || steam == 0) return Other;
            return steam.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares ordinally. An entry under Legacy or Other stays hidden even in a view that has
        /// the same scope.
        /// </summary>
        internal static bool Shows(string entryScope, string viewScope) =>
            !string.IsNullOrEmpty(entryScope) && entryScope != Other
            && string.Equals(entryScope, viewScope, StringComparison.Ordinal);

        /// <summary>
        /// Puts the stored day inside the entry's leading bracket: "[12:03] x" becomes "[yyyy-MM-dd
        /// 12:03] x". It needs a stored time and at least one character before the first ']', so
        /// "[]x" gives null.
        /// </summary>
        internal static string ForensicLine(DateTime stored, string entry)
        {
            if (stored == default || string.IsNullOrEmpty(entry) || entry[0] != '[') return null;
            int close = entry.IndexOf(']');
            if (close < 2) return null;
            return "[" + stored.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + entry.Substring(1);
        }
    }
}
