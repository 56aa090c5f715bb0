using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SharePermissions.Players
{
    // Scope of a private call.
    internal enum PrivateVoiceScope
    {
        Unknown,
        Team,
        HostOneOnOne,
        ModeratorPair,
        Group
    }

    // Why a call ended.
    internal enum PrivateVoiceCloseReason
    {
        None,
        Limit,
        Host,
        HangUp,
        Left,
        Removed
    }

    // The private call a client is currently in, as announced by its host.
    //
    // The room name is a random token, compared case-sensitively and
    // validated against a strict pattern before every use.
    internal static class PrivateVoiceChannel
    {
        internal const string ScopeTeamToken = "team";
        internal const string ScopeHostOneOnOneToken = "1on1";
        internal const string ScopeModeratorPairToken = "pair";
        internal const string ScopeGroupToken = "group";
        internal const string CloseReasonLimitToken = "limit";
        internal const string CloseReasonHostToken = "host";
        internal const string CloseReasonHangUpToken = "hangup";
        internal const string CloseReasonLeftToken = "left";
        internal const string CloseReasonRemovedToken = "removed";

        static readonly Regex RoomNamePattern = new Regex(
            @"\Aspv1_[0-9a-f]{32}\z", RegexOptions.Compiled);

        internal static string GenerateRoomName()
        {
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            // A 5-character prefix plus 16 bytes at two hex digits each gives 5 + 32 = 37, the
            // shape RoomNamePattern requires.
            var sb = new StringBuilder(37);
            sb.Append("spv1_");
            foreach (var b in bytes)
            {
                // "x2" gives lowercase digits, which the pattern's [0-9a-f] needs.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        // 24-bit code over the room secret: short enough to read in a voice
        // menu, enough for comparing rooms by eye. Ordinary evidence, not an
        // authentication value.
        internal static string Fingerprint(string roomName)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                // Same 6-character width as a real code.
                return "------";
            }

            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("spv-fp:" + roomName));
                // The first 3 hash bytes as 6 lowercase hex digits: bytes 0x0a, 0xff, 0x03 give
                // "0aff03". The "spv-fp:" prefix keeps the code from being a plain hash of the
                // room name.
                return string.Format("{0:x2}{1:x2}{2:x2}", hash[0], hash[1], hash[2]);
            }
        }

        internal static bool ConnectedKnown { get; private set; } = false;

        internal static bool IsMemberOffline(int actorNumber)
        {
            // Without ConnectedKnown, the empty Connected set before any report would show every
            // member offline.
            return Active
                && ConnectedKnown
                && Members.Contains(actorNumber)
                && !Connected.Contains(actorNumber);
        }

        internal static bool Active { get; private set; } = false;

        internal static PrivateVoiceScope Scope { get; private set; } = PrivateVoiceScope.Unknown;

        internal static int Epoch { get; private set; } = 0;

        internal static string RoomName { get; private set; } = string.Empty;

        // True while a call is active and this client is a member of it.
        internal static bool LocalActive { get; private set; } = false;

        // Moment the call's time allowance runs out, or 0 if none.
        internal static float LimitEndsAt { get; private set; } = 0f;

        static readonly HashSet<int> Members = new HashSet<int>();
        static readonly HashSet<int> Connected = new HashSet<int>();
        static bool localIsMember = false;
        static int[] memberActorsCache = Array.Empty<int>();

        internal static bool IsMemberActor(int actorNumber)
        {
            return Members.Contains(actorNumber);
        }

        // True only during a HostOneOnOne or ModeratorPair call in which
        // both of these two distinct actors are members.
        internal static bool IsOneOnOneWith(int local, int other)
        {
            return Active
                && (Scope == PrivateVoiceScope.HostOneOnOne
                    || Scope == PrivateVoiceScope.ModeratorPair)
                && IsMemberActor(local)
                && IsMemberActor(other)
                && local != other;
        }

        // True for either two-player call, or for membership of both actors
        // in the private Group room.
        internal static bool IsInCallWith(int local, int other)
        {
            return IsOneOnOneWith(local, other)
                || (Active
                    && Scope == PrivateVoiceScope.Group
                    && IsMemberActor(local)
                    && IsMemberActor(other)
                    && local != other);
        }

        // Actors currently in the room, for the roster display. Cached with
        // the membership change rather than copied out of the HashSet every
        // frame - the menu queries these while open.
        internal static int[] MemberActors()
        {
            return memberActorsCache;
        }

        static void RebuildMemberActorsCache()
        {
            // A new array each time, so an array a caller already holds never changes under it.
            var snapshot = new int[Members.Count];
            Members.CopyTo(snapshot);
            memberActorsCache = snapshot;
        }

        internal static bool IsValidRoomName([NotNullWhen(true)] string name)
        {
            if (name == null)
            {
                return false;
            }

            return RoomNamePattern.IsMatch(name);
        }

        // Sets the locally-known membership from the host's own state.
        internal static void SetHost(bool active, string roomName, int epoch, int[] actors)
        {
            // An inactive flag, an invalid room name or a negative epoch ends the call instead of
            // being half-applied.
            if (!active || !IsValidRoomName(roomName) || epoch < 0)
            {
                Clear();
                return;
            }
            Active = true;
            // Every accepted manifest resets scope and time allowance to none. SetScope and
            // SetLimitEndsAt must therefore follow it, and both do nothing while no call is
            // active.
            Scope = PrivateVoiceScope.Unknown;
            LimitEndsAt = 0f;
            RoomName = roomName;
            Epoch = epoch;
            Members.Clear();
            // Non-positive actors are dropped here one by one, while ApplyWire rejects the whole
            // manifest over one.
            foreach (var a in actors)
            {
                if (a > 0)
                {
                    Members.Add(a);
                }
            }
            RebuildMemberActorsCache();
            // Membership is replaced before pruning, so connections are checked against the new
            // members.
            PruneConnected();
            Recompute();
        }

        internal static bool ApplyWire(string activeArg, string roomArg, string epochArg, string actorsCsv)
        {
            // Any malformed field clears the current call instead of keeping the previous one.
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

            var actors = new List<int>();
            foreach (var part in (actorsCsv ?? string.Empty).Split(','))
            {
                // Empty parts are skipped, so "3,5," and "3,,5" both give 3 and 5. A list with no
                // numbers at all is rejected below.
                if (part.Length == 0)
                {
                    continue;
                }
                if (!int.TryParse(part, out int a) || a <= 0)
                {
                    Clear();
                    return false;
                }
                actors.Add(a);
            }

            if (actors.Count == 0)
            {
                // An active call with no members is meaningless.
                Clear();
                return false;
            }

            Active = true;
            Scope = PrivateVoiceScope.Unknown;
            LimitEndsAt = 0f;
            RoomName = roomArg;
            Epoch = epoch;
            Members.Clear();
            foreach (var a in actors)
            {
                Members.Add(a);
            }
            RebuildMemberActorsCache();
            PruneConnected();
            Recompute();
            return true;
        }

        // Forget connections for actors no longer in the accepted membership,
        // so a stale member that never reported offline cannot stay connected.
        static void PruneConnected()
        {
            if (Connected.Count == 0)
            {
                return;
            }
            Connected.RemoveWhere(a => !Members.Contains(a));
        }

        // Local membership can arrive before the host manifest is applied;
        // it is kept and combined with the manifest afterwards.
        internal static void SetLocalMembership(bool isMember)
        {
            localIsMember = isMember;
            Recompute();
        }

        internal static void SetScope(PrivateVoiceScope scope)
        {
            if (Active)
            {
                Scope = scope;
            }
        }

        internal static void SetLimitEndsAt(float endsAt)
        {
            if (Active)
            {
                // Zero, negative and NaN all store 0, meaning no allowance.
                LimitEndsAt = endsAt > 0f ? endsAt : 0f;
            }
        }

        // Strict decimal (no sign, space or hex prefix); any non-ASCII-digit
        // character is rejected. A malformed, empty or overlong value
        // returns 0, which every consumer reads as "no allowance".
        internal static int ParseLimitSeconds(string arg)
        {
            if (string.IsNullOrEmpty(arg) || arg.Length > 9)
            {
                // 9 decimal digits still fit in int; anything longer is
                // rejected before the loop rather than overflowing.
                return 0;
            }

            int acc = 0;
            for (int i = 0; i < arg.Length; i++)
            {
                var c = arg[i];
                if (c < '0' || c > '9')
                {
                    return 0;
                }
                // "90" gives 90, while "+90", " 90" and "0x5A" give 0. The largest accepted value,
                // 999,999,999, stays below int.MaxValue (2,147,483,647).
                acc = acc * 10 + (c - '0');
            }
            return acc;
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
            // Matching is exact and case-sensitive. An unknown token gives Unknown, which
            // ScopeToken maps back to an empty string.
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
            // Unrecognised tokens, null included, give None.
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
            // Also forgets whether connections were ever reported, so IsMemberOffline stays false
            // until the next report.
            ConnectedKnown = false;
            memberActorsCache = Array.Empty<int>();
            Recompute();
        }

        internal static void SetConnected(int[] actors)
        {
            Connected.Clear();
            // null means "not known", not "nobody connected".
            ConnectedKnown = actors != null;
            if (actors == null)
            {
                return;
            }
            foreach (var a in actors)
            {
                // Actors outside Members are ignored, so connections reported before the manifest
                // that adds them are dropped.
                if (Members.Contains(a))
                {
                    Connected.Add(a);
                }
            }
        }

        static void Recompute()
        {
            // A member who is not connected right now keeps their seat;
            // only local membership gates it.
            LocalActive = Active && localIsMember;
        }
    }
}
