using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SharePermissions.Core;

namespace SharePermissions.Players
{
	/// <summary>
	/// Host-local day memory PER IDENTITY: the last time each moderator token was
	/// seen in this client's room. Keyed by a SHA-256 fingerprint, never the
	/// token itself, so the file holds nothing that could impersonate a
	/// moderator if copied.
	/// </summary>
	internal static class TokenLastSeen
	{
		// Domain separator hashed in front of every token. Do not change it
		// without migrating the file.
		private const string Domain = "SharePermissions/token-last-seen/v1\n";
		/// <summary>
		/// Lives beside other per-user data; the file stores only fingerprints and Unix seconds,
		/// never a token.
		/// </summary>
		private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.TokenLastSeen.dat");

		// Re-probed when a read came back unreadable, so a transient file lock
		// can heal without re-reading the file on every access.
		private static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);

		private static Dictionary<string, long> seen;
		private static bool fileUnreadable;
		private static DateTime nextRetryUtc;

		/// <summary>
		/// Lazily loaded. While the file is unreadable it is re-read at most once
		/// per UnreadableRetry; a fresh read is unioned with what this client has
		/// recorded since, keeping the later timestamp, so a resolved transient
		/// lock cannot move a moderator's last-seen backwards.
		/// </summary>
		private static Dictionary<string, long> Seen
		{
			get
			{
				// A cached map is reused unless the last read failed and the retry window has
				// passed, so a readable file is read only once.
				if (seen != null && (!fileUnreadable || DateTime.UtcNow < nextRetryUtc))
				{
					return seen;
				}
				// The retry stamp is set before reading, so a read that fails again waits a full
				// UnreadableRetry before the next attempt.
				nextRetryUtc = DateTime.UtcNow + UnreadableRetry;
				string raw = file.Read();
				Dictionary<string, long> fresh = Parse(raw);
				if (seen != null)
				{
					foreach (KeyValuePair<string, long> entry in seen)
					{
						long diskValue;
						// Keeps the later of the disk value and the in-memory value, so a stamp
						// made while the file was unreadable survives the merge.
						if (!fresh.TryGetValue(entry.Key, out diskValue) || diskValue < entry.Value)
						{
							fresh[entry.Key] = entry.Value;
						}
					}
				}
				seen = fresh;
				// A null read marks the file unreadable; an empty but readable file loads as an
				// empty map and leaves the flag clear.
				fileUnreadable = raw == null;
				return seen;
			}
		}

		/// <summary>
		/// SHA-256 over the domain separator and the token; the first twelve
		/// bytes as lowercase hex.
		/// </summary>
		private static string Fingerprint(string token)
		{
			using (SHA256 sha = SHA256.Create())
			{
				byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(Domain + token));
				// Twelve bytes become 24 hex characters, the exact key length Parse accepts.
				StringBuilder sb = new StringBuilder(2 * 12);
				for (int i = 0; i < 12; i++)
				{
					// Invariant culture keeps the hex form identical on every locale, so
					// fingerprints match across sessions.
					sb.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Stamps a token as seen now and, when the promoted token store was
		/// readable, prunes fingerprints no stored token still produces, so stale
		/// marks cannot accumulate without bound. A stamp that cannot persist is
		/// dropped rather than retried.
		/// </summary>
		internal static void Record(string token)
		{
			// Malformed tokens are ignored, so the file never grows keys for strings that were
			// never real tokens.
			if (!TokenGenerator.IsHexToken(token))
			{
				return;
			}
			try
			{
				Dictionary<string, long> current = Seen;
				current[Fingerprint(token)] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				// Prune only against a fully-loaded token store: a token the
				// memory does not know yet may live in a store that was never
				// loaded.
				if (!PromotedTokenStore.FileUnreadable)
				{
					HashSet<string> live = new HashSet<string>(
						PromotedTokenStore.AllTokens().Select(Fingerprint),
						StringComparer.Ordinal);
					// The keys are copied with ToList first, because removing from a dictionary
					// while enumerating it throws.
					foreach (string stale in current.Keys.Where(k => !live.Contains(k)).ToList())
					{
						current.Remove(stale);
					}
				}
				// Never overwrite a file that could not be read.
				if (fileUnreadable)
				{
					return;
				}
				file.Write(Serialize(current));
			}
			catch (Exception e)
			{
				SharePermissions.Core.Plugin.Logger.LogWarning("Moderator last-seen record failed: " + e.Message);
			}
		}

		/// <summary>
		/// The Unix timestamp this client last saw the token in its room, or null
		/// when never.
		/// </summary>
		internal static long? LastSeenUnix(string token)
		{
			if (!TokenGenerator.IsHexToken(token))
			{
				return null;
			}
			try
			{
				long value;
				// Any failure, including a hashing error, reads as never seen rather than
				// propagating.
				return Seen.TryGetValue(Fingerprint(token), out value) ? (long?)value : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Whole LOCAL calendar days since the token was last seen, never
		/// negative. Null when never seen.
		/// </summary>
		internal static int? DaysSinceSeen(string token)
		{
			long? seenAt = LastSeenUnix(token);
			if (seenAt == null)
			{
				return null;
			}
			// The timestamp is converted to a local date before subtracting, so a visit at 23:59
			// counts as one day ago at 00:01.
			DateTime day = DateTimeOffset.FromUnixTimeSeconds(seenAt.Value).LocalDateTime.Date;
			// A clock moved backwards would give a negative count; it is clamped to 0.
			return Math.Max(0, (DateTime.Now.Date - day).Days);
		}

		/// <summary>
		/// Format: comma-separated "fingerprint:unixSeconds" — the separators are
		/// outside the 24-nibble fingerprint alphabet. Malformed pairs are
		/// skipped.
		/// </summary>
		private static Dictionary<string, long> Parse(string csv)
		{
			Dictionary<string, long> map = new Dictionary<string, long>(StringComparer.Ordinal);
			if (string.IsNullOrWhiteSpace(csv))
			{
				return map;
			}
			foreach (string entry in csv.Split(','))
			{
				string[] pieces = entry.Trim().Split(':');
				long unixSeconds;
				// NumberStyles.None rejects signs, spaces and separators, so only plain digit runs
				// parse, and a duplicate key keeps its last value.
				if (pieces.Length == 2 && pieces[0].Length == 24
					&& long.TryParse(pieces[1], NumberStyles.None, CultureInfo.InvariantCulture, out unixSeconds))
				{
					map[pieces[0]] = unixSeconds;
				}
			}
			return map;
		}

		private static string Serialize(Dictionary<string, long> map)
		{
			// Ordinal key order makes the output deterministic, so identical data always writes
			// identical bytes.
			return string.Join(",", map.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + ":" + kv.Value.ToString(CultureInfo.InvariantCulture)));
		}
	}
}
