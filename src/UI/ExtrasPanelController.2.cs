/*
 * Builds the private-voice rows once in Build and then, on each Tick, reads the channel, invite,
 * role and capability state and shows, hides or rewrites those rows to match. Most parts keep a
 * record of what they last showed, so label text and relayouts only happen when that record
 * changes. Two press guards briefly disable buttons, one after the offer block appears or
 * disappears and one after a row press. When the offer block flips above a scrolled host view, the
 * view is shifted by the same amount so the rows below stay put on screen. Build creates the rows
 * that the other calls use; before it runs those fields are null, and the null checks make the
 * other calls skip them.
 */
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.Voice;
using SharePermissions.UI.Kit;
using System;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SharePermissions.UI
{
    /// <summary>
    /// Builds and updates the private voice channel section: the host's toggle, the channel card,
    /// the 1-on-1 offer and its answer buttons, the 1-on-1 / invite rows, and this listener's own
    /// level sliders.
    /// </summary>
    internal sealed class ExtrasPanelController
    {
        /// <summary>
        /// The popup page that receives every row and whose scroll view is relaid out and scrolled;
        /// Tick returns at once while it is null.
        /// </summary>
        private readonly KitPopupPage page;
        /// <summary>
        /// Row handles filled during Build; each is the KitScrollRow through which visibility is
        /// set, and SetVisibility ignores any that are still null.
        /// </summary>
        private KitScrollRow? channelHeaderElem, privateToggleElem, channelCardElem;
        private KitScrollRow? teamEmptyHintElem;
        private KitScrollRow? oneOnOneHintElem, oneOnOneAskHintElem, oneOnOneManageHintElem, oneOnOneInviteHintElem;
        private KitScrollRow? callLimitsElem, callWaitElem;
        private KitScrollRow? pendingLabelElem, acceptButtonElem, declineButtonElem, cancelButtonElem, hangUpButtonElem;
        private KitScrollRow? offHintElem, privateStatusElem, teamNoteElem, privateVolumeSliderElem, micLiftSliderElem, micLiftHintElem;
        /// <summary>
        /// Set by SetTabVisible; while it is false, Tick returns at once, so a hidden tab does no
        /// work.
        /// </summary>
        private bool tabVisible;

        // A change that moves the offer buttons under the cursor starts a short window during
        // which a press on them is refused.
        private const float SettleGuardSeconds = 0.35f;
        /// <summary>
        /// The settle guard state last applied to the buttons; ApplyPressGuards compares the new
        /// state with it and writes the buttons only when the guard turns on or off.
        /// </summary>
        private bool settleGuardOn;

        // A row press starts a short window during which a second press is refused.
        private const float DoubleClickGuardSeconds = 0.4f;
        /// <summary>
        /// The double-click guard state last applied, kept for the same on/off comparison as the
        /// settle guard.
        /// </summary>
        private bool doubleClickGuardOn;

        /// <summary>
        /// Codes for the three off-hint texts; offHintLine starts at 0, which matches none of them,
        /// so the first UpdateOffHint always writes a text.
        /// </summary>
        private const int OffHintTeam = 1, OffHintPlayer = 2, OffHintNoCap = 3;
        private int offHintLine;
        /// <summary>
        /// -1 means no countdown line was shown; UpdatePendingLabel compares the new seconds with
        /// this value to tell a plain tick from a change of shape.
        /// </summary>
        private int pendingLabelSeconds = -1;
        /// <summary>
        /// -1 matches neither 0 nor 1, so the first UpdateToggleEnabled call always applies its
        /// state to the button.
        /// </summary>
        private int toggleEnabledState = -1;
        /// <summary>
        /// -1 differs from every scope from 0 to 6, so the first host Tick always writes the toggle
        /// caption.
        /// </summary>
        private int lastToggleScope = -1;
        private KitButton? privateToggle;

        /// <summary>
        /// False means cardKey describes nothing on screen; Tick clears it while no channel is
        /// ready, so a reopened channel always gets its card rebuilt.
        /// </summary>
        private bool cardWritten;
        private KitLabel? channelCard;
        private ExtrasPanelController.CardKey cardKey;

        private const int TeamLineNone = 0, TeamLineNoModerators = 1, TeamLineAlone = 2;
        /// <summary>
        /// The team-hint line last written; it starts at TeamLineNone, so the first real line is
        /// always written.
        /// </summary>
        private int teamLineShown;
        private KitLabel? teamEmptyHint;
        private KitLabel? offHint;
        private KitLabel? privateStatus;
        /// <summary>
        /// Talk state for the status dot; privateTalkHoldUntil is the realtimeSinceStartup moment
        /// after which a quiet mic clears it.
        /// </summary>
        private bool privateTalking;
        private float privateTalkHoldUntil;

        // The status line is rebuilt only when what it shows changes.
        private bool lastStatusTransmitting;
        private bool lastStatusShowTalkDot;
        /// <summary>
        /// Cast from -1 to serve as the never-shown marker; Tick writes it back whenever the local
        /// member is not active, so the status line is rebuilt when they return.
        /// </summary>
        private PrivateVoiceDriver.Health lastStatusState = (PrivateVoiceDriver.Health)(-1);

        /// <summary>
        /// Twenty row buttons are built up front; candidates beyond that are counted as dropped by
        /// the rescan and reported in a rate-limited warning.
        /// </summary>
        private const int MaxOneOnOneRows = 20;
        /// <summary>
        /// Parallel per-slot arrays: the button, its scroll row, and the actor, name, action and
        /// offline flag it last showed, so a caption is rewritten only when one of these changes.
        /// </summary>
        private readonly KitButton?[] oneOnOneRows = new KitButton?[MaxOneOnOneRows];
        private readonly KitScrollRow?[] oneOnOneRowElems = new KitScrollRow?[MaxOneOnOneRows];
        private readonly int[] oneOnOneRowActors = new int[MaxOneOnOneRows];
        private readonly string[] oneOnOneRowNames = new string[MaxOneOnOneRows];
        private readonly PrivateVoiceSync.HostRowAction[] oneOnOneRowAction = new PrivateVoiceSync.HostRowAction[MaxOneOnOneRows];
        private readonly bool[] oneOnOneRowOffline = new bool[MaxOneOnOneRows];
        /// <summary>
        /// How many leading slots of oneOnOneCandidates the last rescan filled; rows at or beyond
        /// it are hidden.
        /// </summary>
        private int oneOnOneCount;
        private const float OneOnOneRescanSeconds = 0.25f;
        /// <summary>
        /// Unscaled-time moment of the next candidate rescan, so the roster is rebuilt at most
        /// every 0.25 seconds; setting it to 0 forces a rescan on the next update.
        /// </summary>
        private float nextOneOnOneRescanAt;
        /// <summary>
        /// Unscaled-time moment before which no further overflow warning is logged.
        /// </summary>
        private float nextOneOnOneOverflowWarnAt;
        /// <summary>
        /// Scratch list filled by RescanOneOnOneCandidates; only the first oneOnOneCount entries
        /// mean anything.
        /// </summary>
        private readonly int[] oneOnOneCandidates = new int[MaxOneOnOneRows];
        private bool rowsAdding; // whether the rows invite to the current call rather than ask for a 1-on-1

        private KitLabel? callLimits, callWait;
        /// <summary>
        /// The max and cooldown minutes the limits line was last written for; the (-1, -1) start
        /// makes the first shown pair get written.
        /// </summary>
        private (int callMax, int callCooldown) callLimitsShown = (-1, -1);
        /// <summary>
        /// Seconds the wait line last showed, or -1 once the wait is over, so the next positive
        /// value is always written.
        /// </summary>
        private int callWaitShown = -1;
        /// <summary>
        /// True while the wait line has been emptied but left visible to keep its space.
        /// </summary>
        private bool callWaitHeld;

        private KitLabel? pendingLabel;
        /// <summary>
        /// What the pending label last showed: whether it was an offer to this player, the other
        /// actor, the time limit and whether it was a join invite.
        /// </summary>
        private bool pendingLabelForMe;
        private int pendingLabelActor;
        private int pendingLabelLimit;
        private bool pendingLabelJoin;
        private KitButton? acceptButton, declineButton, cancelButton, hangUpButton;
        /// <summary>
        /// -1 unknown, 1 rows enabled, 0 rows disabled by the 1-on-1 wait; ApplyPressGuards also
        /// reads the 0 so a lifted guard does not free rows the wait holds.
        /// </summary>
        private int rowsEnabledState = -1;

        /// <summary>
        /// Only stores its arguments; no row exists until Build runs.
        /// </summary>
        internal ExtrasPanelController(KitPopupPage page, PanelKind kind)
        {
            this.page = page;
            this.kind = kind;
        }

        /// <summary>
        /// Decides in Build whether the level rows are added; the PlayerCalls kind gets none.
        /// </summary>
        private readonly PanelKind kind;

        /// <summary>
        /// Adds rows in a fixed order that is also their order on screen: header, toggle, card,
        /// team hint, pending label, the four action buttons, off hint, status, team note, four
        /// hint lines, limits, wait, the twenty rows and the level rows. Most are created empty and
        /// filled by Tick; each call adds a fresh set.
        /// </summary>
        internal void Build()
        {
            channelHeaderElem = AddLabel($"<size=115%>{Loc.T("Private channel")}</size>");

            page.AddElementToScrollView(sv =>
            {
                // Auto sizing is off and the size pinned at 250 by 24, so the caption changes made
                // by UpdateChannelCard's sibling UpdateChannelToggle do not resize the button.
                privateToggle = MenuKit.CreateREPOButton("", ModerationActions.TogglePrivateVoice, sv);
                privateToggle.labelTMP.richText = true;
                privateToggle.labelTMP.enableAutoSizing = false;
                privateToggle.labelTMP.fontSize = 14;
                MenuUiHelpers.PinButtonSize(privateToggle, new Vector2(250f, 24f));
                return privateToggle.rectTransform;
            }, 0f, 2f);
            // Elem fetches the KitScrollRow on the widget; all later visibility changes go through
            // that row rather than the widget itself.
            privateToggleElem = Elem(privateToggle);

            // The channel card label; UpdateChannelCard writes its text and resizes it to the
            // wrapped height.
            page.AddElementToScrollView(sv =>
            {
                channelCard = MenuKit.CreateREPOLabel("", sv);
                channelCard.labelTMP.richText = true;
                channelCard.labelTMP.fontSize = 14;
                return channelCard.rectTransform;
            }, 0f, 6f);
            channelCardElem = Elem(channelCard);

            page.AddElementToScrollView(sv =>
            {
                teamEmptyHint = MenuKit.CreateREPOLabel("", sv);
                teamEmptyHint.labelTMP.richText = true;
                teamEmptyHint.labelTMP.fontSize = 14;
                return teamEmptyHint.rectTransform;
            }, 0f, 6f);
            teamEmptyHintElem = Elem(teamEmptyHint);

            page.AddElementToScrollView(sv =>
            {
                pendingLabel = MenuKit.CreateREPOLabel("", sv);
                pendingLabel.labelTMP.richText = true;
                pendingLabel.labelTMP.fontSize = 14;
                return pendingLabel.rectTransform;
            }, 0f, 6f);
            pendingLabelElem = Elem(pendingLabel);

            (acceptButton, acceptButtonElem) = AddActionButton(Loc.T("Accept"), () => ModerationActions.AnswerOneOnOne(true));
            (declineButton, declineButtonElem) = AddActionButton(Loc.T("Decline"), () => ModerationActions.AnswerOneOnOne(false));
            (cancelButton, cancelButtonElem) = AddActionButton(Loc.T("Cancel"), ModerationActions.CancelOneOnOne);
            (hangUpButton, hangUpButtonElem) = AddActionButton(Loc.T("Hang up"), ModerationActions.HangUp);

            page.AddElementToScrollView(sv =>
            {
                offHint = MenuKit.CreateREPOLabel("", sv);
                offHint.labelTMP.richText = true;
                offHint.labelTMP.fontSize = 14;
                return offHint.rectTransform;
            }, 0f, 6f);
            offHintElem = Elem(offHint);

            page.AddElementToScrollView(sv =>
            {
                privateStatus = MenuKit.CreateREPOLabel("", sv);
                privateStatus.labelTMP.richText = true;
                privateStatus.labelTMP.fontSize = 14;
                return privateStatus.rectTransform;
            }, 0f, 2f);
            privateStatusElem = Elem(privateStatus);

            teamNoteElem = AddLabel($"<size=75%><color=#6f7d88>{Loc.T("Only the host can close this channel.")}</color></size>");

            oneOnOneHintElem = AddLabel($"<size=75%><color=#6f7d88>{Loc.T("Or with one person - the others hear nothing:")}</color></size>");
            oneOnOneAskHintElem = AddLabel($"<size=75%><color=#6f7d88>{Loc.T("Ask for a 1-on-1 - the others hear nothing:")}</color></size>");
            oneOnOneManageHintElem = AddLabel($"<size=75%><color=#6f7d88>{Loc.T("Click a name to add, remove or call them:")}</color></size>");
            oneOnOneInviteHintElem = AddLabel($"<size=75%><color=#6f7d88>{Loc.T("Invite someone to this call:")}</color></size>");

            // Both lines sit just above the rows and stay empty until UpdateCallLimits and
            // UpdateCallWait write them.
            callLimits = AddEmptyLabel(out callLimitsElem);
            callWait = AddEmptyLabel(out callWaitElem);
            for (var slot = 0; slot < oneOnOneRows.Length; slot++)
            {
                // A for loop shares one slot variable across iterations, so without this
                // per-iteration copy every row's click handler would see the final value, 20, and
                // index past the arrays.
                int heldSlot = slot;
                page.AddElementToScrollView(sv =>
                {
                    // The handler passes only the slot; OnOneOnOneClicked reads the row's actor
                    // and action from the per-slot arrays at press time.
                    oneOnOneRows[heldSlot] = MenuKit.CreateREPOButton("", () => OnOneOnOneClicked(heldSlot), sv);
                    oneOnOneRows[heldSlot].labelTMP.richText = true;
                    oneOnOneRows[heldSlot].labelTMP.enableAutoSizing = false;
                    oneOnOneRows[heldSlot].labelTMP.fontSize = 14;
                    MenuUiHelpers.PinButtonSize(oneOnOneRows[heldSlot], new Vector2(250f, 24f));
                    return oneOnOneRows[heldSlot].rectTransform;
                }, 0f, 2f);
                oneOnOneRowElems[heldSlot] = Elem(oneOnOneRows[heldSlot]);
            }
            // Only the Voice tab (not the player-call tab) carries the level rows.
            if (kind != PanelKind.PlayerCalls)
            {
                // The three rows are kept so Tick can show them only while the local member is on
                // the channel.
                var levelRows = AddLevelRows(page);
                privateVolumeSliderElem = levelRows.volume;
                micLiftSliderElem = levelRows.micLift;
                micLiftHintElem = levelRows.hint;
            }
        }

        /// <summary>
        /// The private volume slider, the mic lift slider and the line explaining the mic lift.
        /// Returns the rows in "private volume, mic lift, hint" order.
        /// </summary>
        internal static (KitScrollRow? volume, KitScrollRow? micLift, KitScrollRow? hint) AddLevelRows(KitPopupPage page)
        {
            // Assigned inside the callback; Elem reads it after AddElementToScrollView returns and
            // is handed null if the callback has not run by then.
            KitSlider? volume = null;
            page.AddElementToScrollView(
                sv =>
                {
                    // A 0 to 300 percent slider starting at the stored volume; every change goes
                    // to OnPrivateVolumeChanged.
                    volume = MenuKit.CreateREPOSlider(
                        Loc.T("Private volume"), "",
                        OnPrivateVolumeChanged, sv, default,
                        0, 300, PrivateVoiceLocalPrefs.VolumePercent, "", "%");
                    volume.labelTMP.fontSize = 14f;
                    ModStyle.FitRowCaption(volume.labelTMP);
                    return volume.rectTransform;
                },
                0f, 2f);
            KitScrollRow volumeElem = Elem(volume);

            (string dbPrefix, string dbPostfix) = MenuUiHelpers.SplitUnit(Loc.T("{0} dB"));
            KitSlider? micLift = null;
            page.AddElementToScrollView(
                sv =>
                {
                    // A 0 to 40 dB slider starting at the stored lift, reported through
                    // OnMicLiftChanged.
                    micLift = MenuKit.CreateREPOSlider(
                        Loc.T("Mic lift"), "",
                        OnMicLiftChanged, sv, default,
                        0, 40, PrivateVoiceLocalPrefs.MicLiftDb, dbPrefix, dbPostfix);
                    micLift.labelTMP.fontSize = 14f;
                    ModStyle.FitRowCaption(micLift.labelTMP);
                    return micLift.rectTransform;
                },
                0f, 2f);
            KitScrollRow? micLiftElem = Elem(micLift);

            // The hint text is fixed, so it is sized once at creation by the static AddLabel.
            KitScrollRow hint = AddLabel(page,
                $"<size=75%><color=#6f7d88>{Loc.T("How far a quiet microphone is lifted before it goes out on the channel. The game's own chat allows 9 dB.")}</color></size>");

            return (volumeElem, micLiftElem, hint);
        }

        /// <summary>
        /// Hiding turns off every row, including the limit, wait and one-on-one rows through
        /// HideOneOnOneRows.
        /// </summary>
        internal void SetTabVisible(bool visible)
        {
            tabVisible = visible;
            if (!visible)
            {
                SetVisibility(channelHeaderElem, false);
                SetVisibility(privateToggleElem, false);
                SetVisibility(channelCardElem, false);
                SetVisibility(teamEmptyHintElem, false);
                HideOneOnOneRows();
                SetVisibility(offHintElem, false);
                SetVisibility(privateStatusElem, false);
                SetVisibility(teamNoteElem, false);
                SetVisibility(privateVolumeSliderElem, false);
                SetVisibility(micLiftSliderElem, false);
                SetVisibility(micLiftHintElem, false);
                SetVisibility(pendingLabelElem, false);
                SetVisibility(acceptButtonElem, false);
                SetVisibility(declineButtonElem, false);
                SetVisibility(cancelButtonElem, false);
                SetVisibility(hangUpButtonElem, false);
                // Forgetting the last actor makes the next shown offer or wait differ from the
                // record, so its label is written afresh.
                pendingLabelActor = 0;
                return;
            }
            // Apply once right away rather than on the next popup Update, so the
            // tab does not flash its former height for a frame.
            tabJustShown = true;
            Tick();
        }

        /// <summary>
        /// Set when the tab is shown and consumed by the next Tick, which then skips flip detection
        /// so neither the settle guard nor scroll anchoring reacts to the tab appearing.
        /// </summary>
        private bool tabJustShown;

        /// <summary>
        /// Reads the host/client role and the channel, invite and wait state, sets every row's
        /// visibility, then hands the details to the update methods; each of those writes only when
        /// its record changed.
        /// </summary>
        internal void Tick()
        {
            if (page == null || !tabVisible) return;

            // The first tick after the tab is shown is not a flip of the offer block.
            bool justShown = tabJustShown;
            tabJustShown = false;

            // The role decides which source the invite state comes from and which rows apply: the
            // toggle, team hint and card title details are host-only.
            bool isMaster = SemiFunc.IsMasterClient();
            bool localActive = PrivateVoiceChannel.LocalActive;
            bool iCanOpen = ModerationActions.MayStartOneOnOne;
            bool noPlayerCalls = !ModerationActions.LocalCanModerate;

            // A host with no authorized actors; this disables the toggle while the channel is
            // closed and selects the no-moderators hint.
            bool noTeam = isMaster && AuthorizedActors.Count == 0;
            // Only the host needs the scope; clients get -1, which matches none of the team-line
            // cases below.
            int channelScope = isMaster ? ChannelScope(noTeam) : -1;

            // Host with the channel closed and no authorized actors: scope 0 and noTeam give
            // TeamLineNoModerators; host alone on an open channel: ChannelScope returns 4, giving
            // TeamLineAlone; anything else shows no team line.
            int teamLine = channelScope == 0 && noTeam ? TeamLineNoModerators
                : channelScope == 4 ? TeamLineAlone
                : TeamLineNone;

            // The host reads its own pending invites from Voice1on1Invites by matching the target
            // with its actor number; with no local player, -1 matches no target.
            bool inviteForMe = isMaster
                ? Voice1on1Invites.Pending && Voice1on1Invites.Target == (PhotonNetwork.LocalPlayer?.ActorNumber ?? -1)
                : Voice1on1Local.HasInvite;
            int inviteFrom = isMaster ? Voice1on1Invites.Requester : Voice1on1Local.InviteFrom;
            // Only a client can be waiting on its own outgoing request; the host never shows the
            // Cancel button.
            bool waiting = !isMaster && Voice1on1Local.Waiting;

            // A client that is off the channel with no offer or wait sees the off hint when it may
            // not start a 1-on-1; if LocalCanModerate is true, also while a channel is already
            // active.
            bool showOffHint = !isMaster && !localActive && !inviteForMe && !waiting
                               && (noPlayerCalls ? !iCanOpen : !iCanOpen || PrivateVoiceChannel.Active);
            // The host sees the card whenever the channel is active, a client only while it is on
            // it.
            bool channelReady = isMaster ? PrivateVoiceChannel.Active : localActive;

            SetVisibility(channelHeaderElem, true);
            SetVisibility(privateToggleElem, isMaster);
            SetVisibility(channelCardElem, channelReady);
            SetVisibility(teamEmptyHintElem, teamLine != TeamLineNone);
            SetVisibility(offHintElem, showOffHint);
            SetVisibility(privateStatusElem, localActive);
            SetVisibility(privateVolumeSliderElem, localActive);
            SetVisibility(micLiftSliderElem, localActive);
            SetVisibility(micLiftHintElem, localActive);

            // Where the view's anchor sits before the offer block is shown or hidden, so a
            // scrolled view can be kept still afterwards.
            float now = Time.unscaledTime;
            KitScrollRow? anchor = null;
            float anchorY = 0f, anchorOffset = 0f;
            if (!justShown)
            {
                // Flips compares each row's current visibility with the one about to be set below,
                // so a show or hide is detected before it happens; the Cancel button is not part
                // of this check.
                bool blockFlipped = Flips(pendingLabelElem, inviteForMe || waiting)
                    || Flips(acceptButtonElem, inviteForMe) || Flips(declineButtonElem, inviteForMe);
                if (blockFlipped)
                {
                    blockFlippedAt = now;
                    // Anchoring is only done for the host and only when the view is scrolled,
                    // since at offset 0 there is nothing to keep still.
                    if (isMaster && page.scrollView != null && page.scrollView.scrollOffset > 0f)
                    {
                        anchor = RowBelowBlock();
                        if (anchor != null)
                        {
                            anchorY = anchor.rectTransform.localPosition.y;
                            anchorOffset = page.scrollView.scrollOffset;
                        }
                    }
                }
            }
            // Runs after blockFlippedAt is stamped, so the settle guard already refuses presses in
            // the same tick the offer buttons appear.
            ApplyPressGuards(now);

            SetVisibility(pendingLabelElem, inviteForMe || waiting);
            SetVisibility(acceptButtonElem, inviteForMe);
            SetVisibility(declineButtonElem, inviteForMe);
            SetVisibility(cancelButtonElem, waiting);
            // Hang up is offered only to clients whose moderation state allows it; the team note
            // below covers clients on the channel who may not hang up.
            SetVisibility(hangUpButtonElem, !isMaster && ModerationActions.LocalMayHangUp);
            SetVisibility(teamNoteElem, !isMaster && localActive && !ModerationActions.LocalMayHangUp);

            // With no offer or wait, clearing the actor makes the next one rewrite its label even
            // if it repeats the last actor.
            if (inviteForMe || waiting) UpdatePendingLabel(inviteForMe, inviteFrom);
            else pendingLabelActor = 0;

            // Clearing cardWritten makes the next open channel rebuild its card even when its key
            // equals the one last drawn.
            if (channelReady) UpdateChannelCard(isMaster);
            else cardWritten = false;

            if (isMaster)
            {
                // The toggle stays pressable while the channel is open, so it can be closed, or
                // while at least one authorized actor exists to open it for.
                UpdateToggleEnabled(PrivateVoiceChannel.Active || !noTeam);
                UpdateChannelToggle(channelScope);
                // teamLineShown is not reset when the hint hides, so the same line shown again
                // keeps its text without a rewrite.
                if (teamLine != TeamLineNone) UpdateTeamEmptyHint(teamLine);
                UpdateOneOnOneRows(false);
            }
            else if (iCanOpen && !PrivateVoiceChannel.Active && !inviteForMe && !waiting)
            {
                UpdateOneOnOneRows(false);
            }
            else if (ModerationActions.MayInviteToCall && !inviteForMe && !waiting)
            {
                UpdateOneOnOneRows(true);
            }
            else
            {
                HideOneOnOneRows();
            }

            if (showOffHint) UpdateOffHint(noPlayerCalls);

            if (localActive)
            {
                UpdateStatus();
            }
            else
            {
                // Resetting the record forces UpdateStatus to rebuild the line when the local
                // member is active again.
                lastStatusState = (PrivateVoiceDriver.Health)(-1);
            }

            // A block that appeared or disappeared above the view is paid for with the same
            // amount of scroll, so the anchor stays where it was on screen.
            if (anchor != null) KeepRowStill(anchor, anchorY, anchorOffset);
        }

        /// <summary>
        /// The first visible row below the offer block: the first visible 1-on-1 row, failing that
        /// the private volume slider.
        /// </summary>
        private KitScrollRow? RowBelowBlock()
        {
            // oneOnOneRowElems is in on-screen order, so the first visible entry is the top row
            // under the offer block; the volume slider follows the rows in Build order.
            foreach (var row in oneOnOneRowElems)
            {
                if (row != null && row.visibility) return row;
            }
            if (privateVolumeSliderElem != null && privateVolumeSliderElem.visibility) return privateVolumeSliderElem;
            return null;
        }

        /// <summary>
        /// A null row never counts as flipping.
        /// </summary>
        private static bool Flips(KitScrollRow? elem, bool visible)
            => elem != null && elem.visibility != visible;

        /// <summary>
        /// Shifts the view by however far the anchor moved, so it stays where it was on screen.
        /// </summary>
        private void KeepRowStill(KitScrollRow? anchor, float yBefore, float offsetBefore)
        {
            // Example: a block appears above and the anchor's y falls from -400 to -500, so moved
            // is 100 and the view scrolls to the old offset plus 100.
            var view = page.scrollView;
            if (view == null || anchor == null || !anchor.visibility) return;
            float moved = yBefore - anchor.rectTransform.localPosition.y;
            // A shift under half a unit is ignored, so an unmoved anchor causes no scroll.
            if (Mathf.Abs(moved) < 0.5f) return;
            view.ScrollToOffset(offsetBefore + moved, animated: false);
        }

        /// <summary>
        /// Starting at negative infinity keeps both guards off until the first flip or press, since
        /// now is never below negative infinity plus the window.
        /// </summary>
        private float blockFlippedAt = float.NegativeInfinity;
        private float rowClickedAt = float.NegativeInfinity;

        /// <summary>
        /// Puts the two press guards where they are wanted: settle on the offer's buttons,
        /// double-click on the cancel and hang-up buttons, and both on the rows. Applied only when
        /// a guard actually changed.
        /// </summary>
        private void ApplyPressGuards(float now)
        {
            // Example: a flip stamped at 10.00 keeps the settle guard on until 10.35; a row press
            // at 20.00 keeps the double-click guard on until 20.40.
            bool settle = now < blockFlippedAt + SettleGuardSeconds;
            bool doubled = now < rowClickedAt + DoubleClickGuardSeconds;

            bool guardsChanged = settle != settleGuardOn;
            bool clicksChanged = doubled != doubleClickGuardOn;
            if (guardsChanged)
            {
                settleGuardOn = settle;
                RefusePresses(acceptButton, settle);
                RefusePresses(declineButton, settle);
            }
            if (clicksChanged)
            {
                doubleClickGuardOn = doubled;
                RefusePresses(cancelButton, doubled);
                RefusePresses(hangUpButton, doubled);
            }
            if (guardsChanged || clicksChanged)
            {
                // Rows are refused while a guard applies or while the 1-on-1 wait holds them
                // disabled, so lifting a guard does not free rows the wait has locked.
                foreach (var row in oneOnOneRows) RefusePresses(row, RowGuardOn || rowsEnabledState == 0);
            }
        }

        private static void RefusePresses(KitButton? button, bool refuse)
        {
            // Writes the game button's disabled flag directly; null buttons or buttons without a
            // menu button are skipped.
            if (button != null && button.menuButton != null) button.menuButton.disabled = refuse;
        }

        /// <summary>
        /// Whether the rows refuse a press right now: the settle guard for everyone, the
        /// double-click guard only on the host.
        /// </summary>
        private bool RowGuardOn => settleGuardOn || (doubleClickGuardOn && SemiFunc.IsMasterClient());

        /// <summary>
        /// Builds the offer or wait text from the actor, join flag, time limit and countdown,
        /// writing only when one of them changed from the record.
        /// </summary>
        private void UpdatePendingLabel(bool inviteForMe, int inviteFrom)
        {
            if (pendingLabel == null) return;
            // For an offer the actor is the inviter; while waiting it is the player this client is
            // waiting on.
            int actor = inviteForMe ? inviteFrom : Voice1on1Local.WaitingOn;
            bool join = inviteForMe && ModerationActions.InviteIsJoin;
            // Only a 1-on-1 invite carries a time limit line.
            int limit = inviteForMe && !join ? ModerationActions.InviteLimitMinutes : 0;
            // A held wait shows no countdown.
            int seconds = !inviteForMe && !Voice1on1Local.WaitHeld
                ? Voice1on1Local.WaitingRemaining(Time.realtimeSinceStartup)
                : -1;
            // restateOnly means the same offer or wait as last time, so at most the countdown
            // seconds differ.
            bool restateOnly = inviteForMe == pendingLabelForMe && actor == pendingLabelActor
                && limit == pendingLabelLimit && join == pendingLabelJoin;
            if (restateOnly && seconds == pendingLabelSeconds) return;
            // A plain countdown tick keeps the label's height, so it needs no relayout.
            bool countdownTick = restateOnly && (seconds >= 0) == (pendingLabelSeconds >= 0);
            pendingLabelForMe = inviteForMe;
            pendingLabelActor = actor;
            pendingLabelLimit = limit;
            pendingLabelJoin = join;
            pendingLabelSeconds = seconds;
            string who;
            if (!inviteForMe)
            {
                string waitingName = Voice1on1Local.WaitingOnName;
                // An empty stored name falls back to the nickname looked up by actor number.
                who = Loc.T("Waiting for {0}", string.IsNullOrEmpty(waitingName)
                    ? ResolveModName(actor) : waitingName);
            }
            else
            {
                // The inviter's name is coloured with the hex that CallerHex gives for that actor.
                string caller = "<color=" + ModerationActions.CallerHex(actor) + ">" + ResolveModName(actor) + "</color>";
                who = join
                    ? Loc.T("{0} invites you to a group call", caller)
                    : Loc.T("{0} wants a 1-on-1", caller);
            }
            if (limit > 0)
            {
                who += "\n<size=75%><color=#6f7d88>"
                    + Loc.T("Lasts up to {0} min", limit) + "</color></size>";
            }
            if (seconds >= 0)
            {
                // The last 5 seconds the time itself lights up.
                string word = seconds <= 5 ? "#ffa726" : "#9aa4ad";
                who += "\n<size=75%><color=" + word + ">"
                    + Loc.T("{0} left", Voice1on1Local.FormatClock(seconds)) + "</color></size>";
            }
            pendingLabel.labelTMP.text = who;
            // Every wrapped label is sized against the 250-unit width the buttons are pinned to,
            // so labels and buttons line up.
            MenuUiHelpers.SizeWrappedLabel(pendingLabel, who, 250f);
            if (!countdownTick) Relayout();
        }

        /// <summary>
        /// Which call the opened channel is, for the toggle to say what pressing it does:
        /// 0 closed, 1 host's 1-on-1, 2 a 1-on-1 without the host, 3 all moderators, 4 only the
        /// host, 5 a group call, 6 a group call without the host.
        /// </summary>
        private static int ChannelScope(bool noTeam)
        {
            if (PrivateVoiceChannel.Active)
            {
                if (PrivateVoiceSync.TargetActor <= 0)
                {
                    if (PrivateVoiceSync.PairActors.Item1 <= 0) return noTeam ? 4 : 3;
                    return PrivateVoiceSync.GuestCount <= 0 ? 2 : 6;
                }
                return PrivateVoiceSync.GuestCount <= 0 ? 1 : 5;
            }
            return 0;
        }

        private void UpdateChannelToggle(int scope)
        {
            // The caption is rewritten only when the scope changes; scope 3 falls to the default
            // all-moderators caption.
            if (privateToggle == null || scope == lastToggleScope) return;
            lastToggleScope = scope;
            var state = scope switch
            {
                0 => Loc.T("Start private channel: <color={0}>all moderators</color>", "#6f7d88"),
                1 => Loc.T("Private channel: <color={0}>ON - 1-on-1</color>", "#4dd07a"),
                2 => Loc.T("Private channel: <color={0}>ON - 1-on-1 without you</color>", "#4dd07a"),
                5 => Loc.T("Private channel: <color={0}>ON - group call</color>", "#4dd07a"),
                6 => Loc.T("Private channel: <color={0}>ON - group call without you</color>", "#4dd07a"),
                4 => Loc.T("Private channel: <color={0}>ON - only you</color>", "#e0b84d"),
                var _ => Loc.T("Private channel: <color={0}>ON - all moderators</color>", "#4dd07a"),
            };
            string text = state;
            privateToggle.labelTMP.text = text;
        }

        /// <summary>
        /// Keeps the last state as 0 or 1 so SetButtonEnabled is called only on a change.
        /// </summary>
        private void UpdateToggleEnabled(bool enabled)
        {
            int enabledState = enabled ? 1 : 0;
            if (enabledState == toggleEnabledState) return;
            toggleEnabledState = enabledState;
            MenuUiHelpers.SetButtonEnabled(privateToggle, enabled);
        }

        private void UpdateTeamEmptyHint(int line)
        {
            // A repeated line returns early; switching between the two lines rewrites the text and
            // relays out, since the height may differ.
            if (teamEmptyHint == null || line == TeamLineNone || line == teamLineShown) return;
            teamLineShown = line;
            string explanation = line == TeamLineNoModerators
                ? Loc.T("No moderators here yet - promote one on the Members tab.")
                : Loc.T("Nobody else is on the channel: you and the lobby cannot hear each other.");
            string hint = $"<size=75%><color=#6f7d88>{explanation}</color></size>";
            teamEmptyHint.labelTMP.text = hint;
            MenuUiHelpers.SizeWrappedLabel(teamEmptyHint, hint, 250f);
            Relayout();
        }

        private void Relayout()
        {
            // Asks the scroll view to place its elements again; called after a label's height may
            // have changed.
            if (page != null && page.scrollView != null) page.scrollView.UpdateElements();
        }

        /// <summary>
        /// Fills the 1-on-1 rows. <paramref name="adding"/> makes them invite rows for the
        /// current call instead.
        /// </summary>
        private void UpdateOneOnOneRows(bool adding)
        {
            // Rescans the roster when due, picks the hint line, updates the limit and wait lines,
            // then rewrites only the row captions whose actor, action or offline flag changed.
            float now = Time.unscaledTime;
            // A change of reading starts the scan fresh rather than waiting out the rescan window.
            if (adding != rowsAdding)
            {
                rowsAdding = adding;
                // Unscaled time is never negative, so a deadline of 0 makes the check below rescan
                // on this same call.
                nextOneOnOneRescanAt = 0f;
            }
            if (now >= nextOneOnOneRescanAt)
            {
                nextOneOnOneRescanAt = now + OneOnOneRescanSeconds;
                RescanOneOnOneCandidates(now);
            }

            bool isMaster = SemiFunc.IsMasterClient();
            // A host with an open channel that is not a moderator pair manages the call, so its
            // rows add, remove or call rather than just offer 1-on-1s.
            bool callManager = isMaster && PrivateVoiceChannel.Active
                && PrivateVoiceSync.PairActors.Item1 == 0;
            // Exactly one hint line shows when rows exist: host plain or manage, client ask or
            // invite; with no rows, none shows.
            SetVisibility(oneOnOneHintElem, isMaster && !callManager && oneOnOneCount > 0);
            SetVisibility(oneOnOneManageHintElem, callManager && oneOnOneCount > 0);
            SetVisibility(oneOnOneAskHintElem, !isMaster && !adding && oneOnOneCount > 0);
            SetVisibility(oneOnOneInviteHintElem, adding && oneOnOneCount > 0);

            // Only a client asking for 1-on-1s sees the limit and wait lines; everyone else gets a
            // wait of 0, which keeps the rows enabled.
            bool playerCalls = !isMaster && !adding && oneOnOneCount > 0;
            int waitSeconds = playerCalls ? Voice1on1Local.WaitRemaining(now) : 0;
            UpdateCallLimits(playerCalls);
            UpdateCallWait(waitSeconds, playerCalls);
            SetRowsEnabled(waitSeconds == 0);

            for (var slot = 0; slot < oneOnOneRows.Length; slot++)
            {
                // Unused slots are hidden but keep their records, so a slot shown again with the
                // same actor, action and state keeps its old caption untouched.
                bool used = slot < oneOnOneCount;
                SetVisibility(oneOnOneRowElems[slot], used);
                if (!used || oneOnOneRows[slot] == null) continue;

                int actor = oneOnOneCandidates[slot];
                // The host's action depends on the actor's current part in the call; a client's
                // rows either add to the call or ask for a 1-on-1.
                PrivateVoiceSync.HostRowAction action = isMaster ? PrivateVoiceSync.RowActionFor(actor)
                    : adding ? PrivateVoiceSync.HostRowAction.Add : PrivateVoiceSync.HostRowAction.OneOnOne;
                bool offline = PrivateVoiceChannel.IsMemberOffline(actor);

                bool changed = false;
                if (actor != oneOnOneRowActors[slot])
                {
                    oneOnOneRowActors[slot] = actor;
                    oneOnOneRowNames[slot] = ResolveModName(actor);
                    changed = true;
                }
                if (action != oneOnOneRowAction[slot])
                {
                    oneOnOneRowAction[slot] = action;
                    changed = true;
                }
                if (offline != oneOnOneRowOffline[slot])
                {
                    oneOnOneRowOffline[slot] = offline;
                    changed = true;
                }
                if (!changed) continue;

                string badge = offline
                    ? " <size=75%><color=#8a8a8a>" + Loc.T("(not on the channel)") + "</color></size>"
                    : string.Empty;

                // The row caption names what a press does.
                string Caption(string name)
                {
                    string line = action switch
                    {
                        PrivateVoiceSync.HostRowAction.HangUp => Loc.T("Hang up: {0}",
                            "<color=#4dd07a>" + name + "</color>"),
                        PrivateVoiceSync.HostRowAction.Add => Loc.T("Add: {0}", name),
                        PrivateVoiceSync.HostRowAction.Remove => Loc.T("Remove: {0}",
                            "<color=#4dd07a>" + name + "</color>"),
                        _ => Loc.T("1-on-1: {0}", name)
                    };
                    return line + badge;
                }

                // The label's own width, less the x it is moved from; a name too long for it is
                // shortened (FitNameToRow).
                float rowLabelWidth = 246f
                    - Math.Max(0f, oneOnOneRows[slot]!.labelTMP.rectTransform.localPosition.x);
                oneOnOneRows[slot]!.labelTMP.text = MenuUiHelpers.FitNameToRow(
                    oneOnOneRows[slot]!.labelTMP, Caption, oneOnOneRowNames[slot], rowLabelWidth);
            }
        }

        /// <summary>
        /// Collects the actors the rows name: the host first on a client, then the host's
        /// authorized actors or the moderators in the room, then the call-capable players.
        /// </summary>
        private void RescanOneOnOneCandidates(float now)
        {
            // Builds the roster in three parts: on a client the host first, then moderators or the
            // host's authorized actors, then call-capable players, each of the later two sorted
            // within itself.
            int local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            int master = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1;
            bool isMaster = SemiFunc.IsMasterClient();
            Room room = PhotonNetwork.CurrentRoom;
            int count = 0, dropped = 0;
            // Invite rows leave out whoever is already on the call.
            bool skipMembers = !isMaster && rowsAdding;
            // A client lists the host first unless it is the host itself, or invite rows are being
            // built and the host is already on the call.
            if (!isMaster && master > 0 && master != local
                && (!skipMembers || !PrivateVoiceChannel.IsMemberActor(master)))
            {
                oneOnOneCandidates[count++] = master;
            }
            // The tail sorts within itself, below the host row.
            int sortFrom = count;
            if (isMaster)
            {
                // The host lists its authorized actors, minus itself; actors past the 20 slots are
                // only counted as dropped.
                foreach (int actor in AuthorizedActors.Snapshot())
                {
                    if (actor == local) continue;
                    if (count < oneOnOneCandidates.Length) oneOnOneCandidates[count++] = actor;
                    else dropped++;
                }
            }
            else if (room != null)
            {
                // A client lists the room's moderators, leaving out itself, the host already
                // listed and, for invite rows, members already on the call.
                foreach (Player player in room.Players.Values)
                {
                    if (player == null) continue;
                    int actor = player.ActorNumber;
                    if (actor == local || actor == master
                        || (skipMembers && PrivateVoiceChannel.IsMemberActor(actor))) continue;
                    if (RoleResolver.ResolveByPlayer(player) != ModRole.Moderator) continue;
                    if (count < oneOnOneCandidates.Length) oneOnOneCandidates[count++] = actor;
                    else dropped++;
                }
            }
            // Sorts the tail in ascending actor number, so the order stays stable between rescans
            // regardless of the source order.
            Array.Sort(oneOnOneCandidates, sortFrom, count - sortFrom);

            // Call-capable players are added for the host, or for a client moderator while the
            // host allows player calls.
            if (room != null && (isMaster || (ModerationActions.LocalIsModerator && HostCapabilities.PlayerCalls)))
            {
                // On a client these stay 0, which matches no Photon actor number, so only the
                // guest test can mark a player as already in a call.
                int holdA = 0, holdB = 0, holdKept = 0;
                if (isMaster)
                {
                    holdA = PrivateVoiceSync.TargetActor;
                    (holdB, holdKept) = PrivateVoiceSync.PairActors;
                }
                // A second sorted part starts after the moderators, so players always appear below
                // them.
                sortFrom = count;
                foreach (int actor in CallCapableActors.Snapshot())
                {
                    if (actor == local || actor == master
                        || (skipMembers && PrivateVoiceChannel.IsMemberActor(actor))) continue;
                    Player? player = room.GetPlayer(actor);
                    if (player == null) continue;
                    // Moderators are left to the earlier part of the list.
                    if (RoleResolver.ResolveByPlayer(player) == ModRole.Moderator) continue;
                    // Players already in a call with the host are listed whatever their state;
                    // anyone else only while not on a channel.
                    bool listed = actor == holdA || actor == holdB || holdKept == actor
                        || PrivateVoiceSync.IsGuest(actor);
                    if (!listed && MemberPresence.StateOf(actor) != PlayerPresence.ChannelState.None) continue;
                    if (count < oneOnOneCandidates.Length) oneOnOneCandidates[count++] = actor;
                    else dropped++;
                }
                Array.Sort(oneOnOneCandidates, sortFrom, count - sortFrom);
            }

            // dropped counts actors that did not fit; the rows show only the first twenty.
            oneOnOneCount = count;
            // A roster beyond the rows' range is shown in part and logged at most every 30 seconds.
            if (dropped > 0 && now >= nextOneOnOneOverflowWarnAt)
            {
                nextOneOnOneOverflowWarnAt = now + 30f;
                Plugin.Logger.LogWarning(
                    $"[SharePermissions] Voice tab: {dropped} player(s) beyond the {oneOnOneCandidates.Length} 1-on-1 rows are not shown");
            }
        }

        /// <summary>
        /// Hides the hint lines, the limit and wait lines and every row; clearing callWaitHeld
        /// keeps an emptied wait line from returning the next time the rows show.
        /// </summary>
        private void HideOneOnOneRows()
        {
            SetVisibility(oneOnOneHintElem, false);
            SetVisibility(oneOnOneManageHintElem, false);
            SetVisibility(oneOnOneAskHintElem, false);
            SetVisibility(oneOnOneInviteHintElem, false);
            SetVisibility(callLimitsElem, false);
            callWaitHeld = false;
            SetVisibility(callWaitElem, false);
            for (var slot = 0; slot < oneOnOneRowElems.Length; slot++)
                SetVisibility(oneOnOneRowElems[slot], false);
        }

        /// <summary>
        /// The line above the rows naming the host's 1-on-1 limits - how long a call lasts at most
        /// and how long until the next one. Shown only when the host set either.
        /// </summary>
        private void UpdateCallLimits(bool show)
        {
            // Both limits come from the host's capabilities in minutes; a 0 means that limit is
            // not set.
            var limits = (HostCapabilities.Voice1on1MaxMinutes, HostCapabilities.Voice1on1CooldownMinutes);
            show = show && (limits.Item1 > 0 || limits.Item2 > 0);
            // The text is rewritten only when the pair differs from the one last written.
            if (show && callLimits != null && limits != callLimitsShown)
            {
                callLimitsShown = limits;
                string text = $"<size=75%><color=#6f7d88>{SettingsPanelController.HostLimitText()}</color></size>";
                callLimits.labelTMP.text = text;
                MenuUiHelpers.SizeWrappedLabel(callLimits, text, 250f);
                if (callLimitsElem != null && callLimitsElem.visibility) Relayout(); // it sits above the rows already shown
            }
            SetVisibility(callLimitsElem, show);
        }

        /// <summary>
        /// How long until the caller may start another 1-on-1. Once the time has run out the line
        /// is emptied and held in place for the asker rather than removed.
        /// </summary>
        private void UpdateCallWait(int seconds, bool asker)
        {
            // Example: 75 seconds left writes the line once with FormatClock(75) and rewrites it
            // only when the second count changes.
            if (seconds > 0)
            {
                callWaitHeld = false;
                if (callWait != null && seconds != callWaitShown)
                {
                    callWaitShown = seconds;
                    string line = $"<size=75%><color=#e0b84d>"
                        + Loc.T("You can start another 1-on-1 in {0}", Voice1on1Local.FormatClock(seconds))
                        + "</color></size>";
                    callWait.labelTMP.text = line;
                    MenuUiHelpers.SizeWrappedLabel(callWait, line, 250f);
                }
                SetVisibility(callWaitElem, true);
            }
            else
            {
                callWaitShown = -1;
                // When the wait runs out while the line is visible to an asker, the text is
                // emptied but the line stays visible, so it keeps its space above the rows.
                if (asker && !callWaitHeld && callWait != null && callWaitElem != null
                    && callWaitElem.visibility)
                {
                    callWaitHeld = true;
                    callWait.labelTMP.text = string.Empty;
                }
                // Anyone other than an asker never keeps an emptied line.
                if (!asker) callWaitHeld = false;
                SetVisibility(callWaitElem, callWaitHeld);
            }
        }

        /// <summary>
        /// Keeps the last state as 0 or 1 so the buttons are only touched when the wait starts or
        /// ends.
        /// </summary>
        private void SetRowsEnabled(bool enabled)
        {
            int enabledState = enabled ? 1 : 0;
            if (enabledState == rowsEnabledState) return;
            rowsEnabledState = enabledState;
            foreach (var button in oneOnOneRows)
            {
                MenuUiHelpers.SetButtonEnabled(button, enabled);
                // Re-asserted after enabling, so an active press guard is not lifted.
                if (RowGuardOn) RefusePresses(button, true);
            }
        }

        /// <summary>
        /// Names the open call and who is on it: a title, the time left while the host holds a
        /// limit, the members present (for team and group calls) and those not on the channel.
        /// Rebuilt only when what it draws from changes.
        /// </summary>
        private void UpdateChannelCard(bool host)
        {
            // Builds a key from everything the card shows and returns if it matches the last key
            // drawn; otherwise rebuilds the text and relays out only if its height changed.
            if (channelCard == null) return;
            var members = PrivateVoiceChannel.MemberActors();

            int local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;

            // The host counts down only when the invite limit belongs to the current channel and
            // epoch, otherwise 0; a client counts down to the channel's stored end time.
            int limitSeconds = host
                ? (Voice1on1Invites.LimitMatches(PrivateVoiceChannel.Active, PrivateVoiceChannel.Epoch)
                    ? Voice1on1Invites.LimitRemainingSeconds(Time.realtimeSinceStartup) : 0)
                : Voice1on1Invites.SecondsUntil(PrivateVoiceChannel.LimitEndsAt, Time.realtimeSinceStartup);

            // Absence of up to 64 members rides a bitmask in the key.
            ulong absent = 0UL;
            // Example: members [3, 8, 12] with 8 offline sets bit 1, giving absent = 2; members
            // past the 64th do not affect the key.
            for (int i = 0; i < members.Length && i < 64; i++)
            {
                if (IsAbsent(members[i], local)) absent |= 1UL << i;
            }

            var scope = PrivateVoiceChannel.Scope;

            // pairA is 0 on clients, so only the host's card reacts to a change of pair.
            int pairA = host ? PrivateVoiceSync.PairActors.Item1 : 0;
            var card = new CardKey(members, scope, limitSeconds, absent, host, pairA);
            // members is compared by reference, so the card is rebuilt whenever MemberActors hands
            // back a different array instance, even with the same contents.
            if (cardWritten && card.Equals(cardKey)) return;

            cardKey = card;
            cardWritten = true;

            // Team and group calls get a fixed title; a 1-on-1 names its other member, and the
            // host watching a moderator pair sees both pair names.
            string title;
            if (scope == PrivateVoiceScope.Team)
                title = Loc.T("Team channel");
            else if (scope == PrivateVoiceScope.Group)
                title = Loc.T("Group call");
            else if (host && scope == PrivateVoiceScope.ModeratorPair)
                title = Loc.T("1-on-1: {0} and {1}", PrivateVoiceSync.PairNames.Item1, PrivateVoiceSync.PairNames.Item2);
            else if (scope == PrivateVoiceScope.HostOneOnOne || scope == PrivateVoiceScope.ModeratorPair)
                title = Loc.T("1-on-1 with {0}", ResolveModName(host ? PrivateVoiceSync.TargetActor : OtherMember(members, local)));
            else
                title = Loc.T("Private channel");
            var sb = new StringBuilder();
            sb.Append($"<color=#4dd07a>●</color> {title}");

            // A time line is added only while a limit runs; it turns orange at 30 seconds or less.
            if (limitSeconds > 0)
            {
                // Nowrap, so the counter does not split onto a second line.
                string accent = limitSeconds <= 30 ? "#ffa726" : "#9aa4ad";
                sb.Append($"  <size=75%><color={accent}><nobr>"
                    + Loc.T("{0} left", Voice1on1Local.FormatClock(limitSeconds))
                    + "</nobr></color></size>");
            }

            // Sorting a clone leaves the array held by cardKey and returned by MemberActors in its
            // own order.
            var members2 = (int[])members.Clone();
            Array.Sort(members2);
            var here = new List<string>(members2.Length);
            var gone = new List<string>();
            // Each member goes into the present or absent list by the same IsAbsent test used for
            // the key's bitmask.
            foreach (int actor in members2) (IsAbsent(actor, local) ? gone : here).Add(ResolveModName(actor));

            // A 1-on-1's members are already named by its title.
            if (scope == PrivateVoiceScope.Team || scope == PrivateVoiceScope.Group)
            {
                if (here.Count > 0)
                    sb.Append($"\n<size=75%><color=#6f7d88>{Loc.T("On the channel: {0}", string.Join(", ", here))}</color></size>");
            }
            if (gone.Count > 0)
                sb.Append($"\n<size=75%><color=#8a8a8a>{Loc.T("Not on the channel: {0}", string.Join(", ", gone))}</color></size>");

            string card2 = sb.ToString();
            // The height before sizing is kept to compare with the new one.
            float previous = channelCard.rectTransform.sizeDelta.y;
            channelCard.labelTMP.text = card2;
            MenuUiHelpers.SizeWrappedLabel(channelCard, card2, 250f);

            // Only a change of height needs a relayout.
            if (!Mathf.Approximately(previous, channelCard.rectTransform.sizeDelta.y)) Relayout();
        }

        /// <summary>
        /// Off the channel: another member the channel reports offline, or the local member while
        /// its private voice is not connected.
        /// </summary>
        private static bool IsAbsent(int actor, int local)
        {
            // The local member's presence comes from its own voice driver state; other members'
            // presence comes from the channel's offline report.
            return actor != local
                ? PrivateVoiceChannel.IsMemberOffline(actor)
                : !PrivateVoicePresenceReporter.IsConnected(PrivateVoiceDriver.State);
        }

        /// <summary>The member a 1-on-1 against <paramref name="local"/> names - the other one.</summary>
        private static int OtherMember(int[] members, int local)
        {
            // Returns 0 when every member is the local one or the list is empty.
            foreach (int actor in members) if (actor != local) return actor;
            return 0;
        }

        /// <summary>
        /// A row press: the host acts on the row's actor; a client invites to the call on an Add
        /// row and asks for a 1-on-1 otherwise.
        /// </summary>
        private void OnOneOnOneClicked(int slot)
        {
            // Actor 0 is the array default for a slot never filled, so such a press does nothing.
            int actor = oneOnOneRowActors[slot];
            if (actor <= 0) return;
            // Stamping and applying at once means a second press inside 0.4 seconds is refused on
            // Cancel, Hang up and, on the host, the rows.
            rowClickedAt = Time.unscaledTime;
            ApplyPressGuards(rowClickedAt);
            // The host's press is handed whole to HostRowClicked, which acts on the actor; the
            // row's stored action matters only on a client.
            if (SemiFunc.IsMasterClient())
            {
                ModerationActions.HostRowClicked(actor);
                return;
            }
            if (oneOnOneRowAction[slot] == PrivateVoiceSync.HostRowAction.Add)
                ModerationActions.InviteToCall(actor);
            else
                ModerationActions.RequestOneOnOne(actor);
        }

        /// <summary>
        /// Every displayed name goes through ModerationActions.ActorNickname.
        /// </summary>
        private static string ResolveModName(int actor)
        {
            return ModerationActions.ActorNickname(actor);
        }

        /// <summary>
        /// Chooses the off-hint text and writes it only when the choice changed.
        /// </summary>
        private void UpdateOffHint(bool player)
        {
            if (offHint == null) return;
            // Non-moderating clients get the player line; others get the no-permission line when
            // their caps are known, the host allows player calls and they lack the Voice1on1 cap;
            // otherwise the team line.
            int line = player
                ? OffHintPlayer
                : LocalCaps.Told && HostCapabilities.PlayerCalls && !ModerationActions.LocalMay(ModeratorCaps.Voice1on1)
                    ? OffHintNoCap : OffHintTeam;
            if (line == offHintLine) return;
            offHintLine = line;
            string explanation = line switch
            {
                OffHintNoCap => Loc.T("Your permissions do not include 1-on-1 voice. The host can still put you on the channel."),
                OffHintPlayer => Loc.T("The host is not taking calls from players right now."),
                _ => Loc.T("Off - the host opens the private channel.")
            };
            string hint = $"<size=75%><color=#6f7d88>{explanation}</color></size>";
            offHint.labelTMP.text = hint;
            MenuUiHelpers.SizeWrappedLabel(offHint, hint, 250f);
        }

        /// <summary>
        /// Shows the driver state and a talk dot, rebuilding the line only when the state, transmit
        /// flag or dot changes.
        /// </summary>
        private void UpdateStatus()
        {
            if (privateStatus == null) return;

            // Hold the talk state briefly after the level drops, so the dot does not flicker.
            float now = Time.realtimeSinceStartup;
            var client = PrivateVoiceClient.Instance;
            // Transmitting needs the private client and its recorder to exist and the recorder to
            // have transmit on.
            bool transmitting = client != null && client.PrivateRecorder != null && client.PrivateRecorder.TransmitEnabled;
            float micLevel = MicTee.Level;
            // Example: with the level last above 0.005 at 9.95, the dot stays on until 10.13 even
            // though the level has dropped.
            if (micLevel > 0.005f) { privateTalking = true; privateTalkHoldUntil = now + 0.18f; }
            else if (now >= privateTalkHoldUntil) privateTalking = false;
            // The dot shows only while talking, transmitting and the driver is Live.
            bool showTalkDot = privateTalking && transmitting && SharePermissions.Voice.PrivateVoiceDriver.State == SharePermissions.Voice.PrivateVoiceDriver.Health.Live;

            // Key on the computed state, not the inputs that produced it.
            var status = PrivateVoiceDriver.State;
            if (status == lastStatusState && transmitting == lastStatusTransmitting
                && showTalkDot == lastStatusShowTalkDot) return;

            lastStatusState = status;
            lastStatusTransmitting = transmitting;
            lastStatusShowTalkDot = showTalkDot;

            // Live splits into live or muted by the transmit flag; any state not listed shows as
            // off.
            string state = status switch
            {
                SharePermissions.Voice.PrivateVoiceDriver.Health.Live => transmitting
                    ? "<color=#4dd07a>" + Loc.T("live") + "</color>"
                    : "<color=#ef5350>" + Loc.T("muted") + "</color>",
                SharePermissions.Voice.PrivateVoiceDriver.Health.Listening => "<color=#4dd07a>" + Loc.T("listening") + "</color>",
                SharePermissions.Voice.PrivateVoiceDriver.Health.Provisioning => "<color=#e0b84d>" + Loc.T("connecting") + "</color>",
                SharePermissions.Voice.PrivateVoiceDriver.Health.Failed => "<color=#ef5350>" + Loc.T("failed") + "</color>",
                var _ => "<color=#6f7d88>" + Loc.T("off") + "</color>"
            };
            string text = Loc.T("Private channel: {0}", state) + (showTalkDot ? "  <color=#d9e8a8>●</color>" : string.Empty);
            privateStatus.labelTMP.text = text;

            MenuUiHelpers.SizeWrappedLabel(privateStatus, text, 250f);
        }

        /// <summary>
        /// Stores this listener's private channel volume - see
        /// <see cref="PrivateVoiceLocalPrefs.SetVolumePercent"/>.
        /// </summary>
        private static void OnPrivateVolumeChanged(int percent)
        {
            // The slider's integer percent, 0 to 300, is stored as given.
            PrivateVoiceLocalPrefs.SetVolumePercent(percent);
        }

        /// <summary>
        /// Stores the private channel's microphone lift - see
        /// <see cref="PrivateVoiceLocalPrefs.SetMicLiftDb"/>.
        /// </summary>
        private static void OnMicLiftChanged(int db)
        {
            // The slider's integer dB, 0 to 40, is stored as given.
            PrivateVoiceLocalPrefs.SetMicLiftDb(db);
        }

        /// <summary>
        /// Forwards to the static AddLabel with this controller's page.
        /// </summary>
        private KitScrollRow? AddLabel(string richText) => AddLabel(page, richText);

        /// <summary>
        /// An empty label whose text is written later - see <see cref="UpdateCallLimits"/>
        /// and <see cref="UpdateCallWait"/>.
        /// </summary>
        private KitLabel AddEmptyLabel(out KitScrollRow? elem)
        {
            // Filled inside the callback and returned with a null-forgiving operator, so the
            // result is null if the callback has not run.
            KitLabel? made = null;
            page.AddElementToScrollView(sv =>
            {
                made = MenuKit.CreateREPOLabel("", sv);
                made.labelTMP.richText = true;
                made.labelTMP.fontSize = 14;
                return made.rectTransform;
            }, 0f, 6f);
            elem = Elem(made);
            return made!;
        }

        private static KitScrollRow AddLabel(KitPopupPage page, string richText)
        {
            // The text is given at creation and sized at once, since these labels are not
            // rewritten later.
            KitLabel made = null!;
            page.AddElementToScrollView(sv =>
            {
                var l = MenuKit.CreateREPOLabel(richText, sv);
                l.labelTMP.richText = true;
                l.labelTMP.fontSize = 14;
                MenuUiHelpers.SizeWrappedLabel(l, richText, 250f);
                made = l;
                return l.rectTransform;
            }, 0f, 6f);
            return Elem(made)!;
        }

        /// <summary>
        /// Every action button shares the toggle's shape: rich text, fixed 14-point font and a
        /// pinned 250 by 24 size.
        /// </summary>
        private (KitButton button, KitScrollRow elem) AddActionButton(string caption, System.Action onClick)
        {
            KitButton made = null!;
            page.AddElementToScrollView(sv =>
            {
                made = MenuKit.CreateREPOButton(caption, onClick, sv);
                made.labelTMP.richText = true;
                made.labelTMP.enableAutoSizing = false;
                made.labelTMP.fontSize = 14;
                MenuUiHelpers.PinButtonSize(made, new Vector2(250f, 24f));
                return made.rectTransform;
            }, 0f, 2f);
            return (made, Elem(made)!);
        }

        /// <summary>
        /// The <see cref="KitScrollRow"/> a placed widget carries; its visibility is written
        /// through that row.
        /// </summary>
        private static KitScrollRow? Elem(UnityEngine.Component? made)
        {
            // Returns null for a null widget, so row handles for widgets never created stay null.
            return made == null ? null : made.GetComponent<KitScrollRow>();
        }

        private static void SetVisibility(KitScrollRow? elem, bool visible)
        {
            // Writes only when the value differs, so repeated per-tick calls with an unchanged
            // value leave the row alone.
            if (elem != null && elem.visibility != visible) elem.visibility = visible;
        }

        /// <summary>What the channel card last drew from.</summary>
        private readonly struct CardKey : IEquatable<CardKey>
        {
            /// <summary>
            /// The card's inputs; members is kept as the same array instance the card was built
            /// from.
            /// </summary>
            private readonly int[] members;
            private readonly PrivateVoiceScope scope;
            private readonly int secondsLeft;
            private readonly ulong absent;
            private readonly bool host;
            private readonly int pairA;

            internal CardKey(int[] members, PrivateVoiceScope scope, int secondsLeft, ulong absent, bool host, int pairA)
            {
                this.members = members;
                this.scope = scope;
                this.secondsLeft = secondsLeft;
                this.absent = absent;
                this.host = host;
                this.pairA = pairA;
            }

            /// <summary>
            /// Equality uses the array reference, not its contents, together with the scope,
            /// seconds left, absence bitmask, host flag and pairA.
            /// </summary>
            public bool Equals(CardKey other) =>
                ReferenceEquals(members, other.members)
                && scope == other.scope
                && secondsLeft == other.secondsLeft
                && absent == other.absent
                && host == other.host
                && pairA == other.pairA;

            public override bool Equals(object? obj) => obj is CardKey other && Equals(other);

            public override int GetHashCode()
            {
                unchecked
                {
                    // Only seconds left, the low 32 bits of the absence mask and the scope feed
                    // the hash; keys differing only in the other fields share a hash but Equals
                    // still tells them apart.
                    var hash = secondsLeft ^ (int)absent ^ (int)scope;
                    return hash;
                }
            }
        }
    }
}
