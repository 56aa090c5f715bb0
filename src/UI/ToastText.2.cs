/*
 * Turns a moderation-history sentence, already stripped, into a toast line in the chosen language.
 * Compose switches on the kind string, matches the sentence against HistoryPatterns regexes to
 * pull out name, id, actor, verb and sender, and fills a translated template through Tr. The meta
 * string supplies extra fields read with MetaValue: ban type and duration, the caps delta and the
 * reason. ColorKind works from the same three inputs and tests several of the same sentence
 * prefixes to pick a color category. When no branch matches, the sentence is returned as given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.UI;

// Renders a stripped moderation sentence in the active language. It uses the shared
// HistoryPatterns regexes to pick out names, ids and verbs. An unrecognized sentence is
// returned unchanged.
internal static class ToastText {
    internal static string Compose(string strippedSentence, string meta, string kind, Language lang) {
        // A null sentence becomes "" so callers never receive null.
        if (string.IsNullOrEmpty(strippedSentence)) return strippedSentence ?? "";
        string s = strippedSentence;
        string name;
        string sid;
        string verb;
        string actor;
        // Each case returns as soon as its pattern fits; a failed match breaks out to the final
        // return of the unchanged sentence, as does any kind not listed.
        switch (kind) {
            case "kick": {
                if (TryTarget(s, out name, out sid, out verb)) {
                    // Placeholders are {0} name, {1} id, {2} sender; the sender form is chosen
                    // only when RequestSender finds one.
                    string by = RequestSender(s, verb, lang);
                    return by != null
                        ? Tr("Kicked by {2}: {0} ({1})", lang, name, sid, by)
                        : Tr("Kicked: {0} ({1})", lang, name, sid);
                }
                break;
            }
            case "ban": {
                if (TryTarget(s, out name, out sid, out verb)) {
                    string by = RequestSender(s, verb, lang);
                    // With both sender and length, length is {2} and sender {3}, so the four
                    // templates do not share index order.
                    string length = BanLength(meta, lang);
                    if (by == null) {
                        return length != null
                            ? Tr("Banned ({2}): {0} ({1})", lang, name, sid, length)
                            : Tr("Banned: {0} ({1})", lang, name, sid);
                    }
                    return length != null
                        ? Tr("Banned ({2}) by {3}: {0} ({1})", lang, name, sid, length, by)
                        : Tr("Banned by {2}: {0} ({1})", lang, name, sid, by);
                }
                break;
            }
            case "ghostkick": {
                if (TryGhost(s, out name, out actor)) {
                    // Ghost toasts show the actor group where target toasts show the id.
                    string by = TailSender(s, lang);
                    return by != null
                        ? Tr("Ghost kicked by {2}: {0} (actor {1})", lang, name, actor, by)
                        : Tr("Ghost kicked: {0} (actor {1})", lang, name, actor);
                }
                break;
            }
            case "ghostban": {
                if (TryGhost(s, out name, out actor)) {
                    string by = TailSender(s, lang);
                    string length = BanLength(meta, lang);
                    if (by == null) {
                        return length != null
                            ? Tr("Ghost banned ({2}): {0} (actor {1})", lang, name, actor, length)
                            : Tr("Ghost banned: {0} (actor {1})", lang, name, actor);
                    }
                    return length != null
                        ? Tr("Ghost banned ({2}) by {3}: {0} (actor {1})", lang, name, actor, length, by)
                        : Tr("Ghost banned by {2}: {0} (actor {1})", lang, name, actor, by);
                }
                break;
            }
            case "flood": {
                var m = HistoryPatterns.FloodPattern.Match(s);
                if (m.Success)
                    return Tr("RPC flood - auto-kicked: {0}", lang, m.Groups["name"].Value.Trim());
                break;
            }
            case "grant": {
                if (TryTarget(s, out name, out sid, out verb)) {
                    // An empty verb plus this prefix separates a permission change from a plain
                    // grant; if the Caps delta is missing or malformed, DeltaText gives null and
                    // the shorter template is used.
                    if (verb.Length == 0 && s.StartsWith("Moderator permissions changed:", System.StringComparison.Ordinal)) {
                        string delta = DeltaText(HistoryPatterns.MetaValue(meta, "Caps"), lang);
                        return delta != null
                            ? Tr("Permissions changed for {0} ({1}): {2}", lang, name, sid, delta)
                            : Tr("Permissions changed for {0} ({1})", lang, name, sid);
                    }
                    return Tr("Moderator access granted: {0} ({1})", lang, name, sid);
                }
                break;
            }
            case "revoke": {
                if (TryTarget(s, out name, out sid, out verb)) {
                    // Three outcomes in order: verb "revoked from" means moderator access removed,
                    // meta Reason "expired" means the ban timed out, anything else is a lifted
                    // ban.
                    if (verb == "revoked from")
                        return Tr("Moderator access revoked: {0} ({1})", lang, name, sid);
                    if (HistoryPatterns.MetaValue(meta, "Reason") == "expired")
                        return Tr("Ban ran out: {0} ({1})", lang, name, sid);
                    string by = TailSender(s, lang);
                    return by != null
                        ? Tr("Ban lifted by {2}: {0} ({1})", lang, name, sid, by)
                        : Tr("Ban lifted: {0} ({1})", lang, name, sid);
                }
                // Reached only when no target pattern matched the sentence.
                var tokenM = HistoryPatterns.TokenRevokedPattern.Match(s);
                if (tokenM.Success)
                    return Tr("Unnamed moderator access revoked ({0})", lang, tokenM.Groups["prefix"].Value);
                break;
            }
            case "start": {
                // Patterns are tried in order: begun, cancel by a player, generic cancel, then
                // request.
                if (HistoryPatterns.CountdownBegunPattern.Match(s) is var beganM && beganM.Success)
                    return Tr("Countdown started: {0}", lang, FormatDuration(beganM.Groups["dur"].Value, lang));
                if (HistoryPatterns.CountdownCancelByPlayerPattern.Match(s) is var cancelP && cancelP.Success)
                    return Tr("Countdown cancelled - initiator: {0}", lang,
                        $"{cancelP.Groups["name"].Value.Trim()} ({cancelP.Groups["sid"].Value})");
                // The else-if below belongs to this if, so a request line is only tried when the
                // generic cancel pattern fails; a cancel line with neither a "who" group nor the
                // joining reason falls through unchanged.
                if (HistoryPatterns.CountdownCancelPattern.Match(s) is var cancelM && cancelM.Success) {
                    if (cancelM.Groups["who"].Success) {
                        string who = cancelM.Groups["who"].Value;
                        // "host" in any letter case is replaced by the localized word; other
                        // initiators pass through as written.
                        string whoText = string.Equals(who, "host", System.StringComparison.OrdinalIgnoreCase)
                            ? Tr("Host", lang) : who;
                        return Tr("Countdown cancelled - initiator: {0}", lang, whoText);
                    }
                    if (cancelM.Groups["reason"].Value == "a player is joining")
                        return Tr("Countdown cancelled: a player is joining", lang);
                }
                else if (HistoryPatterns.ByPattern.Match(s) is var byM && byM.Success)
                    return Tr("Start game requested by {0} ({1})", lang,
                        byM.Groups["name"].Value.Trim(), byM.Groups["sid"].Value);
                break;
            }
            case "lobby": {
                if (HistoryPatterns.ByPattern.Match(s) is var byM && byM.Success)
                    return Tr("Return to lobby requested by {0} ({1})", lang,
                        byM.Groups["name"].Value.Trim(), byM.Groups["sid"].Value);
                break;
            }
            case "info": {
                // Fixed sentences are translated whole, while the prefixed ones below keep their
                // subject from GuardSubject.
                switch (s) {
                    case "Private voice channel opened by host":
                        return Tr("Private voice channel opened by host", lang);
                    case "Private voice channel closed by host":
                        return Tr("Private voice channel closed by host", lang);
                    case "Private voice channel key rotated by host":
                        return Tr("Private voice channel key rotated by host", lang);
                }
                if (s.StartsWith("Host takeover blocked:", System.StringComparison.Ordinal))
                    return Tr("Host takeover blocked: {0}", lang, HistoryPatterns.GuardSubject(s));
                if (s.StartsWith("Host takeover banned:", System.StringComparison.Ordinal))
                    return Tr("Host takeover banned: {0}", lang, HistoryPatterns.GuardSubject(s));
                if (s.StartsWith("Voice blocked:", System.StringComparison.Ordinal))
                    return Tr("Voice blocked: {0}", lang, HistoryPatterns.GuardSubject(s));
                if (s.StartsWith("Join refused:", System.StringComparison.Ordinal))
                    return Tr("Join refused: {0}", lang, HistoryPatterns.GuardSubject(s));
                if (s.StartsWith("Steam ID mismatch:", System.StringComparison.Ordinal))
                    return Tr("Steam ID mismatch: {0}", lang, HistoryPatterns.GuardSubject(s));
                break;
            }
        }
        // Unrecognized or unmatched sentences reach here unchanged.
        return s;
    }

    // Color category, which may differ from the kind. A lifted ban shows as "grant". A
    // permission change made only of removals shows as "revoke". Some info lines take the
    // ban, kick or revoke color.
    internal static string ColorKind(string strippedSentence, string meta, string kind) {
        // An empty sentence keeps its kind, since none of the prefix tests could match.
        if (string.IsNullOrEmpty(strippedSentence)) return kind;
        if (kind == "revoke" && strippedSentence.StartsWith("Ban lifted:", System.StringComparison.Ordinal))
            return "grant";
        // A delta made only of removals is colored as a revoke even though its kind is grant.
        if (kind == "grant"
            && strippedSentence.StartsWith("Moderator permissions changed:", System.StringComparison.Ordinal)
            && Players.ModeratorCapsText.DeltaOnlyRemoves(HistoryPatterns.MetaValue(meta, "Caps")))
            return "revoke";
        if (kind == "info") {
            // This prefix covers both the "blocked" and "banned" takeover sentences.
            if (strippedSentence.StartsWith("Host takeover", System.StringComparison.Ordinal)) return "ban";
            if (strippedSentence.StartsWith("Join refused:", System.StringComparison.Ordinal)) return "kick";
            if (strippedSentence.StartsWith("Voice blocked:", System.StringComparison.Ordinal)
                || strippedSentence.StartsWith("Steam ID mismatch:", System.StringComparison.Ordinal))
                return "revoke";
        }
        return kind;
    }

    /// <summary>
    /// Only these three English durations are known; any other yields null, which makes BanLength
    /// null and drops the length from the ban toast.
    /// </summary>
    internal static string DurationWord(string english, Language lang) => english switch {
        "1 day" => Tr("1 day", lang),
        "7 days" => Tr("7 days", lang),
        "30 days" => Tr("30 days", lang),
        _ => null,
    };

    // Length of a persistent ban. It is the localized duration, or "permanent" when no duration
    // is given. Other bans have no length.
    static string BanLength(string meta, Language lang) {
        // Only a meta Ban value of "Persistent" yields a length; a persistent ban with no Duration
        // field reads as permanent.
        if (HistoryPatterns.MetaValue(meta, "Ban") != "Persistent") return null;
        string duration = HistoryPatterns.MetaValue(meta, "Duration");
        return duration != null ? DurationWord(duration, lang) : Tr("permanent", lang);
    }

    // The change line, for example "+X, -Y", with each permission word localized.
    // It returns null for an empty delta or for a token that is not a known permission.
    static string DeltaText(string delta, Language lang) {
        // Tokens are split on commas and trimmed, so " +A,-B" gives "+A" and "-B".
        if (string.IsNullOrWhiteSpace(delta)) return null;
        var tokens = new List<string>();
        foreach (string raw in delta.Split(',')) {
            string t = raw.Trim();
            // Each token needs a sign and at least one character after it; one bad token, such as
            // a lone "+", rejects the whole delta.
            if (t.Length < 2 || (t[0] != '+' && t[0] != '-')) return null;
            string body = t[1..];
            if (!ModeratorCapsText.IsWord(body)) return null;
            // The sign char and the localized word concatenate into one string token.
            tokens.Add(t[0] + CapsLine.PermissionWord(body, lang));
        }
        return string.Join(", ", tokens);
    }

    // Only request verbs (Kick/Ban/Banning) carry a sender.
    static string RequestSender(string body, string verb, Language lang) {
        // Any other verb, including the empty verb from a grant, yields no sender.
        if (verb != "Kick" && verb != "Ban" && verb != "Banning") return null;
        return Sender(body, lang);
    }

    // A sentence ending in "by host" has no separate sender.
    static string TailSender(string body, Language lang) =>
        body.TrimEnd().EndsWith("by host", System.StringComparison.Ordinal) ? null : Sender(body, lang);

    /// <summary>
    /// Returns null when no ByPattern match exists or the captured name is blank.
    /// </summary>
    static string Sender(string body, Language lang) {
        var m = HistoryPatterns.ByPattern.Match(body);
        if (!m.Success) return null;
        string who = m.Groups["name"].Value.Trim();
        if (who.Length == 0) return null;
        // A host sender, named in English or in the active language, gets its id appended, e.g.
        // "Host (123)"; other senders show the name alone.
        bool isHost = string.Equals(who, "host", System.StringComparison.OrdinalIgnoreCase)
                      || string.Equals(who, Tr("Host", lang), System.StringComparison.OrdinalIgnoreCase);
        return isHost ? $"{who} ({m.Groups["sid"].Value})" : who;
    }

    // "<n>s" -> localized "<n> s"; any other shape is returned unchanged.
    static string FormatDuration(string dur, Language lang) {
        // "30s" becomes the localized "{0} s" with 30; "s", "1m" and "-5s" are returned unchanged
        // because the length, suffix or digit checks fail.
        if (dur.Length > 1 && dur[^1] == 's') {
            string number = dur[..^1];
            bool digits = number.Length > 0;
            foreach (char ch in number) {
                if (!char.IsDigit(ch)) {
                    digits = false;
                    break;
                }
            }
            if (digits)
                return Tr("{0} s", lang, number);
        }
        return dur;
    }

    // Tries the target patterns tier by tier; the first match wins.
    static bool TryTarget(string body, out string name, out string sid, out string verb) {
        // Earlier tiers take precedence, so a sentence matching patterns in two tiers uses the
        // first tier's groups.
        foreach (var tier in HistoryPatterns.TargetPatternTiers) {
            foreach (var p in tier) {
                var m = p.Match(body);
                if (m.Success) {
                    name = m.Groups["name"].Value.Trim();
                    sid = m.Groups["sid"].Value;
                    // The verb is "" when the matching pattern has no verb group or it did not
                    // take part in the match.
                    verb = m.Groups["verb"].Success ? m.Groups["verb"].Value : "";
                    return true;
                }
            }
        }
        // Out values are set to empty on failure so callers never read unassigned or null strings.
        name = "";
        sid = "";
        verb = "";
        return false;
    }

    static bool TryGhost(string body, out string name, out string actor) {
        // The strict ghost pattern is tried first and the looser one only when it fails.
        var m = HistoryPatterns.GhostPatternStrict.Match(body);
        if (!m.Success) m = HistoryPatterns.GhostPattern.Match(body);
        if (m.Success) {
            name = m.Groups["name"].Value.Trim();
            actor = m.Groups["actor"].Value;
            return true;
        }
        name = "";
        actor = "";
        return false;
    }

    /// <summary>
    /// No formatting here, so braces in the looked-up text stay literal.
    /// </summary>
    static string Tr(string key, Language lang)
        => LocTable.Lookup(key, lang);

    // A translation with a bad format string falls back to its unformatted text.
    static string Tr(string key, Language lang, params object[] args) {
        string primary = LocTable.Lookup(key, lang);
        try {
            // Invariant culture keeps number formatting the same in every locale; a template
            // asking for more arguments than given throws and the raw template is returned
            // instead.
            return string.Format(CultureInfo.InvariantCulture, primary, args);
        } catch (FormatException) {
            return primary;
        }
    }
}
