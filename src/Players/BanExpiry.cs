using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SharePermissions.Players;

/// <summary>
/// One timed ban as the store remembers it: the steam id, the instant the
/// ban lifts in unix seconds, and the ticks of the ban record it was written
/// for. Zero ticks means unknown, so such an entry is never dropped as
/// superseded.
/// </summary>
internal readonly struct BanExpiryEntry
{
    internal BanExpiryEntry(ulong steamId, long expiresUnix, long createdTicks)
    {
        SteamId = steamId;
        ExpiresUnix = expiresUnix;
        CreatedTicks = createdTicks;
    }

    internal readonly ulong SteamId;
    internal readonly long ExpiresUnix;
    internal readonly long CreatedTicks;
}

/// <summary>
/// The timed-ban store's pure half: the file format, the duration spelling
/// and the judgement of an entry against the current ban facts.
/// </summary>
internal static class BanExpiryCore
{
    /// <summary>The longest expiry: one year in hours.</summary>
    internal const int MaxHours = 8760;
    /// <summary>The most digits an hour count may have on the wire.</summary>
    private const int MaxDigits = 5;

    /// <summary>The reason given when an entry is lifted.</summary>
    internal const string ExpiredReason = "expired";

    /// <summary>The offered durations in hours: a day, a week, a month.</summary>
    internal static readonly int[] OfferedHours = { 24, 168, 720 };

    /// <summary>The hour count as the wire string, clamped to 1..MaxHours,
    /// empty for permanent (0 or less).</summary>
    internal static string FormatWireHours(int hours) =>
        hours > 0 ? Clamp(hours).ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// The wire string back into hours, empty meaning permanent. A malformed
    /// field (non-digit, zero, above the bound, more than five digits) is
    /// refused instead of narrowed.
    /// </summary>
    internal static bool TryParseWireHours(string text, out int hours)
    {
        hours = 0;
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }
        // Five digits cap the running value at 99999, so it cannot overflow. Leading zeros count
        // toward the five, so "08760" passes and "008760" does not.
        if (text.Length > MaxDigits)
        {
            return false;
        }
        int value = 0;
        foreach (char c in text)
        {
            if (c < '0' || c > '9')
            {
                return false;
            }
            value = value * 10 + (c - '0');
        }
        // "0" is refused, even though an empty field means permanent.
        if (value < 1 || value > MaxHours)
        {
            return false;
        }
        hours = value;
        return true;
    }

    /// <summary>
    /// Duration text, days when it divides evenly into whole days, hours
    /// otherwise: "1 day", "7 days", "1 hour", "26 hours".
    /// </summary>
    internal static string DurationText(int hours)
    {
        // Zero divides evenly, so 0 hours reads "0 days". For example 168 gives "7 days" and 26
        // gives "26 hours".
        if (hours % 24 == 0)
        {
            int days = hours / 24;
            return days == 1 ? "1 day" : days.ToString(CultureInfo.InvariantCulture) + " days";
        }
        return hours == 1 ? "1 hour" : hours.ToString(CultureInfo.InvariantCulture) + " hours";
    }

    /// <summary>
    /// Reads the file: one entry per line, "STEAMID EXPIRES[ CREATEDTICKS]",
    /// # lines as comments. Lines that do not parse are skipped, and a later
    /// duplicate of an id replaces an earlier one.
    /// </summary>
    internal static Dictionary<ulong, BanExpiryEntry> Parse(string text)
    {
        var result = new Dictionary<ulong, BanExpiryEntry>();
        if (string.IsNullOrEmpty(text))
        {
            return result;
        }
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            var fields = line.Split(new[] { ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries);
            // NumberStyles.None refuses signs, spaces and separators. A zero id or an expiry that
            // is not positive makes the whole line skipped.
            if (fields.Length >= 2
                && ulong.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture,
                    out var steamId) && steamId != 0
                && long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture,
                    out var expires) && expires > 0)
            {
                long created = 0;
                if (fields.Length >= 3)
                {
                    // An unreadable ticks field falls back to zero, meaning unknown, rather than
                    // losing an entry whose id and expiry are good.
                    if (!long.TryParse(fields[2], NumberStyles.None,
                        CultureInfo.InvariantCulture, out created))
                    {
                        created = 0;
                    }
                }
                result[steamId] = new BanExpiryEntry(steamId, expires, created);
            }
        }
        return result;
    }

    /// <summary>
    /// Writes the file, sorted by expiry then id so the bytes are stable for
    /// one content.
    /// </summary>
    internal static string Serialize(IEnumerable<BanExpiryEntry> entries)
    {
        var list = new List<BanExpiryEntry>(entries);
        // The id breaks ties between equal expiries, so the order depends only on the content and
        // not on the enumeration order.
        list.Sort((a, b) => a.ExpiresUnix != b.ExpiresUnix
            ? a.ExpiresUnix.CompareTo(b.ExpiresUnix)
            : a.SteamId.CompareTo(b.SteamId));
        var sb = new StringBuilder();
        sb.Append("# SharePermissions timed bans: STEAMID EXPIRES(unix seconds, UTC) " +
            "CREATED(BanEnforcer ticks)\n");
        foreach (var entry in list)
        {
            // Ticks are always written, even zero, so a read-back keeps unknown ticks as zero.
            sb.Append(entry.SteamId.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(entry.ExpiresUnix.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(entry.CreatedTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// What to do with one entry: drop it when the player is known not to be
    /// banned, or when the ban record's ticks are known and differ from the
    /// entry's; lift it once it has expired; keep it otherwise.
    /// </summary>
    internal static BanExpiryVerdict Judge(BanExpiryEntry entry, long nowUnix,
        bool bannedKnown, bool banned, long recordCreatedTicks)
    {
        if (bannedKnown && !banned)
        {
            return BanExpiryVerdict.Drop;
        }
        // Ticks are compared only when both sides are known. An unknown ban state skips both drop
        // rules, and the entry only lifts or stays.
        if (bannedKnown && entry.CreatedTicks != 0
            && recordCreatedTicks != 0 && recordCreatedTicks != entry.CreatedTicks)
        {
            // The ban record was written after this entry, so the entry is stale.
            return BanExpiryVerdict.Drop;
        }
        // The expiry instant itself counts as expired.
        if (nowUnix >= entry.ExpiresUnix)
        {
            return BanExpiryVerdict.Lift;
        }
        return BanExpiryVerdict.Keep;
    }

    /// <summary>A UTC instant as unix seconds, the file's clock.</summary>
    internal static long ToUnix(DateTime utc)
    {
        // SpecifyKind relabels the value without converting it, so a local time passed here is
        // read as if it were already UTC.
        return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc))
            .ToUnixTimeSeconds();
    }

    /// <summary>A unix second count back to a UTC instant.</summary>
    internal static DateTime FromUnix(long unix)
    {
        // DateTimeOffset.FromUnixTimeSeconds throws outside its range, so
        // the value is clamped first.
        if (unix < 0)
        {
            unix = 0;
        }
        // 253402300799 is the last second of year 9999, the upper end that FromUnixTimeSeconds
        // accepts.
        if (unix > 253402300799L)
        {
            unix = 253402300799L;
        }
        return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
    }

    private static int Clamp(int hours) => hours < 1 ? 1 : (hours > MaxHours ? MaxHours : hours);
}
