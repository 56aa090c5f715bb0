using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace SharePermissions.Players
{
    /// <summary>
    /// Client-side mirror of the host's private voice channel, broadcast by the host's
    /// signal.
    ///
    /// Actors are recorded but never resolved to names here.
    /// </summary>
    internal enum PrivateVoiceScope
    {
        /// <summary>No host-announced scope (legacy signal or no signal yet).</summary>
        Unknown,

        /// <summary>Team voice.</summary>
        Team,

        /// <summary>A moderator and the host only.</summary>
        HostOneOnOne,

        /// <summary>Two moderators with the host listening.</summary>
        ModeratorPair,

        /// <summary>Open host or moderator group.</summary>
        Group
    }

    /// <summary>Host-announced reason a private call ended.</summary>
    internal enum PrivateVoiceCloseReason
    {
        /// <summary>No close reason heard, or a legacy host predates the vocabulary.</summary>
        None,

        /// <summary>The call's own time limit expired.</summary>
        Limit,

        /// <summary>The host hung up or the host path ended the call.</summary>
        Host,

        /// <summary>A member hung up while the call continued.</summary>
        HangUp,

        /// <summary>A member left the room.</summary>
        Left,

        /// <summary>A moderator was removed from an open group.</summary>
        Removed
    }

    internal static class PrivateVoiceChannel
    {
        // Wire vocabulary tokens - must match the host's emitters; unknown tokens are treated
        // as the legacy scope so older hosts keep working.
        internal const string ScopeTeamToken = "team";
        internal const string ScopeHostOneOnOneToken = "1on1";
        internal const string ScopeModeratorPairToken = "pair";
        internal const string ScopeGroupToken = "group";
        internal const string CloseReasonLimitToken = "limit";
        internal const string CloseReasonHostToken = "host";
        internal const string CloseReasonHangUpToken = "hangup";
        internal const string CloseReasonLeftToken = "left";
        internal const string CloseReasonRemovedToken = "removed";

        /// <summary>
        /// Room names are plugin-generated <c>spv1_</c> + 32 lowercase hex characters, so a
        /// mirror built from a malformed or hostile signal must never surface one.
        ///
        /// The shape is validated once when the channel lands (<see cref="ApplyWire"/> and the
        /// host's own set), so membership and display reads are plain comparisons.
        /// </summary>
        private static readonly Regex RoomNamePattern =
            new Regex(@"\Aspv1_[0-9a-f]{32}\z", RegexOptions.Compiled);

        private static readonly HashSet<int> Members = new HashSet<int>();
        private static readonly HashSet<int> Connected = new HashSet<int>();
        private static bool localIsMember;

        /// <summary>
        /// Whether the host attached a per-member presence view at all. Without one every
        /// member reads as connected, which is safer than inventing offline peers.
        /// </summary>
        internal static bool ConnectedKnown { get; private set; }

        /// <summary>
        /// Whether the host currently sees this member's session as disconnected. False
        /// when presence is unknown (<see cref="ConnectedKnown"/>), so nobody is reported
        /// offline on absence.
        /// </summary>
        internal static bool IsMemberOffline(int actorNumber)
        {
            // All conditions must hold; an inactive mirror or an unknown presence view reports
            // nobody offline.
            return Active && ConnectedKnown
                && Members.Contains(actorNumber) && !Connected.Contains(actorNumber);
        }

        internal static bool Active { get; private set; }

        /// <summary>Announced scope (<see cref="PrivateVoiceScope.Unknown"/> when not Active).</summary>
        internal static PrivateVoiceScope Scope { get; private set; }

        internal static string RoomName { get; private set; } = string.Empty;
        /// <summary>
        /// Epoch is never negative while Active; SetHost and ApplyWire clear the mirror on a
        /// negative value.
        /// </summary>
        internal static int Epoch { get; private set; }

        /// <summary>True while Active and the local player is a member.</summary>
        internal static bool LocalActive { get; private set; }

        /// <summary>When the call's time limit ends; 0 when there is none.</summary>
        internal static float LimitEndsAt { get; private set; }

        internal static bool IsMemberActor(int actorNumber)
        {
            return Members.Contains(actorNumber);
        }

        /// <summary>
        /// True while a 1-on-1 or pair call includes both actors.
        /// </summary>
        internal static bool IsOneOnOneWith(int local, int other)
        {
            if (!Active)
            {
                return false;
            }
            if (Scope != PrivateVoiceScope.HostOneOnOne && Scope != PrivateVoiceScope.ModeratorPair)
            {
                return false;
            }
            // An actor is never in a call with itself.
            return IsMemberActor(local) && IsMemberActor(other) && local != other;
        }

        /// <summary>
        /// True while the two actors are in the same 1-on-1, pair or group call.
        /// </summary>
        internal static bool IsInCallWith(int local, int other)
        {
            return IsOneOnOneWith(local, other)
                || (Active && Scope == PrivateVoiceScope.Group
                    && IsMemberActor(local) && IsMemberActor(other) && local != other);
        }

        /// <summary>
        /// Rebuilt on every membership change and reset in Clear, so it never lags Members; callers
        /// must not modify the returned array.
        /// </summary>
        private static int[] memberActorsCache = System.Array.Empty<int>();

        /// <summary>
        /// The channel's members, cached so reads do not allocate.
        /// </summary>
        internal static int[] MemberActors()
        {
            return memberActorsCache;
        }

        private static void RebuildMemberActorsCache()
        {
            int[] actors = new int[Members.Count];
            // HashSet order is unspecified, so the array order is not sorted or stable.
            Members.CopyTo(actors);
            memberActorsCache = actors;
        }

        internal static bool IsValidRoomName([NotNullWhen(true)] string name)
        {
            // Anchored with \A and \z so a trailing newline or extra text is rejected.
            return name != null && RoomNamePattern.IsMatch(name);
        }

        /// <summary>A fresh, unguessable room name for a new private channel - 16 random
        /// bytes of hex behind the plugin's reserved prefix.</summary>
        internal static string GenerateRoomName()
        {
            // 16 bytes give 32 hex characters, matching RoomNamePattern; the builder capacity 37
            // is 5 prefix plus 32.
            byte[] random = new byte[16];
            using (System.Security.Cryptography.RandomNumberGenerator generator =
                System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                // A cryptographic generator keeps names from being guessed, unlike
                // UnityEngine.Random or System.Random.
                generator.GetBytes(random);
            }
            System.Text.StringBuilder name = new System.Text.StringBuilder(37);
            name.Append("spv1_");
            foreach (byte part in random)
            {
                name.Append(part.ToString("x2"));
            }
            return name.ToString();
        }

        /// <summary>
        /// Display fingerprint of a room name - the first six lowercase hex characters of
        /// the SHA-256 (UTF-8) of the prefixed name, so the room name itself is never
        /// displayed. Empty names answer "------".
        /// </summary>
        internal static string Fingerprint(string roomName)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                return "------";
            }
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                // The "spv-fp:" prefix separates this hash from any other hash of the bare room
                // name; three bytes give six hex characters.
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("spv-fp:" + roomName));
                return $"{hash[0]:x2}{hash[1]:x2}{hash[2]:x2}";
            }
        }

        /// <summary>
        /// Set the host's presence view: which members are connected. Null means the host
        /// sent no presence view.
        /// </summary>
        internal static void SetConnected(int[] actors)
        {
            Connected.Clear();
            // An empty array, unlike null, means presence is known and every member is offline.
            ConnectedKnown = actors != null;
            if (actors == null)
            {
                return;
            }
            foreach (int actor in actors)
            {
                // Only actors this mirror already holds as members: presence is an overlay,
                // not a second membership source.
                if (Members.Contains(actor))
                {
                    Connected.Add(actor);
                }
            }
        }

        internal static void SetHost(bool active, string roomName, int epoch, int[] actors)
        {
            // Any bad input clears the whole mirror instead of keeping a stale channel.
            if (!active || !IsValidRoomName(roomName) || epoch < 0)
            {
                Clear();
                return;
            }
            Active = true;
            // Nominal only until the announced scope arrives.
            Scope = PrivateVoiceScope.Unknown;
            LimitEndsAt = 0f;
            RoomName = roomName;
            Epoch = epoch;
            Members.Clear();
            // actors must not be null when active; non-positive entries are dropped silently here,
            // while ApplyWire rejects them.
            foreach (int actor in actors)
            {
                if (actor > 0)
                {
                    Members.Add(actor);
                }
            }
            RebuildMemberActorsCache();
            // Runs after Members is replaced, so presence never lists someone no longer in the
            // channel.
            PruneConnected();
            Recompute();
        }

        /// <summary>Mirror the host's private channel from the raw signal; falls back to
        /// Cleared on a malformed frame so stale membership cannot outlive a host update.</summary>
        internal static bool ApplyWire(string activeArg, string roomArg,
            string epochArg, string actorsCsv)
        {
            if (activeArg != "1")
            {
                Clear();
                return false;
            }
            if (!IsValidRoomName(roomArg))
            {
                Clear();
                return false;
            }
            if (!int.TryParse(epochArg, out int epoch) || epoch < 0)
            {
                Clear();
                return false;
            }
            var parsedActors = new List<int>();
            // Empty tokens from ",," or a trailing comma are skipped, but any non-numeric or
            // non-positive token rejects the whole frame.
            foreach (string token in (actorsCsv ?? string.Empty).Split(','))
            {
                if (token.Length == 0)
                {
                    continue;
                }
                if (!int.TryParse(token, out int actor) || actor <= 0)
                {
                    Clear();
                    return false;
                }
                parsedActors.Add(actor);
            }
            // An active channel with no members is treated as malformed.
            if (parsedActors.Count == 0)
            {
                Clear();
                return false;
            }
            Active = true;
            Scope = PrivateVoiceScope.Unknown;
            LimitEndsAt = 0f;
            RoomName = roomArg;
            Epoch = epoch;
            Members.Clear();
            foreach (int actor in parsedActors)
            {
                Members.Add(actor);
            }
            RebuildMemberActorsCache();
            PruneConnected();
            Recompute();
            return true;
        }

        /// <summary>A member dropped from the channel must not stay in the presence view.</summary>
        private static void PruneConnected()
        {
            if (Connected.Count == 0)
            {
                return;
            }
            Connected.RemoveWhere(actor => !Members.Contains(actor));
        }

        internal static void SetLocalMembership(bool isMember)
        {
            localIsMember = isMember;
            Recompute();
        }

        internal static void SetScope(PrivateVoiceScope scope)
        {
            // Ignored while inactive, so a scope arriving after a clear does not revive stale
            // state.
            if (Active)
            {
                Scope = scope;
            }
        }

        internal static void SetLimitEndsAt(float endsAt)
        {
            if (Active)
            {
                LimitEndsAt = endsAt > 0f ? endsAt : 0f;
            }
        }

        /// <summary>Whole-seconds channel limit from decimal digits; anything else is "none".</summary>
        internal static int ParseLimitSeconds(string arg)
        {
            // Nine digits at most keeps value at or below 999,999,999, within int, so the loop
            // cannot overflow; "120" gives 120 and "12a" gives 0.
            if (string.IsNullOrEmpty(arg) || arg.Length > 9)
            {
                return 0;
            }
            int value = 0;
            foreach (char c in arg)
            {
                // A sign or whitespace makes the limit "none" instead of throwing.
                if (c < '0' || c > '9')
                {
                    return 0;
                }
                value = value * 10 + (c - '0');
            }
            return value;
        }

        internal static string ScopeToken(PrivateVoiceScope scope)
        {
            switch (scope)
            {
                case PrivateVoiceScope.Team:
                    return ScopeTeamToken;
                case PrivateVoiceScope.HostOneOnOne:
                    return ScopeHostOneOnOneToken;
                case PrivateVoiceScope.ModeratorPair:
                    return ScopeModeratorPairToken;
                case PrivateVoiceScope.Group:
                    return ScopeGroupToken;
                default:
                    return string.Empty;
            }
        }

        internal static PrivateVoiceScope ParseScope(string token)
        {
            switch (token)
            {
                case ScopeTeamToken:
                    return PrivateVoiceScope.Team;
                case ScopeHostOneOnOneToken:
                    return PrivateVoiceScope.HostOneOnOne;
                case ScopeModeratorPairToken:
                    return PrivateVoiceScope.ModeratorPair;
                case ScopeGroupToken:
                    return PrivateVoiceScope.Group;
                default:
                    return PrivateVoiceScope.Unknown;
            }
        }

        internal static PrivateVoiceCloseReason ParseCloseReason(string token)
        {
            switch (token)
            {
                case CloseReasonLimitToken:
                    return PrivateVoiceCloseReason.Limit;
                case CloseReasonHostToken:
                    return PrivateVoiceCloseReason.Host;
                case CloseReasonHangUpToken:
                    return PrivateVoiceCloseReason.HangUp;
                case CloseReasonLeftToken:
                    return PrivateVoiceCloseReason.Left;
                case CloseReasonRemovedToken:
                    return PrivateVoiceCloseReason.Removed;
                default:
                    return PrivateVoiceCloseReason.None;
            }
        }

        internal static void Clear()
        {
            Active = false;
            Scope = PrivateVoiceScope.Unknown;
            LimitEndsAt = 0f;
            RoomName = string.Empty;
            Epoch = 0;
            Members.Clear();
            Connected.Clear();
            ConnectedKnown = false;
            memberActorsCache = System.Array.Empty<int>();
            Recompute();
        }

        private static void Recompute()
        {
            // Kept as a stored flag, updated by every state change, instead of computed on read.
            LocalActive = Active && localIsMember;
        }
    }
}
