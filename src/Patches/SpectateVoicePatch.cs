/*
 * Rewrites the actor list that a voice component is about to send to, before the game's own setter
 * runs. Only the local player's view is touched: while spectating, the list is swapped for the
 * spectate targets, and a banished player's actor number is then appended if it is missing.
 */
using System;
using Photon.Pun;
using MonoMod.Utils;
using SharePermissions.Voice;
using System.Collections.Generic;
using Photon.Realtime;
using SharePermissions.Players;
using Photon.Voice.Unity;
using HarmonyLib;
using System.Runtime.CompilerServices;
using SharePermissions.Core;
using SharePermissions.UI;
using ExitGames.Client.Photon;
using Photon.Voice.PUN;
using BepInEx;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using SharePermissions.Net;
using UnityEngine.UI;
using TMPro;

namespace SharePermissions.Patches
{
    [HarmonyPatch(typeof(PlayerVoiceChat), "VoiceTargetPlayersSet")]
    internal static class SpectateVoicePatch
    {
        // Only this machine's own voice targets are changed: while
        // spectating, the spectate targets replace the game's target set.
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        static void Prefix(PlayerVoiceChat __instance, ref int[] _voiceActorNumbers, bool __runOriginal)
        {
            // If another prefix has already skipped the original setter, the list is left as it
            // is.
            if (!__runOriginal) return;
            PhotonView pv = __instance.photonView;
            if (pv == null || !pv.IsMine) return;
            if (SpectateVoice.Applies)
                _voiceActorNumbers = SpectateVoice.Targets();
            // A banished player's actor stays a voice target
            int banished = BanishVoice.ExtraTarget();
            // For example, targets {2, 5} with banished actor 7 become {2, 5, 7}. If 7 is already
            // present, or the list is null, nothing is added.
            if (banished > 0 && _voiceActorNumbers != null
                && Array.IndexOf(_voiceActorNumbers, banished) < 0)
            {
                // A new array one element longer is built, because arrays cannot grow in place.
                var grown = new int[_voiceActorNumbers.Length + 1];
                _voiceActorNumbers.CopyTo(grown, 0);
                grown[grown.Length - 1] = banished;
                _voiceActorNumbers = grown;
            }
        }
    }
}
