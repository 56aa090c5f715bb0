using System;
using Photon.Pun;
using UnityEngine;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.UI
{
    /// <summary>
    /// A player's head drawn in front of their rows in REPO's escape menu, and made to flap when they are speaking.
    ///
    /// A row gets one through a <see cref="State"/> of its own and <see cref="Sync"/>: the head is a
    /// <see cref="HeadPreview"/> laid in the row's coordinates, and the name is moved over to make room rather than
    /// drawn over. The head takes its colours from the avatar's cosmetics, and grey when they cannot be read. A mute
    /// icon shows under the head while the player is muted.
    /// </summary>
    internal static class EscRowHeads
    {
        /// <summary>The head preview's scale in an escape menu row.</summary>
        private const float Scale = 0.15f;

        /// <summary>How far the name's text is moved right to make room for the head.</summary>
        private const float NameShift = 15f;
        /// <summary>How far left of the name's text the head is seated.</summary>
        private const float LeftOfText = 9.5f;

        /// <summary>
        /// Rate of the look and colour checks in Sync, in unscaled seconds, so it keeps running
        /// when the time scale is 0.
        /// </summary>
        private const float CheckInterval = 0.25f;

        /// <summary>Degrees the lid turns per unit of the voice's loudness.</summary>
        internal const float FlapPerLoudness = 200f;

        /// <summary>How much bigger the mute icon is drawn while the player's voice is held to silence.</summary>
        internal const float HeldMuteScale = 1.45f;

        /// <summary>An avatar whose colours could not be read is drawn in grey.</summary>
        internal static readonly Color Neutral = new Color(0.82f, 0.84f, 0.87f);
        /// <summary>
        /// The bottom half of a grey head, darker than Neutral.
        /// </summary>
        internal static readonly Color NeutralJaw = new Color(0.58f, 0.61f, 0.66f);

        /// <summary>Every number that tells two rows apart is its own field, so a row is declared by what differs.</summary>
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

            internal float nextCheck;
            /// <summary>
            /// NaN never equals a position, so setting it forces the next Place to write.
            /// </summary>
            internal Vector2 placed;

            internal TMPro.TMP_Text? shifted;
            internal Vector4 baseMargin;

            internal RectTransform? lid;
            internal float flap;

            // The mute icon under the head.
            internal RectTransform? mute;
            internal bool muteShow;
            internal Vector3 muteFrom;
            internal bool muteHeld;
            // Progress of the mute icon's grow or shrink; 1 when done.
            internal float muteLerp = 1;

            /// <summary>
            /// The parameterless form takes the class-wide values.
            /// </summary>
            internal State() : this(Scale, NameShift, LeftOfText, "SP Esc Head") { }

            internal State(float scale, float nameShift, float leftOfText, string name)
            {
                this.scale = scale;
                this.nameShift = nameShift;
                this.leftOfText = leftOfText;
                this.name = name;
            }
        }

        /// <summary>
        /// Puts the row's head on or takes it off for what the settings say, then keeps it up to date when it should
        /// be shown. The cheap checks run every frame; the work of deciding the look is rate limited inside.
        /// </summary>
        internal static void Sync(State state, TMPro.TMP_Text label, PlayerAvatar? avatar)
        {
            if (label == null) return;
            // Turning the setting off removes the head and restores the name's margin.
            if (!ModConfig.ShowEscMenuHeads!.Value) { Drop(state); return; }

            if (Due(state))
            {
                // With lobby heads off, every row shows the stock look.
                HeadLook look = ModConfig.ShowLobbyHeads!.Value
                    ? HeadStyles.ResolveLookForAvatar(avatar)
                    : HeadLook.Stock;
                Color top, bottom;
                HeadColors(avatar, out top, out bottom);
                Show(state, label, look, top, bottom);
            }

            Follow(state, label, avatar);
        }

        /// <summary>
        /// True when the head's own checks are due: the first one for it and one every quarter second after.
        /// </summary>
        internal static bool Due(State state)
        {
            // A row with no head is checked at once, whatever the timer says.
            return state.head == null || Time.unscaledTime >= state.nextCheck;
        }

        /// <summary>
        /// Makes the next <see cref="Sync"/> check the head's look again at once.
        /// </summary>
        internal static void Recheck(State state)
        {
            // unscaledTime is never below 0, so the next Due returns true.
            state.nextCheck = 0f;
        }

        /// <summary>
        /// Builds the row's head for the look, or leaves the head that is built if it already is that one.
        /// </summary>
        internal static void Show(State state, TMPro.TMP_Text label, HeadLook look, Color top, Color bottom)
        {
            // The timer is reset before the early return, so an unchanged look still waits a full
            // interval.
            state.nextCheck = Time.unscaledTime + CheckInterval;
            if (state.head != null && look == state.look && top == state.top && bottom == state.bottom)
                return;

            // A change of look or of either colour rebuilds the whole head.
            DestroyHead(state);
            state.look = look;
            state.top = top;
            state.bottom = bottom;
            // Built at the origin; placed is cleared so the next Place seats it.
            state.head = HeadPreview.Build(label.rectTransform, look, state.scale, Vector2.zero, top, bottom);
            state.head!.name = state.name;
            // Null when the look has no lid by that name; Flap then does nothing.
            state.lid = state.head.Find("SP Head Preview Lid") as RectTransform;
            state.flap = 0f;
            state.placed = new Vector2(float.NaN, float.NaN);
        }

        /// <summary>
        /// Builds the row's head centred in <paramref name="slot"/> for the look, or leaves the head that is built if
        /// it already is that one.
        /// </summary>
        internal static void ShowIn(State state, RectTransform slot, HeadLook look, Color top, Color bottom)
        {
            state.nextCheck = Time.unscaledTime + CheckInterval;
            if (state.head != null && look == state.look && top == state.top && bottom == state.bottom)
                return;

            DestroyHead(state);
            state.look = look;
            state.top = top;
            state.bottom = bottom;
            // Half the slot's size, e.g. (20, 15) for a 40 × 30 slot.
            state.head = HeadPreview.Build(slot, look, state.scale, slot.rect.size / 2f, top, bottom);
            state.head!.name = state.name;
            state.lid = state.head.Find("SP Head Preview Lid") as RectTransform;
            state.flap = 0f;
        }

        /// <summary>
        /// Makes the head show what the voice is doing this frame: the lid and the mute icon, without moving the head.
        /// </summary>
        internal static void Talk(State state, PlayerAvatar? avatar)
        {
            Flap(state, avatar);
            Mute(state, avatar);
        }

        /// <summary>
        /// Keeps the name shifted, the head seated at the name's text, and the lid and mute icon up to date. Runs every
        /// frame the row is drawn.
        /// </summary>
        internal static void Follow(State state, TMPro.TMP_Text label, PlayerAvatar? avatar)
        {
            ShiftName(state, label);
            Place(state, label);
            Flap(state, avatar);
            Mute(state, avatar);
        }

        /// <summary>
        /// The mute icon under the head: grown in while the player is muted or held to silence, larger while held,
        /// and shrunk away afterwards.
        /// </summary>
        private static void Mute(State state, PlayerAvatar? avatar)
        {
            if (state.head == null) return;
            // Level 0 in the hold list counts as held; an avatar without a photon view is looked
            // up as actor -1.
            bool held = avatar != null && VoiceHoldList.LevelFor(ActorOf(avatar)) == 0;
            bool show = held || (avatar != null && NativeMuteIcon.IsMuted(avatar));
            // Restarts the animation when visibility flips, or when held changes while shown, from
            // the icon's current scale, so an interrupted grow or shrink does not jump.
            if (show != state.muteShow || (show && held != state.muteHeld))
            {
                state.muteShow = show;
                state.muteLerp = 0f;
                state.muteFrom = state.mute != null ? state.mute!.localScale : Vector3.zero;
            }
            // Kept while hiding, so a held icon keeps its held tint and size as it shrinks.
            if (show) state.muteHeld = held;
            Vector3 target = state.muteHeld ? Vector3.one * HeldMuteScale : Vector3.one;

            if (state.mute == null)
            {
                // The icon is built on its first show; until then there is nothing to animate.
                if (!show) return;
                state.mute = NativeMuteIcon.Build(state.head, state.top);
                if (state.mute == null) return;
                // Built mid-animation, it starts from muteFrom, which is zero when no icon
                // existed, and grows in.
                state.mute!.localScale = state.muteLerp >= 1f ? target : state.muteFrom;
            }
            NativeMuteIcon.Tint(state.mute, state.top, state.muteHeld);
            if (state.muteLerp >= 1f) return;

            // Unscaled, so it runs even at time scale 0. Growing takes 0.2 s, shrinking 0.1 s.
            float dt = Time.unscaledDeltaTime;
            if (show) {
                state.muteLerp = Mathf.Min(1f, state.muteLerp + dt * 5f);
                // Unclamped, so an easing curve that passes 1 overshoots the target scale.
                state.mute!.localScale = Vector3.LerpUnclamped(state.muteFrom, target,
                    Ease(NativeMuteIcon.Intro, state.muteLerp));
            } else {
                state.muteLerp = Mathf.Min(1f, state.muteLerp + dt * 10f);
                // Shrunk to zero scale but kept for the next show.
                state.mute!.localScale = Vector3.LerpUnclamped(state.muteFrom, Vector3.zero,
                    Ease(NativeMuteIcon.Outro, state.muteLerp));
            }
        }

        private static float Ease(AnimationCurve? curve, float t)
        {
            return curve != null ? curve.Evaluate(t) : t;
        }

        /// <summary>
        /// Turns the head's lid in proportion to the avatar's voice loudness this frame.
        /// </summary>
        private static void Flap(State state, PlayerAvatar? avatar)
        {
            if (state.lid == null) return;
            // A loudness of 0.1 turns the lid 20 degrees.
            float target = avatar != null ? Loudness(avatar) * FlapPerLoudness: 0f;
            if (target == state.flap) return;
            state.flap = target;
            state.lid!.localEulerAngles = new Vector3(0f, 0f, target);
        }

        /// <summary>
        /// The avatar's voice loudness, or 0 when it cannot be read; the failure is logged once.
        /// </summary>
        private static float Loudness(PlayerAvatar avatar)
        {
            try { return LoudnessRaw(avatar); }
            catch (Exception ex)
            {
                if (!loudnessFailedLogged)
                {
                    loudnessFailedLogged = true;
                    Plugin.Logger.LogWarning("Escape menu heads: voice loudness unreadable, heads stay still: " + ex.Message);
                }
                return 0f;
            }
        }

        /// <summary>The avatar's actor number, read from its photon view, or -1 without one.</summary>
        internal static int ActorOf(PlayerAvatar avatar)
        {
            PhotonView? view = avatar.photonView;
            return view != null ? AvatarOwnership.ActorOf(view.OwnerActorNr, view.CreatorActorNr) : -1;
        }

        /// <summary>
        /// The voice chat's clip loudness, or 0 when the voice chat is not fetched or the player's head is spectated.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static float LoudnessRaw(PlayerAvatar avatar)
        {
            if (!avatar.voiceChatFetched || avatar.voiceChat == null) return 0f;
            bool spectated = avatar.playerDeathHead != null && avatar.playerDeathHead.spectated;
            if (spectated) return 0f;
            return avatar.voiceChat.clipLoudness;
        }

        private static bool loudnessFailedLogged;

        /// <summary>Takes the row's head off and the name's shift back off with it.</summary>
        internal static void Drop(State state)
        {
            DestroyHead(state);
            UnshiftName(state);
        }

        private static void DestroyHead(State state)
        {
            // Object.Destroy takes effect at the end of the frame, so the references are cleared
            // here for a rebuild in the same frame.
            if (state.head != null) UnityEngine.Object.Destroy(state.head!.gameObject);
            state.head = null;
            state.lid = null;
            state.mute = null;
        }

        /// <summary>
        /// Moves the name's text over so the head has somewhere to sit, once per label.
        /// </summary>
        private static void ShiftName(State state, TMPro.TMP_Text label)
        {
            // A new label first gets the old label's margin back, so one row shifts at most one
            // label.
            if (state.shifted == label) return;
            UnshiftName(state);
            state.baseMargin = label.margin;
            // Margin x is TMP's left margin, so a left margin of 0 becomes 15.
            label.margin = state.baseMargin + new Vector4(state.nameShift, 0f, 0f, 0f);
            state.shifted = label;
            // The text moved, so the head is seated again.
            state.placed = new Vector2(float.NaN, float.NaN);
        }

        private static void UnshiftName(State state)
        {
            if (state.shifted != null) state.shifted!.margin = state.baseMargin;
            state.shifted = null;
        }

        /// <summary>
        /// Seats the head just left of the measured start of the name's text, centred on it vertically. A label with
        /// no measurable text falls back to its left margin and half its height.
        /// </summary>
        private static void Place(State state, TMPro.TMP_Text label)
        {
            if (state.head == null) return;
            Rect rect = label.rectTransform.rect;
            Bounds bounds = label.textBounds;
            // Empty, NaN or infinite bounds count as unmeasured.
            bool measured = bounds.size.x > 0f && !float.IsNaN(bounds.min.x) && !float.IsInfinity(bounds.min.x);
            // Offsets from the rect's left edge: text starting 20 in seats the head at x = 20 -
            // 9.5 = 10.5.
            float x = measured ? bounds.min.x - rect.xMin : label.margin.x;
            float y = measured ? bounds.center.y - rect.yMin : rect.height / 2f;
            var position = new Vector2(x - state.leftOfText, y);
            if (position == state.placed) return;
            state.placed = position;
            state.head!.anchoredPosition = position;
        }

        internal static bool HeadColors(PlayerAvatar avatar, out Color top, out Color bottom)
        {
            try
            {
                if (HeadColorsRaw(avatar, out top, out bottom)) return true;
            }
            catch (Exception ex)
            {
                if (!colorsFailedLogged)
                {
                    colorsFailedLogged = true;
                    Plugin.Logger.LogWarning("Escape menu heads: player head colors unreadable, drawing grey: " + ex.Message);
                }
            }

            // Also reached when the raw read returns false without throwing.
            top = Neutral;
            bottom = NeutralJaw;
            return false;
        }

        /// <summary>
        /// The head's two colours off the avatar's cosmetics: index 5 is the top, 6 the bottom. An unreadable head
        /// colour, a short array, or a colour that is not there is grey.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool HeadColorsRaw(PlayerAvatar avatar, out Color top, out Color bottom)
        {
            MetaManager meta = MetaManager.instance;
            PlayerCosmetics cosmetics = avatar.playerCosmetics;
            if (meta == null || meta.colors == null || cosmetics == null) { top = bottom = default; return false; }
            var equipped = cosmetics.colorsEquipped;
            // Indices 5 and 6 need at least seven entries.
            if (equipped == null || equipped.Length < 7) { top = bottom = default; return false; }
            int topIndex = equipped[5];
            int bottomIndex = equipped[6];
            // Indices outside the game's palette fall back to grey rather than throwing.
            if (topIndex < 0 || topIndex >= meta.colors.Count || bottomIndex < 0 || bottomIndex >= meta.colors.Count) { top = bottom = default; return false; }
            if (meta.colors[topIndex] == null || meta.colors[bottomIndex] == null) { top = bottom = default; return false; }
            top = meta.colors[topIndex].color;
            bottom = meta.colors[bottomIndex].color;
            return true;
        }

        private static bool colorsFailedLogged;
    }
}
