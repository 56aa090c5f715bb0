/*
 * Shows one player's head on the loading widget. Create adds the component to a centred square.
 * Sync is then called repeatedly with the player, avatar and loudness, and each call sets the lid
 * angle. It re-checks look and colours only when the actor changes, when there is no head, or once
 * per CheckInterval, and rebuilds the head only if something differs. KnownColors is static,
 * shared by every instance, and emptied by Reset or ForgetActor.
 */
using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
///   The player's head preview on the loading widget, with a lid that flaps with their voice.
/// </summary>
internal sealed class LoadingWidgetHeadView : MonoBehaviour
{
    /// <summary>
    /// How often, in unscaled seconds, the look and colours are checked again for the same actor.
    /// </summary>
    private const float CheckInterval = 0.25f;

    /// <summary>
    /// Last good avatar colours per actor number. They let a head keep its colours once the avatar
    /// is gone.
    /// </summary>
    private static readonly Dictionary<int, (Color top, Color bottom)> KnownColors =
        new Dictionary<int, (Color top, Color bottom)>();

    /// <summary>
    /// Set by Create as size / 100, so a 60-unit root gives 0.6, which is passed to
    /// HeadPreview.Build.
    /// </summary>
    internal float scale;
    /// <summary>
    /// -1 stands for no actor, so the next player always passes the actor check.
    /// </summary>
    private int actor = -1;
    private RectTransform head;
    private RectTransform lid;
    private HeadLook look;
    private Color top;
    private Color bottom;
    private float nextCheck;
    private float flap;

    internal static RectTransform Create(RectTransform parent, float size)
    {
        var root = HeadPreview.NewRect("SP LoadingWidget Head", parent);
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
        root.sizeDelta = new Vector2(size, size);
        root.gameObject.AddComponent<LoadingWidgetHeadView>().scale = size / 100f;
        return root;
    }

    /// <summary>
    ///   False when there is no player to show.
    /// </summary>
    internal bool Sync(Photon.Realtime.Player player, PlayerAvatar avatar, float loudness)
    {
        if (player == null)
        {
            DropHead();
            actor = -1;
            return false;
        }

        float now = Time.unscaledTime;
        // The timer restarts on every check, even when nothing ends up being rebuilt.
        if (head == null || player.ActorNumber != actor || now >= nextCheck)
        {
            nextCheck = now + CheckInterval;
            actor = player.ActorNumber;
            HeadLook settled = ModConfig.ShowLobbyHeads.Value
                ? HeadStyles.ResolveLook(PlayerRegistry.Instance.Resolve(actor),
                    RoleResolver.ResolveByPlayer(player), actor)
                : HeadLook.Stock;
            Color wantTop;
            Color wantBottom;
            ColorsFor(actor, avatar, out wantTop, out wantBottom);
            // The old head is destroyed before the new one is built, and the flap resets so the
            // new lid gets its angle on this call.
            if (head == null || settled != look || wantTop != top || wantBottom != bottom)
            {
                DropHead();
                look = settled;
                top = wantTop;
                bottom = wantBottom;
                var parent = (RectTransform)transform;
                head = HeadPreview.Build(parent, look, scale, parent.rect.size / 2f, top, bottom);
                // The lid is found by child name. Without it, the head is shown but never flaps.
                lid = head.Find("SP Head Preview Lid") as RectTransform;
                flap = 0f;
            }
        }

        // Loudness 0.1 gives a 20-degree lid. Zero, negative or NaN loudness closes it, and the
        // angle is only written when it changes.
        float wanted = lid != null && loudness > 0f && !float.IsNaN(loudness) ? loudness * 200f : 0f;
        if (lid != null && wanted != flap)
        {
            flap = wanted;
            lid.localEulerAngles = new Vector3(0f, 0f, wanted);
        }
        return true;
    }

    private void DropHead()
    {
        if (head != null)
        {
            Destroy(head.gameObject);
        }

        head = null;
        lid = null;
    }

    /// <summary>
    ///   Match the avatar when we have one. When we do not, prefer the last good colors for this actor
    ///   over the neutral ones.
    /// </summary>
    private static void ColorsFor(int actor, PlayerAvatar avatar, out Color top, out Color bottom)
    {
        // A fresh read from the avatar also refreshes the stored colours. Without an avatar, the
        // stored ones are used, and without those, the neutral pair.
        if (avatar != null && EscRowHeads.HeadColors(avatar, out top, out bottom))
        {
            KnownColors[actor] = (top, bottom);
            return;
        }

        if (KnownColors.TryGetValue(actor, out var known))
        {
            top = known.top;
            bottom = known.bottom;
            return;
        }

        top = EscRowHeads.Neutral;
        bottom = EscRowHeads.NeutralJaw;
    }

    internal static void Reset()
    {
        KnownColors.Clear();
    }

    /// <summary>
    ///   Forgets the colors remembered for this actor.
    /// </summary>
    internal static void ForgetActor(int actorNumber)
    {
        KnownColors.Remove(actorNumber);
    }
}
