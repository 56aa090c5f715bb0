/*
 * Turns an English moderation advisory, already stripped of markup, back into the viewer's
 * language by matching it against the HistoryPatterns regexes for its kind. Compose switches on
 * the kind string, pulls the named groups (name, sid, verb, actor, duration) out of the first
 * pattern that matches, and feeds them to a localised template through Tr, which looks the key up
 * in LocTable and formats it. Details that are not in the sentence, such as the ban length, the
 * reason or the permission delta, are read from the meta string by key. ColorKind is independent
 * of Compose and only chooses the toast colour. A sentence that no branch recognises is always
 * returned unchanged.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.UI;

/// <summary>
/// Rebuilds a moderation advisory sentence in the viewer's language for the
/// toast. The chat never goes through this: the wire string there is left
/// exactly as written.
/// </summary>
internal static class ToastText
{
    /// <summary>
    /// The viewer's own sentence for one advisory, or the stripped sentence
    /// itself when it is not recognised.
    /// </summary>
    internal static string Compose(string strippedSentence, string meta, string kind, Language lang)
    {
        // Null comes back as an empty string and empty comes back as itself, so the regexes below
        // never see null.
        if (string.IsNullOrEmpty(strippedSentence)) return strippedSentence ?? "";
        string s = strippedSentence;

        switch (kind)
        {
            case "kick":
                // Only a Kick, Ban or Banning verb names a requester; any other verb falls back to
                // the template without "by".
                if (TryTarget(s, out var kName, out var kSid, out var kVerb))
                {
                    var sender = RequestSender(s, kVerb, lang);
                    if (sender != null) return Tr("Kicked by {2}: {0} ({1})", lang, kName, kSid, sender);
                    return Tr("Kicked: {0} ({1})", lang, kName, kSid);
                }
                break;
            case "ban":
                if (TryTarget(s, out var bName, out var bSid, out var verb))
                {
                    var banner = RequestSender(s, verb, lang);
                    // Null when the ban is not persistent or its duration has no preset word,
                    // which selects the shorter template with no bracketed length.
                    var length = BanLength(meta, lang);
                    if (banner == null)
                    {
                        if (length != null) return Tr("Banned ({2}): {0} ({1})", lang, bName, bSid, length);
                        return Tr("Banned: {0} ({1})", lang, bName, bSid);
                    }
                    // Length fills {2} and the banner fills {3} here, so the argument order
                    // differs from the banner-only template.
                    if (length != null) return Tr("Banned ({2}) by {3}: {0} ({1})", lang, bName, bSid, length, banner);
                    return Tr("Banned by {2}: {0} ({1})", lang, bName, bSid, banner);
                }
                break;
            case "ghostkick":
                // Ghost targets carry a Photon actor number instead of a Steam id, and the sender
                // is taken from the sentence tail.
                if (TryGhost(s, out var gName, out var gActor))
                {
                    var sender = TailSender(s, lang);
                    if (sender != null) return Tr("Ghost kicked by {2}: {0} (actor {1})", lang, gName, gActor, sender);
                    return Tr("Ghost kicked: {0} (actor {1})", lang, gName, gActor);
                }
                break;
            case "ghostban":
                if (TryGhost(s, out var gbName, out var gbActor))
                {
                    var banner = TailSender(s, lang);
                    var length = BanLength(meta, lang);
                    if (banner == null)
                    {
                        if (length != null) return Tr("Ghost banned ({2}): {0} (actor {1})", lang, gbName, gbActor, length);
                        return Tr("Ghost banned: {0} (actor {1})", lang, gbName, gbActor);
                    }
                    if (length != null) return Tr("Ghost banned ({2}) by {3}: {0} (actor {1})", lang, gbName, gbActor, length, banner);
                    return Tr("Ghost banned by {2}: {0} (actor {1})", lang, gbName, gbActor, banner);
                }
                break;
            case "flood":
                var fm = HistoryPatterns.FloodPattern.Match(s);
                // The captured name is trimmed so padding around it does not reach the toast.
                if (fm.Success) return Tr("RPC flood - auto-kicked: {0}", lang, fm.Groups["name"].Value.Trim());
                break;
            case "grant":
                if (TryTarget(s, out var grName, out var grSid, out var grVerb))
                {
                    // An empty verb together with this prefix marks a change of an existing
                    // moderator's capabilities rather than a new grant.
                    if (grVerb.Length == 0
                        && s.StartsWith("Moderator permissions changed:", StringComparison.Ordinal))
                    {
                        var shown = DeltaText(HistoryPatterns.MetaValue(meta, "Caps"), lang);
                        // When DeltaText gives null because Caps is missing, empty or malformed,
                        // the template without the list is used.
                        if (shown != null) return Tr("Permissions changed for {0} ({1}): {2}", lang, grName, grSid, shown);
                        return Tr("Permissions changed for {0} ({1})", lang, grName, grSid);
                    }
                    return Tr("Moderator access granted: {0} ({1})", lang, grName, grSid);
                }
                break;
            case "revoke":
                if (TryTarget(s, out var rvName, out var rvSid, out var rvVerb))
                {
                    // The verb "revoked from" marks a lost moderator role; every other target
                    // match under revoke is treated as a lifted ban.
                    if (string.Equals(rvVerb, "revoked from", StringComparison.Ordinal))
                        return Tr("Moderator access revoked: {0} ({1})", lang, rvName, rvSid);
                    // A Reason of exactly "expired" means the ban timed out, so no sender is
                    // looked for.
                    if (string.Equals(HistoryPatterns.MetaValue(meta, "Reason"), "expired", StringComparison.Ordinal))
                        return Tr("Ban ran out: {0} ({1})", lang, rvName, rvSid);
                    var sender = TailSender(s, lang);
                    if (sender != null) return Tr("Ban lifted by {2}: {0} ({1})", lang, rvName, rvSid, sender);
                    return Tr("Ban lifted: {0} ({1})", lang, rvName, rvSid);
                }
                // Tried only when no named target matched: an unnamed revocation identified by a
                // prefix.
                var ur = HistoryPatterns.TokenRevokedPattern.Match(s);
                if (ur.Success) return Tr("Unnamed moderator access revoked ({0})", lang, ur.Groups["prefix"].Value);
                break;
            case "start":
                // The patterns are tried in order: begun first, then a cancel naming a player with
                // a Steam id, then the generic cancel.
                var cb = HistoryPatterns.CountdownBegunPattern.Match(s);
                if (cb.Success) return Tr("Countdown started: {0}", lang, FormatDuration(cb.Groups["dur"].Value, lang));
                var cp = HistoryPatterns.CountdownCancelByPlayerPattern.Match(s);
                if (cp.Success) return Tr("Countdown cancelled - initiator: {0}", lang,
                    cp.Groups["name"].Value.Trim() + " (" + cp.Groups["sid"].Value + ")");
                var cnv = HistoryPatterns.CountdownCancelPattern.Match(s);
                if (cnv.Success)
                {
                    if (cnv.Groups["who"].Success)
                    {
                        var w = cnv.Groups["who"].Value;
                        // Only "host", in any case, is translated; any other initiator is shown as
                        // written.
                        var whoT = string.Equals(w, "host", StringComparison.OrdinalIgnoreCase)
                            ? Tr("Host", lang) : w;
                        return Tr("Countdown cancelled - initiator: {0}", lang, whoT);
                    }
                    var reason = cnv.Groups["reason"].Value;
                    // A cancel whose reason is neither an initiator nor this exact phrase falls
                    // through to the unchanged sentence.
                    if (string.Equals(reason, "a player is joining", StringComparison.Ordinal))
                        return Tr("Countdown cancelled: a player is joining", lang);
                }
                else
                {
                    // ByPattern is tried only when no cancel pattern matched, so a cancel sentence
                    // is never read as a start request.
                    var st = HistoryPatterns.ByPattern.Match(s);
                    if (st.Success) return Tr("Start game requested by {0} ({1})", lang,
                        st.Groups["name"].Value.Trim(), st.Groups["sid"].Value);
                }
                break;
            case "lobby":
                var ln = HistoryPatterns.ByPattern.Match(s);
                if (ln.Success) return Tr("Return to lobby requested by {0} ({1})", lang,
                    ln.Groups["name"].Value.Trim(), ln.Groups["sid"].Value);
                break;
            case "info":
                // These three sentences carry no variable part, so they are matched whole and used
                // as their own keys.
                switch (s)
                {
                    case "Private voice channel opened by host":
                        return Tr("Private voice channel opened by host", lang);
                    case "Private voice channel closed by host":
                        return Tr("Private voice channel closed by host", lang);
                    case "Private voice channel key rotated by host":
                        return Tr("Private voice channel key rotated by host", lang);
                }
                // Each guard verdict keeps its English prefix as the key and only the subject,
                // taken out by GuardSubject, is slotted in.
                if (s.StartsWith("Host takeover blocked:", StringComparison.Ordinal))
                    return Tr("Host takeover blocked: {0}", lang, HistoryPatterns.GuardSubject(s));
                if (s.StartsWith("Host takeover banned:", StringComparison.Ordinal))
                    return Tr("Host takeover banned: {0}", lang, HistoryPatterns.GuardSubject(s));
                if (s.StartsWith("Voice blocked:", StringComparison.Ordinal))
                    return Tr("Voice blocked: {0}", lang, HistoryPatterns.GuardSubject(s));
                if (s.StartsWith("Join refused:", StringComparison.Ordinal))
                    return Tr("Join refused: {0}", lang, HistoryPatterns.GuardSubject(s));
                if (s.StartsWith("Banned player refused:", StringComparison.Ordinal))
                    return Tr("Banned player refused: {0}", lang, HistoryPatterns.GuardSubject(s));
                if (s.StartsWith("Steam ID mismatch:", StringComparison.Ordinal))
                    return Tr("Steam ID mismatch: {0}", lang, HistoryPatterns.GuardSubject(s));
                break;
        }
        // Nothing matched: the sentence is shown exactly as it arrived.
        return s;
    }

    /// <summary>
    /// The kind whose colour the toast should be drawn in, reclassifying a
    /// sentence whose effect differs from its authority-side kind:
    /// <list type="bullet">
    /// <item><description>A lifted ban is drawn as a grant.</description></item>
    /// <item><description>A permission change that only removes
    /// capabilities is drawn as a revoke.</description></item>
    /// <item><description>Host guard verdicts in <c>info</c> are drawn as
    /// ban, kick or revoke.</description></item>
    /// </list>
    /// </summary>
    internal static string ColorKind(string strippedSentence, string meta, string kind)
    {
        // An empty sentence cannot be reclassified, so the authority-side kind stands.
        if (string.IsNullOrEmpty(strippedSentence)) return kind;

        if (kind == "revoke"
            && strippedSentence.StartsWith("Ban lifted:", StringComparison.Ordinal))
            return "grant";

        if (kind == "grant"
            && strippedSentence.StartsWith("Moderator permissions changed:", StringComparison.Ordinal)
            && ModeratorCapsText.DeltaOnlyRemoves(HistoryPatterns.MetaValue(meta, "Caps")))
            return "revoke";

        if (kind == "info")
        {
            // This prefix covers both the blocked and the banned takeover verdicts.
            if (strippedSentence.StartsWith("Host takeover", StringComparison.Ordinal)) return "ban";
            if (strippedSentence.StartsWith("Banned player refused:", StringComparison.Ordinal)) return "ban";
            if (strippedSentence.StartsWith("Join refused:", StringComparison.Ordinal)) return "kick";
            if (strippedSentence.StartsWith("Voice blocked:", StringComparison.Ordinal)
                || strippedSentence.StartsWith("Steam ID mismatch:", StringComparison.Ordinal)) return "revoke";
        }

        return kind;
    }

    /// <summary>
    /// The viewer's word for one of the fixed ban durations, or null for any
    /// other duration.
    /// </summary>
    internal static string DurationWord(string english, Language lang)
    {
        // Only these three exact strings have words, so any other duration returns null and
        // BanLength drops the length from the toast.
        switch (english)
        {
            case "1 day": return Tr("1 day", lang);
            case "7 days": return Tr("7 days", lang);
            case "30 days": return Tr("30 days", lang);
            default: return null;
        }
    }

    /// <summary>The toast's length words for one ban sentence: "permanent"
    /// when no duration travelled with it, the duration word when it is one
    /// of the presets, and <c>null</c> when the ban is not persistent or its
    /// duration has no word.</summary>
    private static string BanLength(string meta, Language lang)
    {
        // A ban that is not exactly "Persistent" shows no length at all.
        if (!string.Equals(HistoryPatterns.MetaValue(meta, "Ban"), "Persistent", StringComparison.Ordinal))
            return null;

        var dur = HistoryPatterns.MetaValue(meta, "Duration");
        // A present Duration may still yield null through DurationWord, and that null is returned
        // instead of "permanent".
        if (dur != null) return DurationWord(dur, lang);

        return Tr("permanent", lang);
    }

    /// <summary>The toast's phrasing of a Caps delta, each entry signed and
    /// worded through <see cref="CapsLine.PermissionWord"/>, or null when the
    /// delta is empty or any entry is malformed.</summary>
    private static string DeltaText(string delta, Language lang)
    {
        // Blank or whitespace-only deltas have nothing to show.
        if (string.IsNullOrWhiteSpace(delta)) return null;
        var terms = new System.Collections.Generic.List<string>();
        foreach (var raw in delta.Split(','))
        {
            var entry = raw.Trim();
            // One bad entry abandons the whole list instead of skipping that entry; for "+A, -B"
            // with both valid words, the result is "+" and A's word, then ", -" and B's word.
            if (entry.Length < 2 || (entry[0] != '+' && entry[0] != '-')
                || !ModeratorCapsText.IsWord(entry.Substring(1))) return null;
            terms.Add(entry[0] + CapsLine.PermissionWord(entry.Substring(1), lang));
        }
        return string.Join(", ", terms);
    }

    /// <summary>Who asked for a kick or ban, or null for any other
    /// verb.</summary>
    private static string RequestSender(string body, string verb, Language lang)
    {
        // The verb comparison is ordinal and case-sensitive, so "kick" in lower case gives no
        // sender.
        if (!string.Equals(verb, "Kick", StringComparison.Ordinal)
            && !string.Equals(verb, "Ban", StringComparison.Ordinal)
            && !string.Equals(verb, "Banning", StringComparison.Ordinal)) return null;
        return Sender(body, lang);
    }

    /// <summary>The sender named at the end of a sentence, or null when the
    /// sentence ends with "by host".</summary>
    private static string TailSender(string body, Language lang)
    {
        // TrimEnd lets trailing whitespace not hide a closing "by host", which stays unnamed.
        if (body.TrimEnd().EndsWith("by host", StringComparison.Ordinal)) return null;
        return Sender(body, lang);
    }

    private static string Sender(string body, Language lang)
    {
        var b = HistoryPatterns.ByPattern.Match(body);
        if (!b.Success) return null;
        var name = b.Groups["name"].Value.Trim();
        // A by-clause whose name trims to nothing is treated as naming no sender.
        if (name.Length == 0) return null;
        // The host is shown with its Steam id appended.
        bool host = string.Equals(name, "host", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, Tr("Host", lang), StringComparison.OrdinalIgnoreCase);
        // The host is recognised by either the English word or the viewer's word for it; other
        // names are shown without their Steam id.
        return host ? name + " (" + b.Groups["sid"].Value + ")" : name;
    }

    /// <summary>
    /// A host's digits-and-<c>s</c> duration through the table's "{0} s" form;
    /// anything else is returned as written.
    /// </summary>
    private static string FormatDuration(string dur, Language lang)
    {
        // For example "30s" gives the number "30" and the "{0} s" template, while "s" alone or
        // "1m" is returned unchanged.
        if (dur.Length > 1 && dur[dur.Length - 1] == 's')
        {
            var number = dur.Substring(0, dur.Length - 1);
            bool digits = number.Length > 0;
            foreach (char c in number) if (!char.IsDigit(c)) { digits = false; break; }
            if (digits) return Tr("{0} s", lang, number);
        }
        return dur;
    }

    /// <summary>
    /// No formatting happens here, so braces in the looked-up text stay as they are.
    /// </summary>
    private static string Tr(string key, Language lang)
        => LocTable.Lookup(key, lang);

    /// <summary>
    /// Formats with the invariant culture; a template that fails to format is
    /// returned as it is.
    /// </summary>
    private static string Tr(string key, Language lang, params object[] args)
    {
        var template = LocTable.Lookup(key, lang);
        // If a translated template refers to a placeholder beyond the arguments given, such as {3}
        // with three arguments, string.Format throws and the raw template with its braces is shown
        // instead.
        try { return string.Format(CultureInfo.InvariantCulture, template, args); }
        catch (FormatException) { return template; }
    }

    private static bool TryTarget(string body, out string name, out string sid, out string verb)
    {
        // Tiers and the patterns inside them are tried in order, and the first match wins, so
        // earlier tiers take precedence over later ones.
        foreach (var tier in HistoryPatterns.TargetPatternTiers)
            foreach (var rx in tier)
            {
                var m = rx.Match(body);
                if (m.Success)
                {
                    name = m.Groups["name"].Value.Trim();
                    sid = m.Groups["sid"].Value;
                    // Patterns without a verb group report an empty verb, which the grant branch
                    // relies on.
                    verb = m.Groups["verb"].Success ? m.Groups["verb"].Value : "";
                    return true;
                }
            }
        // On failure every out value is empty rather than null.
        name = sid = verb = "";
        return false;
    }

    private static bool TryGhost(string body, out string name, out string actor)
    {
        var m = HistoryPatterns.GhostPatternStrict.Match(body);
        // The loose pattern is the fallback only when the strict one does not match.
        if (!m.Success) m = HistoryPatterns.GhostPattern.Match(body);
        if (m.Success)
        {
            name = m.Groups["name"].Value.Trim();
            actor = m.Groups["actor"].Value;
            return true;
        }
        name = actor = "";
        return false;
    }
}
