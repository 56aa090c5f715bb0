using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net
{
    /// <summary>
    /// The host's notebook goes out in chunks of ChunkSize items. Only the
    /// last chunk of a full send carries "done".
    /// </summary>
    internal static class NotesSync
    {
        /// <summary>
        /// For example, 40 items go as 15, 15 and 10, and only the third carries "done" on a full
        /// send.
        /// </summary>
        private const int ChunkSize = 15;

        // Client: once per host, resend everything held locally.
        private static bool uploadedThisSession;

        internal static void ResetSession()
        {
            uploadedThisSession = false;
        }

        internal static void OnMasterSwitched()
        {
            // A new host gets this client's notes again.
            uploadedThisSession = false;
        }

        internal static void SendFullTo(int actor)
        {
            if (!SemiFunc.IsMasterClient()) return;
            // allowDone is on, so the target learns when the whole notebook has arrived.
            SendChunkedToActors("NotesSync", AllItems(), new int[] { actor }, true);
        }

        /// <summary>Client -> host one-shot upload of its local store, for a
        /// client that may moderate.</summary>
        internal static void UploadAllToHost()
        {
            if (SemiFunc.IsMasterClient() || uploadedThisSession) return;
            if (!ModerationActions.LocalCanModerate) return;
            // Flagged before sending, so failed sends are not retried until the session or host
            // changes.
            uploadedThisSession = true;
            List<List<string>> chunks = PlayerNotesCore.Chunk(NotesStore.LocalItems(), ChunkSize);
            // An empty store still sends one empty "done" chunk, so the host sees the upload
            // finish.
            if (chunks.Count == 0) chunks.Add(new List<string>());
            for (int i = 0; i < chunks.Count; i++)
                CommandSender.Send("NotesUpload", BuildArgs(chunks[i], i == chunks.Count - 1),
                                   ReceiverGroup.MasterClient);
        }

        /// <summary>Client -> host upload of a single note, as a "more"
        /// chunk.</summary>
        internal static void SendOneToHost(PlayerNote note)
        {
            if (SemiFunc.IsMasterClient()) return;
            CommandSender.Send("NotesUpload", new object[] { "more", PlayerNotesCore.Encode(note) },
                               ReceiverGroup.MasterClient);
        }

        /// <summary>Host -> every OTHER moderator, after accepting an upload
        /// -- the author's own copy is already updated. Chunks without
        /// "done". A host alone in the room sends nothing.</summary>
        internal static void ForwardNew(List<PlayerNote> notes, List<string> tombstones, int exceptActor)
        {
            if (!SemiFunc.IsMasterClient()) return;
            if (notes.Count == 0 && tombstones.Count == 0) return;
            int[] roster = ModeratorActors.InRoomExcept(exceptActor);
            if (roster.Length == 0) return;
            var items = new List<string>(notes.Count + tombstones.Count);
            foreach (PlayerNote note in notes) items.Add(PlayerNotesCore.Encode(note));
            // Tombstones travel as bare IDs in the same item list as encoded notes.
            items.AddRange(tombstones);
            // Forwarded chunks never carry "done"; they are additions, not a full set.
            SendChunkedToActors("NotesSync", items, roster, false);
        }

        /// <summary>Host-executed delete, broadcast to every moderator.</summary>
        internal static void BroadcastTombstone(string id)
        {
            if (!SemiFunc.IsMasterClient()) return;
            // -1 excludes only the local host.
            int[] roster = ModeratorActors.InRoomExcept(-1);
            if (roster.Length == 0) return;
            CommandSender.SendToActors("NoteTombstone", new object[] { id }, roster);
        }

        private static List<string> AllItems()
        {
            var items = new List<string>();
            foreach (PlayerNote note in NotesStore.All())
                items.Add(PlayerNotesCore.Encode(note));
            foreach (string id in NotesStore.Tombstones())
                items.Add(id);
            return items;
        }

        private static object[] BuildArgs(List<string> chunk, bool done)
        {
            object[] args = new object[chunk.Count + 1];
            // The marker comes first and the items follow, so args has chunk.Count + 1 entries.
            args[0] = done ? "done" : "more";
            for (int i = 0; i < chunk.Count; i++) args[i + 1] = chunk[i];
            return args;
        }

        private static void SendChunkedToActors(string wire, List<string> items, int[] actors, bool allowDone)
        {
            if (actors.Length == 0) return;
            List<List<string>> chunks = PlayerNotesCore.Chunk(items, ChunkSize);
            // An empty notebook still sends one chunk, which SendFullTo marks "done".
            if (chunks.Count == 0) chunks.Add(new List<string>());
            for (int i = 0; i < chunks.Count; i++)
            {
                bool done = i == chunks.Count - 1;
                CommandSender.SendToActors(wire, BuildArgs(chunks[i], allowDone && done), actors);
            }
        }
    }
}
