using System;
using System.Text.RegularExpressions;

namespace SharePermissions.UI
{
    /// <summary>
    /// Regex library for parsing admin-action history entries back into named
    /// totals rows.
    /// </summary>
    internal static class HistoryPatterns
    {
        // Meta tail: the trailing "[Cause: ... | Type: ...]" block an audit entry may carry.
        internal static readonly Regex MetaTailPattern = new Regex(
            @"\s*\[(?<meta>[^\[\]]*)\]\s*$",
            RegexOptions.Compiled);

        /// <summary>Pull one labelled field ("Cause", "Type", …) from one pipe-separated meta block. Returns null if absent.</summary>
        internal static string? MetaValue(string? meta, string label)
        {
            if (string.IsNullOrEmpty(meta)) { return null; }
            // A value containing '|' is split across segments, and only its first piece is
            // returned.
            foreach (var seg in meta!.Split('|'))
            {
                var part = seg.Trim();
                int colon = part.IndexOf(':');
                // colon > 0 skips segments with no label, such as ":x" or text without a colon;
                // label comparison is case-sensitive.
                if (colon > 0 && string.Equals(part.Substring(0, colon).Trim(), label, StringComparison.Ordinal))
                {
                    // Everything after the first colon is the value, so a value may itself contain
                    // colons.
                    return part.Substring(colon + 1).Trim();
                }
            }
            return null;
        }

        /// <summary>Extract one field from an entry's trailing "[Cause: … | Type: …]" block. Returns null if absent.</summary>
        internal static string? MetaValueOf(string? entry, string label)
        {
            // A null entry is matched as empty and so yields null rather than throwing.
            var m = MetaTailPattern.Match(entry ?? "");
            if (!m.Success) { return null; }
            return MetaValue(m.Groups["meta"].Value, label);
        }

        /// <summary>Subject of a stripped sentence: drop the leading "ts: " chip, then cut at the FIRST of " claims " or " (".</summary>
        internal static string GuardSubject(string strippedSentence)
        {
            // Only the first ": " is dropped, so a subject that itself holds ": " after the chip
            // keeps the remainder intact.
            int colon = strippedSentence.IndexOf(": ", StringComparison.Ordinal);
            string body = colon >= 0 ? strippedSentence.Substring(colon + 2) : strippedSentence;
            int cut = body.IndexOf(" (", StringComparison.Ordinal);
            int claim = body.IndexOf(" claims ", StringComparison.Ordinal);
            // A " claims " that comes before the first " (" wins the cut, so the subject never
            // runs on into the claim text; otherwise the earliest " (" cuts it.
            if (claim >= 0 && (cut < 0 || claim < cut)) { cut = claim; }
            return (cut >= 0 ? body.Substring(0, cut) : body).Trim();
        }

        /// <summary>Event verb of a stripped entry: body after "ts] ", cut at the first ':' or '(' — never truncate on spaces ("Kick/ban protection granted (admin.kb) by", "Moderator permissions changed: X (sid)", "Private 1-on-1 voice channel …").</summary>
        private static readonly char[] KindCutChars = { ':', '(' };

        internal static string EventKind(string strippedEntry)
        {
            int tsEnd = strippedEntry.IndexOf("] ", StringComparison.Ordinal);
            string afterTs = tsEnd >= 0 ? strippedEntry.Substring(tsEnd + 2) : strippedEntry;
            // Cutting at ':' or '(' rather than at spaces keeps multi-word verbs whole, so
            // "Moderator permissions changed: X (sid)" yields "Moderator permissions changed".
            int cut = afterTs.IndexOfAny(KindCutChars);
            return (cut >= 0 ? afterTs.Substring(0, cut) : afterTs).Trim();
        }

        // Strict target shapes: the whole entry must end in its expected actor clause.
        internal static readonly Regex[] StrictTargetPatterns = new Regex[]
        {
            new Regex(@"^(?<verb>Kick|Ban|Banning) request\s+(?<name>.*)\s*\((?<sid>[^()]+?)\)\s*(?=from player:)", RegexOptions.Compiled),
            new Regex(@"^Player (?<verb>kicked|banned):\s*(?<name>.*)\s*\((?<sid>[^()]+?)\)\s*(?=by host\s*$)", RegexOptions.Compiled),
            new Regex(@"^Moderator (?<verb>granted to|revoked from)\s+(?<name>.*)\s*\((?<sid>[^()]+?)\)\s*(?=by host\s*$)", RegexOptions.Compiled),
            new Regex(@"^Moderator permissions changed:\s*(?<name>.*)\s*\((?<sid>[^()]+?)\)\s*(?=by host\s*$)", RegexOptions.Compiled),
            new Regex(@"^Moderator access length changed:\s*(?<name>.*)\s*\((?<sid>[^()]+?)\)\s*(?=by host\s*$)", RegexOptions.Compiled),
            new Regex(@"^Global voice (?<verb>mute|unmute):\s*(?<name>.*)\s*\((?<sid>[^()]+?)\)\s*(?=by\b)", RegexOptions.Compiled),
            new Regex(@"^Ban lifted:\s*(?<name>.*)\s*\((?<sid>[^()]+?)\)\s*(?=(?:by host|by:\s*.*\([^()]*\))\s*$)", RegexOptions.Compiled),
            new Regex(@"^Kick/ban protection (?:granted|removed):\s*(?<name>.*)\s*\((?<sid>[^()]+?)\)\s*(?=by host\s*$)", RegexOptions.Compiled),
        };

        // Lenient target shapes: first "(sid)" after a lazily matched name.
        internal static readonly Regex[] TargetPatterns = new Regex[]
        {
            new Regex(@"^(?<verb>Kick|Ban|Banning) request\s+(?<name>.*?)\s*\((?<sid>[^()]+?)\)", RegexOptions.Compiled),
            new Regex(@"^Player (?<verb>kicked|banned):\s*(?<name>.*?)\s*\((?<sid>[^()]+?)\)", RegexOptions.Compiled),
            new Regex(@"^Moderator (?<verb>granted to|revoked from)\s+(?<name>.*?)\s*\((?<sid>[^()]+?)\)", RegexOptions.Compiled),
            new Regex(@"^Moderator permissions changed:\s*(?<name>.*?)\s*\((?<sid>[^()]+?)\)", RegexOptions.Compiled),
            new Regex(@"^Moderator access length changed:\s*(?<name>.*?)\s*\((?<sid>[^()]+?)\)", RegexOptions.Compiled),
            new Regex(@"^Global voice (?<verb>mute|unmute):\s*(?<name>.*?)\s*\((?<sid>[^()]+?)\)", RegexOptions.Compiled),
            new Regex(@"^Ban lifted:\s*(?<name>.*?)\s*\((?<sid>[^()]+?)\)", RegexOptions.Compiled),
            new Regex(@"^Kick/ban protection (?:granted|removed):\s*(?<name>.*?)\s*\((?<sid>[^()]+?)\)", RegexOptions.Compiled),
        };

        // Strict tier first, lenient tier as fallback.
        internal static readonly Regex[][] TargetPatternTiers = new Regex[][] { StrictTargetPatterns, TargetPatterns };

        /// <summary>
        /// The reason is whatever sits between the closing parenthesis and " - auto-kicked"; the
        /// name is greedy, so it takes in any earlier "(actor" text.
        /// </summary>
        internal static readonly Regex FloodPattern = new Regex(
            @"^RPC flood:\s*(?<name>.*)\s*\(actor\s*(?<actor>-?\d+),\s*SteamID:\s*(?<sid>[^()]+?)\)\s*(?<reason>.*?)\s*-\s*auto-kicked$",
            RegexOptions.Compiled);
        /// <summary>
        /// The SteamID group is optional, so a ghost entry without one still matches and leaves
        /// "sid" unsuccessful.
        /// </summary>
        internal static readonly Regex GhostPatternStrict = new Regex(
            @"^Ghost player (?<verb>kicked|banned)\s*\(ActorNumber:\s*(?<actor>-?\d+),\s*Name:\s*(?<name>.*?)(?:,\s*SteamID:\s*(?<sid>[^()]+?))?\)\s*(?:by host|by:\s*.*\([^()]*\))\s*$",
            RegexOptions.Compiled);
        internal static readonly Regex GhostPattern = new Regex(
            @"^Ghost player (?<verb>kicked|banned)\s*\(ActorNumber:\s*(?<actor>-?\d+),\s*Name:\s*(?<name>.*?)(?:,\s*SteamID:\s*(?<sid>[^()]+?))?\)",
            RegexOptions.Compiled);
        /// <summary>
        /// AuditEvents.PossibleTeamkill: "Possible teamkill: Name (sid) - may have killed N player(s)". The
        /// name is greedy, so a name holding parentheses keeps them and the last "(sid)" is the id; the id
        /// may be empty.
        /// </summary>
        internal static readonly Regex PossibleTeamkillPattern = new Regex(
            @"^Possible teamkill:\s*(?<name>.*)\s*\((?<sid>[^()]*)\)\s*-\s*may have killed\s+(?<n>\d+)\s+players?",
            RegexOptions.Compiled);
        /// <summary>
        /// AuditEvents.PossibleLootLoss: "Possible loot loss: Name (sid) - $12,345 of valuables lost in a
        /// minute"; amount is the figure without the dollar sign, grouping commas kept.
        /// </summary>
        internal static readonly Regex PossibleLootLossPattern = new Regex(
            @"^Possible loot loss:\s*(?<name>.*)\s*\((?<sid>[^()]*)\)\s*-\s*\$(?<amount>[\d,]+) of valuables lost",
            RegexOptions.Compiled);
        /// <summary>
        /// Anchored at both ends, so any text after the closing parenthesis makes it fail.
        /// </summary>
        internal static readonly Regex CountdownBegunPattern = new Regex(
            @"^Run start countdown begun \((?<dur>[^()]+)\)$",
            RegexOptions.Compiled);
        internal static readonly Regex CountdownCancelPattern = new Regex(
            @"^Run start countdown cancelled(?: by (?<who>.+)| \((?<reason>[^()]+)\))$",
            RegexOptions.Compiled);
        /// <summary>
        /// This overlaps CountdownCancelPattern, whose "by (?&lt;who&gt;.+)" also matches these
        /// lines; try this one first to get the name and numeric sid split out.
        /// </summary>
        internal static readonly Regex CountdownCancelByPlayerPattern = new Regex(
            @"^Run start countdown cancelled by player:(?<name>.*)\((?<sid>\d+)\)$",
            RegexOptions.Compiled);
        internal static readonly Regex TokenRevokedPattern = new Regex(
            @"^Moderator token revoked \((?<prefix>[^()]+)\) by host$",
            RegexOptions.Compiled);
        // Acting player: the trailing "by name (sid)" / "from player: name (sid)" clause.
        internal static readonly Regex ByPattern = new Regex(
            @"^.*(?:\bby:?\s*|\bfrom player:\s*)(?<name>.*?)\s*\((?<sid>[^()]+)\)\s*$",
            RegexOptions.Compiled);
        /// <summary>
        /// The action is cut lazily at the first " from player:", so an action containing that
        /// phrase is truncated.
        /// </summary>
        internal static readonly Regex AdminMenuActionPattern = new Regex(
            @"^Admin menu action:\s*(?<action>.+?) from player:",
            RegexOptions.Compiled);
        /// <summary>
        /// Both names are greedy then backtracked, so a name containing " and " splits at the last
        /// occurrence.
        /// </summary>
        internal static readonly Regex Voice1on1BetweenPattern = new Regex(
            @"^Private 1-on-1 voice channel (?:opened|closed) between (?<a>.+) and (?<b>.+)$",
            RegexOptions.Compiled);
        /// <summary>
        /// A name containing " with " splits at the last occurrence.
        /// </summary>
        internal static readonly Regex Voice1on1RequestedPattern = new Regex(
            @"^Private 1-on-1 voice channel requested by (?<a>.+) with (?<b>.+)$",
            RegexOptions.Compiled);
        /// <summary>
        /// A name containing " accepted by " splits at the last occurrence.
        /// </summary>
        internal static readonly Regex Voice1on1JoinedPattern = new Regex(
            @"^Private 1-on-1 voice channel invitation from (?<a>.+) accepted by (?<b>.+)$",
            RegexOptions.Compiled);
    }
}
