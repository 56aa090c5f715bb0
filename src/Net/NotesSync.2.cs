using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net
{
    // Player-notes cargo: the host keeps the converged notes store for all moderators.
    // A moderating non-host uploads its local store to the host; the host sends its full
    // store to a newly pinged moderator and forwards new notes and tombstones to the
    // other moderators in the room.
    internal static class NotesSync
    {
        private const int ChunkSize = 15;
        private const string AllSyncSentinel = "done";

        // One upload per session.
        private static bool uploadedThisSession;

        internal static void ResetSession()
        {
            uploadedThisSession = false;
        }

        // A new master has none of our uploads, so the one-upload rule re-arms here.
        internal static void OnMasterSwitched()
        {
            uploadedThisSession = false;
        }

        // Host-side: one newly pinged moderator. The host sends ONLY to this actor, ending
        // with "done".
        internal static void SendFullTo(int actor)
        {
            if (!SemiFunc.IsMasterClient()) return;
            // Sending the full store ends with "done" so the receiver knows the sync is complete.
            SendChunkedToActors("NotesSync", AllItems(), new[] { actor }, allowDone: true);
        }

        // Non-host moderator, once per session: ship the whole local store to the host.
        internal static void UploadAllToHost()
        {
            if (SemiFunc.IsMasterClient() || uploadedThisSession) return;
            if (!ModerationActions.LocalCanModerate) return;
            // The flag is set before sending, so a failed send is not retried this session.
            uploadedThisSession = true;

            // Exactly one empty "done" when there is nothing to send.
            var chunks = PlayerNotesCore.Chunk(NotesStore.LocalItems(), ChunkSize);
            // Exactly one empty "done" frame is sent when the store is empty.
            if (chunks.Count == 0) chunks.Add(new List<string>());
            for (int i = 0; i < chunks.Count; i++)
                CommandSender.Send("NotesUpload", BuildArgs(chunks[i], i == chunks.Count - 1), ReceiverGroup.MasterClient);
        }

        // Single-note member path: same wire as the upload above.
        internal static void SendOneToHost(PlayerNote note)
        {
            if (SemiFunc.IsMasterClient()) return;
            // Always marked "more", so a single note never closes a full upload.
            CommandSender.Send("NotesUpload", new object[] { "more", PlayerNotesCore.Encode(in note) }, ReceiverGroup.MasterClient);
        }

        // Host-side forward of newly-merged notes/tombstones to every in-room moderator but the
        // actor the cargo arrived from. Zero targets → zero sends.
        internal static void ForwardNew(List<PlayerNote> notes, List<string> tombstones, int exceptActor)
        {
            if (!SemiFunc.IsMasterClient()) return;
            // Nothing merged means nothing to forward.
            if (notes.Count == 0 && tombstones.Count == 0) return;

            var targets = ModeratorActors.InRoomExcept(exceptActor);
            // Zero targets means no sends.
            if (targets.Length == 0) return;

            var items = new List<string>(notes.Count + tombstones.Count);
            foreach (var note in notes) items.Add(PlayerNotesCore.Encode(in note));
            // Tombstones follow the notes in the same chunked stream.
            items.AddRange(tombstones);
            SendChunkedToActors("NotesSync", items, targets, allowDone: false);
        }

        // Host-side: one deletion to every in-room moderator (no "done").
        internal static void BroadcastTombstone(string id)
        {
            if (!SemiFunc.IsMasterClient()) return;
            // -1 excludes nobody except the host itself.
            var targets = ModeratorActors.InRoomExcept(-1);
            if (targets.Length == 0) return;

            CommandSender.SendToActors("NoteTombstone", new object[] { id }, targets);
        }

        // ---- payload builders ----

        private static List<string> AllItems()
        {
            var items = new List<string>();
            foreach (var note in NotesStore.All())
                items.Add(PlayerNotesCore.Encode(in note));
            foreach (var id in NotesStore.Tombstones())
                items.Add(id);
            return items;
        }

        // Wire frame = [mode][item...]; a final frame carries "done" when done is set,
        // every other frame carries "more".
        private static object[] BuildArgs(List<string> chunk, bool done)
        {
            var args = new object[chunk.Count + 1];
            // Slot 0 is the mode; items start at index 1.
            args[0] = done ? AllSyncSentinel : "more";
            for (int i = 0; i < chunk.Count; i++) args[i + 1] = chunk[i];
            return args;
        }

        private static void SendChunkedToActors(string wire, List<string> items, int[] actors, bool allowDone)
        {
            if (actors.Length == 0) return;
            var chunks = PlayerNotesCore.Chunk(items, ChunkSize);
            // One empty frame when the batch is empty.
            if (chunks.Count == 0) chunks.Add(new List<string>());
            for (int i = 0; i < chunks.Count; i++)
            {
                bool isLast = i == chunks.Count - 1;
                // Only the final frame may carry "done", and only when allowDone is set.
                CommandSender.SendToActors(wire, BuildArgs(chunks[i], allowDone && isLast), actors);
            }
        }
    }
}
