/*
 * Draws a small head preview beside a player's name label in the escape menu, tinted with the
 * player's two equipped head colors, with a lid that swings with voice loudness. Sync is the
 * per-frame entry point: it drops everything when the menu-heads setting is off; otherwise it
 * rebuilds the head through Due and Show no more than every CheckInterval seconds, then calls
 * Follow every frame to shift the name, place the head and move the lid. A State instance per row
 * caches the built head, the label whose margin it changed and the last written values, so
 * unchanged frames write nothing. Loudness and color reads go through wrappers that catch
 * exceptions, warn once, and fall back to silence or grey.
 */
using System;
using PlayerAvatar = global::PlayerAvatar;
using MetaManager = global::MetaManager;
using SharePermissions.Core;
using SharePermissions.Players;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

internal static class EscRowHeads
{
    /// <summary>
    /// Per-row cache: the readonly layout values are fixed at construction, and the rest change as
    /// the head is built, moved and destroyed.
    /// </summary>
    internal sealed class State
    {
        internal readonly float scale;
        internal readonly float nameShift;
        internal readonly float leftOfText;
        internal readonly string name;
        internal RectTransform? head;
        internal HeadLook look;
        internal Color top;
        internal Color bottom;
        /// <summary>
        /// Time.unscaledTime at which Show may run again; zero makes the next Sync rebuild at once.
        /// </summary>
        internal float nextCheck;
        /// <summary>
        /// Last anchoredPosition written; NaN never compares equal, so it forces the next Place to
        /// write.
        /// </summary>
        internal Vector2 placed;

        internal TMP_Text? shifted;
        /// <summary>
        /// Label margin captured before the shift, restored by UnshiftName.
        /// </summary>
        internal Vector4 baseMargin;
        internal RectTransform? lid;
        /// <summary>
        /// Last lid z-rotation in degrees.
        /// </summary>
        internal float flap;

        internal State()
            : this(Scale, NameShift, LeftOfText, "SP Esc Head") { }

        internal State(float scale, float nameShift, float leftOfText, string name)
        {
            this.scale = scale;
            this.nameShift = nameShift;
            this.leftOfText = leftOfText;
            this.name = name;
        }
    }

    private const float Scale = 0.15f;
    private const float NameShift = 15f;
    private const float LeftOfText = 9.5f;

    internal static readonly Color Neutral = new Color(0.82f, 0.84f, 0.87f);
    internal static readonly Color NeutralJaw = new Color(0.58f, 0.61f, 0.66f);

    private const float CheckInterval = 0.25f;

    /// <summary>
    /// Converts loudness to lid degrees, e.g. loudness 0.1 gives 20 degrees.
    /// </summary>
    internal const float FlapPerLoudness = 200f;

    /// <summary>
    /// Static and never reset, so each failure kind logs at most one warning while the type is
    /// loaded.
    /// </summary>
    private static bool loudnessFailedLogged;
    private static bool colorsFailedLogged;

    internal static void Sync(State state, TMP_Text label, PlayerAvatar? avatar)
    {
        if (label == null)
            return;

        if (!ModConfig.ShowEscMenuHeads.Value)
        {
            Drop(state);
            return;
        }

        // Due is also true when no head exists, so a dropped head comes back on the next frame.
        if (Due(state))
        {
            HeadLook look = ModConfig.ShowLobbyHeads.Value
                ? HeadStyles.ResolveLookForAvatar(avatar)
                : HeadLook.Stock;
            HeadColors(avatar, out Color top, out Color bottom);
            Show(state, label, look, top, bottom);
        }

        Follow(state, label, avatar);
    }

    internal static bool Due(State state)
    {
        return state.head == null || Time.unscaledTime >= state.nextCheck;
    }

    internal static void Recheck(State state)
    {
        state.nextCheck = 0f;
    }

    internal static void Show(State state, TMP_Text label, HeadLook look, Color top, Color bottom)
    {
        // The timer restarts even when nothing changed, keeping the color and look checks to about
        // four per second.
        state.nextCheck = Time.unscaledTime + CheckInterval;

        // Only a different look or color pair triggers a rebuild.
        if (state.head != null && look == state.look && top == state.top && bottom == state.bottom)
            return;

        DestroyHead(state);

        state.look = look;
        state.top = top;
        state.bottom = bottom;
        state.head = HeadPreview.Build(
            label.rectTransform, look, state.scale, Vector2.zero, top, bottom, null
        );
        state.head.name = state.name;
        // If the built preview has no child with this name, lid stays null and Flap does nothing.
        state.lid = state.head.Find("SP Head Preview Lid") as RectTransform;
        state.flap = 0f;
        state.placed = new Vector2(float.NaN, float.NaN);
    }

    internal static void Follow(State state, TMP_Text label, PlayerAvatar? avatar)
    {
        ShiftName(state, label);
        Place(state, label);
        Flap(state, avatar);
    }

    private static void Flap(State state, PlayerAvatar? avatar)
    {
        if (state.lid == null)
            return;

        // A missing avatar gives zero, closing the lid.
        float target = avatar != null ? Loudness(avatar) * FlapPerLoudness : 0f;
        if (target == state.flap)
            return;

        state.flap = target;
        state.lid!.localEulerAngles = new Vector3(0f, 0f, target);
    }

    private static float Loudness(PlayerAvatar avatar)
    {
        try
        {
            return LoudnessRaw(avatar);
        }
        catch (Exception ex)
        {
            if (!loudnessFailedLogged)
            {
                loudnessFailedLogged = true;
                Plugin.Logger.LogWarning(
                    "Escape menu heads: voice loudness unreadable, heads stay still: " + ex.Message
                );
            }
            return 0f;
        }
    }

    /// <summary>
    /// Kept out of line so that touching the game's fields happens inside this method's own call,
    /// letting Loudness catch any failure as an exception.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining
    )]
    private static float LoudnessRaw(PlayerAvatar avatar)
    {
        if (!avatar.voiceChatFetched || avatar.voiceChat == null)
            return 0f;

        // A spectated death head reports no loudness, so the lid stays shut.
        if (avatar.playerDeathHead != null && avatar.playerDeathHead.spectated)
            return 0f;

        return avatar.voiceChat.clipLoudness;
    }

    internal static void Drop(State state)
    {
        DestroyHead(state);
        UnshiftName(state);
    }

    private static void DestroyHead(State state)
    {
        if (state.head != null)
            UnityEngine.Object.Destroy(state.head.gameObject);
        state.head = null;
        state.lid = null;
    }

    private static void ShiftName(State state, TMP_Text label)
    {
        if (state.shifted == label)
            return;

        UnshiftName(state);

        // Only the left margin grows, e.g. a left margin of 4 becomes 19 with the default shift of
        // 15.
        state.baseMargin = label.margin;
        label.margin = state.baseMargin + new Vector4(state.nameShift, 0f, 0f, 0f);
        state.shifted = label;
        // Moving the text changes its bounds, so the head position is recomputed.
        state.placed = new Vector2(float.NaN, float.NaN);
    }

    private static void UnshiftName(State state)
    {
        if (state.shifted != null)
            state.shifted.margin = state.baseMargin;
        state.shifted = null;
    }

    private static void Place(State state, TMP_Text label)
    {
        if (state.head == null)
            return;

        Rect rect = label.rectTransform.rect;
        Bounds bounds = label.textBounds;
        // Before layout the text bounds can be empty or non-finite; then the left margin and half
        // the rect height stand in for the name's start and line center.
        bool measured = bounds.size.x > 0f
            && !float.IsNaN(bounds.min.x)
            && !float.IsInfinity(bounds.min.x);
        float nameLeft = measured ? bounds.min.x - rect.xMin : label.margin.x;
        float lineCenter = measured ? bounds.center.y - rect.yMin : rect.height / 2f;

        // The head sits leftOfText units left of where the text begins, e.g. text starting at 19
        // puts the head at 9.5.
        Vector2 pivot = new Vector2(nameLeft - state.leftOfText, lineCenter);
        if (pivot == state.placed)
            return;
        state.placed = pivot;
        state.head!.anchoredPosition = pivot;
    }

    internal static bool HeadColors(
        PlayerAvatar avatar,
        out Color top,
        out Color bottom
    )
    {
        try
        {
            if (HeadColorsRaw(avatar, out top, out bottom))
                return true;
        }
        catch (Exception ex)
        {
            if (!colorsFailedLogged)
            {
                colorsFailedLogged = true;
                Plugin.Logger.LogWarning(
                    "Escape menu heads: player head colors unreadable, drawing grey: " + ex.Message
                );
            }
        }

        // Reached on both a false result and an exception, so callers always get a usable color
        // pair.
        top = Neutral;
        bottom = NeutralJaw;
        return false;
    }

    /// <summary>
    /// Kept out of line for the same reason as LoudnessRaw: failures reaching the game's types
    /// surface inside HeadColors' try.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining
    )]
    private static bool HeadColorsRaw(
        PlayerAvatar avatar,
        out Color top,
        out Color bottom
    )
    {
        top = bottom = default;
        MetaManager meta = MetaManager.instance;
        PlayerCosmetics cosmetics = avatar.playerCosmetics;
        if (meta == null || meta.colors == null || cosmetics == null)
            return false;

        int[]? equipped = cosmetics.colorsEquipped;
        // Slots 5 and 6 are read below, so at least seven entries are needed.
        if (equipped == null || equipped.Length < 7)
            return false;

        int topIndex = equipped[5];
        int jawIndex = equipped[6];
        // Each index must fall inside the palette, or the row keeps the grey fallback.
        if (topIndex < 0 || topIndex >= meta.colors.Count
            || jawIndex < 0 || jawIndex >= meta.colors.Count)
            return false;

        if (meta.colors[topIndex] == null || meta.colors[jawIndex] == null)
            return false;

        top = meta.colors[topIndex].color;
        bottom = meta.colors[jawIndex].color;
        return true;
    }
}
