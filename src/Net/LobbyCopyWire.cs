using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Players;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SharePermissions.Core;
using SharePermissions.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SharePermissions.Net
{
    /// <summary>
    /// The wire format of a lobby copy, and its rules. Tab-separated lines:
    ///   O {steamId} {name} -- the author
    ///   B {id} {name} {reason} {createdTicks} {endsTicks} {reasonCode}
    ///   X {id} {name} -- protected players
    ///   C {id} {#hex}, H {id} {style} -- the standing per-person recolours and heads
    ///   K {hostHex} {modHex} {hostHead} {modHead} -- the author's own choices
    ///   L {key} {value} -- the author's rule values
    /// </summary>
    internal static class LobbyCopyWire
    {
        /// <summary>
        /// The kinds TryAdd accepts; any other first field fails there as an unknown kind.
        /// </summary>
        internal static bool IsKind(string kind)
        {
            return kind == "O" || kind == "B" || kind == "X" || kind == "C"
                || kind == "H" || kind == "K" || kind == "L";
        }

        /// <summary>
        /// Caps are checked after each line is stored, so one entry over the cap fails the copy
        /// instead of being trimmed.
        /// </summary>
        internal const int MaxCarriedBans = 2000;
        internal const int MaxProtected = 64;
        internal const int MaxOverrides = 64;

        private static string Esc(string v) { return HandoverWire.Escape(v); }

        /// <summary>
        /// Invariant culture, so the text reads back through TryTicks on any machine.
        /// </summary>
        private static string Num(long v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        internal static List<string> Encode(LobbyCopy copy)
        {
            List<string> lines = new List<string>();
            // Each of O and K appears once; TryAdd refuses a second of either.
            lines.Add("O\t" + Esc(copy.OwnerSteamId) + "\t" + Esc(copy.OwnerName));
            lines.Add("K\t" + Esc(copy.HostColor) + "\t" + Esc(copy.ModeratorColor) + "\t"
                + Esc(copy.HostHead) + "\t" + Esc(copy.ModeratorHead));
            // Ban order on the wire is deterministic: identical copies
            // should be byte-identical.
            IEnumerable<LobbyBan> bans = copy.Bans.Values.OrderBy(b => b.SteamId);
            foreach (LobbyBan ban in bans)
                lines.Add("B\t" + ban.SteamId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + Esc(ban.Name) + "\t" + Esc(ban.Reason) + "\t" + Num(ban.CreatedTicks)
                    + "\t" + Num(ban.EndsTicks) + "\t" + Esc(ban.ReasonCode));
            // Ordinal sorting keeps the order the same under every culture.
            foreach (KeyValuePair<string, string> kv in copy.Protected.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                lines.Add("X\t" + Esc(kv.Key) + "\t" + Esc(kv.Value));

            // The standing per-person recolours & heads: who else to dress,
            // and how. Sorted alike for byte-identical copies.
            foreach (KeyValuePair<string, string> kv in copy.ColorOverrides.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                lines.Add("C\t" + Esc(kv.Key) + "\t" + Esc(kv.Value));
            foreach (KeyValuePair<string, string> kv in copy.HeadOverrides.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                lines.Add("H\t" + Esc(kv.Key) + "\t" + Esc(kv.Value));

            // The author's rule values. Keys the author doesn't know are not carried.
            foreach (string key in LobbyRulesCore.Keys)
            {
                string value;
                if (copy.Rules.TryGetValue(key, out value))
                    lines.Add("L\t" + Esc(key) + "\t" + Esc(value));
            }
            return lines;
        }

        /// <summary>
        /// Adds one wire line to the copy, which limits it on the way in.
        /// </summary>
        internal static bool TryAdd(LobbyCopy into, string[] fields, out string error)
        {
            error = "";
            switch (fields[0])
            {
                case "O":
                {
                    if (fields.Length != 3) return Fail("O needs 2 fields", out error);
                    // A second O is refused once an owner ID has been set.
                    if (into.OwnerSteamId.Length != 0) return Fail("duplicate O", out error);
                    string id, name;
                    if (!TryId(fields[1], out id) || !HandoverWire.TryUnescape(fields[2], out name))
                        return Fail("bad O field", out error);
                    into.OwnerSteamId = id;
                    into.OwnerName = name;
                    return true;
                }
                case "B":
                {
                    if (fields.Length != 7) return Fail("B needs 6 fields", out error);
                    string id, name, reason, code;
                    if (!TryId(fields[1], out id) || !HandoverWire.TryUnescape(fields[2], out name)
                        || !HandoverWire.TryUnescape(fields[3], out reason)
                        || !HandoverWire.TryUnescape(fields[6], out code))
                        return Fail("bad B field", out error);
                    long created, ends;
                    if (!TryTicks(fields[4], out created) || !TryTicks(fields[5], out ends))
                        return Fail("bad B time", out error);
                    // This cannot throw: TryId reprinted id from a parsed ulong.
                    ulong steamId = ulong.Parse(id, CultureInfo.InvariantCulture);
                    LobbyBan existing;
                    // A second ban for the same person: the newer one wins,
                    // and of two equally old ones the later line.
                    if (!into.Bans.TryGetValue(steamId, out existing) || created >= existing.CreatedTicks)
                        into.Bans[steamId] = new LobbyBan(steamId, name, reason, created, ends, code);
                    // The cap counts distinct people, because a repeated ID replaces its entry.
                    return into.Bans.Count <= MaxCarriedBans || Fail("too many bans", out error);
                }
                case "X":
                {
                    if (fields.Length != 3) return Fail("X needs 2 fields", out error);
                    string id, name;
                    if (!TryId(fields[1], out id) || !HandoverWire.TryUnescape(fields[2], out name))
                        return Fail("bad X field", out error);
                    // A later X for the same ID replaces the name.
                    into.Protected[id] = name;
                    return into.Protected.Count <= MaxProtected || Fail("too many protected players", out error);
                }

                case "C":
                {
                    if (fields.Length != 3) return Fail("C needs 2 fields", out error);
                    string id, hex;
                    if (!TryId(fields[1], out id) || !HandoverWire.TryUnescape(fields[2], out hex))
                        return Fail("bad C field", out error);
                    string cleaned = CleanColor(hex, false);  // an empty colour is not carried
                    if (cleaned == null) return Fail("bad colour", out error);
                    into.ColorOverrides[id] = cleaned;
                    return into.ColorOverrides.Count <= MaxOverrides || Fail("too many colour overrides", out error);
                }
                case "H":
                {
                    if (fields.Length != 3) return Fail("H needs 2 fields", out error);
                    string id, style;
                    if (!TryId(fields[1], out id) || !HandoverWire.TryUnescape(fields[2], out style))
                        return Fail("bad H field", out error);
                    string cleaned = CleanHead(style, true);  // "default" clears an override
                    if (cleaned == null) return Fail("unknown head", out error);
                    into.HeadOverrides[id] = cleaned;
                    return into.HeadOverrides.Count <= MaxOverrides || Fail("too many head overrides", out error);
                }
                case "K":
                {
                    if (fields.Length != 5) return Fail("K needs 4 fields", out error);
                    // HasLooks is the guard against a second K.
                    if (into.HasLooks) return Fail("duplicate K", out error);
                    string hostColor, modColor, hostHead, modHead;
                    if (!HandoverWire.TryUnescape(fields[1], out hostColor)
                        || !HandoverWire.TryUnescape(fields[2], out modColor)
                        || !HandoverWire.TryUnescape(fields[3], out hostHead)
                        || !HandoverWire.TryUnescape(fields[4], out modHead))
                        return Fail("bad K field", out error);
                    // Here colours may be empty, which C lines refuse. Heads are checked with
                    // allowDefault off.
                    string hc = CleanColor(hostColor, true), mc = CleanColor(modColor, true);
                    string hh = CleanHead(hostHead, false), mh = CleanHead(modHead, false);
                    if (hc == null || mc == null) return Fail("bad colour", out error);
                    if (hh == null || mh == null) return Fail("unknown head", out error);
                    into.HostColor = hc; into.ModeratorColor = mc;
                    into.HostHead = hh; into.ModeratorHead = mh;
                    into.HasLooks = true;
                    return true;
                }
                case "L":
                {
                    if (fields.Length != 3) return Fail("L needs 2 fields", out error);
                    string key, value;
                    if (!HandoverWire.TryUnescape(fields[1], out key)
                        || !HandoverWire.TryUnescape(fields[2], out value))
                        return Fail("bad L field", out error);
                    // A rule this build doesn't know is skipped, which keeps
                    // copies from newer builds loadable here.
                    if (!LobbyRulesCore.IsKnown(key)) return true;
                    string cleaned;
                    // A known rule with a refused value fails the whole copy, unlike an unknown
                    // rule.
                    if (!LobbyRulesCore.TryClean(key, value, out cleaned))
                        return Fail("bad value for rule " + key, out error);
                    into.Rules[key] = cleaned;
                    return true;
                }
                default:
                    return Fail("unknown kind", out error);
            }
        }

        /// <summary>An author must say who they are; without that line the
        /// copy is no use to a failing host.</summary>
        internal static bool Validate(LobbyCopy copy, out string error)
        {
            error = "";
            if (copy.OwnerSteamId.Length == 0) return Fail("missing O line", out error);
            if (!copy.HasLooks) return Fail("missing K line", out error);
            // A copy missing a rule would silently revert the host's value
            // to the default.
            foreach (string key in LobbyRulesCore.Keys)
                if (!copy.Rules.ContainsKey(key)) return Fail("missing rule " + key, out error);
            // Bans never apply to their own author.
            ulong selfId;
            // An owner ID that doesn't parse leaves the bans as they are.
            if (SteamIdText.TryParse(copy.OwnerSteamId, out selfId)) copy.Bans.Remove(selfId);
            return true;
        }

        /// <summary>The bans, one per person, newest first, cut to at most
        /// max; leftOut says how many were cut.</summary>
        internal static List<LobbyBan> Newest(IEnumerable<LobbyBan> bans, int max, out int leftOut)
        {
            Dictionary<ulong, LobbyBan> byId = new Dictionary<ulong, LobbyBan>();
            foreach (LobbyBan b in bans)
            {
                LobbyBan existing;
                // Strict '>' means that, of two equally old bans, the first seen stays. TryAdd
                // keeps the later line instead.
                if (!byId.TryGetValue(b.SteamId, out existing) || b.CreatedTicks > existing.CreatedTicks)
                    byId[b.SteamId] = b;
            }
            // Ordering by SteamId settles ties, so the cut is the same every time. For example, 5
            // bans with max 3 keep the 3 newest and give leftOut = 2.
            List<LobbyBan> kept = byId.Values.OrderByDescending(b => b.CreatedTicks)
                                             .ThenBy(b => b.SteamId).ToList();
            // A negative max counts as 0: everything is left out.
            if (max < 0) max = 0;
            leftOut = Math.Max(0, kept.Count - max);
            if (kept.Count > max) kept.RemoveRange(max, kept.Count - max);
            return kept;
        }

        private static bool Fail(string message, out string error) { error = message; return false; }

        private static bool TryId(string raw, out string id)
        {
            id = "";
            string text;
            ulong value;
            // Zero is refused. The key is the reprinted number, not the raw text.
            if (!HandoverWire.TryUnescape(raw, out text) || !SteamIdText.TryParse(text, out value) || value == 0)
                return false;
            id = value.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        private static bool TryTicks(string raw, out long ticks)
        {
            // NumberStyles.None takes digits only, with no sign, spaces or separators. Overflow
            // fails the parse.
            return long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out ticks) && ticks >= 0;
        }

        /// <summary>
        /// A wire colour, normalised; optionally an empty string, which
        /// clears. Anything else is refused.
        /// </summary>
        internal static string CleanColor(string raw, bool allowEmpty)
        {
            string hex;
            // null means refused; "" means clear, and only where allowEmpty permits it.
            if (!LobbyRulesCore.TryHexOrEmpty(raw, out hex)) return null;
            if (hex.Length == 0 && !allowEmpty) return null;
            return hex;
        }

        /// <summary>A wire head style, normalised:
        /// "default" -- which clears an override -- is allowed where asked.</summary>
        internal static string CleanHead(string raw, bool allowDefault)
        {
            // "default" is matched after normalising, so any form Normalize maps to it counts.
            string style = HeadStylesCore.Normalize(raw);
            if (allowDefault && style == "default") return style;
            if (!HeadStylesCore.IsKnown(style)) return null;
            return style;
        }
    }
}
