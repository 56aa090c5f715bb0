/*
 * Turns a handover snapshot into tab-separated text lines, splits those lines into numbered
 * messages, and rebuilds and validates them on the receiving side. Encode writes one line per
 * record, and Chunk packs the lines into arrays headed by offer id, part index and part count.
 * HandoverReassembly.Add checks that same layout, stores each part by index, and exposes the
 * joined lines once every part is in. TryDecode parses lines of this shape back into a snapshot or
 * returns an error naming the line index. Escape and TryUnescape keep names from breaking the line
 * and field structure, and the clamp and name helpers bound what a decoded snapshot can carry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SharePermissions.Net;

// Text envelope carrying the handover snapshot over an RPC. Pure (no Unity, no
// Photon, no mod state) so envelope limits, escaping, chunk ordering, and format
// validation are unit-testable.
internal static class HandoverWire
{
    // Decode caps: small enough that a hostile offer cannot allocate without bound.
    internal const int MaxLines = 6500;
    /// <summary>
    /// Bound on a message's announced part count; 120 parts of 58 lines is 6960 lines, more than
    /// MaxLines, so a full-size offer fits within it.
    /// </summary>
    internal const int MaxParts = 120;
    /// <summary>
    /// Escape cuts text to this many characters before escaping, and TryUnescape fails any decoded
    /// field longer than this.
    /// </summary>
    internal const int MaxFieldLength = 256;
    /// <summary>
    /// HandoverReassembly.Add rejects any single line longer than this; it equals ten fields of
    /// MaxFieldLength.
    /// </summary>
    internal const int MaxLineLength = 2560;
    /// <summary>
    /// ClampCounter caps decoded run counters at this value.
    /// </summary>
    internal const int MaxRunCounter = 1000000;
    /// <summary>
    /// TryDecode fails on the M line that would become the 33rd moderator.
    /// </summary>
    internal const int MaxModerators = 32;

    // Per-message framing slots and lines carried per message.
    internal const int EnvelopeHeaderSlots = 3;
    /// <summary>
    /// Every chunk starts with offer id, part index and part count; Chunk writes lines from slot 3
    /// onward, and Add subtracts these slots to count lines.
    /// </summary>
    internal const int ChunkHeaderSlots = 3;
    /// <summary>
    /// At 58 lines per message, an offer of MaxLines lines passed to Chunk needs ceil(6500 / 58) =
    /// 113 messages.
    /// </summary>
    internal const int LinesPerMessage = 58;

    // Highest lobby type a snapshot may carry.
    internal const int MaxLobbyType = 2;

    // Longest save folder name accepted.
    internal const int MaxSaveFolderLength = 64;

    // Longest team name kept.
    internal const int MaxTeamNameLength = 60;

    // Team name used when a carried name sanitizes to empty.
    internal const string DefaultTeamName = "R.E.P.O.";

    private const int MaxFreshNameTries = 99;

    // Clamp one decoded run counter: negatives become 0 and absurd magnitudes are
    // capped.
    internal static int ClampCounter(int value)
    {
        // Example: -5 becomes 0, 2500000 becomes 1000000, and 42 stays 42.
        return value < 0 ? 0 : (value > MaxRunCounter ? MaxRunCounter : value);
    }

    /// <summary>
    /// Accepts 0 through MaxLobbyType inclusive, so 0, 1 and 2; TryDecode rejects an R line whose
    /// lobby type fails this.
    /// </summary>
    internal static bool IsLobbyType(int value)
    {
        return value >= 0 && value <= MaxLobbyType;
    }

    // Letters, digits, '_' and '-' only, bounded length, and no reserved device name.
    // Empty is safe: it means no folder existed at all.
    internal static bool IsSafeSaveFolderName(string name)
    {
        // Null is rejected while empty passes, so an absent value is never taken to mean no
        // folder.
        if (name is null) return false;
        if (name.Length == 0) return true;
        if (name.Length > MaxSaveFolderLength) return false;
        foreach (var c in name)
        {
            // Explicit ASCII ranges, so non-ASCII letters and digits that char.IsLetterOrDigit
            // would accept are rejected here.
            var safe = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                       || c == '_' || c == '-';
            if (!safe) return false;
        }

        // Reserved names are compared after upper-casing, so "con" and "Nul" fail like "CON" and
        // "NUL".
        var upper = name.ToUpperInvariant();
        if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL") return false;
        // Four-character COM or LPT names ending in a digit fail, for example COM1 or lpt9; COM10
        // has five characters and passes.
        if (upper.Length == 4
            && (upper.StartsWith("COM", StringComparison.Ordinal)
                || upper.StartsWith("LPT", StringComparison.Ordinal))
            && upper[3] >= '0' && upper[3] <= '9')
            return false;

        return true;
    }

    // Escape/Unescape: keep the wire line-structured no matter what names and text say.
    internal static string Escape(string value)
    {
        // Null becomes empty, and the text is cut to MaxFieldLength characters before any escaping
        // happens.
        var text = value ?? "";
        if (text.Length > MaxFieldLength) text = text.Substring(0, MaxFieldLength);

        // The extra 4 leaves room for a few two-character escapes before the builder has to grow.
        var builder = new StringBuilder(text.Length + 4);
        foreach (var ch in text)
        {
            // A real backslash is sent as two backslashes and a real tab as backslash-t, so no raw
            // tab or newline can split a line or a field.
            switch (ch)
            {
                case '\\': builder.Append("\\\\"); break;
                case '\t': builder.Append("\\t"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                default: builder.Append(ch); break;
            }
        }

        return builder.ToString();
    }

    // Single-pass decode of Escape's output. Control characters, raw or escaped, are
    // dropped; unknown escapes or a trailing backslash are rejected.
    internal static bool TryUnescape(string raw, out string value)
    {
        // raw must be non-null, since its Length is read before any check; the fields TryDecode
        // passes come from Split and are never null.
        var builder = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];
            if (ch != '\\')
            {
                // A raw control character is skipped silently rather than failing the field.
                if (!char.IsControl(ch)) builder.Append(ch);
                continue;
            }

            // The pre-increment moves i onto the escape letter, and the loop's own i++ then steps
            // past it, so each escape consumes two characters.
            if (++i >= raw.Length) { value = ""; return false; }
            switch (raw[i])
            {
                case '\\': builder.Append('\\'); break;
                // Escaped tab, newline and carriage return decode to nothing, so a field sent as
                // a, backslash-t, b comes back as "ab".
                case 't':
                case 'n':
                case 'r':
                    break;
                default: value = ""; return false;
            }
        }

        value = builder.ToString();
        // Fails when the decoded text is still longer than MaxFieldLength, for example a
        // 300-character raw field with no escapes.
        return value.Length <= MaxFieldLength;
    }

    // The name with rich-text tags removed, trimmed, and capped at
    // MaxTeamNameLength; a name that ends up empty becomes DefaultTeamName.
    internal static string PlainTeamName(string name)
    {
        var text = name ?? "";
        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // A '<' with a later '>' drops everything through that '>', so "<b>Team</b>" becomes
            // "Team"; a '<' with no closing '>' is kept as text.
            if (text[i] == '<')
            {
                var close = text.IndexOf('>', i + 1);
                if (close >= 0) { i = close; continue; }
            }

            builder.Append(text[i]);
        }

        // Trimming runs after tag removal, so spaces left next to removed tags are trimmed as
        // well.
        var sanitized = builder.ToString().Trim();

        if (sanitized.Length > MaxTeamNameLength)
        {
            // Example: a 70-character name is cut to 60 characters, or to 59 when character 60 is
            // a high surrogate, and trailing spaces are then trimmed.
            var cut = MaxTeamNameLength;
            if (char.IsHighSurrogate(sanitized[cut - 1])) cut--;   // never split a surrogate pair
            sanitized = sanitized.Substring(0, cut).TrimEnd();
        }

        return sanitized.Length == 0 ? DefaultTeamName : sanitized;
    }

    // The first max names, comma-separated, then "+N" for the rest. "" for an empty
    // or absent list.
    internal static string NameList(IReadOnlyList<string> names, int max)
    {
        if (names is null || names.Count == 0) return "";
        // A max below 1 is treated as 1, so a non-empty list always shows at least one name.
        if (max < 1) max = 1;

        var builder = new StringBuilder();
        var shown = Math.Min(max, names.Count);
        for (var i = 0; i < shown; i++)
        {
            if (i > 0) builder.Append(", ");
            builder.Append(names[i]);
        }

        // Example: names A, B, C and D with max 2 give "A, B +2".
        if (names.Count > shown) builder.Append(" +").Append(Int(names.Count - shown));
        return builder.ToString();
    }

    // The new host's save-folder name: the wanted folder when it does not exist yet,
    // else a fresh timestamp folder (suffixed _2.._100 until one does not exist) —
    // empty when the wanted name is empty or unsafe, or no candidate is free.
    internal static string FreeSaveFolderName(
        string wanted, Func<string, bool> exists, DateTime now)
    {
        // A null exists callback also yields empty, since no candidate could be checked.
        if (string.IsNullOrEmpty(wanted) || !IsSafeSaveFolderName(wanted) || exists is null)
            return "";

        if (!exists(wanted)) return wanted;

        // The yyyy_MM_dd_HH_mm_ss pattern uses the invariant culture, so the name does not depend
        // on the user's locale; it contains only letters, digits and underscores and passes
        // IsSafeSaveFolderName.
        var fresh = "REPO_SAVE_" + now.ToString("yyyy_MM_dd_HH_mm_ss",
            CultureInfo.InvariantCulture);
        if (!exists(fresh)) return fresh;

        // Tries suffixes _2 through _100, 99 in all; if the base name and every suffixed name
        // exist, the result is empty.
        for (var n = 2; n <= 100; n++)
        {
            var alt = fresh + "_" + Int(n);
            if (!exists(alt)) return alt;
        }

        return "";
    }

    /// <summary>
    /// Invariant culture keeps integers free of locale formatting, so TryInt on the receiving side
    /// parses them.
    /// </summary>
    private static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);

    // Lines:
    //   T<TAB>teamName<TAB>changed(0/1)<TAB>dateAndTime<TAB>timePlayed(R)
    //   P<TAB>key<TAB>name                (player name)
    //   D<TAB>dictionary<TAB>key<TAB>count (dictionary entry)
    //   M<TAB>actor<TAB>caps<TAB>remainingSeconds
    //   R<TAB>saveVersion<TAB>saveFolder<TAB>lobbyType<TAB>completed<TAB>lives<TAB>load
    //     <TAB>cosBadLuck<TAB>megaBadLuck<TAB>megaCooldown<TAB>previousLevel<TAB>previousShop
    // followed by the lobby-copy lines when a copy is present.
    internal static List<string> Encode(HandoverSnapshot s)
    {
        // The round-trip "R" format lets float.TryParse in TryDecode rebuild the same TimePlayed
        // value; TryDecode accepts the lines in any order but needs exactly one T and one R.
        var lines = new List<string>
        {
            "T\t" + Escape(s.TeamName) + '\t' + (s.TeamNameChanged ? "1" : "0") + '\t'
                + Escape(s.DateAndTime) + '\t' + s.TimePlayed.ToString("R", CultureInfo.InvariantCulture)
        };

        foreach (var entry in s.PlayerNames)
            lines.Add("P\t" + Escape(entry.Key) + '\t' + Escape(entry.Value));

        foreach (var dictionary in s.Dictionaries)
        {
            foreach (var inner in dictionary.Value)
            {
                lines.Add("D\t" + Escape(dictionary.Key) + '\t' + Escape(inner.Key) + '\t'
                    + Int(inner.Value));
            }
        }

        // Moderator values are integers and cannot contain tabs or newlines, so they are written
        // without escaping.
        foreach (var moderator in s.Moderators)
            lines.Add($"M\t{Int(moderator.Actor)}\t{Int(moderator.CapsMask)}\t{Int(moderator.RemainingSeconds)}");

        lines.Add("R\t" + Int(s.SaveVersion) + '\t' + Escape(s.SaveFileCurrent) + '\t'
            + Int(s.LobbyType) + '\t' + Int(s.LevelsCompleted) + '\t' + Int(s.RunLives) + '\t'
            + Int(s.LoadLevel) + '\t' + Int(s.CosmeticBadLuck) + '\t' + Int(s.MegaModuleBadLuck) + '\t'
            + Int(s.MegaModuleCooldown) + '\t' + Escape(s.PreviousRunLevel) + '\t'
            + Escape(s.PreviousShopLevel));

        // Lobby-copy lines come from LobbyCopyWire and are appended only when a copy is set;
        // TryDecode routes them back by their kind.
        if (s.Lobby != null) lines.AddRange(LobbyCopyWire.Encode(s.Lobby));

        return lines;
    }

    /// <summary>
    /// Only a leading sign is allowed, so whitespace, thousands separators and exponents fail the
    /// parse.
    /// </summary>
    private static bool TryInt(string raw, out int value)
        => int.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

    // Structural and range validation of the lines; a lobby copy must validate whole.
    internal static bool TryDecode(IReadOnlyList<string> lines, out HandoverSnapshot snapshot, out string error)
    {
        snapshot = null;
        error = "";
        // The line-count cap is checked before any line is parsed.
        if (lines is null) { error = "no lines"; return false; }
        if (lines.Count > MaxLines) { error = $"too many lines ({lines.Count})"; return false; }

        var result = new HandoverSnapshot();
        var sawTeam = false;
        var sawRun = false;

        for (var index = 0; index < lines.Count; index++)
        {
            var raw = lines[index] ?? "";
            // Escape leaves no raw tabs inside fields, so each line kind has an exact field count;
            // a null line is read as empty.
            var fields = raw.Split('\t');   // never strips interior empty fields
            var kind = fields[0];
            var where = $"line {index}: ";

            switch (kind)
            {
                case "T":
                {
                    if (sawTeam) { error = where + "duplicate T"; return false; }
                    // Exactly five fields, the kind plus four values, so any extra tab fails the
                    // line.
                    if (fields.Length != 5) { error = where + "T needs 4 fields"; return false; }
                    if (!TryUnescape(fields[1], out var teamName)
                        || !TryUnescape(fields[3], out var dateAndTime))
                    { error = where + "bad text field"; return false; }
                    // The flag must be exactly "0" or "1"; values such as "true" or "01" fail.
                    if (fields[2] != "0" && fields[2] != "1") { error = where + "bad flag"; return false; }
                    // NumberStyles.Float accepts "NaN" and "Infinity", so those values are
                    // rejected in a separate check.
                    if (!float.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var time)
                        || float.IsNaN(time) || float.IsInfinity(time))
                    { error = where + "bad time"; return false; }

                    result.TeamName = teamName;
                    result.TeamNameChanged = fields[2] == "1";
                    result.DateAndTime = dateAndTime;
                    result.TimePlayed = time;
                    sawTeam = true;
                    break;
                }
                case "P":
                {
                    if (fields.Length != 3) { error = where + "P needs 2 fields"; return false; }
                    if (!TryUnescape(fields[1], out var key) || !TryUnescape(fields[2], out var name))
                    { error = where + "bad text field"; return false; }
                    // A repeated P key overwrites the earlier name, so the last line wins.
                    result.PlayerNames[key] = name;
                    break;
                }
                case "D":
                {
                    if (fields.Length != 4) { error = where + "D needs 3 fields"; return false; }
                    if (!TryUnescape(fields[1], out var category) || !TryUnescape(fields[2], out var key))
                    { error = where + "bad text field"; return false; }
                    if (!TryInt(fields[3], out var count)) { error = where + "bad number"; return false; }

                    // The inner dictionary is created the first time a dictionary name appears, so
                    // entries for one name may sit on non-adjacent lines.
                    if (!result.Dictionaries.TryGetValue(category, out var inner))
                    {
                        inner = new Dictionary<string, int>();
                        result.Dictionaries[category] = inner;
                    }

                    // A repeated dictionary and key pair keeps the last count.
                    inner[key] = count;
                    break;
                }
                case "M":
                {
                    if (fields.Length != 4) { error = where + "M needs 3 fields"; return false; }
                    // Rows are stored as sent, with no range checks here;
                    // HandoverModeratorRules.Keep holds the actor and remaining-time rules.
                    if (result.Moderators.Count >= MaxModerators)
                    { error = where + "too many moderators"; return false; }
                    if (!TryInt(fields[1], out var actor) || !TryInt(fields[2], out var caps)
                        || !TryInt(fields[3], out var remaining))
                    { error = where + "bad number"; return false; }

                    result.Moderators.Add(new HandoverModerator(actor, caps, remaining));
                    break;
                }
                case "R":
                {
                    if (sawRun) { error = where + "duplicate R"; return false; }
                    // Twelve fields: the kind plus eleven values, in the order Encode writes them.
                    if (fields.Length != 12) { error = where + "R needs 11 fields"; return false; }
                    if (!TryInt(fields[1], out var saveVersion) || !TryUnescape(fields[2], out var saveFile)
                        || !TryInt(fields[3], out var lobbyType) || !TryInt(fields[4], out var completed)
                        || !TryInt(fields[5], out var lives) || !TryInt(fields[6], out var load)
                        || !TryInt(fields[7], out var cosBadLuck) || !TryInt(fields[8], out var megaBadLuck)
                        || !TryInt(fields[9], out var megaCooldown)
                        || !TryUnescape(fields[10], out var previousLevel)
                        || !TryUnescape(fields[11], out var previousShop))
                    { error = where + "bad field"; return false; }
                    // A bad folder name or lobby type fails the whole decode, while the six run
                    // counters below are clamped instead; for example, lives of -3 decode as 0.
                    if (!IsSafeSaveFolderName(saveFile)) { error = where + "bad save folder name"; return false; }
                    if (!IsLobbyType(lobbyType)) { error = where + $"bad lobby type {lobbyType}"; return false; }

                    result.SaveVersion = saveVersion;
                    result.SaveFileCurrent = saveFile;
                    result.LobbyType = lobbyType;
                    result.LevelsCompleted = ClampCounter(completed);
                    result.RunLives = ClampCounter(lives);
                    result.LoadLevel = ClampCounter(load);
                    result.CosmeticBadLuck = ClampCounter(cosBadLuck);
                    result.MegaModuleBadLuck = ClampCounter(megaBadLuck);
                    result.MegaModuleCooldown = ClampCounter(megaCooldown);
                    result.PreviousRunLevel = previousLevel;
                    result.PreviousShopLevel = previousShop;
                    sawRun = true;
                    break;
                }
                default:
                    if (LobbyCopyWire.IsKind(kind))
                    {
                        // The first lobby-kind line creates the LobbyCopy and later lines add to
                        // it; a bad line fails with LobbyCopyWire's detail after the line prefix.
                        if (!LobbyCopyWire.TryAdd(result.Lobby ??= new LobbyCopy(), fields, out var lobbyDetail))
                        { error = where + lobbyDetail; return false; }
                        break;
                    }
                    error = where + "unknown kind";
                    return false;
            }
        }

        // These checks come after the loop because T and R may appear on any line.
        if (!sawTeam) { error = "missing T line"; return false; }
        if (!sawRun) { error = "missing R line"; return false; }
        // A half lobby copy is rejected whole.
        if (result.Lobby != null && !LobbyCopyWire.Validate(result.Lobby, out var lobbyError))
        { error = $"lobby copy: {lobbyError}"; return false; }

        // snapshot stays null on every failure path.
        snapshot = result;
        return true;
    }

    // Splits encoded lines into per-message part lists small enough for one flat RPC
    // each. Empty input still yields one empty message so the offer is still sent.
    internal static List<object[]> Chunk(IReadOnlyList<string> lines, string offerId, int perMessage)
    {
        // Example: 130 lines at 58 per message give (130 + 57) / 58 = 3 messages, holding 58, 58
        // and 14 lines.
        if (perMessage < 1) perMessage = 1;
        var messages = Math.Max(1, (lines.Count + perMessage - 1) / perMessage);
        var chunks = new List<object[]>(messages);

        for (var i = 0; i < messages; i++)
        {
            var start = i * perMessage;
            // Math.Max(0, ...) gives zero lines for the single message produced from empty input.
            var count = Math.Max(0, Math.Min(perMessage, lines.Count - start));
            var args = new object[ChunkHeaderSlots + count];
            args[0] = offerId;
            // Part index and total are stored as boxed ints, which HandoverReassembly's TryInt
            // reads directly.
            args[1] = i;
            args[2] = messages;
            for (var j = 0; j < count; j++) args[ChunkHeaderSlots + j] = lines[start + j];
            chunks.Add(args);
        }

        return chunks;
    }

    // Order-sensitive 32-bit FNV-1a over the UTF-8 lines, with a newline byte mixed
    // in between lines.
    internal static uint Hash(IReadOnlyList<string> lines)
    {
        unchecked
        {
            // These are the 32-bit FNV-1a offset basis and prime; unchecked lets the
            // multiplication wrap modulo 2^32.
            var value = 2166136261u;
            for (var i = 0; i < lines.Count; i++)
            {
                // Because the separator byte is mixed in, ["ab"] and ["a", "b"] hash differently;
                // a null line hashes as empty.
                if (i > 0) value = (value ^ 10u) * 16777619u;
                var bytes = Encoding.UTF8.GetBytes(lines[i] ?? "");
                foreach (var b in bytes)
                    value = (value ^ b) * 16777619u;
            }

            return value;
        }
    }
}

// Receiver-side chunk assembly for one announced offer. Messages from a different
// offer or with inconsistent/out-of-range counts are rejected; all parts must have
// arrived before the lines are reported.
internal sealed class HandoverReassembly
{
    /// <summary>
    /// _parts stays null until the first accepted message fixes the part count; each slot stays
    /// null until its part arrives.
    /// </summary>
    private readonly string _offerId;
    private readonly int _maxParts;
    private string[][] _parts;
    /// <summary>
    /// _received counts accepted parts and _totalLines counts their lines; _joined caches the
    /// concatenation until the next Add clears it.
    /// </summary>
    private int _received;
    private int _totalLines;
    private List<string> _joined;

    internal HandoverReassembly(string offerId, int maxParts)
    {
        _offerId = offerId;
        _maxParts = maxParts;
    }

    /// <summary>
    /// False until a part arrives; duplicates are rejected, so _received reaches the array length
    /// only when every slot is filled.
    /// </summary>
    internal bool Complete => _parts != null && _received == _parts.Length;

    internal IReadOnlyList<string> Lines
    {
        get
        {
            // An incomplete assembly yields an empty list, never partial lines.
            if (!Complete) return Array.Empty<string>();
            if (_joined == null)
            {
                _joined = new List<string>(_totalLines);
                // Parts are joined by index, so the order in which messages arrived does not
                // matter.
                foreach (var part in _parts) _joined.AddRange(part);
            }

            return _joined;
        }
    }

    // Photon value types arrive as int already; tolerate short/byte/long/string spellings.
    private static bool TryInt(object o, out int value)
    {
        switch (o)
        {
            case int i: value = i; return true;
            case short s: value = s; return true;
            case byte b: value = b; return true;
            // A long outside the int range fails rather than wrapping around.
            case long l when l >= int.MinValue && l <= int.MaxValue: value = (int)l; return true;
            // Strings get the same leading-sign, invariant-culture parse as HandoverWire.TryInt.
            case string raw: return int.TryParse(raw, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out value);
            default: value = 0; return false;
        }
    }

    internal bool Add(object[] args, out string error)
    {
        error = "";
        if (args is null || args.Length < HandoverWire.ChunkHeaderSlots) { error = "message too short"; return false; }
        // Messages for another offer are refused, so one reassembly never mixes two offers.
        if (args[0] is not string offer || offer != _offerId) { error = "wrong offer"; return false; }
        if (!TryInt(args[1], out var index) || !TryInt(args[2], out var total))
        { error = "bad part numbers"; return false; }
        // The total is checked against the constructor's maxParts before it can size any array.
        if (total < 1 || total > _maxParts) { error = $"bad part count {total}"; return false; }
        if (index < 0 || index >= total) { error = $"part {index} out of range"; return false; }
        // The first accepted message fixes the total, and any later message that announces a
        // different total fails.
        if (_parts != null && _parts.Length != total) { error = "part count changed"; return false; }
        if (_parts != null && _parts[index] != null) { error = $"duplicate part {index}"; return false; }

        // Lines already accepted plus this message's lines must stay within MaxLines, so all parts
        // together can never exceed it.
        if (_totalLines + (args.Length - HandoverWire.ChunkHeaderSlots) > HandoverWire.MaxLines)
        { error = "too many lines"; return false; }

        var part = new string[args.Length - HandoverWire.ChunkHeaderSlots];
        for (var i = 0; i < part.Length; i++)
        {
            // A non-string or overlong line fails the message before anything is stored, leaving
            // the state unchanged.
            if (args[HandoverWire.ChunkHeaderSlots + i] is not string line) { error = "line is not text"; return false; }
            if (line.Length > HandoverWire.MaxLineLength)
            { error = $"line too long ({line.Length})"; return false; }
            part[i] = line;
        }

        // The array is allocated only after every check passes, sized by the first accepted
        // message's total.
        _parts ??= new string[total][];
        _parts[index] = part;
        _received++;
        _totalLines += part.Length;
        // The cached join is dropped because the new part changes the joined lines.
        _joined = null;
        return true;
    }
}
