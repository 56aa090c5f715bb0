/*
 * Harmony prefixes on TruckScreenText.StartChat and HoldChat, active only for the host in
 * multiplayer on the shop truck screen while LobbyRules.ShopStartNeedsRunControl is set. Each call
 * walks the screen's grabbers; those ShopStartRules says may not leave the shop are made to let go
 * through OverrideGrabRelease, at most once per half second per actor, with a throttled log line.
 * StartChat is skipped whenever anyone was refused, and HoldChat is skipped with its chat timer
 * zeroed only when the first grabber was refused. Reset clears the per-actor timing and log state.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Patches
{
    // The host lets go of players on the shop truck screen who may not leave the shop.
    [HarmonyPatch(typeof(TruckScreenText))]
    internal static class ShopTruckScreenPatch
    {
        /// <summary>
        /// Passed to OverrideGrabRelease for the screen's view each time a grabber is let go.
        /// </summary>
        private const float ReleaseDisableSeconds = 1f;
        private const float ReleaseEverySeconds = 0.5f;

        /// <summary>
        /// Unscaled time of each actor's last forced release, used to space releases
        /// ReleaseEverySeconds apart.
        /// </summary>
        private static readonly Dictionary<int, float> lastReleaseAt = new Dictionary<int, float>();
        private static readonly LogThrottle<int> refusalLog = new LogThrottle<int>(30f);

        [HarmonyPrefix, HarmonyPatch("StartChat"), HarmonyWrapSafe]
        private static bool StartChat_Prefix(TruckScreenText __instance, StaticGrabObject ___staticGrabObject, PhotonView ___photonView)
        {
            if (!Applies(__instance)) return true;
            return !ReleaseRefused(___staticGrabObject, ___photonView, out _);
        }

        [HarmonyPrefix, HarmonyPatch("HoldChat"), HarmonyWrapSafe]
        private static bool HoldChat_Prefix(TruckScreenText __instance, StaticGrabObject ___staticGrabObject, PhotonView ___photonView, ref float ___chatMessageTimer)
        {
            if (!Applies(__instance)) return true;
            if (!ReleaseRefused(___staticGrabObject, ___photonView, out bool firstRefused)) return true;
            // When only later grabbers were refused, they are still released, but HoldChat then
            // runs as usual.
            if (!firstRefused) return true;
            // Zeroing the timer before skipping HoldChat means no chat progress is kept from the
            // refused hold.
            ___chatMessageTimer = 0f;
            return false;
        }

        internal static void Reset()
        {
            lastReleaseAt.Clear();
            refusalLog.Clear();
        }

        private static bool Applies(TruckScreenText screen)
        {
            return LobbyRules.ShopStartNeedsRunControl
                && screen.screenType == TruckScreenText.ScreenType.TruckShopScreen
                && SemiFunc.IsMultiplayer()
                && SemiFunc.IsMasterClient();
        }

        private static bool ReleaseRefused(StaticGrabObject grab, PhotonView screenView, out bool firstRefused)
        {
            firstRefused = false;
            // No grab object or nobody grabbing means nothing is refused.
            if (grab == null || grab.playerGrabbing.Count == 0) return false;

            // -1 stands in when there is no local player.
            int localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            bool refused = false;
            for (int i = 0; i < grab.playerGrabbing.Count; i++)
            {
                PhysGrabber grabber = grab.playerGrabbing[i];
                if (grabber == null) continue;

                int actor = ReviveHeal.ActorOf(grabber.playerAvatar);
                bool isModerator = AuthorizedActors.IsModeratorActor(actor);
                // Only moderators get caps, looked up from their token; everyone else is checked
                // with default caps.
                ModeratorCaps caps = isModerator
                    ? PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(actor))
                    : default(ModeratorCaps);
                if (ShopStartRules.MayLeaveShop(actor, localActor, isModerator, caps)) continue;

                refused = true;
                // Only index 0 sets firstRefused, which HoldChat_Prefix uses to decide whether to
                // skip.
                if (i == 0) firstRefused = true;
                Release(grabber, screenView, actor);
            }
            return refused;
        }

        private static void Release(PhysGrabber grabber, PhotonView screenView, int actor)
        {
            float now = Time.unscaledTime;
            // Example: a release at 10.0 s makes a call at 10.3 s return early, while one at 10.5
            // s goes ahead.
            if (lastReleaseAt.TryGetValue(actor, out float last) && now - last < ReleaseEverySeconds) return;
            lastReleaseAt[actor] = now;

            // Without a screen view no release override is sent, but the timestamp and log line
            // still update.
            if (screenView != null)
                grabber.OverrideGrabRelease(screenView.ViewID, ReleaseDisableSeconds);

            if (refusalLog.TryTake(actor, now, out int suppressed))
            {
                string name = grabber.playerAvatar != null ? grabber.playerAvatar.playerName : "?";
                string more = suppressed > 0 ? $" ({suppressed} more since the last line)" : "";
                Plugin.Logger.LogInfo($"Shop truck screen: let go of {name} (actor {actor}) - leaving the shop takes Run control{more}");
            }
        }
    }
}
