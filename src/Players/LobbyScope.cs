using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Realtime;
using SharePermissions.Net;

namespace SharePermissions.Players
{
    /// <summary>
    /// Static lobby state for one client: the role (Own, StandIn or OwnerBack), the received lobby
    /// copy while standing in, and the carried ban markers kept once the owner is back.
    /// </summary>
    internal static class LobbyScope
    {
        internal static LobbyRole Role { get; private set; } = LobbyRole.Own;

        internal static event Action RoleChanged;
        internal static event Action Changed;
        /// <summary>The ban *set* changed (edit, expiry clear) - as opposed to role
        /// or protection state.</summary>
        internal static event Action BansChanged;

        private static LobbyCopy copy;

        internal static bool IsStandIn => Role == LobbyRole.StandIn;
        internal static bool IsOwnerBack => Role == LobbyRole.OwnerBack;

        /// <summary>Set only while standing in, otherwise null.</summary>
        internal static LobbyCopy Copy => IsStandIn ? copy : null;

        internal static string OwnerSteamId => IsStandIn && copy != null ? copy.OwnerSteamId : "";
        internal static string OwnerName => IsStandIn && copy != null ? copy.OwnerName : "";

        /// <summary>
        /// The host actor of the room being vacated, whose slot this client holds
        /// (0 when not standing in). Its binding may be stale and is resolved per
        /// ID through <see cref="FindOwnerActor"/>.
        /// </summary>
        internal static int OldHostActor { get; private set; }

        internal static void BeginStandIn(LobbyCopy lobby, int oldHostActor)
        {
            overlay.Clear();
            ownerGranted.Clear();
            copy = lobby;
            OldHostActor = oldHostActor;
            // The role flips only after the copy and old host actor are stored, so RoleChanged
            // subscribers can already read them.
            Role = LobbyRole.StandIn;
            RoleChanged?.Invoke();
            // Announce the ban set separately from the flags, so a subscriber of either
            // can react without re-deriving the other.
            BansChanged?.Invoke();
            Changed?.Invoke();
        }

        /// <param name="carried">Kept markers. Must already have excluded every
        /// SteamID known to be the room owner.</param>
        /// <param name="ownListHas">Whether a SteamID is in our own ban list, whose
        /// verdict for that ID wins over any carried marker.</param>
        internal static void BeginOwnerBack(IEnumerable<LobbyBan> carried, Func<ulong, bool> ownListHas)
        {
            // The copy and seat grants are dropped, and the overlay is rebuilt from scratch rather
            // than merged.
            copy = null;
            OldHostActor = 0;
            overlay.Clear();
            ownerGranted.Clear();
            foreach (LobbyBan b in carried)
            {
                // A zero ID is never kept, and our own list's verdict wins over a carried marker.
                // When two markers share an ID, the later one stays.
                if (b.SteamId != 0 && !ownListHas(b.SteamId))
                    overlay[b.SteamId] = b;
            }
            // Unlike BeginStandIn, no Changed event is raised here.
            Role = LobbyRole.OwnerBack;
            RoleChanged?.Invoke();
            BansChanged?.Invoke();
        }

        /// <summary>The world vanished (ClearInitializedState / leaving the service):
        /// a lobby ban must not survive to act on whatever connects next.</summary>
        internal static void Clear()
        {
            // Both flags are read before the reset below, which would otherwise erase what they
            // test.
            bool wasSomething = Role != LobbyRole.Own;
            bool bansMayChange = wasSomething || overlay.Count > 0;
            copy = null;
            OldHostActor = 0;
            overlay.Clear();
            ownerGranted.Clear();
            Role = LobbyRole.Own;
            // A Clear while already in Own with no overlay raises nothing, so repeated calls stay
            // silent.
            if (wasSomething)
                RoleChanged?.Invoke();
            if (bansMayChange)
                BansChanged?.Invoke();
            if (wasSomething)
                Changed?.Invoke();
        }

        // --------------------- the carried collection ---------------------

        /// <summary>The active carried collection. While standing in it is the
        /// received lobby copy; once OwnerBack it is the overlay markers kept from
        /// the old lobby. Null in Own (an ordinary ban call falls through to the
        /// legacy adapter there).</summary>
        private static Dictionary<ulong, LobbyBan> Active =>
            IsStandIn && copy != null ? copy.Bans :
            IsOwnerBack ? overlay : null;

        /// <summary>
        /// A snapshot list, so a caller may unban while iterating it. In Own it is always empty.
        /// </summary>
        internal static IReadOnlyCollection<LobbyBan> Bans =>
            Active != null ? (IReadOnlyCollection<LobbyBan>)Active.Values.ToList()
                : new List<LobbyBan>();

        internal static int OverlayCount => overlay.Count;

        /// <summary>Whether this ban was recorded from a lobby we stood in for
        /// rather than made by our own adapter - for the unban / reason-edit paths,
        /// which must not reach the legacy file for an ID that lives only in the
        /// overlay.</summary>
        internal static bool IsOverlayBan(ulong id) => IsOwnerBack && overlay.ContainsKey(id);

        internal static bool IsBanned(ulong id) => Active != null && Active.ContainsKey(id);

        /// <summary>Edits an existing entry or adds one. Refused - so the caller
        /// falls through to the legacy adapter - when we are not standing in, the
        /// ban is the room owner's own SteamID, or we never received a copy.</summary>
        internal static bool TryBan(LobbyBan ban)
        {
            // Adding works only while standing in. In OwnerBack the overlay can be edited or
            // shrunk but never gains an entry.
            if (!IsStandIn || copy == null) return false;
            if (ban.SteamId == 0) return false;

            // Banning the owner is refused at apply time as a second line after the
            // sender check.
            if (SteamIdText.TryParse(copy.OwnerSteamId, out ulong owner) && owner == ban.SteamId)
                return false;

            // An existing entry for the ID is replaced whole, creation time included.
            copy.Bans[ban.SteamId] = ban;
            BansChanged?.Invoke();
            return true;
        }

        internal static bool TryUnban(ulong id)
        {
            // In Own, Active is null, so this returns false and the caller takes the ordinary
            // unban path.
            if (Active == null || !Active.Remove(id)) return false;
            BansChanged?.Invoke();
            return true;
        }

        /// <summary>Rewrites the end time of a carried entry in place. Refused for an
        /// ID we hold no entry for, and for Own - where the ordinary ban path already
        /// rewrote its own line.</summary>
        internal static bool SetBanEnds(ulong id, long endsTicks)
        {
            if (Active == null || !Active.TryGetValue(id, out LobbyBan ban)) return false;
            Active[id] = ban.WithEnds(endsTicks);
            BansChanged?.Invoke();
            return true;
        }

        /// <summary>Rewrites the reason keyword, keeping the end time exactly.</summary>
        internal static bool SetBanReasonCode(ulong id, string code)
        {
            if (Active == null || !Active.TryGetValue(id, out LobbyBan ban)) return false;
            Active[id] = ban.WithReasonCode(code);
            BansChanged?.Invoke();
            return true;
        }

        /// <summary>The carried entry's creation instant, or 0 when we hold no entry
        /// for the ID. It lets a caller take over a temporary ban's clock without
        /// making it appear to have been banned again just now.</summary>
        internal static long CreatedTicksOf(ulong id)
        {
            return Active != null && Active.TryGetValue(id, out LobbyBan ban)
                ? ban.CreatedTicks : 0L;
        }

        /// <summary>Entries whose end time has passed. Removal is the caller's job.</summary>
        internal static List<LobbyBan> ExpiredBans(long nowUtcTicks)
        {
            // An end of 0 or below never expires here, and an end equal to now counts as expired.
            // With now at 1000, an entry ending at 1000 is returned and one ending at 1001 is not.
            return Active != null
                ? Active.Values.Where(b => b.EndsTicks > 0 && b.EndsTicks <= nowUtcTicks).ToList()
                : new List<LobbyBan>();
        }

        /// <summary>
        /// Adds or removes a protected ID in the lobby copy while standing in.
        /// Capped so a shared lobby cannot grow the list unboundedly. True only
        /// when an entry was added or removed.
        /// </summary>
        internal static bool SetProtected(string steamId, bool on, string name)
        {
            if (!IsStandIn || copy == null || !SteamIdText.IsWellFormed(steamId))
                return false;
            if (on)
            {
                bool had = copy.Protected.TryGetValue(steamId, out string oldName);
                // The cap of 64 counts only new IDs, so an existing one can still be renamed when
                // the list is full.
                if (!had && copy.Protected.Count >= LobbyCopyWire.MaxProtected)
                    return false;
                // A null name keeps the stored name, or stores an empty one for a new ID.
                copy.Protected[steamId] = name ?? (had ? oldName : "");
                // An existing entry changed only by its name is not announced.
                if (had)
                    return false;
            }
            else if (!copy.Protected.Remove(steamId))
                return false;
            Changed?.Invoke();
            return true;
        }

        /// <summary>Refreshes a carried protected entry's display name without
        /// changing the key. Only while standing in.</summary>
        internal static void NoteProtectedName(string steamId, string name)
        {
            if (!IsStandIn || copy == null || string.IsNullOrEmpty(name))
                return;
            // An ID not already protected is never added here, and an unchanged name raises
            // nothing.
            if (!copy.Protected.TryGetValue(steamId, out string old) || old == name)
                return;
            copy.Protected[steamId] = name;
            Changed?.Invoke();
        }

        /// <summary>
        /// Replaces the colour overrides of the lobby copy with the received list.
        /// Only while standing in.
        /// </summary>
        internal static void SetColorOverridesCsv(string csv)
        {
            if (!IsStandIn || copy == null) return;
            // The dictionaries are refilled in place rather than swapped, and Changed fires even
            // when the new list matches the old.
            Replace(copy.ColorOverrides, LobbyCopy.ParseOverridesCsv(csv, headMode: false));
            Changed?.Invoke();
        }

        /// <summary>Head-mask half of the same replacement. Colour and mask are
        /// independent axes.</summary>
        internal static void SetHeadOverridesCsv(string csv)
        {
            if (!IsStandIn || copy == null) return;
            Replace(copy.HeadOverrides, LobbyCopy.ParseOverridesCsv(csv, headMode: true));
            Changed?.Invoke();
        }

        private static void Replace(Dictionary<string, string> into, Dictionary<string, string> from)
        {
            into.Clear();
            foreach (var kv in from)
                into[kv.Key] = kv.Value;
        }

        // --------------------- owner resolution ---------------------

        /// <summary>
        /// Resolves the room owner's actor in the current room by SteamID. 0 when
        /// the owner is not seen; 0 with <paramref name="ambiguous"/> set when two
        /// different actors carry the same ID.
        /// </summary>
        internal static int FindOwnerActor(string ownerSteamId, IEnumerable<KeyValuePair<int, string>> actorUserIds,
            out bool ambiguous)
        {
            ambiguous = false;
            // An unreadable or zero owner ID returns 0 without setting ambiguous.
            if (!SteamIdText.TryParse(ownerSteamId, out ulong want) || want == 0)
                return 0;

            int found = 0;
            foreach (KeyValuePair<int, string> kv in actorUserIds)
            {
                if (SteamIdText.TryParse(kv.Value, out ulong id) && id == want)
                {
                    // The same actor listed twice is not ambiguous. A second, different actor
                    // stops the scan at once.
                    if (found != 0 && found != kv.Key)
                    {
                        ambiguous = true;
                        return 0;
                    }
                    found = kv.Key;
                }
            }
            return found;
        }

        /// <summary>
        /// Whether the given room seat has already received the owner grant while
        /// standing in. Cleared per seat by <see cref="ForgetActor"/>.
        /// </summary>
        internal static bool OwnerGrantedTo(int actor) => ownerGranted.Contains(actor);

        internal static void MarkOwnerGranted(int actor) => ownerGranted.Add(actor);

        internal static void ForgetActor(int actor) => ownerGranted.Remove(actor);
        /// <summary>
        /// Both collections are cleared in place on every role change and never replaced.
        /// </summary>
        private static readonly Dictionary<ulong, LobbyBan> overlay = new Dictionary<ulong, LobbyBan>();
        private static readonly HashSet<int> ownerGranted = new HashSet<int>();

        internal static string Status =>
            IsStandIn && copy != null
                ? "standing in for " + copy.OwnerSteamId + " (" + copy.Bans.Count.ToString(CultureInfo.InvariantCulture) + " bans, " + copy.Protected.Count.ToString(CultureInfo.InvariantCulture) + " protected, " + copy.ColorOverrides.Count.ToString(CultureInfo.InvariantCulture) + " colours, " + copy.HeadOverrides.Count.ToString(CultureInfo.InvariantCulture) + " heads, rules)"
            : IsOwnerBack
                ? "own, " + overlay.Count.ToString(CultureInfo.InvariantCulture) + " ban(s) from this lobby kept in memory"
            : "own";
    }
}
