/*
 * Harmony prefixes shield spectator bodies: tumble starts and kills aimed at a body ModSpectate
 * reports as spectating are refused, and protected actors' PlayerPhysPusher collider is switched
 * off. While we spectate, our own collision capsule is serialized to peers thin on X and Z.
 * SpectateGuardPatch stops our spectate mode before the game's SetSpectate runs, and while
 * ModSpectate owns the SpectateCamera it blocks the game's player update and player switch, blocks
 * room-volume logic unless we are dead, and wraps StateNormal in a head pose. Most prefixes return
 * false when __runOriginal is already false, so a skip set by another prefix stays a skip.
 */
using HarmonyLib;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Patches
{
    // A revived player spectates a ragdoll with no live body. These refuse tumbles and kills
    // aimed at that body and keep it from pushing living players.
    internal static class SpectateBodyPatch
    {
        /// <summary>
        /// Decides whether a tumble call is refused; SpectateRules makes the final call from the
        /// flags and whether the body is spectating.
        /// </summary>
        private static bool Refuses(PlayerTumble tumble, bool toTumbling, bool rescue)
        {
            // A tumble start (never the dying path's rescue flag) on a body that is spectating.
            if (!toTumbling || rescue) return false;
            // Skips the lookup unless our spectate mode is active or some actor is
            // spectate-protected.
            if (!ModSpectate.Active && !SpectateProtection.Any) return false;
            return SpectateRules.RefusesTumble(toTumbling, rescue, ModSpectate.IsSpectatorBody(tumble.playerAvatar));
        }

        [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequest))]
        internal static class TumbleRequestPatch
        {
            [HarmonyPrefix, HarmonyWrapSafe]
            private static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool __runOriginal)
            {
                // TumbleRequest has no rescue flag, so false is passed for it.
                return __runOriginal && !Refuses(__instance, _isTumbling, false);
            }
        }

        [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet))]
        internal static class TumbleSetPatch
        {
            [HarmonyPrefix, HarmonyWrapSafe]
            private static bool Prefix(PlayerTumble __instance, bool _isTumbling, object[] __args, bool __runOriginal)
            {
                // The rescue flag is read as the third argument, so it counts as false when that
                // argument is missing or not a bool.
                return __runOriginal
                    && !Refuses(__instance, _isTumbling,
                        __args != null && __args.Length > 2 && __args[2] is bool rescue && rescue);
            }
        }

        /// <summary>
        /// Starts at negative infinity so the first refused kill is always logged, then at most
        /// once a second.
        /// </summary>
        private static float killRefusalLoggedAt = float.NegativeInfinity;

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath))]
        internal static class PlayerDeathPatch
        {
            [HarmonyPrefix, HarmonyWrapSafe]
            private static bool Prefix(PlayerAvatar __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                if (!ModSpectate.Active && !SpectateProtection.Any) return true;
                // Null avatars and avatars already marked dead pass through to the original.
                if (__instance == null || __instance.deadSet) return true;
                if (!ModSpectate.IsSpectatorBody(__instance)) return true;

                float now = Time.realtimeSinceStartup;
                if (now - killRefusalLoggedAt >= 1f)
                {
                    killRefusalLoggedAt = now;
                    Plugin.Logger.LogInfo($"Spectate: a kill of actor {ReviveHeal.ActorOf(__instance)} refused - they are spectating");
                }
                return false;
            }
        }

        // Keep a spectating body from pushing living players.
        [HarmonyPatch(typeof(PlayerPhysPusher), "FixedUpdate")]
        internal static class PusherPatch
        {
            [HarmonyPrefix, HarmonyWrapSafe]
            private static bool Prefix(PlayerPhysPusher __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                // Only actors in SpectateProtection are affected: their pusher collider is
                // deactivated and FixedUpdate skipped on every physics step.
                if (!SpectateProtection.Any || !SpectateProtection.Contains(ReviveHeal.ActorOf(__instance.Player)))
                    return true;
                var collider = __instance.Collider;
                if (collider != null && collider.gameObject.activeSelf) collider.gameObject.SetActive(false);
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerAvatarCollision), "OnPhotonSerializeView")]
    internal static class SpectateCapsulePatch
    {
        internal const float Thin = 0.01f;
        /// <summary>
        /// Reads the private Scale field that holds the capsule's shown size.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<PlayerAvatarCollision, Vector3> scaleRef =
            HarmonyLib.AccessTools.FieldRefAccess<PlayerAvatarCollision, Vector3>("Scale");

        // While we spectate, our own body is sent to peers as a thin capsule.
        [HarmonyPrefix, HarmonyWrapSafe]
        private static bool Prefix(PlayerAvatarCollision __instance, PhotonStream stream, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            // Only our own avatar is changed, and only when the stream is writing.
            if (!ModSpectate.Active || stream == null || !stream.IsWriting) return true;
            var avatar = __instance.PlayerAvatar;
            if (avatar == null || !avatar.isLocal) return true;
            var shown = scaleRef(__instance);
            // Written in place of the original serialization: a byte 0, then the shown scale with
            // X and Z set to Thin and Y kept.
            stream.SendNext((byte)0);
            stream.SendNext(new Vector3(Thin, shown.y, Thin));
            return false;
        }
    }

    // Keep our spectate camera intact while our own spectate mode owns it.
    internal static class SpectateGuardPatch
    {
        /// <summary>
        /// Set by PlayerSwitchPatch.Cleanup to whether the PlayerSwitch patch was applied without
        /// error.
        /// </summary>
        internal static bool PlayerSwitchGuarded { get; set; }

        // Our own spectator body going to spectate: exit our spectate mode first.
        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.SetSpectate))]
        internal static class SetSpectatePatch
        {
            [HarmonyPrefix, HarmonyWrapSafe]
            private static void Prefix(bool __runOriginal)
            {
                if (!__runOriginal || !ModSpectate.Active) return;
                // Ends our spectate mode before the game's SetSpectate runs; the prefix returns
                // nothing, so the original always runs.
                ModSpectate.Stop(SpectateEnd.SelfDied);
            }
        }

        [HarmonyPatch(typeof(SpectateCamera), nameof(SpectateCamera.UpdatePlayer))]
        internal static class UpdatePlayerPatch
        {
            [HarmonyPrefix, HarmonyWrapSafe]
            private static bool Prefix(SpectateCamera __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                // The game's player update is skipped while our spectate mode owns this camera.
                return !ModSpectate.Owns(__instance);
            }
        }

        [HarmonyPatch(typeof(SpectateCamera), "StateNormal")]
        internal static class StateNormalPatch
        {
            // The finalizer ends the head pose even if StateNormal throws.
            [HarmonyPrefix, HarmonyWrapSafe]
            private static void Prefix(SpectateCamera __instance, bool __runOriginal)
            {
                // A head pose on ModSpectate.Target begins only for our camera, but the finalizer
                // below ends the pose after every StateNormal call.
                if (__runOriginal && ModSpectate.Owns(__instance))
                    ModSpectate.BeginHeadPose(ModSpectate.Target);
            }

            [HarmonyFinalizer]
            private static void Finalizer()
            {
                ModSpectate.EndHeadPose();
            }
        }

        [HarmonyPatch(typeof(SpectateCamera), "RoomVolumeLogic")]
        internal static class RoomVolumeLogicPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(SpectateCamera __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                // Room-volume logic still runs for our camera once we ourselves are dead.
                return !ModSpectate.Owns(__instance) || ModSpectate.SelfDead;
            }
        }

        [HarmonyPatch(typeof(SpectateCamera), "PlayerSwitch")]
        internal static class PlayerSwitchPatch
        {
            [HarmonyPrefix, HarmonyWrapSafe]
            private static bool Prefix(SpectateCamera __instance, bool __runOriginal)
            {
                // The game's player switch is skipped while our mode owns the camera.
                if (__runOriginal && ModSpectate.Owns(__instance))
                    return false;
                return true;
            }

            // Harmony calls this once the patch is applied: from then on the game's switch keys
            // step through players for our mode.
            private static void Cleanup(System.Exception ex) { PlayerSwitchGuarded = ex == null; }
        }

    }
}
