using System;

namespace SharePermissions.Players
{
    // One row of the ban board, as the host works it out from the ban list and the local expiry and reason stores.
    internal readonly struct BanRecord
    {
        internal readonly ulong SteamId;
        internal readonly string DisplayName;
        internal readonly string Reason;
        internal readonly DateTime CreatedUtc;
        internal readonly DateTime ExpiresUtc; // default when the ban is permanent
        // The removal-reason code, or "" for none. Host-owned store, travels with the row.
        internal readonly string ReasonCode;

        internal BanRecord(ulong steamId, string displayName, string reason, DateTime createdUtc, DateTime expiresUtc = default(DateTime), string reasonCode = "")
        {
            SteamId = steamId;
            // Null name and reason become "". The reason code is normalized here, so every record
            // holds a normalized code.
            DisplayName = displayName ?? "";
            Reason = reason ?? "";
            CreatedUtc = createdUtc;
            ExpiresUtc = expiresUtc;
            ReasonCode = RemovalReasons.Normalize(reasonCode);
        }

        /// <summary>
        /// The struct is readonly, so With* returns a changed copy.
        /// </summary>
        internal BanRecord WithExpiry(DateTime expiresUtc) => new BanRecord(SteamId, DisplayName, Reason, CreatedUtc, expiresUtc, ReasonCode);

        internal BanRecord WithReasonCode(string reasonCode) => new BanRecord(SteamId, DisplayName, Reason, CreatedUtc, ExpiresUtc, reasonCode);
    }

    // The mod's own ban reason texts, and the wire format for one ban on the record: colon-separated fields, with
    // name and reason base64-encoded. Wire shapes: 4 fields = id, name, reason, created; 5 = + expiry;
    // 6 = + removal-reason code ("0" as expiry when a record with a code has none).
    internal static class BanRecordText
    {
        internal const string ModReasonByHost = "SharePermissions: banned by host";
        internal const string ModReasonModeratorPrefix = "SharePermissions: banned via moderator ";
        // A host ban written with the moderator wording and no name; read as the host's.
        internal const string MisfiledHostReason = "SharePermissions: banned via moderator Unknown ()";

        /// <summary>
        /// A null sender name means the host banned. For example, "Mod" and "42" give
        /// "SharePermissions: banned via moderator Mod (42)".
        /// </summary>
        internal static string ModReason(string senderName, string senderSteamId) =>
            senderName != null ? $"{ModReasonModeratorPrefix}{senderName} ({senderSteamId})" : ModReasonByHost;

        /// <summary>
        /// Only the exact misfiled text is corrected, and every other reason passes through
        /// unchanged.
        /// </summary>
        internal static string CorrectedReason(string reason) =>
            string.Equals(reason, MisfiledHostReason, StringComparison.Ordinal) ? ModReasonByHost : reason;

        // Reads back a reason this mod wrote: by the host, or by a named moderator.
        internal static bool TryReadModReason(string reason, out bool byHost, out string moderatorName)
        {
            byHost = false;
            moderatorName = "";

            if (string.IsNullOrEmpty(reason))
                return false;

            if (string.Equals(reason, ModReasonByHost, StringComparison.Ordinal) ||
                string.Equals(reason, MisfiledHostReason, StringComparison.Ordinal))
            {
                byHost = true;
                return true;
            }

            if (!reason.StartsWith(ModReasonModeratorPrefix, StringComparison.Ordinal))
                return false;

            string name = reason.Substring(ModReasonModeratorPrefix.Length);
            // The last " (" is used, so a name that contains parentheses keeps them. "Mod (x)
            // (42)" reads as "Mod (x)".
            int open = name.LastIndexOf(" (", StringComparison.Ordinal);

            if (open >= 0 && name.EndsWith(")", StringComparison.Ordinal))
                name = name.Substring(0, open);

            moderatorName = name;
            return true;
        }

        /// <summary>
        /// The base64 alphabet has no ':', so the record splits cleanly. With a code and no expiry
        /// the tail is ":0:code", and with neither there is no tail.
        /// </summary>
        internal static string Encode(BanRecord r) =>
            $"{r.SteamId}:{B64(r.DisplayName)}:{B64(r.Reason)}:{r.CreatedUtc.Ticks}" +
            (r.ReasonCode.Length > 0
                ? $":{(r.ExpiresUtc == default(DateTime) ? 0L : r.ExpiresUtc.Ticks)}:{r.ReasonCode}"
                : r.ExpiresUtc == default(DateTime) ? "" : $":{r.ExpiresUtc.Ticks}");

        internal static BanRecord? Decode(string wire)
        {
            if (string.IsNullOrEmpty(wire))
                return null;

            // Record-level only: a malformed single field must not void the whole board.
            string[] f = wire.Split(':');

            if (f.Length < 4)
                return null;

            // A steam id that fails to parse, or is 0, rejects the record.
            if (!ulong.TryParse(f[0], out ulong steamId) || steamId == 0)
                return null;

            // Ticks outside DateTime's range would make the constructor throw, so a bad created
            // moment falls back to 0 instead.
            long created = long.TryParse(f[3], out long c) && c >= 0 && c <= DateTime.MaxValue.Ticks ? c : 0L;
            // An expiry of 0, or one that cannot be parsed, decodes as permanent, which matches
            // the "0" Encode writes.
            long expiry = f.Length >= 5 && long.TryParse(f[4], out long e) && e > 0 && e <= DateTime.MaxValue.Ticks ? e : 0L;
            // Fields beyond the sixth are ignored.
            string reasonCode = f.Length >= 6 ? RemovalReasons.Normalize(f[5]) : "";

            return new BanRecord(
                steamId,
                FromB64(f[1]),
                FromB64(f[2]),
                new DateTime(created, DateTimeKind.Utc),
                expiry == 0 ? default(DateTime) : new DateTime(expiry, DateTimeKind.Utc),
                reasonCode);
        }

        private static string B64(string s) =>
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? ""));

        private static string FromB64(string s)
        {
            // Bad base64 gives "" for that field instead of losing the record.
            if (s.Length == 0)
                return "";

            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));
            }
            catch
            {
                return "";
            }
        }
    }
}
