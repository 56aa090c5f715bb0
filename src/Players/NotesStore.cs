using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SharePermissions.Core;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Players
{
    // The one holder of the note store. The store is loaded the first time a note is asked
    // for. Incoming notes from other players are merged into it in place.
    internal static class NotesStore
    {
        private static string filePath;
        private static NotesState state; // loaded on first use
        private static bool fileUnreadable; // the file exists but could not be parsed
        private const float UnreadableRetrySeconds = 5f;
        private static float unreadableRetryAt;
        private const int MaxQuarantinedCopies = 5;

        // A change that arrived from the wire is saved once the burst goes quiet, bounded by
        // one maximum delay from the first pending change. A failed write is retried on a
        // timer rather than waiting for the next change.
        private static bool savePending;
        private static float pendingSince;
        private static float lastWireChange;
        private const float WireSaveQuietSeconds = 1f;
        private const float WireSaveMaxDelaySeconds = 10f;
        private const float SaveRetrySeconds = 30f;
        private static float retryNotBefore;

        private static string FilePath
        {
            get
            {
                if (!string.IsNullOrEmpty(filePath)) return filePath;
                filePath = ModPaths.InDataDir("SharePermissions.Notes.json", "SharePermissions.Notes.json");
                return filePath;
            }
        }

        private static NotesState State
        {
            get
            {
                if (state == null) Load();
                return state;
            }
        }

        private static long NowUnix() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private static string TmpPath => FilePath + ".tmp";

        // The file exists but would not read - distinct from it simply not existing yet.
        // A save issued then would write this session's known notes as the whole file and turn
        // a recoverable problem into permanent loss. While this is set nothing is written.
        internal static bool FileUnreadable => fileUnreadable;

        // Bumped on every load of fresh state and on every change to the store's contents.
        internal static int Revision { get; private set; }

        private static void Load()
        {
            // Bumped before the read so that even a failed load gives readers a new revision to
            // compare against.
            Revision++;
            if (TryReadDisk(out NotesState loaded))
            {
                state = loaded;
                return;
            }
            // The session starts empty and is merged into the file once it reads.
            state = new NotesState();
            fileUnreadable = true;
            unreadableRetryAt = Time.realtimeSinceStartup + UnreadableRetrySeconds;
        }

        // Reads the note store from disk into `loaded` (empty unless a copy was read).
        // Returns false ONLY when the file will not read - nothing must be written over a file
        // that could not be read. A missing, corrupt or recovered file returns true.
        private static bool TryReadDisk(out NotesState loaded)
        {
            loaded = new NotesState();
            try
            {
                // Remembers that the real file was quarantined, so an empty start after no usable
                // .tmp gets a warning rather than passing silently.
                bool jsonCorrupt = false;
                if (File.Exists(FilePath))
                {
                    string json;
                    try { json = File.ReadAllText(FilePath); }
                    catch (Exception ex)
                    {
                        Plugin.Logger.LogWarning(
                            "Player notes file could not be read (" + ex.Message +
                            ") - nothing is written over it; changes are kept in memory and merged in once it reads");
                        // False here means the file is there but the read threw; a write now would
                        // replace notes that were never seen.
                        return false;
                    }
                    if (PlayerNotesCore.TryParseJson(json, NowUnix(), out NotesState fromDisk))
                    {
                        loaded = fromDisk;
                        return true;
                    }

                    // Corrupt - quarantine it and fall through to recovery of a leftover .tmp
                    // before settling for empty.
                    jsonCorrupt = true;
                    // The corrupt file is moved out of the way before the .tmp is tried, so the
                    // recovery move into place finds no file and can go ahead.
                    Quarantine();
                }

                if (TryRecoverTmp(out NotesState recovered))
                {
                    loaded = recovered;
                    return true;
                }

                if (jsonCorrupt)
                    Plugin.Logger.LogWarning("Player notes: no usable copy - starting empty");
                // A missing file with no .tmp is a normal first run: true with an empty store, and
                // writing is allowed.
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Player notes load failed: " + ex.Message +
                                         " - nothing is written until it reads");
                // Any other failure, such as a .tmp that exists but throws on read, also counts as
                // unreadable, so nothing is written.
                return false;
            }
        }

        // Moves the corrupt file aside instead of just overwriting it. Only the most recent
        // copies are kept.
        private static void Quarantine()
        {
            string quarantine = FilePath + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            try
            {
                string target = quarantine;
                int suffix = 2;
                while (File.Exists(target)) target = quarantine + "-" + suffix++; // same-second failures
                File.Move(FilePath, target);
                Plugin.Logger.LogWarning("Player notes file was corrupt - moved to " + target);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Player notes file corrupt and quarantine failed (" + ex.Message + ")");
                return;
            }

            // The timestamp in the name makes Ordinal sort oldest-first. Count and delete are
            // best-effort - a failure here must never turn a recovered load into a dropped one.
            try
            {
                string dir = Path.GetDirectoryName(FilePath);
                // With no directory part, the bak files cannot be listed, so pruning is skipped.
                if (string.IsNullOrEmpty(dir)) return;
                var copies = new List<string>(Directory.GetFiles(dir, Path.GetFileName(FilePath) + ".bak*"));
                copies.Sort(StringComparer.Ordinal);
                // With 7 copies and a limit of 5, the loop deletes the two oldest, at indexes 0
                // and 1.
                for (int i = 0; i < copies.Count - MaxQuarantinedCopies; i++)
                {
                    File.Delete(copies[i]);
                    Plugin.Logger.LogWarning($"Player notes: deleted the oldest quarantined copy {copies[i]} (keeping {MaxQuarantinedCopies})");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Player notes: could not prune old quarantined copies (" + ex.Message + ")");
            }
        }

        // Save writes .tmp first, then moves it over the real file. If that final move fails,
        // .tmp holds the newest intact copy - promote it.
        private static bool TryRecoverTmp(out NotesState recovered)
        {
            recovered = new NotesState();
            string tmp = TmpPath;
            // Returning false when there is no .tmp or it will not parse lets the caller fall back
            // to an empty store.
            if (!File.Exists(tmp)) return false;
            string json = File.ReadAllText(tmp);
            if (!PlayerNotesCore.TryParseJson(json, NowUnix(), out recovered)) return false;
            Plugin.Logger.LogWarning("Player notes recovered from " + tmp + " - the last save could not replace the file");
            try
            {
                // The move only happens when the real file is gone, for example after Quarantine;
                // a real file already in place is never overwritten here.
                if (!File.Exists(FilePath)) File.Move(tmp, FilePath);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Player notes: could not move the recovered copy into place (" + ex.Message + ")");
            }
            return true;
        }

        // Retries a file that would not read; once it reads, this session's deletions and notes
        // are merged into what the file holds and a save is queued.
        private static bool TryRereadUnreadable()
        {
            // Returns true when the file is readable, so Save can call this on every write.
            if (!fileUnreadable) return true;
            // The retry timer is pushed back before the read, so a failing read is tried again at
            // most once every 5s.
            unreadableRetryAt = Time.realtimeSinceStartup + UnreadableRetrySeconds;
            if (!TryReadDisk(out NotesState fromDisk)) return false;

            NotesState session = state ?? new NotesState();
            // Deletions are applied before notes are added, so a note deleted this session is not
            // brought back by the copy on disk.
            foreach (string id in session.TombstoneOrder)
                PlayerNotesCore.Delete(fromDisk, id);
            int merged = 0;
            foreach (PlayerNote n in session.Notes)
                if (PlayerNotesCore.TryAdd(fromDisk, in n, session.LocalIds.Contains(n.Id), out _)) merged++;

            state = fromDisk;
            Revision++;
            fileUnreadable = false;
            Plugin.Logger.LogInfo($"Player notes file read on retry - merged {merged} note(s) and {session.TombstoneOrder.Count} deletion(s) from this session");
            // The merged result exists only in memory until this queued save writes it.
            savePending = true;
            return true;
        }

        // Stamps the wire-driven change and defers its save behind the end of the burst
        // (FlushPendingSave): saving on each note would rewrite the whole file per note. The
        // deferral is bounded by WireSaveMaxDelaySeconds from the FIRST pending change.
        private static void MarkWireChange()
        {
            float now = Time.realtimeSinceStartup;
            // pendingSince is only set on the first change of a burst, so a stream of changes
            // cannot push the save back forever.
            if (!savePending) pendingSince = now;
            savePending = true;
            lastWireChange = now;
        }

        internal static void FlushPendingSave() => FlushPendingSave(false);

        // `immediate` saves without waiting for the quiet window or the retry timer.
        internal static void FlushPendingSave(bool immediate)
        {
            if (fileUnreadable)
            {
                if (immediate || Time.realtimeSinceStartup >= unreadableRetryAt)
                    TryRereadUnreadable();  // merges this session's notes into the file's
            }
            if (fileUnreadable) return; // Save would refuse anyway
            if (!savePending) return;
            if (!immediate)
            {
                float now = Time.realtimeSinceStartup;
                if (now < retryNotBefore) return; // a failed write is waiting before it is retried
                // The save waits until there has been 1s with no change, but never longer than 10s
                // after the first pending change.
                if (now - lastWireChange < WireSaveQuietSeconds &&
                    now - pendingSince < WireSaveMaxDelaySeconds) return; // the burst is still going
            }
            Save();
        }

        private static void Save()
        {
            if (!TryRereadUnreadable())
            {
                // Keep the change in memory and retry; never write a partial or empty merge
                // over notes on disk we could not read.
                Plugin.Logger.LogWarning("Player notes: the notes file still cannot be read - this change is kept in memory only for now, so the notes in the file are not overwritten");
                savePending = true;
                return;
            }

            // Cleared before the write; if the write fails, the catch sets it again.
            savePending = false; // a change from here on starts a new settled save
            string tmp = TmpPath;
            try
            {
                // The whole store goes to .tmp first, so a crash mid-write leaves the real file
                // intact and TryRecoverTmp can use the .tmp.
                File.WriteAllText(tmp, PlayerNotesCore.ToJson(State));
                if (!File.Exists(FilePath))
                    File.Move(tmp, FilePath);
                else
                {
                    try
                    {
                        // File.Replace swaps the .tmp in over the real file; where it throws, the
                        // fallback below copies it over instead.
                        File.Replace(tmp, FilePath, null);
                    }
                    catch
                    {
                        File.Copy(tmp, FilePath, true);
                        // A .tmp left behind after the copy holds the same content, so failing to
                        // delete it does no harm.
                        try { File.Delete(tmp); } catch { }
                    }
                }
                retryNotBefore = 0f;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Player notes save failed: " + ex.Message + " - will retry");
                float now = Time.realtimeSinceStartup;
                // A failed write starts a new pending window and blocks automatic retries for 30s.
                savePending = true;
                pendingSince = now;
                retryNotBefore = now + SaveRetrySeconds;
            }
        }

        // ---- Read API ----

        internal static IReadOnlyList<PlayerNote> All() => State.Notes;

        // Seeds the local set on first read; saved only when the seeding changed something.
        internal static List<string> LocalItems()
        {
            EnsureLocalSeeded();
            return PlayerNotesCore.LocalItems(State);
        }

        private static void EnsureLocalSeeded()
        {
            if (State.LocalKnown) return;
            // Saves only when seeding changed something, so reads do not rewrite the file.
            if (PlayerNotesCore.SeedLocal(State, ModerationActions.LocalSteamId)) Save();
        }

        // The removed ids themselves, not just counts.
        internal static IReadOnlyList<string> Tombstones() => State.TombstoneOrder;

        internal static int CountFor(string steamId) => PlayerNotesCore.CountFor(State, steamId);
        internal static List<PlayerNote> For(string steamId) => PlayerNotesCore.For(State, steamId);
        internal static PlayerNote? Find(string id)
        {
            foreach (PlayerNote n in State.Notes) if (n.Id == id) return n;
            return null;
        }

        // The local writer. `reason` carries why a note was not stored.
        internal static bool TryAddLocal(string targetSteamId, string rawText,
                                         string authorSteamId, string authorName, string lobbyName,
                                         out PlayerNote note, out string reason)
        {
            note = default;
            reason = "";
            string text = PlayerNotesCore.SanitizeText(rawText);
            // Text that is empty after sanitising is refused without logging.
            if (text.Length == 0) { reason = "empty"; return false; }
            if (!SteamIdText.IsWellFormed(targetSteamId))
            {
                reason = "no-steamid";
                LogUnstored(reason);
                return false;
            }

            note = new PlayerNote(
                PlayerNotesCore.NewId(),
                targetSteamId,
                text,
                PlayerNotesCore.IsSteamId(authorSteamId) ? authorSteamId : "0",
                PlayerNotesCore.SanitizeName(authorName, PlayerNotesCore.MaxAuthorName),
                PlayerNotesCore.SanitizeName(lobbyName, PlayerNotesCore.MaxLobbyName),
                NowUnix());

            EnsureLocalSeeded();
            if (!PlayerNotesCore.TryAdd(State, in note, true, out reason))
            {
                // "target-full" is an expected limit, so it is not logged as a failure.
                if (reason != "target-full") LogUnstored(reason);
                return false;
            }
            Revision++;
            // A local note is saved at once, not debounced like changes from the wire.
            Save();
            return true;
        }

        private static void LogUnstored(string reason)
        {
            Plugin.Logger.LogWarning("Player notes: a note written here was not stored (" + reason + ")");
        }

        // ---- Write API consumed by the transport ----

        // Applies a decoded incoming payload and reports exactly what this payload added.
        internal static void ApplyIncoming(IEnumerable<string> items,
                                           out List<PlayerNote> addedNotes,
                                           out List<string> addedTombstones)
            => ApplyIncoming(items, null, out addedNotes, out addedTombstones);

        internal static void ApplyIncoming(IEnumerable<string> items, PlayerNotesCore.UploadVetting vetting,
                                           out List<PlayerNote> addedNotes,
                                           out List<string> addedTombstones)
        {
            addedNotes = new List<PlayerNote>();
            addedTombstones = new List<string>();
            EnsureLocalSeeded();
            if (PlayerNotesCore.MergeIncoming(State, items, NowUnix(), vetting, addedNotes, addedTombstones))
            {
                Revision++;
                // Only payloads that changed something bump the revision and queue a save.
                MarkWireChange();
            }
        }

        internal static bool Delete(string id)
        {
            if (!PlayerNotesCore.IsHexId(id)) return false;
            bool existed = Find(id).HasValue;
            // A repeat delete of an id that already has a tombstone does nothing and does not
            // save.
            if (!existed && State.TombstoneSet.Contains(id)) return false;
            PlayerNotesCore.Delete(State, id);
            Revision++;
            Save();
            // True only when a live note was removed; an unknown id still gets a tombstone, and
            // false is returned.
            return existed;
        }
    }
}
