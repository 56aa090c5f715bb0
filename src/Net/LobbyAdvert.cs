/*
 * Reads and validates the server-list advertisement that hosts running this mod put on their
 * Photon rooms, and holds helpers both sides share. LobbyAdvert.Capture folds each room-list
 * update into two name-keyed maps, the advertised version and a display colour, which IsAdvertised
 * and ColorOf answer from. LobbyAdvertCore owns the two property keys, checks every value read
 * from a room, lifts dark colours for legibility, edits the lobby-listed key list for the writer
 * side, and offers a stable partition that moves matching list entries first.
 */
namespace SharePermissions.Net
{
    using System;
    using System.Collections.Generic;
    using Core;
    using ExitGames.Client.Photon;
    using Photon.Pun;
    using Photon.Realtime;
    using UI;
    using UnityEngine;

    /// <summary>
    /// The reader side of the server-list advertisement: which rooms in the room list
    /// carry this mod's advert, and the name colour each one advertises.
    /// </summary>
    internal static class LobbyAdvert
    {
        /// <summary>Room name -> advertised mod version.</summary>
        internal static readonly Dictionary<string, string> Seen =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Room name -&gt; the advertised colour after LiftForDarkRow; a room may be in Seen with
        /// no entry here when its colour is missing or malformed.
        /// </summary>
        private static readonly Dictionary<string, Color> NameColorByRoom = new Dictionary<string, Color>(StringComparer.Ordinal);
        internal static void Capture(List<RoomInfo> rooms)
        {
            // An update carries only the rooms that changed: the others keep what earlier updates said.
            if (rooms == null) return;
            foreach (RoomInfo r in rooms)
            {
                if (r == null || string.IsNullOrEmpty(r.Name)) continue;
                // Both maps drop the room first, so a room that closed, filled, left the list or
                // lost its advert keeps no stale entry.
                Seen.Remove(r.Name);
                NameColorByRoom.Remove(r.Name);
                // Only open, non-full rooms that carry a valid advert are recorded.
                if (r.RemovedFromList || !r.IsOpen || r.PlayerCount >= r.MaxPlayers || r.CustomProperties == null) continue;
                if (!r.CustomProperties.TryGetValue(LobbyAdvertCore.Key, out object raw)
                    || !LobbyAdvertCore.TryParseVersion(raw, out string version)) continue;
                Seen[r.Name] = version;
                // The version alone qualifies a room; the colour is optional.
                if (r.CustomProperties.TryGetValue(LobbyAdvertCore.ColorKey, out object rawColor)
                    && LobbyAdvertCore.TryParseColorHex(rawColor, out int rgb))
                    NameColorByRoom[r.Name] = FromRgb(LobbyAdvertCore.LiftForDarkRow(rgb));
            }
        }

        internal static bool IsAdvertised(string roomName)
            => roomName != null && Seen.ContainsKey(roomName);
        internal static Color? ColorOf(string roomName)
            => roomName != null && NameColorByRoom.TryGetValue(roomName, out Color rgb) ? rgb : (Color?)null;
        /// <summary>
        /// Unpacks 0xRRGGBB into a Unity Color with alpha 1. Example: 0xFF8000 gives (1, 0.502, 0).
        /// </summary>
        private static Color FromRgb(int rgb)
            => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
    }
    /// <summary>
    /// Pure helpers with no Unity or Photon state; LobbyAdvert and LobbyAdvertHost both use its
    /// keys and checks.
    /// </summary>
    internal static class LobbyAdvertCore
    {
        /// <summary>The room property that carries the advertising mod's version.</summary>
        internal const string Key = "spmod";

        /// <summary>The room property that carries the advertised name colour, as hex.</summary>
        internal const string ColorKey = "spcol";

        /// <summary>The advertised colour when no valid one is configured.</summary>
        internal const string DefaultColorHex = "66b2ff";

        /// <summary>The longest version text accepted from an advertisement.</summary>
        internal const int MaxVersionLength = 24;

        /// <summary>
        /// Accepts a trimmed version of letters, digits, '.', '-' and '+' whose part before any
        /// '-' or '+' parses as a Version; the cleaned text is returned as written.
        /// </summary>
        internal static bool TryParseVersion(object raw, out string version)
        {
            version = "";
            string s = raw as string;
            if (s == null) return false;
            string trimmed = s.Trim();
            // The length cap applies after trimming; empty or over-long text fails before any
            // character check.
            if (trimmed.Length == 0 || trimmed.Length > MaxVersionLength) return false;
            foreach (char c in trimmed)
            {
                if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '+') return false;
            }
            // Only the part before a prerelease or build suffix has to parse as a Version.
            int cut = trimmed.IndexOfAny(new[] { '-', '+' });
            string core = cut >= 0 ? trimmed.Substring(0, cut) : trimmed;
            if (!Version.TryParse(core, out _)) return false;
            version = trimmed; // the ORIGINAL (cleaned) spelling, never the parsed Version.ToString()
            return true;
        }

        /// <summary>Parses exactly six hex digits, with an optional leading '#'.</summary>
        internal static bool TryParseColorHex(object raw, out int rgb)
        {
            rgb = 0;
            string s = raw as string;
            if (s == null) return false;
            // A leading '#' is skipped; exactly six characters must remain, so #abc or seven
            // digits fail.
            int i = s.Length > 0 && s[0] == '#' ? 1 : 0;
            if (s.Length - i != 6) return false;
            int value = 0;
            for (int k = i; k < s.Length; k++)
            {
                int d = HexDigit(s[k]);
                if (d < 0) return false;
                // Each digit shifts in four bits. Example: FF8000 builds 0xFF8000.
                value = (value << 4) | d;
            }
            rgb = value;
            return true;
        }

        // ASCII hex digits only.
        private static int HexDigit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>Canonical spelling of an RGB value for the wire and for persistence: lowercase hex, no '#'.</summary>
        internal static string ToColorHex(int rgb) => (rgb & 0xFFFFFF).ToString("x6");
        /// <summary>The lowest luminance an advertised name colour is shown with.</summary>
        internal const double MinNameLuma = 0.45;
        /// <summary>Mixes a colour darker than MinNameLuma toward white until it reaches it.</summary>
        internal static int LiftForDarkRow(int rgb)
        {
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            // The weights 299, 587 and 114 sum to 1000, so dividing by 255000 gives 0 for black
            // and 1 for white.
            double luma = (299 * r + 587 * g + 114 * b) / 255000d;
            if (luma >= MinNameLuma) return rgb & 0xFFFFFF;
            // Mixing toward white by t raises luma linearly to luma + (1 - luma) * t, which equals
            // MinNameLuma. Example: black has luma 0, so t is 0.45 and each channel becomes
            // round(114.75) = 115, giving 0x737373.
            double t = (MinNameLuma - luma) / (1d - luma);
            int Mix(int c) => (int)System.Math.Round(c + (255 - c) * t, MidpointRounding.AwayFromZero);
            return (Mix(r) << 16) | (Mix(g) << 8) | Mix(b);
        }
        /// <summary>
        /// The lobby-listed property names with both advert keys added; the same array when
        /// nothing is missing.
        /// </summary>
        internal static string[] WithAdvertKeys(string[] listed)
        {
            // Returning the same array when nothing is missing lets the caller skip a write with a
            // reference check.
            bool hasMod = Array.IndexOf(listed, Key) >= 0;
            bool hasColor = Array.IndexOf(listed, ColorKey) >= 0;
            if (hasMod && hasColor) return listed;
            var next = new List<string>(listed.Length + 2);
            next.AddRange(listed);
            if (!hasMod) next.Add(Key);
            if (!hasColor) next.Add(ColorKey);
            return next.ToArray();
        }

        /// <summary>
        /// The lobby-listed property names with both advert keys removed; the same array when
        /// neither is there.
        /// </summary>
        internal static string[] WithoutAdvertKeys(string[] listed)
        {
            bool hasMod = Array.IndexOf(listed, Key) >= 0;
            bool hasColor = Array.IndexOf(listed, ColorKey) >= 0;
            if (!hasMod && !hasColor) return listed;
            // Every occurrence of either key is removed, duplicates included.
            var next = new List<string>(listed.Length);
            foreach (string key in listed)
                if (key != Key && key != ColorKey) next.Add(key);
            return next.ToArray();
        }

        /// <summary>
        /// Stable reorder of <paramref name="list"/> so elements accepted by
        /// <paramref name="isFirst"/> precede the rest, each group keeping its relative order.
        /// Returns whether the sequence changed.
        /// </summary>
        internal static bool StablePartition<T>(List<T> list, Func<T, bool> isFirst)
        {
            // Fewer than two items cannot change order.
            if (list == null || list.Count < 2) return false;
            int n = list.Count;
            var first = new bool[n];
            int firsts = 0;
            for (int i = 0; i < n; i++)
            {
                // isFirst is called exactly once per item, and these flags drive both copy passes.
                first[i] = isFirst(list[i]);
                if (first[i]) firsts++;
            }
            if (firsts == 0 || firsts == n) return false; // nothing flagged, or nothing to move
            var next = new T[n];
            int w = 0;
            for (int i = 0; i < n; i++)
                if (first[i]) next[w++] = list[i];
            for (int i = 0; i < n; i++)
                if (!first[i]) next[w++] = list[i];
            // Already in this order: nothing to write back.
            var comparer = EqualityComparer<T>.Default;
            bool changed = false;
            for (int i = 0; i < n; i++)
                if (!comparer.Equals(list[i], next[i])) { changed = true; break; }
            if (!changed) return false;
            for (int i = 0; i < n; i++) list[i] = next[i];
            return true;
        }
    }
}
