using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace SharePermissions.Core;

// Persisted backing for the Players->History tab: an append-only JSONL
// store in the data folder.
internal static class AuditStore
{
	/// <summary>
	/// Both the loaded tail and the live list are capped at this many entries; TryAppend drops the
	/// oldest once a new entry pushes the count past it.
	/// </summary>
	private const int MaxSnapshot = 500;   // same in-memory cap the UI always used
	private static readonly List<(string display, string key, DateTime when)> past = new List<(string, string, DateTime)>();
	private static readonly HashSet<string> knownKeys = new HashSet<string>();
	private static string storePath;
	private static bool loaded;

	private static string StorePath
	{
		get
		{
			if (!string.IsNullOrEmpty(storePath)) return storePath;
			// Resolved lazily and cached, so every read and write in a session uses the same file.
			storePath = ModPaths.InDataDir("sharepermissions-history.jsonl", "sharepermissions-history.jsonl");
			return storePath;
		}
	}

	[Serializable]
	private sealed class Line
	{
		public string t = "";   // ISO-8601 with local offset ("o")
		public string k = "";   // snapshot entry: [HH:mm:ss] title
	}

	// Bumps on every change of the displayed history.
	internal static int Revision { get; private set; }

	// Called once: seeds the shown history and the in-session dedup set
	// from disk, best-effort trims a runaway file.
	internal static void Init()
	{
		// Set before the read so a failed or partial load is never retried; later appends still
		// work against the same file.
		if (loaded) return;
		loaded = true;
		try
		{
			if (!File.Exists(StorePath)) return;
			var lines = new List<(DateTime, string)>();
			var keys = new HashSet<string>();
			int total = 0, unreadable = 0;
			foreach (string line in File.ReadAllLines(StorePath))
			{
				if (string.IsNullOrWhiteSpace(line)) continue;
				total++;
				Line e = null;
				try { e = JsonUtility.FromJson<Line>(line); } catch { }
				if (e == null || string.IsNullOrEmpty(e.k)) { unreadable++; continue; }
				// Only the first line with a given key is kept, so a retried append never shows
				// twice.
				if (!keys.Add(e.k)) continue;   // exact-duplicate key = a retried write
				// An unparsable time leaves the default value, which DisplayOf and PastEntries
				// treat as "no time".
				_ = DateTime.TryParse(e.t, CultureInfo.InvariantCulture,
					DateTimeStyles.RoundtripKind, out DateTime when);
				lines.Add((when, e.k));
			}
			// Only the newest MaxSnapshot unique lines seed the view and the dedup set, so 620
			// unique lines give skip = 120.
			int skip = Math.Max(0, lines.Count - MaxSnapshot);
			for (int i = skip; i < lines.Count; i++)
			{
				knownKeys.Add(lines[i].Item2);
				past.Add((DisplayOf(lines[i].Item1, lines[i].Item2), lines[i].Item2, lines[i].Item1));
			}
			Revision++;
			if (past.Count > 0)
				Plugin.Logger.LogInfo($"[SharePermissions] Loaded {past.Count} persisted history entries");
			if (unreadable > 0)
				// Hand edits and mid-write truncations are allowed to exist;
				// say how many lines the store lost instead of dropping them
				// without a trace
				Plugin.Logger.LogWarning($"[SharePermissions] History store: {unreadable} unreadable line(s) skipped " +
					"(hand edit or truncated write) - dropped at the next compaction");
			// Compaction needs more than 1000 non-blank lines, so a file sitting just over the cap
			// is not rewritten on every start.
			if (ModConfig.PersistHistory.Value && total > 1000)
				Compact(lines.GetRange(skip, lines.Count - skip));
		}
		catch (Exception e)
		{
			Plugin.Logger.LogWarning($"[SharePermissions] History snapshot load failed: {e.Message}");
		}
	}

	internal static void TryAppend(string entry)
	{
		try
		{
			if (!ModConfig.PersistHistory.Value) return;
			// Adding to the dedup set before writing blocks a second write of the same entry; the
			// catch removes the key again if the write fails.
			if (!knownKeys.Add(entry)) return;      // already on disk (re-exported row)
			DateTime when = EventTimeOf(entry);
			string json = JsonUtility.ToJson(new Line
			{
				t = when.ToString("o", CultureInfo.InvariantCulture),
				k = entry,
			});
			File.AppendAllText(StorePath, json + Environment.NewLine);
			past.Add((DisplayOf(when, entry), entry, when));
			Revision++;
			// A key dropped from the dedup set here can be written to disk again if the same entry
			// comes back later.
			if (past.Count > MaxSnapshot)
			{
				// The oldest shown entry leaves the snapshot and the dedup set.
				string dropped = past[0].Item2;
				past.RemoveAt(0);
				knownKeys.Remove(dropped);
			}
		}
		catch (Exception e)
		{
			// Removing the key lets a later TryAppend of the same entry try the write again.
			knownKeys.Remove(entry);   // durability promise: failed writes retry
			Plugin.Logger.LogError($"[SharePermissions] History persist failed: {e}");
		}
	}

	// The entry's own clock time, or now when it carries none.
	internal static DateTime EventTimeOf(string entry)
	{
		return TryEventTimeOf(entry, out DateTime when) ? when : DateTime.Now;
	}

	// "[HH:mm:ss] title" -> that clock time on the most recent calendar day
	// not after now+12h; false when the entry carries no clock.
	internal static bool TryEventTimeOf(string entry, out DateTime when)
	{
		DateTime now = DateTime.Now;
		int close = entry.IndexOf(']');
		// close > 1 requires at least one character between the brackets; the entry is assumed to
		// start with '['.
		if (close > 1 && TimeSpan.TryParseExact(entry.Substring(1, close - 1),
			"hh\\:mm\\:ss", CultureInfo.InvariantCulture, out TimeSpan tod))
		{
			// Example: at 01:00, "[23:30:00]" becomes yesterday 23:30, because today's 23:30 is
			// more than 12h ahead; "[12:30:00]" stays today.
			DateTime w = now.Date + tod;
			if (w > now.AddHours(12)) w = w.AddDays(-1);
			when = w;
			return true;
		}
		when = default;
		return false;
	}

	// Rewrite the capped store from the snapshot, never reading the old file.
	private static void Compact(List<(DateTime, string)> keep)
	{
		string tmp = StorePath + ".tmp";
		bool tmpWritten = false;
		try
		{
			var lines = new List<string>(keep.Count);
			foreach (var (t, k) in keep)
				lines.Add(JsonUtility.ToJson(new Line { t = t.ToString("o", CultureInfo.InvariantCulture), k = k }));
			// The new content goes to a side file first, so an interrupted write cannot truncate
			// the live store.
			File.WriteAllLines(tmp, lines);
			tmpWritten = true;
			try { File.Replace(tmp, StorePath, null); }
			catch { File.Copy(tmp, StorePath, true); try { File.Delete(tmp); } catch { } }
			Plugin.Logger.LogInfo($"[SharePermissions] Compacted history store to {lines.Count} entries");
		}
		catch (Exception e)
		{
			Plugin.Logger.LogWarning($"[SharePermissions] History compaction skipped: {e.Message}");
			try
			{
				// A fully written tmp whose swap then failed is as good as the
				// store itself: promote IT rather than deleting it.
				if (tmpWritten && !File.Exists(StorePath)) File.Move(tmp, StorePath);
				else if (File.Exists(tmp)) File.Delete(tmp);
			}
			catch { }
		}
	}

	// Snapshot copy for the Players>History list: the newest maxCount
	// entries not in excludeKeys, oldest first.
	internal static List<(string display, DateTime? eventTime)> PastEntries(int maxCount, ICollection<string> excludeKeys)
	{
		var kept = new List<(string, DateTime?)>();
		if (maxCount <= 0) return kept;
		// The walk runs from newest to oldest, so the cap keeps the newest rows; Reverse then puts
		// them back oldest first.
		for (int i = past.Count - 1; i >= 0 && kept.Count < maxCount; i--)
			if (!excludeKeys.Contains(past[i].key))
				kept.Add((past[i].display, past[i].when == default ? (DateTime?)null : past[i].when));
		kept.Reverse();
		return kept;
	}

	// Newest stored wall-clock time of an entry line; false when the store
	// never saw that key.
	internal static bool TryStoredTimeOf(string key, out DateTime when)
	{
		for (int i = past.Count - 1; i >= 0; i--)
			if (past[i].key == key) { when = past[i].when; return when != default; }
		when = default;
		return false;
	}

	internal static List<(DateTime when, string key)> PastRecords()
	{
		var list = new List<(DateTime, string)>(past.Count);
		foreach (var (_, key, when) in past) list.Add((when, key));
		return list;
	}

	internal static bool ClearAll()
	{
		try
		{
			// If the delete fails, the file is emptied instead, so no old lines reload on the next
			// start.
			if (File.Exists(StorePath)) File.Delete(StorePath);
		}
		catch
		{
			try { File.WriteAllText(StorePath, ""); }
			catch (Exception e)
			{
				Plugin.Logger.LogError($"[SharePermissions] History clear failed: {e}");
				return false;
			}
		}
		past.Clear();
		knownKeys.Clear();
		Revision++;
		return true;
	}

	private static string DisplayOf(DateTime t, string key)
	{
		// Entries with no known time are shown exactly as stored.
		if (t == default) return key;
		// "[HH:mm:ss] title" is shown with its date stamp instead.
		int i = key.IndexOf("] ", StringComparison.Ordinal);
		string body = i >= 0 ? key.Substring(i + 2) : key;
		// Example: "[14:05:09] Kick" with a time of 3 March becomes "[03-03 14:05] Kick".
		return $"[{t:MM-dd HH:mm}] {body}";
	}
}
