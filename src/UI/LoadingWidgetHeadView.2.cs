/*
 * Shows one player's head in the loading widget, with a lid that opens as the player talks. Create
 * builds a square rect and attaches the view to it. Each Sync call resolves the head's look and
 * colours again, but only when there is no head yet, when the actor changes, or when 0.25 s of
 * unscaled time has passed. The head is rebuilt only if the look or either colour differs from
 * what is shown. The lid angle follows loudness on every call. Colours taken from avatars go into
 * one static cache keyed by actor number, which every instance shares.
 */
using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>A small avatar view for the loading widget's speaking row, with a talking lid.</summary>
/// <remarks>
/// Colours are read from the player's avatar, else the colours remembered for the actor,
/// else the neutral palette.
/// </remarks>
internal sealed class LoadingWidgetHeadView : MonoBehaviour
{
    private const float CheckInterval = 0.25f;

    internal float scale;
    private int actor = -1;
    private RectTransform head;
    private RectTransform lid;
    private HeadLook look;
    private Color top;
    private Color bottom;
    private float nextCheck;
    private float flap;

    private static readonly Dictionary<int, (Color top, Color bottom)> KnownColors = new();

    internal static RectTransform Create(RectTransform parent, float size)
    {
        RectTransform rect = HeadPreview.NewRect("SP LoadingWidget Head", parent);
        rect.anchorMax = rect.anchorMin = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(size, size);
        LoadingWidgetHeadView view = rect.gameObject.AddComponent<LoadingWidgetHeadView>();
        // Preview geometry is built for a 100-unit head, so a 40-unit rect gives a scale of 0.4.
        view.scale = size / 100f;
        return rect;
    }

    /// <summary>Shows <em>player</em>'s head, syncing the talking lid to <em>loudness</em>; the loudness may be 0 for "not talking".</summary>
    internal bool Sync(Photon.Realtime.Player player, PlayerAvatar avatar, float loudness)
    {
        if (player == null)
        {
            DropHead();
            actor = -1;
            return false;
        }

        float now = Time.unscaledTime;
        // A missing head or a new actor skips the timer. Otherwise the check waits for the
        // interval, so the look and colours are not resolved on every call.
        if (head == null || player.ActorNumber != actor || now >= nextCheck)
        {
            nextCheck = now + CheckInterval;
            actor = player.ActorNumber;

            HeadLook look = ModConfig.ShowLobbyHeads.Value
                ? HeadStyles.ResolveLook(PlayerRegistry.Instance.Resolve(actor),
                    RoleResolver.ResolveByPlayer(player), actor)
                : HeadLook.Stock;
            ColorsFor(actor, avatar, out Color top, out Color bottom);

            // Destroying and rebuilding the head costs the most, so it happens only on a visible
            // change, not at every timed check.
            if (head == null || look != this.look || top != this.top || bottom != this.bottom)
            {
                DropHead();
                this.look = look;
                this.top = top;
                this.bottom = bottom;
                RectTransform parent = (RectTransform)transform;
                head = HeadPreview.Build(parent, look, scale, parent.rect.size / 2f, top, bottom);
                // The lid can be missing from the built preview. Both lid steps below then do
                // nothing, and the head still shows.
                lid = head.Find("SP Head Preview Lid") as RectTransform;
                flap = 0;
            }
        }

        // Loudness 0.1 gives a 20° lid angle. Zero, negative or NaN loudness closes the lid.
        float target = lid != null && loudness > 0 && !float.IsNaN(loudness)
            ? loudness * 200f
            : 0;
        // The angle is written only when it changes, so a silent player costs nothing per call.
        if (lid != null && target != flap)
        {
            flap = target;
            lid.localEulerAngles = new Vector3(0, 0, target);
        }

        return true;
    }

    private void DropHead()
    {
        if (head != null) Destroy(head.gameObject);
        // Destroy takes effect later in the frame, so the fields are cleared now and the next Sync
        // rebuilds the head.
        head = null;
        lid = null;
    }

    private static void ColorsFor(int actor, PlayerAvatar avatar, out Color top, out Color bottom)
    {
        // Live avatar colours win and refresh the cache. A player whose avatar is gone keeps their
        // last colours instead of going neutral.
        if (avatar != null && EscRowHeads.HeadColors(avatar, out top, out bottom))
        {
            KnownColors[actor] = (top, bottom);
            return;
        }
        if (KnownColors.TryGetValue(actor, out var known))
        {
            top = known.top;
            bottom = known.bottom;
        }
        else
        {
            top = EscRowHeads.Neutral;
            bottom = EscRowHeads.NeutralJaw;
        }
    }

    /// <summary>Drops colours remembered from a previous run.</summary>
    internal static void Reset() => KnownColors.Clear();

    /// <summary>Drops colours remembered for a player's actor.</summary>
    internal static void ForgetActor(int actorNumber) => KnownColors.Remove(actorNumber);
}
