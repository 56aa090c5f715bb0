/*
 * Builds the header row that lets a permitted local player set another player's microphone level
 * for everyone, and drives its slider each frame. AddToHeader first checks Offered. It then lays
 * the row out from right to left: the Set pill, a fixed-width value caption, the slider track and
 * the Reset pill. Finally it attaches a MicSlider that reads the applied level from VoiceHoldList.
 * Dragging only moves a draft stop; Set or Reset hands that stop to Pick, which either runs the
 * hold directly on the host or sends a VoiceHold command to the master client and remembers it for
 * TryLastAsked.
 */
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    // The header row that sets a player's microphone level for everyone: a
    // slider over the levels, Set and Reset pills, and a caption beneath.
    internal static class VoiceHoldRow
    {
        private const float TrackWidth = 120f;
        private const float TrackThickness = 3f;
        private const float StopDot = 5f;
        private const int DotEvery = 25;
        private const float KnobRadius = 5.5f;
        /// <summary>
        /// 120 − 2 × 5.5 = 109, so the knob's centre stays inside the track: the stops run from x
        /// 5.5 to x 114.5.
        /// </summary>
        private const float KnobTravel = TrackWidth - KnobRadius * 2f;
        private const float KnobHoverScale = 1.25f;
        private const float KnobHoverLift = 0.35f;
        /// <summary>
        /// A per-second rate multiplied by the frame time in Paint; at 60 frames a second the knob
        /// covers about 0.37 of the remaining distance each frame.
        /// </summary>
        private const float SliderEase = 22f;
        private const float MarkWidth = 2f;
        private const float MarkHeight = 11f;
        private const float ValueFont = 12f;
        private const float ValueGap = 8f;
        private const float ButtonGap = 8f;
        private const float ButtonPad = 6f;
        private const float ButtonHeight = 16f;
        private const float ButtonFont = 11f;
        private const float NameFont = 10f;
        private const float PillRadius = 4f;
        private static readonly Color PillFill = new(1f, 1f, 1f, 0.06f);
        private static readonly Color TrackRest = new(1f, 1f, 1f, 0.14f);
        private static readonly Color StopRest = new(1f, 1f, 1f, 0.3f);
        private static readonly Color MarkColor = new(1f, 1f, 1f, 0.55f);
        /// <summary>
        /// The position of level 100 in Levels. It is the track's right-hand end, the stop Reset
        /// picks, and the fallback when a player has no hold.
        /// </summary>
        private static readonly int NormalIndex = Array.IndexOf(VoiceHoldCore.Levels, 100);
        /// <summary>
        /// The last request this client sent to the master, read back by TryLastAsked; actor 0 and
        /// level -1 mean none.
        /// </summary>
        private static int lastAskedActor;
        private static int lastAskedLevel = -1;

        /// <summary>
        /// One per row. It keeps shown (the stop under the knob) apart from the applied level
        /// (LitIndex), reconciles the two in Update and draws them in Paint.
        /// </summary>
        private sealed class MicSlider : MonoBehaviour
        {
            private const float AnswerSeconds = 1.5f;
            private const float HoverPad = 4f;
            // Dots only at the levels that are multiples of DotEvery.
            private readonly List<(int index, RoundedBoxGraphic graphic)> dots = new();
            private RectTransform hit;
            private RectTransform fill;
            private RectTransform knob;
            private RectTransform mark;
            private RoundedBoxGraphic fillBox;
            private RoundedBoxGraphic knobBox;
            private TextMeshProUGUI value;
            private KitButton setButton;
            /// <summary>
            /// Nullable so the first Paint always puts the Set button into one state or the other.
            /// </summary>
            private bool? setLive;
            private MenuPage page;
            private int actor;
            private int shown;
            /// <summary>
            /// The VoiceHoldList.Revision last taken in; a different value means the applied levels
            /// may have moved.
            /// </summary>
            private int revision;
            /// <summary>
            /// Unscaled time after which the applied level is read again; -1 means no pending
            /// re-read.
            /// </summary>
            private float resyncAt = -1f;
            private bool dragging;
            private bool hovered;
            // Set while a dragged level differs from the applied one, so a
            // refresh leaves it alone until you pick something.
            private bool draft;
            // Where the knob is drawn; eased towards the shown stop each pass.
            private float knobX = float.NaN;

            /// <summary>
            /// Index 0 gives 5.5 and NormalIndex gives 114.5; an index halfway to NormalIndex gives
            /// 60.
            /// </summary>
            private static float StopX(int index) => KnobRadius + KnobTravel * index / NormalIndex;

            internal void Build(RectTransform area, TextMeshProUGUI valueLabel, KitButton set, int target)
            {
                hit = area;
                value = valueLabel;
                setButton = set;
                actor = target;
                // Taken now so the first Update does not treat the current list as a change.
                revision = VoiceHoldList.Revision;
                // The first pass paints what's there now.
                shown = LitIndex(target);
                // The track runs from the first stop to the Normal stop, not across the whole
                // area.
                Box("Track", new Vector2(StopX(0), 0f), new Vector2(StopX(NormalIndex) - StopX(0), TrackThickness), TrackRest);
                // Starts at zero width; Paint stretches it to the knob.
                fillBox = Box("Fill", new Vector2(StopX(0), 0f), new Vector2(0f, TrackThickness), Color.white);
                fill = fillBox.rectTransform;
                for (var index = 0; index < VoiceHoldCore.Levels.Length; index++)
                {
                    if (VoiceHoldCore.Levels[index] % DotEvery != 0)
                    {
                        continue;
                    }
                    // Shifted left by half its size because Box places parts by their left edge,
                    // which centres the dot on its stop.
                    dots.Add((index, Box("Stop", new Vector2(StopX(index) - StopDot * 0.5f, 0f), new Vector2(StopDot, StopDot), StopRest)));
                }
                // Marks the applied level while the knob sits elsewhere.
                var marker = Box("Current", Vector2.zero, new Vector2(MarkWidth, MarkHeight), MarkColor);
                marker.Radius = MarkWidth * 0.5f;
                mark = marker.rectTransform;
                // Created last, so it draws in front of the notches.
                knobBox = Box("Knob", Vector2.zero, new Vector2(KnobRadius * 2f, KnobRadius * 2f), Color.white);
                knob = knobBox.rectTransform;
                // Centred on its position rather than placed by its left edge.
                knob.pivot = new Vector2(0.5f, 0.5f);
                // Snaps the knob to its stop and sets every colour, caption and the Set state
                // before the first frame.
                Paint(true);
            }

            /// <summary>
            /// Every part is a child of the hit area and is not a raycast target. A radius of half
            /// the height gives round ends.
            /// </summary>
            private RoundedBoxGraphic Box(string name, Vector2 at, Vector2 size, Color color)
            {
                var rect = HeadPreview.NewRect(name, hit);
                // Anchored at the left middle of the track area.
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.sizeDelta = size;
                rect.anchoredPosition = at;
                var box = rect.gameObject.AddComponent<RoundedBoxGraphic>();
                box.raycastTarget = false;
                box.Radius = size.y * 0.5f;
                box.color = color;
                return box;
            }

            /// <summary>
            /// Asks for the stop under the knob. Clearing draft lets a later Update bring the knob
            /// back to whatever ends up applied.
            /// </summary>
            internal void Set()
            {
                dragging = false;
                draft = false;
                Picked(Pick(actor, shown));
            }

            /// <summary>
            /// Moves the knob to Normal at once. If Normal is already applied, Pick sends nothing
            /// and the next pass re-reads the list.
            /// </summary>
            internal void Reset()
            {
                dragging = false;
                draft = false;
                shown = NormalIndex;
                Picked(Pick(actor, NormalIndex));
            }

            /// <summary>
            /// After a request, the shown level is held for 1.5 s so the knob does not jump back
            /// before the answer lands; otherwise the next pass re-reads. A Revision change
            /// re-reads sooner in both cases.
            /// </summary>
            private void Picked(bool sent)
            {
                resyncAt = Time.unscaledTime + (sent ? AnswerSeconds : 0f);
            }

            /// <summary>
            /// Each pass tests hover, follows a drag, re-reads or settles the draft, then paints;
            /// any exception ends the drag and is logged.
            /// </summary>
            private void Update()
            {
                try
                {
                    // Cached after the first lookup.
                    if (page == null)
                    {
                        page = GetComponentInParent<MenuPage>();
                    }
                    // The game's own hover test, padded a little around the
                    // track.
                    var over = page != null && SemiFunc.UIMouseHover(page, hit, null, HoverPad, HoverPad, null, null);
                    // One tick when the cursor settles on this slider.
                    if (over && !hovered)
                    {
                        // Ticks only on the pass where the cursor enters, not while it stays.
                        Tick();
                    }
                    hovered = over;
                    // A press that starts over the track begins a drag.
                    if (over && Input.GetMouseButtonDown(0))
                    {
                        // Only a press that starts over the track drags; pressing elsewhere and
                        // moving onto it does not.
                        dragging = true;
                    }
                    if (dragging)
                    {
                        var local = SemiFunc.UIMouseGetLocalPositionWithinRectTransform(hit).x;
                        // Snaps the cursor to the nearest stop.
                        var position = Mathf.InverseLerp(StopX(0), StopX(NormalIndex), local);
                        // For example, with NormalIndex 4, x 60 gives 0.5 and stop 2. Anything
                        // left of 5.5 or right of 114.5 clamps to an end, so only stops 0 to
                        // NormalIndex can be reached.
                        var index = Mathf.Clamp(Mathf.RoundToInt(position * NormalIndex), 0, NormalIndex);
                        if (index != shown)
                        {
                            shown = index;
                            Tick();
                        }
                        // The drag ends once the button is released.
                        if (!Input.GetMouseButton(0))
                        {
                            // Tested after the move, so the position on the release frame still
                            // counts.
                            dragging = false;
                        }
                        // Worked out again on every drag pass, so dragging back onto the applied
                        // stop ends the draft.
                        draft = shown != LitIndex(actor);
                    }
                    else if (!draft)
                    {
                        // A draft leaves revision untouched, so a change that arrives during a
                        // draft is still seen once the draft ends.
                        var changed = VoiceHoldList.Revision != revision;
                        var resync = resyncAt >= 0f && Time.unscaledTime >= resyncAt;
                        if (changed || resync)
                        {
                            revision = VoiceHoldList.Revision;
                            resyncAt = -1f;
                            // The knob goes back to the applied stop; Paint eases it there rather
                            // than jumping.
                            shown = LitIndex(actor);
                        }
                    }
                    // A draft that now matches the applied level is no longer
                    // a draft.
                    else if (shown == LitIndex(actor))
                    {
                        // The revision is not taken here, so the next pass may still re-read.
                        draft = false;
                    }
                    Paint(false);
                }
                catch (Exception exception)
                {
                    // One bad pass shouldn't leave a drag stuck.
                    dragging = false;
                    Plugin.Logger.LogWarning("Mic for everyone slider: " + exception.Message);
                }
            }

            /// <summary>
            /// Plays the menu's hover effect. Any failure there is swallowed, so it cannot
            /// interrupt the slider pass.
            /// </summary>
            private static void Tick()
            {
                try
                {
                    if (MenuManager.instance != null)
                    {
                        MenuManager.instance.MenuEffectHover(-1f, -1f);
                    }
                }
                catch
                {
                }
            }

            private void Paint(bool snap)
            {
                // Does nothing until Build has made every part.
                if (knob == null || fill == null || mark == null || knobBox == null || fillBox == null)
                {
                    return;
                }
                var want = StopX(shown);
                // Eases from wherever it was shown, because a refresh can land
                // while the knob is somewhere else entirely.
                knobX = snap || float.IsNaN(knobX)
                    ? want
                    : Mathf.Lerp(knobX, want, Mathf.Clamp01(Time.unscaledDeltaTime * SliderEase));
                // Within 0.05 of the stop the knob lands exactly, so the comparisons below see the
                // stop itself.
                if (Mathf.Abs(knobX - want) < 0.05f)
                {
                    knobX = want;
                }
                var color = LevelColor(shown);
                // Lightened towards white while hovered or dragged.
                var lit = hovered || dragging;
                var face = lit ? Color.Lerp(color, Color.white, KnobHoverLift) : color;
                knob.anchoredPosition = new Vector2(knobX, 0f);
                var stretch = lit ? KnobHoverScale : 1f;
                // Scale, colours, sizes and text are each written only when they differ from what
                // is already there.
                if (knob.localScale.x != stretch)
                {
                    knob.localScale = new Vector3(stretch, stretch, 1f);
                }
                if (knobBox.color != face)
                {
                    knobBox.color = face;
                }
                // The fill runs from the first stop to where the knob is drawn.
                var width = Mathf.Max(0f, knobX - StopX(0));
                if (fill.sizeDelta.x != width)
                {
                    fill.sizeDelta = new Vector2(width, TrackThickness);
                }
                // The fill takes the level's colour, kept a little see-through.
                var fillColor = color;
                fillColor.a = 0.8f;
                if (fillBox.color != fillColor)
                {
                    fillBox.color = fillColor;
                }
                foreach (var dot in dots)
                {
                    // The 0.01 allowance makes the dot under a settled knob count as passed.
                    var passed = StopX(dot.index) <= knobX + 0.01f;
                    var drawn = passed ? fillColor : StopRest;
                    if (dot.graphic.color != drawn)
                    {
                        dot.graphic.color = drawn;
                    }
                }
                var active = LitIndex(actor);
                var away = active != shown;
                // The applied level's mark shows only while the knob is away
                // from it.
                if (mark.gameObject.activeSelf != away)
                {
                    mark.gameObject.SetActive(away);
                }
                if (away)
                {
                    // Centred on the applied stop.
                    mark.anchoredPosition = new Vector2(StopX(active) - MarkWidth * 0.5f, 0f);
                }
                if (value != null)
                {
                    var caption = Caption(VoiceHoldCore.Levels[shown]);
                    if (value.text != caption)
                    {
                        value.text = caption;
                    }
                    if (value.color != color)
                    {
                        value.color = color;
                    }
                }
                // Set is live only while the knob is off the applied stop and Enabled allows that
                // pick.
                var armed = away && Enabled(actor, shown);
                if (setButton != null && setLive != armed)
                {
                    setLive = armed;
                    if (armed)
                    {
                        MenuUiHelpers.MakeSafe(setButton);
                    }
                    else
                    {
                        MenuUiHelpers.MakeIdle(setButton);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a missing or local player, or when Offered is false; otherwise it
        /// returns the row's left edge. For example, with right 300, a 30-wide Set pill and a
        /// widest caption of 40, the value starts at 220, the track at 92, and Reset ends at 84.
        /// </summary>
        internal static Single? AddToHeader(Transform parent, Player player, float right, float nameY, float nameHeight, float captionY, float captionHeight)
        {
            if (player == null || player.IsLocal)
            {
                return null;
            }
            var actor = player.ActorNumber;
            if (!Offered(actor))
            {
                return null;
            }
            // The pills sit a little below the name's middle.
            var nameCenter = nameY + nameHeight * 0.5f;
            // The pills are placed ButtonGap below the name's vertical middle.
            var valueY = nameCenter - ButtonGap;
            // Declared first, so Set's click can reach it once it's built.
            MicSlider slider = null;
            // The Set pill's right edge sits at right; its left edge comes back in setLeft.
            var set = AddPill(parent, Loc.T("Set"), () => slider?.Set(), right, valueY, out var setLeft);
            // Sized to its widest caption so it doesn't shrink as you step.
            var valueLabel = MenuKit.CreateREPOLabel(string.Empty, parent, Vector2.zero);
            var value = valueLabel.labelTMP;
            value.richText = false;
            // Overflows rather than risking its caption scaling between steps.
            value.enableAutoSizing = false;
            value.fontSize = ValueFont;
            value.raycastTarget = false;
            // Right-aligned, against the Set pill.
            value.alignment = TextAlignmentOptions.MidlineRight;
            var widest = 0f;
            foreach (var level in VoiceHoldCore.Levels)
            {
                // Every level's caption is measured, so the width never changes as the knob steps;
                // two points of slack are added below.
                widest = Mathf.Max(widest, value.GetPreferredValues(Caption(level)).x);
            }
            widest += 2f;
            ModStyle.ConfigureSingleLineEllipsis(value);
            var valueLeft = setLeft - ValueGap - widest;
            var valueBox = valueLabel.rectTransform;
            valueBox.anchorMin = valueBox.anchorMax = Vector2.zero;
            valueBox.sizeDelta = value.rectTransform.sizeDelta = new Vector2(widest, nameHeight);
            valueBox.localPosition = new Vector3(valueLeft, nameY, 0f);
            var trackLeft = valueLeft - ValueGap - TrackWidth;
            var area = HeadPreview.NewRect("SP Mic Slider", parent);
            area.anchorMin = area.anchorMax = Vector2.zero;
            area.pivot = new Vector2(0f, 0.5f);
            area.sizeDelta = new Vector2(TrackWidth, nameHeight);
            // With the left-middle pivot, the track area is centred on the name's middle.
            area.localPosition = new Vector3(trackLeft, nameCenter, 0f);
            slider = area.gameObject.AddComponent<MicSlider>();
            slider.Build(area, value, set, actor);
            var mic = slider;
            AddPill(parent, Loc.T("Reset"), () => mic.Reset(), trackLeft - ButtonGap, valueY, out var resetLeft);
            // The section's name, under the row.
            var captionLabel = MenuKit.CreateREPOLabel(string.Empty, parent, Vector2.zero);
            var caption = captionLabel.labelTMP;
            // Rich text, for the colour tag.
            caption.richText = true;
            caption.enableAutoSizing = false;
            caption.fontSize = NameFont;
            caption.raycastTarget = false;
            // Right-aligned, like the value above it.
            caption.alignment = TextAlignmentOptions.MidlineRight;
            ModStyle.ConfigureSingleLineEllipsis(caption);
            var box = captionLabel.rectTransform;
            box.anchorMin = box.anchorMax = Vector2.zero;
            // The caption spans from the Reset pill's left edge to the row's right edge.
            box.sizeDelta = caption.rectTransform.sizeDelta = new Vector2(right - resetLeft, captionHeight);
            box.localPosition = new Vector3(resetLeft, captionY, 0f);
            // In grey, beneath the coloured value.
            caption.text = "<color=#6f7d88>" + Loc.T("Mic for everyone") + "</color>";
            // The row's left edge.
            return resetLeft;
        }

        /// <summary>
        /// Sizes the button to its text plus ValueFont of padding, 16 high, and places it so its
        /// right edge meets rightEdge; left returns its left edge.
        /// </summary>
        private static KitButton AddPill(Transform parent, string caption, Action click, float rightEdge, float y, out float left)
        {
            var button = MenuKit.CreateREPOButton(caption, click, parent, Vector2.zero);
            var label = button.labelTMP;
            label.enableAutoSizing = false;
            label.richText = false;
            label.fontSize = ButtonFont;
            label.enableWordWrapping = false;
            label.margin = Vector4.zero;
            var wanted = new Vector2(label.GetPreferredValues(caption).x + ValueFont, ButtonHeight);
            MenuUiHelpers.PinButtonSize(button, wanted);
            // Behind the label, as the button's first child.
            var pill = HeadPreview.NewRect("Pill", button.rectTransform);
            // As the first child it draws behind the label.
            pill.SetAsFirstSibling();
            pill.anchorMin = Vector2.zero;
            pill.anchorMax = Vector2.one;
            pill.offsetMin = pill.offsetMax = Vector2.zero;
            var box = pill.gameObject.AddComponent<RoundedBoxGraphic>();
            box.raycastTarget = false;
            box.Radius = PillRadius;
            box.color = PillFill;
            label.alignment = TextAlignmentOptions.Midline;
            ModStyle.ConfigureSingleLineEllipsis(label);
            var labelBox = label.rectTransform;
            labelBox.anchorMin = labelBox.anchorMax = labelBox.pivot = Vector2.zero;
            labelBox.sizeDelta = wanted;
            labelBox.localPosition = Vector3.zero;
            left = rightEdge - wanted.x;
            button.rectTransform.localPosition = new Vector3(left, y, 0f);
            return button;
        }

        private static bool Host => SemiFunc.IsMasterClient();

        // Whether the row is offered for that player at all.
        internal static Boolean Offered(Int32 actor)
        {
            // A row needs a room, the local VoiceVolume permission, and either host status or the
            // host's VoiceHold capability.
            if (!PhotonNetwork.InRoom || !ModerationActions.LocalMay(ModeratorCaps.VoiceVolume) || (!Host && !HostCapabilities.VoiceHold))
            {
                return false;
            }
            // Whether the target already has a hold is passed as the clearing flag.
            return May(actor, VoiceHoldList.LevelFor(actor) >= 0);
        }

        internal static Boolean TryLastAsked(Int32 actor, out Int32 level)
        {
            level = lastAskedLevel;
            // Only for the same positive actor and only after a level has been recorded.
            return actor > 0 && actor == lastAskedActor && level >= 0;
        }

        // Forgets the last request.
        internal static void Reset()
        {
            lastAskedActor = 0;
            lastAskedLevel = -1;
        }

        private static bool May(Int32 actor, Boolean clearing)
        {
            var target = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
            var me = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
            var master = PhotonNetwork.MasterClient?.ActorNumber ?? -1;
            // An unknown target or a local actor number of 0 or less permits nothing.
            if (target == null || me <= 0)
            {
                return false;
            }
            return VoiceHoldCore.Allowed(actor, me, master, Host, clearing,
                RoleResolver.ResolveByPlayer(target) == ModRole.Moderator, ProtectedActors.Contains(actor));
        }

        private static Boolean Enabled(Int32 actor, Int32 index)
        {
            // Counts as clearing only when the stop is Normal and a hold exists; Normal with no
            // hold is checked like any other setting.
            return May(actor, index == NormalIndex && VoiceHoldList.LevelFor(actor) >= 0);
        }

        private static int LitIndex(Int32 actor)
        {
            var level = VoiceHoldList.LevelFor(actor);
            // A level of -1 (no hold) or a level that is not in Levels both fall back to
            // NormalIndex.
            var index = level < 0 ? NormalIndex : Array.IndexOf(VoiceHoldCore.Levels, level);
            return index >= 0 ? index : NormalIndex;
        }

        private static string Caption(int level)
        {
            // For example, 0 gives Muted, 100 gives Normal and 50 gives "50%" through the
            // localised pattern.
            if (level <= 0)
            {
                return Loc.T("Muted");
            }
            if (level >= 100)
            {
                return Loc.T("Normal");
            }
            return Loc.T("{0}%", level.ToString(CultureInfo.InvariantCulture));
        }

        // Muted in the ban colour, the levels in between in the caution
        // colour, Normal in the moderator colour.
        private static Color LevelColor(int index)
        {
            // Goes by stop index, not by level.
            if (index <= 0)
            {
                return ModStyle.SevBan;
            }
            return index < NormalIndex ? ModStyle.CautionRest : ModStyle.RoleModerator;
        }

        private static bool Pick(Int32 actor, Int32 index)
        {
            if (index < 0 || index >= VoiceHoldCore.Levels.Length)
            {
                return false;
            }
            // Sends nothing for the stop already applied or for a pick that is not allowed.
            if (index == LitIndex(actor) || !Enabled(actor, index))
            {
                return false;
            }
            var wanted = VoiceHoldCore.Levels[index];
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (player == null)
            {
                // The target has left: report Gone and let the slider re-read at once.
                VoiceHoldToasts.Result(VoiceHoldOutcome.Gone, actor, wanted);
                return false;
            }
            if (Host)
            {
                var me = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
                // The host applies the hold itself and reports the outcome straight away.
                var outcome = VoiceHolds.Run(actor, wanted, me, true, null, null);
                VoiceHoldToasts.Result(outcome, actor, wanted);
                return true;
            }
            // Checked again at the moment of the press.
            if (!ModerationActions.LocalMay(ModeratorCaps.VoiceVolume) || !HostCapabilities.VoiceHold)
            {
                // Permissions are re-checked at the press; losing them is reported as Protected.
                VoiceHoldToasts.Result(VoiceHoldOutcome.Protected, actor, wanted);
                return false;
            }
            // Recorded before sending, so TryLastAsked can match the answer.
            lastAskedActor = actor;
            lastAskedLevel = wanted;
            // Actor and level go to the master client only, as invariant-culture strings.
            CommandSender.Send("VoiceHold", new object[]{actor.ToString(CultureInfo.InvariantCulture), wanted.ToString(CultureInfo.InvariantCulture)}, ReceiverGroup.MasterClient);
            return true;
        }
    }
}
