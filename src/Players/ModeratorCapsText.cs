using System;
using System.Collections.Generic;
using System.Globalization;

namespace SharePermissions.Players
{
    // Capabilities travel as one byte of hex, and as words wherever a human reads
    // them.
    internal static class ModeratorCapsText
    {
        // In display order: what every surface names a moderator's tools in.
        internal static readonly (ModeratorCaps Cap, string Word)[] Words =
        {
            (ModeratorCaps.Kick, "Kick"),
            (ModeratorCaps.Ban, "Ban"),
            (ModeratorCaps.PersistentBan, "Persistent ban"),
            (ModeratorCaps.AdminMenu, "Admin Menu"),
            (ModeratorCaps.Notes, "Notes"),
            (ModeratorCaps.RunControl, "Run control"),
            (ModeratorCaps.Voice1on1, "1-on-1 voice"),
            (ModeratorCaps.ReviveHeal, "Revive & heal")
        };

        internal static string Format(ModeratorCaps caps)
        {
            // Only the low byte travels, in lowercase hex without padding: Kick|Ban might format
            // as "3".
            return ((int)caps & 0xFF).ToString("x");
        }

        internal static ModeratorCaps Parse(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return ModeratorCaps.LegacyAll;
            }

            // Hex only, under the invariant culture.
            if (!int.TryParse(hex.Trim(), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out int raw))
            {
                // Unreadable falls back to the full legacy set.
                return ModeratorCaps.LegacyAll;
            }

            // Bits above the low byte are dropped, so a longer hex value still yields one byte of
            // caps.
            return (ModeratorCaps)(raw & 0xFF);
        }

        // Reads a whole capability set as a human would say it; "nothing" when
        // no cap is set.
        internal static string Describe(ModeratorCaps caps)
        {
            var words = new List<string>(Words.Length);
            foreach ((ModeratorCaps cap, string word) in Words)
            {
                // Any overlap counts, so a word shows when its cap shares a bit with caps.
                if ((caps & cap) != 0)
                {
                    words.Add(word);
                }
            }
            return words.Count == 0 ? "nothing" : string.Join(", ", words);
        }

        // What a change adds ("+") and what it drops ("-").
        internal static string Delta(ModeratorCaps before, ModeratorCaps after)
        {
            var words = new List<string>(Words.Length * 2);
            foreach ((ModeratorCaps cap, string word) in Words)
            {
                // All additions are listed before all removals, each in Words order.
                if ((after & cap) != 0 && (before & cap) == 0)
                {
                    words.Add("+" + word);
                }
            }
            foreach ((ModeratorCaps cap, string word) in Words)
            {
                if ((after & cap) == 0 && (before & cap) != 0)
                {
                    words.Add("-" + word);
                }
            }
            return string.Join(", ", words);
        }

        // A delta that only takes words away.
        internal static bool DeltaOnlyRemoves(string delta)
        {
            if (string.IsNullOrWhiteSpace(delta))
            {
                return false;
            }
            foreach (string part in delta.Split(','))
            {
                string item = part.Trim();
                // An empty item, as from a trailing comma, makes the delta not removal-only.
                if (item.Length == 0 || item[0] != '-')
                {
                    return false;
                }
            }
            return true;
        }

        // Whether a word is one this build names.
        internal static bool IsWord(string word)
        {
            foreach ((_, string name) in Words)
            {
                if (string.Equals(name, word, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        // The cap that gates a kick behaviour type.
        internal static ModeratorCaps ForKickType(string type)
        {
            return type switch
            {
                "kick" => ModeratorCaps.Kick,
                "ban" => ModeratorCaps.Ban,
                // "pban" and anything unknown need the persistent ban cap.
                _ => ModeratorCaps.PersistentBan
            };
        }

        // The sender-side twin of ForKickType.
        internal static string KickTypeFor(bool ban, bool persistent)
        {
            // persistent wins over ban, so (false, true) still gives "pban".
            return !persistent ? (ban ? "ban" : "kick") : "pban";
        }

        internal static ModeratorCaps CapForKick(bool ban, bool persistent)
        {
            if (!persistent)
            {
                return ban ? ModeratorCaps.Ban : ModeratorCaps.Kick;
            }
            return ModeratorCaps.PersistentBan;
        }
    }
}
