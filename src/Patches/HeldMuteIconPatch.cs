using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Patches
{
    // The roster's per-player mute icon, enlarged while that player is held
    // on mute: the icon eases to 1.45x and is pinned to the ban colour while
    // the hold stands. On release it eases back to the stock scale and the
    // head repaints its own colour.
    [HarmonyPatch(typeof(MenuPlayerHead))]
    internal static class HeldMuteIconPatch
    {
        private const float Ease = 12f;  // per-second
        private const float Snap = 0.01f; // close enough: pin and stop

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Update_Postfix(MenuPlayerHead __instance, bool ___muteShow)
        {
            RectTransform icon = __instance.muteIconTransform;
            Image image = __instance.muteIcon;
            if (icon == null || image == null)
            {
                return;
            }
            PlayerAvatar avatar = __instance.playerAvatar;
            // Level 0 from VoiceHoldList is the held state this icon shows.
            bool held = avatar != null && VoiceHoldList.LevelFor(EscRowHeads.ActorOf(avatar)) == 0;
            Held behaviour = __instance.GetComponent<Held>();
            // Heads that have never been held get no component and no writes.
            if (!held && (behaviour == null || !behaviour.active))
            {
                return; // nothing of ours seen on this head: zero footprint
            }
            if (behaviour == null)
            {
                behaviour = __instance.gameObject.AddComponent<Held>();
            }
            if (held)
            {
                behaviour.active = true;
                EaseTo(icon, Vector3.one * 1.45f);
                if (image.color != ModStyle.SevBan)
                {
                    image.color = ModStyle.SevBan;
                }
            }
            else
            {
                // Releasing: ease back to the stock scale, then let the head
                // paint its own colour.
                if (EaseTo(icon, ___muteShow ? Vector3.one : Vector3.zero))
                {
                    behaviour.active = false;
                    // Repainted only after the ease completes, so the ban colour stays until the
                    // icon is back at stock size.
                    __instance.SetColor();
                }
            }
        }

        private static bool EaseTo(RectTransform icon, Vector3 want)
        {
            Vector3 now = icon.localScale;
            // Within 0.01 of the target, the scale is pinned exactly and easing stops.
            if ((now - want).sqrMagnitude <= Snap * Snap)
            {
                if (now != want)
                {
                    icon.localScale = want;
                }
                return true;
            }
            // At 60 fps, 0.0167 × 12 ≈ 0.2 of the remaining gap is closed each frame. A long frame
            // clamps the factor to 1 and snaps straight to the target.
            icon.localScale = Vector3.Lerp(now, want, Mathf.Clamp01(Time.unscaledDeltaTime * Ease));
            return false;
        }

        // Marks a head that is (or has been) enlarged, so the per-frame cost
        // on the other heads is one GetComponent.
        private sealed class Held : MonoBehaviour
        {
            internal bool active;
        }
    }
}
