using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Patches
{
    // The in-world role markers over other players' heads in the truck: the host's crown, a
    // moderator's gem, a diamond for another player running the mod (see HeadMarkers). Driven by
    // one object that lives for the whole game; the ShowHeadMarkers setting hides them all.
    internal static class PlayerAvatarIndicatorPatch
    {
        private const string ObjectName = "SP_AvatarIndicators";

        internal static void Init()
        {
            var go = new GameObject(ObjectName);
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Driver>();
        }

        private sealed class Marker
        {
            internal ModRole Role;
            internal Transform Shown;
        }

        private sealed class Driver : MonoBehaviour
        {
            // Roles change rarely; the avatars are looked over four times a second.
            private const float CheckSeconds = 0.25f;

            private readonly Dictionary<PlayerAvatar, Marker> markers = new Dictionary<PlayerAvatar, Marker>();
            private readonly List<PlayerAvatar> gone = new List<PlayerAvatar>();
            private float nextCheckAt;

            private void Update()
            {
                float now = Time.realtimeSinceStartup;
                if (now < nextCheckAt) return;
                nextCheckAt = now + CheckSeconds;

                // Avatars destroyed with a level take their markers with them.
                gone.Clear();
                foreach (var kv in markers)
                    if (kv.Key == null || kv.Value.Shown == null) gone.Add(kv.Key);
                foreach (PlayerAvatar avatar in gone) markers.Remove(avatar);

                bool show = ModConfig.ShowHeadMarkers.Value && SemiFunc.RunIsLobby();
                GameDirector director = GameDirector.instance;
                if (director == null || director.PlayerList == null) return;
                foreach (PlayerAvatar avatar in director.PlayerList)
                {
                    if (avatar == null || avatar.isLocal) continue;
                    ModRole role = show ? RoleResolver.ResolveByAvatar(avatar) : ModRole.None;
                    Show(avatar, role);
                }
            }

            private void Show(PlayerAvatar avatar, ModRole role)
            {
                markers.TryGetValue(avatar, out Marker marker);
                if (marker != null && marker.Role != role)
                {
                    Destroy(marker.Shown.gameObject);
                    markers.Remove(avatar);
                    marker = null;
                }
                if (marker != null) return;

                Transform anchor = avatar.PlayerVisionTarget != null && avatar.PlayerVisionTarget.VisionTransform != null
                    ? avatar.PlayerVisionTarget.VisionTransform
                    : avatar.transform;
                Transform built = role switch
                {
                    ModRole.Host => HeadMarkers.BuildCrown(anchor),
                    ModRole.Moderator => HeadMarkers.BuildGem(anchor),
                    ModRole.ModUser => HeadMarkers.BuildDiamond(anchor),
                    _ => null,
                };
                if (built == null) return;
                // Built inactive; showing it plays the appear.
                built.gameObject.SetActive(true);
                markers[avatar] = new Marker { Role = role, Shown = built };
            }
        }
    }
}
