using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Patches
{
    /// <summary>
    /// This postfix runs after the game's Update on each voice component, so its volume changes
    /// land on values the game has already set for this frame.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    internal static class VoiceChatPatch
    {
        // Actor number -> live VoiceChat component. Every component's Update
        // re-registers, so the map tracks rejoins and replacements.
        internal static readonly Dictionary<int, PlayerVoiceChat> ByActor =
            new Dictionary<int, PlayerVoiceChat>();

        /// <summary>
        /// One buffer of 1024 samples is shared by every AmplitudeFor call, so reads must not
        /// overlap.
        /// </summary>
        private static readonly float[] SampleBuf = new float[1024];

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Update_Postfix(PlayerVoiceChat __instance)
        {
            // The actor number is the PhotonView's creator.
            PhotonView pv = __instance.GetComponent<PhotonView>();
            if (pv == null) return;

            int actor = pv.CreatorActorNr;
            // Photon actor numbers are positive; zero or less means there is no creator to map.
            if (actor <= 0) return;

            // A newer component for the same actor replaces the older entry.
            ByActor[actor] = __instance;

            float factor = VoiceVolumes.FactorFor(actor);
            // The private talking channel: while it is active, every voice
            // except a member's is silenced
            if (PrivateVoiceChannel.LocalActive
                && !PrivateVoiceChannel.IsMemberActor(actor))
            {
                // Private-channel silencing overrides any per-player volume.
                factor = 0f;
            }
            // Exactly 1 leaves the game's volumes untouched and skips the writes.
            if (factor != 1f)
                ApplyVolumeFactor(__instance, factor);

            // Held voices of other players are scaled to their hold level
            if (actor != PhotonNetwork.LocalPlayer.ActorNumber)
            {
                // A negative level means this actor has no hold.
                int holdLevel = VoiceHoldList.LevelFor(actor);
                if (holdLevel >= 0)
                {
                    int received = ReceivedLevel(__instance);
                    // The player's own stated level is preferred; without one, the received level
                    // is used for both values.
                    int own = OwnMicLevels.TryGet(actor, out int stated) ? stated : received;
                    float holdFactor = VoiceHoldCore.LocalFactor(holdLevel, own, received);
                    if (holdFactor != 1f)
                        ApplyHoldFactor(__instance, holdFactor);
                }
            }
        }

        private static class MicSetting
        {
            /// <summary>
            /// The field is resolved once by name, on first use of MicSetting.
            /// </summary>
            internal static readonly AccessTools.FieldRef<PlayerVoiceChat, int> Ref =
                AccessTools.FieldRefAccess<PlayerVoiceChat, int>("microphoneVolumeSetting");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ApplyVolumeFactor(PlayerVoiceChat pvc, float factor)
        {
            // Applied after the game's own Update, every frame.
            if (pvc.lowPassLogic != null)
                pvc.lowPassLogic.Volume *= factor;

            // The TTS voice is only scaled when the avatar is known
            if (pvc.lowPassLogicTTS != null
                && pvc.playerAvatar != null)
                pvc.lowPassLogicTTS.Volume *= factor;
        }

        // Hold levels scale only the main voice, not the TTS voice.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ApplyHoldFactor(PlayerVoiceChat pvc, float factor)
        {
            if (pvc.lowPassLogic != null)
                pvc.lowPassLogic.Volume *= factor;
        }

        // The microphone level this voice arrives with, in percent
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ReceivedLevel(PlayerVoiceChat pvc)
        {
            // A multiplier of 1.0 reads as 100 and 0.854 reads as 85.
            return Mathf.RoundToInt(pvc.microphoneVolumeMultiplier * 100f);
        }

        // Writes the game's microphone volume setting, clamped to 0..100
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WriteLevel(PlayerVoiceChat pvc, int level)
        {
            // For example, 130 is written as 100 and -5 is written as 0.
            MicSetting.Ref(pvc) = Mathf.Clamp(level, 0, 100);
        }

        // The voice AudioSource's live playback amplitude: mean(|sample|) of
        // the block at the playback position. Only decompressed clips are
        // read; anything else reads as silence.
        internal static float AmplitudeFor(int actorNumber)
        {
            // An unseen actor, or a component Unity has destroyed, reads as silence.
            if (!ByActor.TryGetValue(actorNumber, out PlayerVoiceChat pvc)
                || pvc == null)
                return 0f;
            try
            {
                AudioSource src = pvc.audioSource;
                if (src == null || src.clip == null || !src.isPlaying)
                    return 0f;
                // GetData needs decompressed sample data; other load types are treated as silent.
                if (src.clip.loadType != AudioClipLoadType.DecompressOnLoad)
                    return 0f;
                // This reads the 1024 samples from the playback position. If their absolute values
                // sum to 256, the amplitude is 256 / 1024 = 0.25.
                src.clip.GetData(SampleBuf, src.timeSamples);
                float sum = 0f;
                for (int i = 0; i < SampleBuf.Length; i++)
                    sum += Mathf.Abs(SampleBuf[i]);
                return sum / SampleBuf.Length;
            }
            catch { return 0f; }
        }

        // Clears the map; it re-fills as voice components update.
        internal static void ClearActorMap()
        {
            ByActor.Clear();
        }

        // Drops a departed player's entry.
        internal static void ForgetActor(int actor)
        {
            ByActor.Remove(actor);
        }
    }

    // Refuses remote voices whose data is not a character id, and voices
    // spoken through another player's character.
    [HarmonyPatch(typeof(PunVoiceClient), "InstantiateSpeakerForRemoteVoice")]
    internal static class VoiceGuardPatch
    {
        private const float TickSeconds = 1f;
        private static float nextTick;
        /// <summary>
        /// Voice player ids refused until the voice room changes.
        /// </summary>
        private static readonly HashSet<int> blockedVoice = new HashSet<int>();
        /// <summary>
        /// Character view id mapped to the voice player currently speaking through it.
        /// </summary>
        private static readonly Dictionary<int, int> linkedVoice = new Dictionary<int, int>();
        /// <summary>
        /// One key per view and voice-player pair, so each takeover warning is logged once.
        /// </summary>
        private static readonly HashSet<long> takeoverLogged = new HashSet<long>();
        // Character view ids whose voice is held back until the voice
        // player that already speaks through them leaves
        private static readonly HashSet<int> waiting = new HashSet<int>();
        internal static int BlockedCount { get { return blockedVoice.Count; } }

        internal static void Reset()
        {
            blockedVoice.Clear();
            linkedVoice.Clear();
            takeoverLogged.Clear();
            waiting.Clear();
            // Forgetting the room name makes the next FollowVoiceRoom adopt whichever room is
            // current.
            voiceRoomName = null;
        }

        // the voice room this guard's lists describe; when the game changes
        // rooms the lists are cleared first
        private static string voiceRoomName;
        private static void FollowVoiceRoom(PunVoiceClient client)
        {
            string room = client.Client?.CurrentRoom?.Name;
            // Null matches null, so staying outside any room keeps the lists. Going from a room to
            // none clears them.
            if (string.Equals(room, voiceRoomName, StringComparison.Ordinal))
                return;
            if (voiceRoomName != null)
            {
                // The notice is logged only when blocks or links are actually discarded.
                if (blockedVoice.Count > 0 || linkedVoice.Count > 0)
                    Plugin.Logger.LogInfo(
                        "Voice guard: the voice room changed; its blocks and character links are forgotten with it.");
            }
            Reset();
            voiceRoomName = room;
        }

        [HarmonyPrefix]
        static bool Prefix(PunVoiceClient __instance, int playerId, object userData,
            ref Speaker __result)
        {
            try
            {
                if (!ModConfig.VoiceGuard.Value)
                    return true;   // vanilla path untouched
                FollowVoiceRoom(__instance);
                if (blockedVoice.Contains(playerId))
                {
                    __result = null;
                    return false;   // blocked voice player
                }
                // Null or int data passes here; whether the character matches is judged in
                // AllowLink.
                if (userData == null || userData is int)
                    return true;    // a character id, or none
                // Only the data's type name and length go into the reason, never its content.
                Block(__instance, playerId,
                    $"sent junk voice data ({userData.GetType().Name}, {userData.ToString()?.Length ?? 0} characters) instead of a character id");
                __result = null;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning(
                    $"Voice guard check failed ({ex.GetType().Name}: {ex.Message}) - letting the game link the voice");
                return true; // a guard failure must never mute the lobby
            }
        }

        // Called from VoiceLinkGuardPatch. Returns true when the voice may
        // play.
        internal static bool AllowLink(PunVoiceClient client, int playerId, object userData)
        {
            if (!ModConfig.VoiceGuard.Value)
                return true;   // vanilla path untouched
            FollowVoiceRoom(client);
            if (blockedVoice.Contains(playerId))
                return false;

            // Non-int data passes here; on the speaker path, Prefix has already blocked it.
            if (!(userData is int viewId))
            {
                // no character id to judge
                return true;
            }
            Room room = client.Client?.CurrentRoom;
            Player voicePlayer = room?.GetPlayer(playerId);
            PhotonView view = PhotonView.Find(viewId);
            // -1 when the character's view cannot be found, which leaves no avatar player.
            int avatarOwner = view != null
                ? AvatarOwnership.ActorOf(view.OwnerActorNr, view.CreatorActorNr)
                : -1;
            Player avatarPlayer = avatarOwner > 0
                ? PhotonNetwork.CurrentRoom?.GetPlayer(avatarOwner)
                : null;
            string avatarName = MenuUiHelpers.SanitizePlayerName(
                avatarPlayer?.NickName, "another player");
            ulong voiceId = 0;
            ulong avatarId = 0;
            // Both sides need a parseable, nonzero Steam id before they can be compared. If either
            // is missing, the link table decides instead.
            bool haveVoice = voicePlayer != null && SteamIdText.TryParse(voicePlayer.UserId, out voiceId)
                && voiceId != 0;
            bool haveAvatar = avatarPlayer != null && SteamIdText.TryParse(avatarPlayer.UserId, out avatarId)
                && avatarId != 0;

            if (haveVoice && haveAvatar)
            {
                if (voiceId != avatarId)
                {
                    Block(client, playerId,
                        $"tried to speak through {avatarName}'s character");
                    return false;
                }
                // Matching ids claim the character, replacing any earlier link and releasing any
                // hold.
                linkedVoice[viewId] = playerId;
                waiting.Remove(viewId);
                return true;
            }

            // A character already linked to another voice player who is
            // still in the room is held back, not linked.
            if (linkedVoice.TryGetValue(viewId, out int linked)
                && linked != playerId)
            {
                Player prior = room?.GetPlayer(linked);
                // If the earlier voice player has already left, the new one takes the link below.
                if (prior != null)
                {
                    // Key = view id × 1000003 + voice player. For example, view 1001 with player 4
                    // gives 1001003007. A long keeps the product from overflowing an int.
                    if (takeoverLogged.Add((long)viewId * 1000003L + playerId))
                        Plugin.Logger.LogWarning(
                            $"Voice guard: voice player {playerId} claims {avatarName}'s character while voice player {linked} already speaks through it - this stream is not played. If {avatarName} just reconnected their voice, it links again once the old voice player times out.");
                    waiting.Add(viewId);
                    return false;
                }
            }

            linkedVoice[viewId] = playerId;
            waiting.Remove(viewId);
            return true;
        }

        // Releases a held voice once the voice player linked to its
        // character has left. Runs on unscaled time.
        internal static void Tick()
        {
            if (waiting.Count == 0)
                return;
            // Unscaled time, so pausing or a changed time scale does not delay releases.
            float now = Time.unscaledTime;
            if (now < nextTick)
                return;
            nextTick = now + TickSeconds;
            PunVoiceClient client = PunVoiceClient.Instance;
            Room room = client != null ? client.Client?.CurrentRoom : null;
            if (client == null || room == null)
            {
                // Without a client or room, no hold can be released, so every hold is dropped.
                waiting.Clear();
                return;
            }
            // A copy is iterated because entries are removed inside the loop.
            foreach (int viewId in new List<int>(waiting))
            {
                // A missing link reads as 0 and counts as a player who has left.
                linkedVoice.TryGetValue(viewId, out int voicePlayer);
                if (voicePlayer > 0 && room.GetPlayer(voicePlayer) != null)
                    continue;
                waiting.Remove(viewId);
                PhotonView view = PhotonView.Find(viewId);
                PhotonVoiceView vv = view != null ? view.GetComponent<PhotonVoiceView>() : null;
                Speaker held = vv != null ? vv.SpeakerInUse : null;
                // With no speaker left to re-add, the hold is still dropped.
                if (held == null)
                    continue;
                if (client.AddSpeaker(held, viewId))
                    Plugin.Logger.LogInfo(
                        $"Voice guard: voice player {voicePlayer} has left, so the voice that was waiting for their character is now played.");
            }
        }

        private static void Block(PunVoiceClient client, int voiceActor, string reason)
        {
            // Each voice player is blocked and reported only once per room.
            if (!blockedVoice.Add(voiceActor))
                return;
            Player claimant = client.Client?.CurrentRoom?.GetPlayer(voiceActor);
            string name = MenuUiHelpers.SanitizePlayerName(claimant?.NickName, "");
            string shownName = name.Length > 0 ? name : $"voice player {voiceActor}";
            Plugin.Logger.LogWarning(
                $"Voice blocked: {shownName}"
                + (name.Length > 0 ? $" (voice player {voiceActor})" : "")
                + $" {reason}. Their voice is not played on this machine.");
            // The master writes an audit line; other machines only show a local notice.
            if (PhotonNetwork.IsMasterClient)
            {
                AuditEvents.VoiceBlocked(name, voiceActor, reason);
            }
            else
            {
                NotificationCenter.EnqueueDirect(
                    Loc.T("Voice blocked: {0}", shownName),
                    ModStyle.SevRevoke);
            }
        }
    }

    // Every remote voice link on the PUN voice client passes the guard.
    [HarmonyPatch(typeof(VoiceConnection), "LinkSpeaker")]
    internal static class VoiceLinkGuardPatch
    {
        [HarmonyPrefix]
        static bool Prefix(VoiceConnection __instance, RemoteVoiceLink remoteVoice)
        {
            try
            {
                // Other voice connections and null links pass unchecked.
                if (!(__instance is PunVoiceClient client) || remoteVoice == null)
                    return true;
                // False skips LinkSpeaker, so the stream is not played.
                return VoiceGuardPatch.AllowLink(
                    client, remoteVoice.PlayerId, remoteVoice.VoiceInfo.UserData);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning(
                    $"Voice guard link check failed ({ex.GetType().Name}: {ex.Message}) - letting the game link the voice");
                return true;
            }
        }
    }
}
