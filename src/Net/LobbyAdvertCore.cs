using System;
using System.Collections.Generic;

namespace SharePermissions.Net
{
    // Server-list advert: the host lists spmod (its mod version) and spcol (the name-shade
    // color, "RRGGBB" lowercase hex, no '#') among the room's lobby-listed properties.
    // Lobbies without spcol fall back to the mod's default blue.
    internal static class LobbyAdvertCore
    {
        internal const string Key = "spmod";
        internal const string ColorKey = "spcol";
        internal const string DefaultColorHex = "66b2ff";   // the mod's original tell-blue
        internal const double MinNameLuma = 0.45;            // readability floor on dark rows
        internal const int MaxVersionLength = 24;

        // Untrusted input: must look like a mod version, not arbitrary text. A prerelease
        // or build suffix is kept only when the numeric part leads.
        internal static bool TryParseVersion(object raw, out string version)
        {
            version = "";
            // A non-string value, including null, is rejected without throwing.
            if (!(raw is string text)) return false;
            string v = text.Trim();
            // Empty after trimming, or longer than 24 characters, is rejected before any parsing.
            if (v.Length == 0 || v.Length > MaxVersionLength) return false;
            foreach (char c in v)
            {
                if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '+') return false;
            }

            // The numeric part runs up to the first '-' or '+', so "1.2.3-beta+7" is checked as
            // "1.2.3".
            int suffix = v.IndexOfAny(new[] { '-', '+' });
            string numeric = suffix >= 0 ? v.Substring(0, suffix) : v;
            // Version.TryParse needs two to four numeric components, so a bare "2" or a leading
            // suffix such as "-x" fails.
            if (!Version.TryParse(numeric, out _)) return false;

            version = v;
            return true;
        }

        // Untrusted input: exactly "RRGGBB" or "#RRGGBB".
        internal static bool TryParseColorHex(object raw, out int rgb)
        {
            rgb = 0;
            if (!(raw is string text)) return false;
            // An optional leading '#' is skipped; the digit count is then checked without it.
            int start = text.Length > 0 && text[0] == '#' ? 1 : 0;
            if (text.Length - start != 6) return false;

            int value = 0;
            for (int i = start; i < text.Length; i++)
            {
                int digit = HexDigit(text[i]);
                if (digit < 0) return false;
                // Each digit shifts in four bits, so "66b2ff" builds 0x66B2FF; six digits never
                // exceed 24 bits.
                value = (value << 4) | digit;
            }

            rgb = value;
            return true;
        }

        private static int HexDigit(char c)
        {
            // char.IsDigit would also accept other Unicode digits, so explicit ranges are used.
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        // Six lowercase hex, the wire/storage vocabulary; masks to 24 bits.
        internal static string ToColorHex(int rgb) => (rgb & 0xFFFFFF).ToString("x6");

        // Names read on a dark row: lift a color toward white until the standard luma clears
        // the readability floor. Colors already light enough pass through unchanged.
        internal static int LiftForDarkRow(int rgb)
        {
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            // Rec. 601 weights scaled to 0..1; pure blue 0x0000FF gives 0.114.
            double luma = (299.0 * r + 587.0 * g + 114.0 * b) / 255000.0;
            // The early return is masked to 24 bits, matching the lifted result, which always
            // stays within 0..255 per channel.
            if (luma >= MinNameLuma) return rgb & 0xFFFFFF;

            // Fraction of the way toward white that brings luma up to the floor, since mixing with
            // white moves luma linearly. For luma 0.114, t = 0.336/0.886 ≈ 0.379, so blue becomes
            // about 0x6161FF.
            double t = (MinNameLuma - luma) / (1.0 - luma);
            int Mix(int channel) => (int)Math.Round(channel + (255 - channel) * t,
                                                    MidpointRounding.AwayFromZero);
            return (Mix(r) << 16) | (Mix(g) << 8) | Mix(b);
        }

        // ----- Discovery keys in the room's listed-properties set -----------------------

        // Idempotent: returns the input array unchanged when both keys are already listed,
        // otherwise a new array with the keys appended.
        internal static string[] WithAdvertKeys(string[] listed)
        {
            bool hasVersion = Array.IndexOf(listed, Key) >= 0;
            bool hasColor = Array.IndexOf(listed, ColorKey) >= 0;
            // Returning the same array lets callers use ReferenceEquals to skip a needless lobby
            // update.
            if (hasVersion && hasColor) return listed;

            var result = new List<string>(listed.Length + 2);
            result.AddRange(listed);
            if (!hasVersion) result.Add(Key);
            if (!hasColor) result.Add(ColorKey);
            return result.ToArray();
        }

        // Idempotent: returns the input unchanged when neither key is listed; used when
        // advertising is turned off and the room must stop being listed.
        internal static string[] WithoutAdvertKeys(string[] listed)
        {
            // Same reference on a no-op, which Apply relies on.
            if (Array.IndexOf(listed, Key) < 0 && Array.IndexOf(listed, ColorKey) < 0) return listed;

            var result = new List<string>(listed.Length);
            foreach (var entry in listed)
            {
                if (entry != Key && entry != ColorKey) result.Add(entry);
            }

            return result.ToArray();
        }

        // Moves the entries matching isFirst ahead of the rest, keeping relative order within
        // each group. Returns true only when the list actually changed.
        internal static bool StablePartition<T>(List<T> list, Func<T, bool> isFirst)
        {
            // Null, empty or single-item lists can never change.
            if (list == null || list.Count < 2) return false;

            int count = list.Count;
            var firstFlags = new bool[count];
            int firstCount = 0;
            for (int i = 0; i < count; i++)
            {
                // The predicate is called once per item; later passes reuse the cached flags.
                firstFlags[i] = isFirst(list[i]);
                if (firstFlags[i]) firstCount++;
            }

            // All flagged or none flagged keeps the original order.
            if (firstCount == 0 || firstCount == count) return false;

            // Build the stable rearrangement: flagged entries first, then the rest.
            var arranged = new T[count];
            int writeIndex = 0;
            for (int i = 0; i < count; i++)
            {
                if (firstFlags[i]) arranged[writeIndex++] = list[i];
            }

            for (int i = 0; i < count; i++)
            {
                if (!firstFlags[i]) arranged[writeIndex++] = list[i];
            }

            // Detect whether any element is actually out of place before swapping, so the
            // caller can tell a genuine change from a no-op.
            var comparer = EqualityComparer<T>.Default;
            bool moved = false;
            for (int i = 0; i < count; i++)
            {
                if (!comparer.Equals(list[i], arranged[i])) { moved = true; break; }
            }

            // The list is left untouched when the flagged items already lead.
            if (!moved) return false;

            for (int i = 0; i < count; i++) list[i] = arranged[i];
            return true;
        }
    }
}
