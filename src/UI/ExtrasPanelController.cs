/*
 * Runs the voice tab of a popup page. Build creates a fixed set of scroll rows once. After that,
 * each Tick reads the private channel, invite and permission state, then shows, hides or rewrites
 * those rows. Tick works out what the local client is (host, moderator or player; invited, waiting
 * or on the channel) and passes that to the Update methods. Each Update method remembers the last
 * value it wrote and skips text and layout work when nothing has changed. Up to twenty candidate
 * rows are rescanned on a timer and their clicks go to ModerationActions, while short press guards
 * and a scroll anchor soften sudden layout changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using SharePermissions.Voice;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI
{
    /// <summary>
    /// One instance serves one page. Every row reference is filled by Build and is null before it
    /// runs, so Tick and the Update methods check for null or go through SetVisibility, which
    /// ignores null.
    /// </summary>
    internal sealed class ExtrasPanelController
    {
        private readonly KitPopupPage page;
        private KitScrollRow channelHeaderElem;
        private KitLabel offHint;
        private KitScrollRow offHintElem;
        /// <summary>
        /// Values for offHintLine. It starts at 0, which matches none of them, so the first
        /// UpdateOffHint call always writes its text.
        /// </summary>
        private const int OffHintTeam = 1;
        private const int OffHintPlayer = 2;
        private const int OffHintNoCap = 3;
        private int offHintLine;
        private KitButton privateToggle;
        private KitScrollRow privateToggleElem;
        private KitLabel channelCard;
        private KitScrollRow channelCardElem;
        /// <summary>
        /// The inputs that were last used to write the channel card. It only counts while
        /// cardWritten is true. Tick clears cardWritten whenever the card is hidden, so the card is
        /// always rewritten the next time it is shown.
        /// </summary>
        private CardKey cardKey;
        private bool cardWritten;
        /// <summary>
        /// Values for teamLineShown and for the teamLine computed in Tick. TeamLineNone hides the
        /// hint row, and UpdateTeamEmptyHint never writes it.
        /// </summary>
        private const int TeamLineNone = 0;
        private const int TeamLineNoModerators = 1;
        private const int TeamLineAlone = 2;
        private const int TeamLineRunning = 3;
        private KitLabel teamEmptyHint;
        private KitScrollRow teamEmptyHintElem;
        private int teamLineShown;
        /// <summary>
        /// The number of candidate rows Build creates. RescanOneOnOneCandidates only counts
        /// candidates beyond this and logs them.
        /// </summary>
        private const int MaxOneOnOneRows = 20;
        /// <summary>
        /// Minimum gap between candidate rescans. Rows are still refreshed on every Tick in
        /// between, using the last scan.
        /// </summary>
        private const float OneOnOneRescanSeconds = 0.25f;
        private KitScrollRow oneOnOneHintElem;
        private KitScrollRow oneOnOneAskHintElem;
        private KitScrollRow oneOnOneManageHintElem;
        private KitScrollRow oneOnOneInviteHintElem;
        /// <summary>
        /// True while the rows invite people into the current call, false while they start or
        /// request a 1-on-1. Changing it forces an immediate rescan.
        /// </summary>
        private bool rowsAdding;
        private KitLabel callLimits;
        private KitScrollRow callLimitsElem;
        private KitLabel callWait;
        private KitScrollRow callWaitElem;
        /// <summary>
        /// Keeps the cooldown row visible but blank after its countdown ends, for as long as the
        /// asker view stays up. This stops the rows below from shifting on the frame the timer runs
        /// out.
        /// </summary>
        private bool callWaitHeld;
        /// <summary>
        /// Ranks come from a slot's band in oneOnOneCandidates. Slots below candidatesPinned are
        /// the host, slots below candidatesModEnd are moderators, and the rest are players. RankOf
        /// reads them this way.
        /// </summary>
        private const int RankPlayer = 0;
        private const int RankModerator = 1;
        private const int RankHost = 2;
        private int candidatesPinned;
        private int candidatesModEnd;
        private int oneOnOneCount;
        /// <summary>
        /// Unscaled time of the next allowed rescan. Setting it to 0 makes the next
        /// UpdateOneOnOneRows call rescan at once.
        /// </summary>
        private float nextOneOnOneRescanAt;
        private float nextOneOnOneOverflowWarnAt;
        private KitLabel pendingLabel;
        private KitScrollRow pendingLabelElem;
        /// <summary>
        /// The hang-up kind whose caption is currently on hangUpButton. Tick rewrites the caption
        /// only when PrivateChannelHud.HangUpKind returns something else.
        /// </summary>
        private int hangUpKindShown;
        /// <summary>
        /// The inputs last used to write pendingLabel, compared field by field in
        /// UpdatePendingLabel. Resetting pendingLabelActor to 0 forces a rewrite.
        /// </summary>
        private bool pendingLabelForMe;
        private int pendingLabelActor;
        private int pendingLabelLimit;
        private bool pendingLabelJoin;
        private KitButton acceptButton;
        private KitButton declineButton;
        private KitButton cancelButton;
        private KitButton hangUpButton;
        private KitScrollRow answerRowElem;
        private KitScrollRow cancelButtonElem;
        private KitScrollRow hangUpButtonElem;
        /// <summary>
        /// For this long after the pending block appears or disappears, Accept, Decline and the
        /// candidate rows refuse presses. A click aimed at a row that has just moved under the
        /// pointer is dropped.
        /// </summary>
        private const float SettleGuardSeconds = 0.35f;
        private bool settleGuardOn;
        /// <summary>
        /// For this long after a candidate row is clicked, Cancel and Hang up refuse presses. On
        /// the host the rows refuse presses too (see RowGuardOn).
        /// </summary>
        private const float DoubleClickGuardSeconds = 0.4f;
        private bool doubleClickGuardOn;
        private KitScrollRow teamNoteElem;
        /// <summary>
        /// Smoothed "speaking" flag: it is set by a loud mic sample and stays on until
        /// privateTalkHoldUntil passes without another loud sample.
        /// </summary>
        private bool privateTalking;
        private float privateTalkHoldUntil;
        private KitScrollRow privateVolumeSliderElem;
        private KitScrollRow micLiftSliderElem;
        private KitScrollRow micLiftHintElem;
        /// <summary>
        /// tabJustShown is set by SetTabVisible(true) and cleared by the next Tick. That first Tick
        /// therefore shows the pending block without arming the settle guard or moving the scroll.
        /// </summary>
        private bool tabVisible;
        private bool tabJustShown;
        private readonly PanelKind kind;
        /// <summary>
        /// ReadStatus puts the voice driver health in the low eight bits and adds these flag bits.
        /// StatusNone means the local client is not on the channel. For example, a live client that
        /// is transmitting and talking gives (int)Health.Live | 256 | 512.
        /// </summary>
        private const int StatusNone = -1;
        private const int StatusTransmitting = 256;
        private const int StatusTalking = 512;

        /// <summary>
        /// Creates one head state per candidate row, all with the same settings, so slot i always
        /// owns rowHeads[i].
        /// </summary>
        private static EscRowHeads.State[] NewRowHeads()
        {
            var heads = new EscRowHeads.State[MaxOneOnOneRows];
            for (var index = 0; index < heads.Length; index++)
            {
                heads[index] = new EscRowHeads.State(0.16f, 18f, 10f, "SP Voice Row Head");
            }
            return heads;
        }

        /// <summary>
        /// -1 matches no real state, so the first call of each matching update method always writes
        /// the control.
        /// </summary>
        private int toggleEnabledState = -1;
        private (int, int) callLimitsShown = (-1, -1);
        private int callWaitShown = -1;
        private int rowsEnabledState = -1;
        /// <summary>
        /// These arrays run in parallel, indexed by row slot 0 to 19. Each holds what that row last
        /// showed, and UpdateOneOnOneRows compares against them to decide whether to re-caption.
        /// </summary>
        private readonly KitButton[] oneOnOneRows = new KitButton[MaxOneOnOneRows];
        private readonly KitScrollRow[] oneOnOneRowElems = new KitScrollRow[MaxOneOnOneRows];
        private readonly int[] oneOnOneRowActors = new int[MaxOneOnOneRows];
        private readonly string[] oneOnOneRowNames = new string[MaxOneOnOneRows];
        private readonly PrivateVoiceSync.HostRowAction[] oneOnOneRowAction = new PrivateVoiceSync.HostRowAction[MaxOneOnOneRows];
        private readonly bool[] oneOnOneRowOffline = new bool[MaxOneOnOneRows];
        private readonly bool[] oneOnOneRowSwitch = new bool[MaxOneOnOneRows];
        private readonly int[] oneOnOneRowRank = new int[MaxOneOnOneRows];
        private readonly EscRowHeads.State[] rowHeads = NewRowHeads();
        private readonly PlayerAvatar[] rowAvatars = new PlayerAvatar[MaxOneOnOneRows];
        /// <summary>
        /// Actor numbers in display order. Only the first oneOnOneCount entries are valid, and
        /// RescanOneOnOneCandidates rebuilds them.
        /// </summary>
        private readonly int[] oneOnOneCandidates = new int[MaxOneOnOneRows];
        private int pendingLabelSeconds = -1;
        /// <summary>
        /// Negative infinity keeps both press guards off until a real block flip or row click
        /// records a time.
        /// </summary>
        private float blockFlippedAt = float.NegativeInfinity;
        private float rowClickedAt = float.NegativeInfinity;
        /// <summary>
        /// Scope last captioned on the toggle; -1 forces the first write, since ChannelScope never
        /// returns it.
        /// </summary>
        private int lastToggleScope = -1;

        internal ExtrasPanelController(KitPopupPage page, PanelKind kind)
        {
            this.page = page;
            this.kind = kind;
        }

        /// <summary>
        /// Appends every row in on-screen order, each AddElementToScrollView call placing its row
        /// below the previous one. Tick later hides whatever does not apply.
        /// </summary>
        internal void Build()
        {
            channelHeaderElem = AddLabel("<size=115%>" + Loc.T("Private channel") + "</size>");
            // The toggle is pinned to full content width and a height of 24, with auto-sizing off,
            // so the caption stays at 14 whatever its length.
            page.AddElementToScrollView(sv =>
            {
                privateToggle = MenuKit.CreateREPOButton("", ModerationActions.TogglePrivateVoice, sv, default(Vector2));
                privateToggle.labelTMP.richText = true;
                privateToggle.labelTMP.enableAutoSizing = false;
                privateToggle.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(privateToggle, new Vector2(page.contentWidth, 24f));
                return privateToggle.rectTransform;
            }, 0f, 2f);
            privateToggleElem = Elem(privateToggle);
            page.AddElementToScrollView(sv =>
            {
                channelCard = MenuKit.CreateREPOLabel("", sv, default(Vector2));
                channelCard.labelTMP.richText = true;
                channelCard.labelTMP.fontSize = 14f;
                return channelCard.rectTransform;
            }, 0f, 6f);
            channelCardElem = Elem(channelCard);
            page.AddElementToScrollView(sv =>
            {
                teamEmptyHint = MenuKit.CreateREPOLabel("", sv, default(Vector2));
                teamEmptyHint.labelTMP.richText = true;
                teamEmptyHint.labelTMP.fontSize = 14f;
                return teamEmptyHint.rectTransform;
            }, 0f, 6f);
            teamEmptyHintElem = Elem(teamEmptyHint);
            page.AddElementToScrollView(sv =>
            {
                pendingLabel = MenuKit.CreateREPOLabel("", sv, default(Vector2));
                pendingLabel.labelTMP.richText = true;
                pendingLabel.labelTMP.fontSize = 14f;
                return pendingLabel.rectTransform;
            }, 0f, 6f);
            pendingLabelElem = Elem(pendingLabel);
            // answerRow is set inside the factory and read right after by Elem. If the factory has
            // not run by then, Elem returns null and SetVisibility leaves that row alone.
            RectTransform answerRow = null;
            page.AddElementToScrollView(sv =>
            {
                answerRow = HeadPreview.NewRect("SP Voice Answer Row", sv);
                answerRow.anchorMin = answerRow.anchorMax = Vector2.zero;
                answerRow.pivot = Vector2.zero;
                answerRow.sizeDelta = new Vector2(page.contentWidth, 24f);
                // Both answer buttons report the choice through ModerationActions.AnswerOneOnOne;
                // the settle guard in ApplyPressGuards covers both.
                var buttons = MemberPage.BuildButtonRow(answerRow, Vector2.zero, page.contentWidth, 24f, new[]
                {
                    new MemberPage.RowButton(Loc.T("Accept"), () => ModerationActions.AnswerOneOnOne(true), MenuUiHelpers.MakeSafe, null),
                    new MemberPage.RowButton(Loc.T("Decline"), () => ModerationActions.AnswerOneOnOne(false), null, null),
                });
                acceptButton = buttons[0];
                declineButton = buttons[1];
                return answerRow;
            }, 0f, 2f);
            answerRowElem = Elem(answerRow);
            cancelButton = AddActionButton(Loc.T("Cancel"), ModerationActions.CancelOneOnOne, out cancelButtonElem);
            hangUpButton = AddActionButton(Loc.T("Hang up"), ModerationActions.HangUp, out hangUpButtonElem);
            // 0 stands for the kind whose caption the button was built with. Tick re-captions it
            // as soon as HangUpKind returns any other value.
            hangUpKindShown = 0;
            page.AddElementToScrollView(sv =>
            {
                offHint = MenuKit.CreateREPOLabel("", sv, default(Vector2));
                offHint.labelTMP.richText = true;
                offHint.labelTMP.fontSize = 14f;
                return offHint.rectTransform;
            }, 0f, 6f);
            offHintElem = Elem(offHint);
            teamNoteElem = AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Only the host can close this channel.") + "</color></size>");
            // The PlayerCalls panel has no level rows. Those three fields then stay null, and all
            // visibility calls on them do nothing.
            if (kind != PanelKind.PlayerCalls)
            {
                var levels = AddLevelRows(page);
                privateVolumeSliderElem = levels.Item1;
                micLiftSliderElem = levels.Item2;
                micLiftHintElem = levels.Item3;
            }
            // The four hint lines stack above the candidate rows. UpdateOneOnOneRows shows at most
            // one of them, and only when there is at least one candidate.
            oneOnOneHintElem = AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Or with one person - the others hear nothing:") + "</color></size>");
            oneOnOneAskHintElem = AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Ask for a 1-on-1 - the others hear nothing:") + "</color></size>");
            oneOnOneManageHintElem = AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Click a name to add, remove or call them:") + "</color></size>");
            oneOnOneInviteHintElem = AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Invite someone to this call:") + "</color></size>");
            callLimits = AddEmptyLabel(out callLimitsElem);
            callWait = AddEmptyLabel(out callWaitElem);
            // Exactly MaxOneOnOneRows buttons are made. Each row's actor is looked up from
            // oneOnOneRowActors when it is clicked, not fixed here.
            for (var index = 0; index < oneOnOneRows.Length; index++)
            {
                // Copies the loop index because a C# for-loop variable is shared by all lambdas.
                // Without the copy every row would report slot 20 when clicked.
                var slot = index;
                page.AddElementToScrollView(sv =>
                {
                    oneOnOneRows[slot] = MenuKit.CreateREPOButton("", () => OnOneOnOneClicked(slot), sv, default(Vector2));
                    oneOnOneRows[slot].labelTMP.richText = true;
                    oneOnOneRows[slot].labelTMP.enableAutoSizing = false;
                    oneOnOneRows[slot].labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(oneOnOneRows[slot], new Vector2(page.contentWidth, 24f));
                    return oneOnOneRows[slot].rectTransform;
                }, 0f, 2f);
                oneOnOneRowElems[slot] = Elem(oneOnOneRows[slot]);
            }
        }

        /// <summary>
        /// Shared builder for the private volume and mic lift rows, also callable from other pages.
        /// Both sliders start from the stored PrivateVoiceLocalPrefs values and write back through
        /// the static change handlers.
        /// </summary>
        internal static (KitScrollRow, KitScrollRow, KitScrollRow) AddLevelRows(KitPopupPage page)
        {
            KitSlider volume = null;
            page.AddElementToScrollView(sv =>
            {
                // Volume runs from 0 to 300 percent.
                volume = MenuKit.CreateREPOSlider(Loc.T("Private volume"), "", OnPrivateVolumeChanged, sv, default(Vector2),
                    0, 300, PrivateVoiceLocalPrefs.VolumePercent, "", "%");
                volume.labelTMP.fontSize = 14f;
                ModStyle.FitRowCaption(volume.labelTMP);
                return volume.rectTransform;
            }, 0f, 2f);
            var volumeElem = Elem(volume);
            // The translated "{0} dB" format is split, and its two parts become the mic lift
            // slider's prefix and postfix, so the unit appears wherever the language puts it.
            var dbUnit = MenuUiHelpers.SplitUnit(Loc.T("{0} dB"));
            var dbPrefix = dbUnit.Item1;
            var dbPostfix = dbUnit.Item2;
            KitSlider micLift = null;
            page.AddElementToScrollView(sv =>
            {
                // Mic lift runs from 0 to 40 dB.
                micLift = MenuKit.CreateREPOSlider(Loc.T("Mic lift"), "", OnMicLiftChanged, sv, default(Vector2),
                    0, 40, PrivateVoiceLocalPrefs.MicLiftDb, dbPrefix, dbPostfix);
                micLift.labelTMP.fontSize = 14f;
                ModStyle.FitRowCaption(micLift.labelTMP);
                return micLift.rectTransform;
            }, 0f, 2f);
            var micLiftElem = Elem(micLift);
            var micLiftHint = AddLabel(page, "<size=75%><color=#6f7d88>" + Loc.T("How far a quiet microphone is lifted before it goes out on the channel. The game's own chat allows 9 dB.") + "</color></size>");
            return (volumeElem, micLiftElem, micLiftHint);
        }

        /// <summary>
        /// Hiding switches off every row Tick might have shown and returns. Showing marks the tab
        /// as just shown and runs one Tick at once, so the rows are right on the first visible
        /// frame.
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
                SetVisibility(teamNoteElem, false);
                SetVisibility(privateVolumeSliderElem, false);
                SetVisibility(micLiftSliderElem, false);
                SetVisibility(micLiftHintElem, false);
                SetVisibility(pendingLabelElem, false);
                SetVisibility(answerRowElem, false);
                SetVisibility(cancelButtonElem, false);
                SetVisibility(hangUpButtonElem, false);
                // Resetting the cached actor means UpdatePendingLabel rewrites the label the next
                // time the tab opens, even if the same invite is still pending.
                pendingLabelActor = 0;
                return;
            }
            tabJustShown = true;
            Tick();
        }

        /// <summary>
        /// Runs the whole refresh in a fixed order: role flags, plain visibility, anchor capture,
        /// press guards, the pending block, the channel card, host controls, candidate rows, the
        /// off hint, and last the scroll correction. The correction must come after every
        /// visibility change so it measures the final layout.
        /// </summary>
        internal void Tick()
        {
            if (page == null || !tabVisible)
            {
                return;
            }
            // Stamped on every Tick while the tab is visible.
            VoiceTabSeenAt = Time.unscaledTime;
            var justShown = tabJustShown;
            tabJustShown = false;
            var host = SemiFunc.IsMasterClient();
            var localActive = PrivateVoiceChannel.LocalActive;
            var mayStart = ModerationActions.MayStartOneOnOne;
            var asPlayer = !ModerationActions.LocalCanModerate;
            // noTeam means the host has no authorized actors at all. ChannelScope and the toggle's
            // enabled state both depend on it.
            var noTeam = host && AuthorizedActors.Count == 0;
            // Only the host gets a scope; -1 for others keeps both teamLine host cases from
            // matching.
            var scope = host ? ChannelScope(noTeam) : -1;
            // & binds tighter than ?:, so the first test is (scope == 0) & noTeam. For example, a
            // host with no moderators and no channel gets TeamLineNoModerators, and a host alone
            // on an active channel (scope 4) gets TeamLineAlone.
            var teamLine = scope == 0 & noTeam ? TeamLineNoModerators
                : scope == 4 ? TeamLineAlone
                : host && PrivateVoiceChannel.Active ? TeamLineRunning
                : TeamLineNone;
            // The host reads the shared invite record and counts it only when its target is the
            // local actor. Other clients use their local invite state.
            var inviteForMe = host
                ? Voice1on1Invites.Pending && Voice1on1Invites.Target == (PhotonNetwork.LocalPlayer?.ActorNumber ?? -1)
                : Voice1on1Local.HasInvite;
            var inviteFrom = host ? Voice1on1Invites.Requester : Voice1on1Local.InviteFrom;
            // Only non-host clients can be waiting on a request they sent.
            var waiting = !host && Voice1on1Local.Waiting;
            // The off hint is only for non-host clients who are not on the channel, have no invite
            // and are not waiting. A player sees it whenever they may not start a call. A
            // moderator also sees it while a channel is running.
            var showOffHint = !host && !localActive && !inviteForMe && !waiting &&
                              (asPlayer ? !mayStart : !mayStart || PrivateVoiceChannel.Active);
            // The host sees the card whenever a channel runs, even one they are not on. Others see
            // it only while they are on it.
            var showCard = host ? PrivateVoiceChannel.Active : localActive;
            SetVisibility(channelHeaderElem, true);
            SetVisibility(privateToggleElem, host);
            SetVisibility(channelCardElem, showCard);
            SetVisibility(teamEmptyHintElem, teamLine != TeamLineNone);
            SetVisibility(offHintElem, showOffHint);
            SetVisibility(privateVolumeSliderElem, localActive);
            SetVisibility(micLiftSliderElem, localActive);
            SetVisibility(micLiftHintElem, localActive);
            var now = Time.unscaledTime;
            KitScrollRow anchor = null;
            var anchorY = 0f;
            var anchorOffset = 0f;
            // On a tab's first Tick the block is shown without the anchor or the guard, because
            // nothing was on screen to jump.
            if (!justShown)
            {
                // Flips is checked before the SetVisibility calls below, so it sees the change
                // that is about to happen.
                if (Flips(pendingLabelElem, inviteForMe | waiting) || Flips(answerRowElem, inviteForMe))
                {
                    // Recording the flip time arms the settle guard through ApplyPressGuards for
                    // the next SettleGuardSeconds.
                    blockFlippedAt = now;
                    // The scroll anchor is only used for the host, and only when the view is
                    // scrolled down; at offset 0 there is nothing to hold still.
                    if (host && page.scrollView != null && page.scrollView.scrollOffset > 0f)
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
            // Guards are updated before the block's buttons are shown, so a freshly shown Accept
            // starts out refusing presses.
            ApplyPressGuards(now);
            SetVisibility(pendingLabelElem, inviteForMe | waiting);
            SetVisibility(answerRowElem, inviteForMe);
            SetVisibility(cancelButtonElem, waiting);
            SetVisibility(hangUpButtonElem, !host && ModerationActions.LocalMayHangUp);
            // The hang-up caption is rewritten only when the kind changes, so the label text is
            // not reset every frame.
            var hangUpKind = PrivateChannelHud.HangUpKind();
            if (hangUpButton != null && hangUpKind != hangUpKindShown)
            {
                hangUpKindShown = hangUpKind;
                hangUpButton.labelTMP.text = PrivateChannelHud.HangUpCaption(hangUpKind);
            }
            // Parsed as (!host & localActive) && !LocalMayHangUp: the note appears for a non-host
            // on the channel who cannot hang up.
            SetVisibility(teamNoteElem, !host & localActive && !ModerationActions.LocalMayHangUp);
            if (inviteForMe | waiting)
            {
                UpdatePendingLabel(inviteForMe, inviteFrom);
            }
            else
            {
                // With no block shown, clearing the cached actor makes the next invite or wait
                // rewrite the label.
                pendingLabelActor = 0;
            }
            // Status is read only while on the channel. ReadStatus also advances the talk hold
            // timer, so it runs on every such Tick.
            var status = localActive ? ReadStatus() : StatusNone;
            if (showCard)
            {
                UpdateChannelCard(host, status);
            }
            else
            {
                // Clearing the flag means the card is rebuilt the next time it is shown.
                cardWritten = false;
            }
            if (host)
            {
                // The toggle stays usable while a channel runs, so it can be closed, or while
                // there is a team to open it for.
                UpdateToggleEnabled(PrivateVoiceChannel.Active || !noTeam);
                UpdateChannelToggle(scope);
                // UpdateTeamEmptyHint skips TeamLineNone, so the previous text stays in the hidden
                // row.
                if (teamLine != TeamLineNone)
                {
                    UpdateTeamEmptyHint(teamLine);
                }
                UpdateOneOnOneRows(false);
            }
            else if (mayStart && !PrivateVoiceChannel.Active && !inviteForMe && !waiting)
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
            if (showOffHint)
            {
                UpdateOffHint(asPlayer);
            }
            if (anchor != null)
            {
                KeepRowStill(anchor, anchorY, anchorOffset);
            }
        }

        private static bool Flips(KitScrollRow elem, bool visible)
        {
            return elem != null && elem.visibility != visible;
        }

        /// <summary>
        /// Picks the row the host is most likely looking at under the pending block: the first
        /// visible candidate row, or else the private volume slider. Both are built below the
        /// block.
        /// </summary>
        private KitScrollRow RowBelowBlock()
        {
            foreach (var elem in oneOnOneRowElems)
            {
                if (elem != null && elem.visibility)
                {
                    return elem;
                }
            }
            if (privateVolumeSliderElem != null && privateVolumeSliderElem.visibility)
            {
                return privateVolumeSliderElem;
            }
            return null;
        }

        /// <summary>
        /// Scrolls by however far the anchor moved, so it stays put on screen. For example, if a
        /// 60-unit block appears and the row goes from y -200 to -260, shift is 60 and an offset of
        /// 100 becomes 160. Moves under half a unit are ignored.
        /// </summary>
        private void KeepRowStill(KitScrollRow anchor, float yBefore, float offsetBefore)
        {
            var scrollView = page.scrollView;
            if (scrollView == null || !anchor.visibility)
            {
                return;
            }
            var shift = yBefore - anchor.rectTransform.localPosition.y;
            if (Mathf.Abs(shift) < 0.5f)
            {
                return;
            }
            scrollView.ScrollToOffset(offsetBefore + shift, false);
        }

        /// <summary>
        /// Works out both guards from the recorded times and touches buttons only when a guard
        /// switches on or off, not on every frame.
        /// </summary>
        private void ApplyPressGuards(float now)
        {
            var settle = now < blockFlippedAt + SettleGuardSeconds;
            var doubleClick = now < rowClickedAt + DoubleClickGuardSeconds;
            var settleChanged = settle != settleGuardOn;
            var doubleClickChanged = doubleClick != doubleClickGuardOn;
            if (settleChanged)
            {
                settleGuardOn = settle;
                RefusePresses(acceptButton, settle);
                RefusePresses(declineButton, settle);
            }
            if (doubleClickChanged)
            {
                doubleClickGuardOn = doubleClick;
                RefusePresses(cancelButton, doubleClick);
                RefusePresses(hangUpButton, doubleClick);
            }
            if (settleChanged | doubleClickChanged)
            {
                // Rows are refused while a row guard is on or while SetRowsEnabled has disabled
                // them (state 0). This way ending a guard never re-enables rows that the cooldown
                // disabled.
                foreach (var row in oneOnOneRows)
                {
                    RefusePresses(row, RowGuardOn || rowsEnabledState == 0);
                }
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the double-click guard only locks rows on the
        /// master client. The settle guard locks them for everyone.
        /// </summary>
        private bool RowGuardOn
        {
            get { return settleGuardOn || doubleClickGuardOn && SemiFunc.IsMasterClient(); }
        }

        /// <summary>
        /// Sets the menu button's disabled flag directly. Buttons or menu buttons that are missing
        /// are skipped.
        /// </summary>
        private static void RefusePresses(KitButton button, bool refuse)
        {
            if (button != null && button.menuButton != null)
            {
                button.menuButton.disabled = refuse;
            }
        }

        /// <summary>
        /// Writes the invite or waiting text. It skips the write when nothing is different, and it
        /// only relayouts the page when the label's set of lines changes, not when a countdown
        /// ticks.
        /// </summary>
        private void UpdatePendingLabel(bool inviteForMe, int inviteFrom)
        {
            if (pendingLabel == null)
            {
                return;
            }
            // With an invite the label names the sender. While waiting it names the actor the
            // request went to.
            var actor = inviteForMe ? inviteFrom : Voice1on1Local.WaitingOn;
            var join = inviteForMe && ModerationActions.InviteIsJoin;
            // The minute cap is shown only for a plain 1-on-1 invite. It is 0 for group-call joins
            // and while waiting.
            var limit = inviteForMe && !join ? ModerationActions.InviteLimitMinutes : 0;
            // The countdown only runs while waiting and not held. Otherwise -1 means no countdown
            // line.
            var seconds = !inviteForMe && !Voice1on1Local.WaitHeld
                ? Voice1on1Local.WaitingRemaining(Time.realtimeSinceStartup)
                : -1;
            var same = inviteForMe == pendingLabelForMe && actor == pendingLabelActor &&
                       limit == pendingLabelLimit && join == pendingLabelJoin;
            if (same && seconds == pendingLabelSeconds)
            {
                return;
            }
            // The shape stays the same when only the countdown value changed. For example, going
            // from 12 s to 11 s rewrites the text without a relayout, but a countdown line
            // appearing or disappearing does relayout.
            var sameShape = same && seconds >= 0 == pendingLabelSeconds >= 0;
            pendingLabelForMe = inviteForMe;
            pendingLabelActor = actor;
            pendingLabelLimit = limit;
            pendingLabelJoin = join;
            pendingLabelSeconds = seconds;
            string text;
            if (!inviteForMe)
            {
                var waitingOnName = Voice1on1Local.WaitingOnName;
                // The stored waiting name is used when it is non-empty. Otherwise the name is
                // looked up from the actor number.
                text = Loc.T("Waiting for {0}", new object[] { waitingOnName.Length > 0 ? waitingOnName : ResolveModName(actor) });
            }
            else
            {
                var caller = "<color=" + ModerationActions.CallerHex(actor) + ">" + ResolveModName(actor) + "</color>";
                text = join
                    ? Loc.T("{0} invites you to a group call", new object[] { caller })
                    : Loc.T("{0} wants a 1-on-1", new object[] { caller });
            }
            if (limit > 0)
            {
                text = text + "\n<size=75%><color=#6f7d88>" + Loc.T("Lasts up to {0} min", new object[] { limit }) + "</color></size>";
            }
            if (seconds >= 0)
            {
                // The countdown turns orange in its last five seconds.
                var color = seconds <= 5 ? "#ffa726" : "#9aa4ad";
                text = text + "\n<size=75%><color=" + color + ">" + Loc.T("{0} left", new object[] { Voice1on1Local.FormatClock(seconds) }) + "</color></size>";
            }
            pendingLabel.labelTMP.text = text;
            MenuUiHelpers.SizeWrappedLabel(pendingLabel, text, page.contentWidth);
            if (!sameShape)
            {
                Relayout();
            }
        }

        /// <summary>
        /// Sorts the host's view of the channel into the scope codes UpdateChannelToggle captions.
        /// 0 means off. 1 and 5 are the host's own 1-on-1 without and with guests. 2 and 6 are a
        /// moderator pair without and with guests. 3 is the team channel, and 4 is the team channel
        /// with no team.
        /// </summary>
        private static int ChannelScope(bool noTeam)
        {
            if (!PrivateVoiceChannel.Active)
            {
                return 0;
            }
            // No host target: either a moderator pair (first pair actor positive) or the team
            // channel.
            if (PrivateVoiceSync.TargetActor <= 0)
            {
                if (PrivateVoiceSync.PairActors.Item1 <= 0)
                {
                    return noTeam ? 4 : 3;
                }
                return PrivateVoiceSync.GuestCount <= 0 ? 2 : 6;
            }
            return PrivateVoiceSync.GuestCount <= 0 ? 1 : 5;
        }

        /// <summary>
        /// Re-captions the host toggle only when the scope changes. Scope 3 and any unlisted code
        /// fall to the default "all moderators" caption.
        /// </summary>
        private void UpdateChannelToggle(int scope)
        {
            if (privateToggle == null)
            {
                return;
            }
            if (scope == lastToggleScope)
            {
                return;
            }
            lastToggleScope = scope;
            string caption;
            switch (scope)
            {
                case 0:
                    caption = Loc.T("Start private channel: <color={0}>all moderators</color>", new object[] { "#6f7d88" });
                    break;
                case 1:
                    caption = Loc.T("Private channel: <color={0}>ON - 1-on-1</color>", new object[] { "#4dd07a" });
                    break;
                case 2:
                    caption = Loc.T("Private channel: <color={0}>ON - 1-on-1 without you</color>", new object[] { "#4dd07a" });
                    break;
                case 5:
                    caption = Loc.T("Private channel: <color={0}>ON - group call</color>", new object[] { "#4dd07a" });
                    break;
                case 6:
                    caption = Loc.T("Private channel: <color={0}>ON - group call without you</color>", new object[] { "#4dd07a" });
                    break;
                case 4:
                    caption = Loc.T("Private channel: <color={0}>ON - only you</color>", new object[] { "#e0b84d" });
                    break;
                default:
                    caption = Loc.T("Private channel: <color={0}>ON - all moderators</color>", new object[] { "#4dd07a" });
                    break;
            }
            privateToggle.labelTMP.text = caption;
        }

        /// <summary>
        /// Calls SetButtonEnabled only on a change, using the same -1/0/1 cache pattern as
        /// SetRowsEnabled.
        /// </summary>
        private void UpdateToggleEnabled(bool enabled)
        {
            var state = enabled ? 1 : 0;
            if (state == toggleEnabledState)
            {
                return;
            }
            toggleEnabledState = state;
            MenuUiHelpers.SetButtonEnabled(privateToggle, enabled);
        }

        /// <summary>
        /// Writes the host's team hint line once per change of line, resizes the wrapped label and
        /// relayouts the page, since the hint can take up more than one line.
        /// </summary>
        private void UpdateTeamEmptyHint(int line)
        {
            if (teamEmptyHint == null || line == TeamLineNone || line == teamLineShown)
            {
                return;
            }
            teamLineShown = line;
            // TeamLineAlone falls to the last branch.
            var hint = line == TeamLineRunning ? Loc.T("Click to close it for everyone on it.")
                : line == TeamLineNoModerators ? Loc.T("No moderators here yet - promote one on the Members tab.")
                : Loc.T("Nobody else is on the channel: you and the lobby cannot hear each other.");
            var text = "<size=75%><color=#6f7d88>" + hint + "</color></size>";
            teamEmptyHint.labelTMP.text = text;
            MenuUiHelpers.SizeWrappedLabel(teamEmptyHint, text, page.contentWidth);
            Relayout();
        }

        /// <summary>
        /// Asks the scroll view to lay out its rows again after a label's height changed. It does
        /// nothing if the page or view is missing.
        /// </summary>
        private void Relayout()
        {
            if (page != null && page.scrollView != null)
            {
                page.scrollView.UpdateElements();
            }
        }

        /// <summary>
        /// Refreshes the candidate rows. It rescans on a timer, picks one hint line, updates the
        /// limit and cooldown lines, and then re-captions only the slots whose actor, rank, action,
        /// offline flag or team-switch flag changed. It finishes by moving the avatar heads.
        /// </summary>
        private void UpdateOneOnOneRows(bool adding)
        {
            var now = Time.unscaledTime;
            // Switching between request and adding mode changes who qualifies, so the throttle is
            // cleared to rescan on this call.
            if (adding != rowsAdding)
            {
                rowsAdding = adding;
                nextOneOnOneRescanAt = 0f;
            }
            if (now >= nextOneOnOneRescanAt)
            {
                nextOneOnOneRescanAt = now + OneOnOneRescanSeconds;
                RescanOneOnOneCandidates(now);
            }
            var host = SemiFunc.IsMasterClient();
            // The host is managing when a channel runs with no moderator pair (first pair actor
            // 0). The rows then add, remove or call people, so the manage hint replaces the plain
            // one.
            var managing = host && PrivateVoiceChannel.Active && PrivateVoiceSync.PairActors.Item1 == 0;
            SetVisibility(oneOnOneHintElem, host && !managing && oneOnOneCount > 0);
            SetVisibility(oneOnOneManageHintElem, managing && oneOnOneCount > 0);
            SetVisibility(oneOnOneAskHintElem, !host && !adding && oneOnOneCount > 0);
            SetVisibility(oneOnOneInviteHintElem, adding && oneOnOneCount > 0);
            // A non-host asker sees the host's call limits and a cooldown countdown. For anyone
            // else waitSeconds stays 0.
            var asker = !host && !adding && oneOnOneCount > 0;
            var waitSeconds = asker ? Voice1on1Local.WaitRemaining(now) : 0;
            UpdateCallLimits(asker);
            UpdateCallWait(waitSeconds, asker);
            // Rows are disabled for as long as a cooldown is running.
            SetRowsEnabled(waitSeconds == 0);
            for (var slot = 0; slot < oneOnOneRows.Length; slot++)
            {
                var visible = slot < oneOnOneCount;
                SetVisibility(oneOnOneRowElems[slot], visible);
                if (!visible)
                {
                    continue;
                }
                var button = oneOnOneRows[slot];
                if (button == null)
                {
                    continue;
                }
                var actor = oneOnOneCandidates[slot];
                // The host gets a per-actor action from PrivateVoiceSync. Others get Add in adding
                // mode, or the default action, which captions and clicks as a plain 1-on-1
                // request.
                var action = host ? PrivateVoiceSync.RowActionFor(actor)
                    : adding ? PrivateVoiceSync.HostRowAction.Add
                    : default(PrivateVoiceSync.HostRowAction);
                var offline = PrivateVoiceChannel.IsMemberOffline(actor);
                var changed = false;
                if (actor != oneOnOneRowActors[slot])
                {
                    oneOnOneRowActors[slot] = actor;
                    oneOnOneRowNames[slot] = ResolveModName(actor);
                    // A new actor in the slot needs a new head, so the head state is told to check
                    // again.
                    EscRowHeads.Recheck(rowHeads[slot]);
                    changed = true;
                }
                var rank = RankOf(slot);
                if (rank != oneOnOneRowRank[slot])
                {
                    oneOnOneRowRank[slot] = rank;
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
                // On the host, a default-action row for someone already on the team channel offers
                // to switch that channel to a 1-on-1 with them.
                var teamSwitch = action == default(PrivateVoiceSync.HostRowAction) && SemiFunc.IsMasterClient() &&
                                 PrivateVoiceChannel.Active && PrivateVoiceChannel.Scope == PrivateVoiceScope.Team &&
                                 PrivateVoiceChannel.IsMemberActor(actor);
                if (teamSwitch != oneOnOneRowSwitch[slot])
                {
                    oneOnOneRowSwitch[slot] = teamSwitch;
                    changed = true;
                }
                if (!changed)
                {
                    continue;
                }
                var badge = offline
                    ? " <size=75%><color=#8a8a8a>" + Loc.T("(not on the channel)") + "</color></size>"
                    : string.Empty;
                var role = rank == RankHost ? " <size=75%><color=#ffd24a>" + Loc.T("Host") + "</color></size>"
                    : rank == RankModerator ? " <size=75%><color=#66b2ff>" + Loc.T("Moderator") + "</color></size>"
                    : string.Empty;
                // The caption is built around whatever name FitNameToRow passes in, so it can
                // shorten the name alone while keeping the action words, role tag and offline
                // badge.
                Func<string, string> format = name =>
                {
                    string caption;
                    switch (action)
                    {
                        case PrivateVoiceSync.HostRowAction.HangUp:
                            caption = Loc.T("Hang up: {0}", new object[] { "<color=#4dd07a>" + name + "</color>" + role });
                            break;
                        case PrivateVoiceSync.HostRowAction.Add:
                            caption = Loc.T("Add: {0}", new object[] { name + role });
                            break;
                        case PrivateVoiceSync.HostRowAction.Remove:
                            caption = Loc.T("Remove: {0}", new object[] { "<color=#4dd07a>" + name + "</color>" + role });
                            break;
                        default:
                            caption = teamSwitch
                                ? Loc.T("Switch to 1-on-1: {0}", new object[] { name + role })
                                : Loc.T("1-on-1: {0}", new object[] { name + role });
                            break;
                    }
                    return caption + badge;
                };
                // Room for the head image is taken off only while heads are on and the head
                // state's shifted label is not this row's label.
                var headShift = ModConfig.ShowEscMenuHeads.Value && rowHeads[slot].shifted != button.labelTMP
                    ? rowHeads[slot].nameShift
                    : 0f;
                // For example, with a content width of 300, a label x of 10 and a head shift of
                // 18, the name gets 300 - 4 - 10 - 18 = 268 units. A negative label x takes
                // nothing off.
                var room = page.contentWidth - 4f - Mathf.Max(0f, button.labelTMP.rectTransform.localPosition.x) - headShift;
                button.labelTMP.text = MenuUiHelpers.FitNameToRow(button.labelTMP, format, oneOnOneRowNames[slot], room);
            }
            TickRowHeads();
        }

        /// <summary>
        /// For example, if a non-host sees the host pinned (candidatesPinned 1) and three
        /// moderators (candidatesModEnd 4), slot 0 is Host, slots 1 to 3 are Moderator and slots
        /// from 4 on are Player.
        /// </summary>
        private int RankOf(int slot)
        {
            if (slot < candidatesPinned)
            {
                return RankHost;
            }
            return slot < candidatesModEnd ? RankModerator : RankPlayer;
        }

        /// <summary>
        /// Keeps one head per visible row next to its label. Slots that are hidden, empty or
        /// headless drop their head and forget the avatar. ReadHead runs only when the head state
        /// says it is due, while Follow runs on every call.
        /// </summary>
        private void TickRowHeads()
        {
            var showHeads = ModConfig.ShowEscMenuHeads.Value;
            for (var slot = 0; slot < oneOnOneRows.Length; slot++)
            {
                var head = rowHeads[slot];
                var actor = oneOnOneRowActors[slot];
                var label = oneOnOneRows[slot] != null ? oneOnOneRows[slot].labelTMP : null;
                if (!showHeads || slot >= oneOnOneCount || actor <= 0 || label == null)
                {
                    EscRowHeads.Drop(head);
                    rowAvatars[slot] = null;
                    continue;
                }
                if (EscRowHeads.Due(head))
                {
                    MembersPanelController.ReadHead(actor, out var avatar, out var look, out var first, out var second);
                    rowAvatars[slot] = avatar;
                    EscRowHeads.Show(head, label, look, first, second);
                }
                var followed = rowAvatars[slot];
                EscRowHeads.Follow(head, label, followed != null ? followed : null);
            }
        }

        /// <summary>
        /// Drops every head, used whenever all rows are hidden.
        /// </summary>
        private void DropRowHeads()
        {
            for (var slot = 0; slot < rowHeads.Length; slot++)
            {
                EscRowHeads.Drop(rowHeads[slot]);
                rowAvatars[slot] = null;
            }
        }

        /// <summary>
        /// Rebuilds oneOnOneCandidates in three bands. First comes the master client, for non-hosts
        /// only. Next are moderators, sorted by actor number: the host uses its authorized list and
        /// others scan the room. Last come call-capable players, also sorted, and these are listed
        /// only for the host or for moderators when the host takes player calls.
        /// </summary>
        private void RescanOneOnOneCandidates(float now)
        {
            var local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            var master = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1;
            var host = SemiFunc.IsMasterClient();
            var room = PhotonNetwork.CurrentRoom;
            var count = 0;
            var overflow = 0;
            // In adding mode a non-host skips anyone already on the channel, because they cannot
            // be invited again.
            var skipMembers = !host && rowsAdding;
            // The host is pinned first for non-host clients and is left out of the sorted bands.
            if (!host && master > 0 && master != local)
            {
                if (!skipMembers || !PrivateVoiceChannel.IsMemberActor(master))
                {
                    oneOnOneCandidates[count++] = master;
                }
            }
            // candidatesPinned is 1 when the host was pinned and 0 otherwise, including on the
            // host itself.
            candidatesPinned = count;
            var sortFrom = count;
            // The host lists its authorized actors except itself. The role checks below are only
            // done on other clients.
            if (host)
            {
                foreach (var actor in AuthorizedActors.Snapshot())
                {
                    if (actor == local) continue;
                    if (count < oneOnOneCandidates.Length)
                    {
                        oneOnOneCandidates[count++] = actor;
                    }
                    else
                    {
                        overflow++;
                    }
                }
            }
            else if (room != null)
            {
                foreach (var player in room.Players.Values)
                {
                    if (player == null) continue;
                    var actor = player.ActorNumber;
                    if (actor == local || actor == master) continue;
                    if (skipMembers && PrivateVoiceChannel.IsMemberActor(actor)) continue;
                    if (RoleResolver.ResolveByPlayer(player) != ModRole.Moderator) continue;
                    if (count < oneOnOneCandidates.Length)
                    {
                        oneOnOneCandidates[count++] = actor;
                    }
                    else
                    {
                        overflow++;
                    }
                }
            }
            // Only the moderator band is sorted, so the pinned host stays in slot 0. A band with
            // no entries sorts nothing.
            Array.Sort(oneOnOneCandidates, sortFrom, count - sortFrom);
            candidatesModEnd = count;
            // Player rows appear for the host, or for a local moderator when
            // HostCapabilities.PlayerCalls is set. Anyone else gets only the host and moderator
            // bands.
            if (room != null && (host || ModerationActions.LocalIsModerator && HostCapabilities.PlayerCalls))
            {
                var target = 0;
                var pairA = 0;
                var pairB = 0;
                // Only the host knows the call's target, pair and guests. For other clients these
                // stay 0, so onCall depends on IsGuest alone.
                if (host)
                {
                    target = PrivateVoiceSync.TargetActor;
                    var pair = PrivateVoiceSync.PairActors;
                    pairA = pair.Item1;
                    pairB = pair.Item2;
                }
                sortFrom = count;
                foreach (var actor in CallCapableActors.Snapshot())
                {
                    if (actor == local || actor == master) continue;
                    if (skipMembers && PrivateVoiceChannel.IsMemberActor(actor)) continue;
                    var player = room.GetPlayer(actor, false);
                    // Moderators are already in their own band, so they are skipped here, as are
                    // actors with no player in the room.
                    if (player == null || RoleResolver.ResolveByPlayer(player) == ModRole.Moderator) continue;
                    var onCall = actor == target || actor == pairA || actor == pairB || PrivateVoiceSync.IsGuest(actor);
                    // Someone on the call is always listed. Otherwise a player whose presence
                    // state is not the default value is skipped.
                    if (!onCall && MemberPresence.StateOf(actor) != default) continue;
                    if (count < oneOnOneCandidates.Length)
                    {
                        oneOnOneCandidates[count++] = actor;
                    }
                    else
                    {
                        overflow++;
                    }
                }
                Array.Sort(oneOnOneCandidates, sortFrom, count - sortFrom);
            }
            oneOnOneCount = count;
            // The overflow warning is written at most once every 30 seconds while the overflow
            // lasts.
            if (overflow > 0 && now >= nextOneOnOneOverflowWarnAt)
            {
                nextOneOnOneOverflowWarnAt = now + 30f;
                Plugin.Logger.LogWarning(string.Format(
                    "[SharePermissions] Voice tab: {0} player(s) beyond the {1} 1-on-1 rows are not shown",
                    overflow, oneOnOneCandidates.Length));
            }
        }

        /// <summary>
        /// Hides every hint, the limit and cooldown lines and all rows, and drops the heads. It
        /// also releases the blank cooldown hold, so it cannot survive into a later asker view.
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
            {
                SetVisibility(oneOnOneRowElems[slot], false);
            }
            DropRowHeads();
        }

        /// <summary>
        /// The limits line is shown only to askers and only when the host sets a maximum length or
        /// a cooldown. Its text is rewritten only when either value changes.
        /// </summary>
        private void UpdateCallLimits(bool show)
        {
            var limits = (HostCapabilities.Voice1on1MaxMinutes, HostCapabilities.Voice1on1CooldownMinutes);
            show = show && (limits.Item1 > 0 || limits.Item2 > 0);
            if (show && callLimits != null &&
                (limits.Item1 != callLimitsShown.Item1 || limits.Item2 != callLimitsShown.Item2))
            {
                callLimitsShown = limits;
                var text = "<size=75%><color=#6f7d88>" + SettingsPanelController.HostLimitText() + "</color></size>";
                callLimits.labelTMP.text = text;
                MenuUiHelpers.SizeWrappedLabel(callLimits, text, page.contentWidth);
                // Relayout runs only when the row is already visible. When the row is hidden, the
                // new text has simply been sized by the time it appears.
                if (callLimitsElem != null && callLimitsElem.visibility)
                {
                    Relayout();
                }
            }
            SetVisibility(callLimitsElem, show);
        }

        /// <summary>
        /// While a cooldown runs, the line shows the time left and is rewritten once per second
        /// value. After it ends, an asker keeps the row blank (callWaitHeld) until they leave the
        /// asker view.
        /// </summary>
        private void UpdateCallWait(int seconds, bool asker)
        {
            if (seconds > 0)
            {
                callWaitHeld = false;
                if (callWait != null && seconds != callWaitShown)
                {
                    callWaitShown = seconds;
                    var text = "<size=75%><color=#e0b84d>" + Loc.T("You can start another 1-on-1 in {0}", new object[] { Voice1on1Local.FormatClock(seconds) }) + "</color></size>";
                    callWait.labelTMP.text = text;
                    MenuUiHelpers.SizeWrappedLabel(callWait, text, page.contentWidth);
                }
                SetVisibility(callWaitElem, true);
                return;
            }
            callWaitShown = -1;
            // The blank hold starts only if the countdown line was on screen when time ran out.
            if (asker && !callWaitHeld && callWait != null && callWaitElem != null && callWaitElem.visibility)
            {
                callWaitHeld = true;
                callWait.labelTMP.text = string.Empty;
            }
            if (!asker)
            {
                callWaitHeld = false;
            }
            SetVisibility(callWaitElem, callWaitHeld);
        }

        /// <summary>
        /// Switches every row on or off, only when the state changes. If a press guard is on,
        /// refusal is set again on each row afterwards.
        /// </summary>
        private void SetRowsEnabled(bool enabled)
        {
            var state = enabled ? 1 : 0;
            if (state == rowsEnabledState)
            {
                return;
            }
            rowsEnabledState = state;
            foreach (var row in oneOnOneRows)
            {
                MenuUiHelpers.SetButtonEnabled(row, enabled);
                if (RowGuardOn)
                {
                    RefusePresses(row, true);
                }
            }
        }

        /// <summary>
        /// Builds the channel card. It shows a status dot, the title, a status word, a talking dot,
        /// the time left, and who is on or off the channel. A CardKey of all inputs skips unchanged
        /// frames, and the page is laid out again only when the card's height changes.
        /// </summary>
        private void UpdateChannelCard(bool host, int status)
        {
            if (channelCard == null)
            {
                return;
            }
            var members = PrivateVoiceChannel.MemberActors();
            var local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            var now = Time.realtimeSinceStartup;
            // The host's time left counts only when the stored limit matches the channel now
            // running (active flag and epoch). Other clients count down to the channel's own end
            // time.
            var secondsLeft = host
                ? (Voice1on1Invites.LimitMatches(PrivateVoiceChannel.Active, PrivateVoiceChannel.Epoch)
                    ? Voice1on1Invites.LimitRemainingSeconds(now)
                    : 0)
                : Voice1on1Invites.SecondsUntil(PrivateVoiceChannel.LimitEndsAt, now);
            // One bit per absent member, in the order of the members array; only the first 64 are
            // tracked. For example, if the third member is away, bit 1 << 2 = 4 is set.
            var absent = 0ul;
            for (var index = 0; index < members.Length && index < 64; index++)
            {
                if (IsAbsent(members[index], local))
                {
                    absent |= 1ul << index;
                }
            }
            var scope = PrivateVoiceChannel.Scope;
            var pairA = host ? PrivateVoiceSync.PairActors.Item1 : 0;
            var key = new CardKey(members, scope, secondsLeft, absent, host, pairA, status);
            if (cardWritten && key.Equals(cardKey))
            {
                return;
            }
            cardKey = key;
            cardWritten = true;
            string title;
            // Team and group scopes have fixed titles. The host viewing a moderator pair sees both
            // names. Any other 1-on-1 names the other party: the host's target, or the first
            // member who is not the local client.
            if (scope == PrivateVoiceScope.Team)
            {
                title = Loc.T("Team channel");
            }
            else if (scope == PrivateVoiceScope.Group)
            {
                title = Loc.T("Group call");
            }
            else if (host && scope == PrivateVoiceScope.ModeratorPair)
            {
                var names = PrivateVoiceSync.PairNames;
                title = Loc.T("1-on-1: {0} and {1}", new object[] { names.Item1, names.Item2 });
            }
            else if (scope == PrivateVoiceScope.HostOneOnOne || scope == PrivateVoiceScope.ModeratorPair)
            {
                var other = host ? PrivateVoiceSync.TargetActor : OtherMember(members, local);
                title = Loc.T("1-on-1 with {0}", new object[] { ResolveModName(other) });
            }
            else
            {
                title = Loc.T("Private channel");
            }
            var builder = new StringBuilder();
            var words = StatusWords(status);
            var color = words.Item1;
            var word = words.Item2;
            builder.Append("<color=" + color + ">●</color> ").Append(title);
            if (word.Length > 0)
            {
                builder.Append("  <size=75%><color=" + color + "><nobr>" + word + "</nobr></color></size>");
            }
            // The extra dot appears only when ReadStatus set the talking bit. That bit needs
            // transmitting and Live health.
            if (status != StatusNone && (status & StatusTalking) != 0)
            {
                builder.Append("  <color=#d9e8a8>●</color>");
            }
            if (secondsLeft > 0)
            {
                // The channel clock turns orange in its last 30 seconds.
                var clockColor = secondsLeft <= 30 ? "#ffa726" : "#9aa4ad";
                builder.Append("  <size=75%><color=" + clockColor + "><nobr>" + Loc.T("{0} left", new object[] { Voice1on1Local.FormatClock(secondsLeft) }) + "</nobr></color></size>");
            }
            // A copy is sorted so the members array kept by reference in cardKey is left
            // unchanged.
            var sorted = (int[])members.Clone();
            Array.Sort(sorted);
            var present = new List<string>(sorted.Length);
            var away = new List<string>();
            foreach (var member in sorted)
            {
                (IsAbsent(member, local) ? away : present).Add(ResolveModName(member));
            }
            // The list of present members is shown only for team and group channels. In a 1-on-1
            // the title already names them.
            if (scope == PrivateVoiceScope.Team || scope == PrivateVoiceScope.Group)
            {
                if (present.Count > 0)
                {
                    builder.Append("\n<size=75%><color=#6f7d88>" + Loc.T("On the channel: {0}", new object[] { string.Join(", ", present) }) + "</color></size>");
                }
            }
            if (away.Count > 0)
            {
                builder.Append("\n<size=75%><color=#8a8a8a>" + Loc.T("Not on the channel: {0}", new object[] { string.Join(", ", away) }) + "</color></size>");
            }
            var text = builder.ToString();
            // The height is read before the text is sized, so Relayout runs only when the wrapped
            // card grew or shrank.
            var heightBefore = channelCard.rectTransform.sizeDelta.y;
            channelCard.labelTMP.text = text;
            MenuUiHelpers.SizeWrappedLabel(channelCard, text, page.contentWidth);
            if (!Mathf.Approximately(heightBefore, channelCard.rectTransform.sizeDelta.y))
            {
                Relayout();
            }
        }

        /// <summary>
        /// Other members are absent when the channel marks them offline. The local client is absent
        /// when its own voice driver is not connected.
        /// </summary>
        private static bool IsAbsent(int actor, int local)
        {
            if (actor != local)
            {
                return PrivateVoiceChannel.IsMemberOffline(actor);
            }
            return !PrivateVoicePresenceReporter.IsConnected(PrivateVoiceDriver.State);
        }

        /// <summary>
        /// Returns 0 when every member is the local client, and the title then uses the nickname
        /// ModerationActions gives actor 0.
        /// </summary>
        private static int OtherMember(int[] members, int local)
        {
            foreach (var member in members)
            {
                if (member != local)
                {
                    return member;
                }
            }
            return 0;
        }

        /// <summary>
        /// Slots with no actor are ignored. Otherwise the click time is recorded and the guards are
        /// applied at once, before the next Tick. The click then goes to the host's row handler, an
        /// invite in adding mode, or a 1-on-1 request.
        /// </summary>
        private void OnOneOnOneClicked(int slot)
        {
            var actor = oneOnOneRowActors[slot];
            if (actor <= 0)
            {
                return;
            }
            rowClickedAt = Time.unscaledTime;
            ApplyPressGuards(rowClickedAt);
            if (SemiFunc.IsMasterClient())
            {
                ModerationActions.HostRowClicked(actor);
                return;
            }
            if (oneOnOneRowAction[slot] == PrivateVoiceSync.HostRowAction.Add)
            {
                ModerationActions.InviteToCall(actor);
                return;
            }
            ModerationActions.RequestOneOnOne(actor);
        }

        private static string ResolveModName(int actor)
        {
            return ModerationActions.ActorNickname(actor);
        }

        /// <summary>
        /// Chooses among three off hints. Players learn the host is not taking their calls.
        /// Moderators who have been told their capabilities, whose host takes player calls but who
        /// lack the 1-on-1 permission, get the permission hint. Everyone else gets the general off
        /// line. The text is written only on change.
        /// </summary>
        private void UpdateOffHint(bool player)
        {
            if (offHint == null)
            {
                return;
            }
            var line = player ? OffHintPlayer
                : LocalCaps.Told && HostCapabilities.PlayerCalls && !ModerationActions.LocalMay(ModeratorCaps.Voice1on1) ? OffHintNoCap
                : OffHintTeam;
            if (line == offHintLine)
            {
                return;
            }
            offHintLine = line;
            string hint;
            switch (line)
            {
                case OffHintNoCap:
                    hint = Loc.T("Your permissions do not include 1-on-1 voice. The host can still put you on the channel.");
                    break;
                case OffHintPlayer:
                    hint = Loc.T("The host is not taking calls from players right now.");
                    break;
                default:
                    hint = Loc.T("Off - the host opens the private channel.");
                    break;
            }
            var text = "<size=75%><color=#6f7d88>" + hint + "</color></size>";
            offHint.labelTMP.text = text;
            MenuUiHelpers.SizeWrappedLabel(offHint, text, page.contentWidth);
        }

        /// <summary>
        /// Packs driver health, transmit and talking into one int for CardKey and StatusWords.
        /// </summary>
        private int ReadStatus()
        {
            var now = Time.realtimeSinceStartup;
            var client = PrivateVoiceClient.Instance;
            var transmitting = client != null && client.PrivateRecorder != null && client.PrivateRecorder.TransmitEnabled;
            // A mic level above 0.005 counts as speech and keeps talking on for 0.18 s. For
            // example, a loud sample at 10.00 s holds it until 10.18 s, bridging short gaps
            // between words.
            if (MicTee.Level > 0.005f)
            {
                privateTalking = true;
                privateTalkHoldUntil = now + 0.18f;
            }
            else if (now >= privateTalkHoldUntil)
            {
                privateTalking = false;
            }
            var health = PrivateVoiceDriver.State;
            var talking = privateTalking & transmitting && health == PrivateVoiceDriver.Health.Live;
            return (int)health | (transmitting ? StatusTransmitting : 0) | (talking ? StatusTalking : 0);
        }

        /// <summary>
        /// Maps a packed status to a dot color and a word. StatusNone gives a green dot with no
        /// word, and Live splits into "live" or "muted" depending on the transmit bit.
        /// </summary>
        private static (string, string) StatusWords(int status)
        {
            if (status == StatusNone)
            {
                return ("#4dd07a", string.Empty);
            }
            var transmitting = (status & StatusTransmitting) != 0;
            // The low eight bits hold the health value; the flag bits above are masked off before
            // the switch.
            switch ((PrivateVoiceDriver.Health)(status & 255))
            {
                case PrivateVoiceDriver.Health.Live:
                    return transmitting ? ("#4dd07a", Loc.T("live")) : ("#ef5350", Loc.T("muted"));
                case PrivateVoiceDriver.Health.Listening:
                    return ("#4dd07a", Loc.T("listening"));
                case PrivateVoiceDriver.Health.Provisioning:
                    return ("#e0b84d", Loc.T("connecting"));
                case PrivateVoiceDriver.Health.Failed:
                    return ("#ef5350", Loc.T("failed"));
                default:
                    return ("#6f7d88", Loc.T("off"));
            }
        }

        private static void OnPrivateVolumeChanged(int percent)
        {
            PrivateVoiceLocalPrefs.SetVolumePercent(percent);
        }

        private static void OnMicLiftChanged(int db)
        {
            PrivateVoiceLocalPrefs.SetMicLiftDb(db);
        }

        private KitScrollRow AddLabel(string richText)
        {
            return AddLabel(page, richText);
        }

        /// <summary>
        /// Adds a blank 14-point rich-text label whose text is filled in later. The row comes back
        /// through elem.
        /// </summary>
        private KitLabel AddEmptyLabel(out KitScrollRow elem)
        {
            KitLabel made = null;
            page.AddElementToScrollView(sv =>
            {
                made = MenuKit.CreateREPOLabel("", sv, default(Vector2));
                made.labelTMP.richText = true;
                made.labelTMP.fontSize = 14f;
                return made.rectTransform;
            }, 0f, 6f);
            elem = Elem(made);
            return made;
        }

        /// <summary>
        /// Adds a fixed label whose text is known up front, so it is sized to wrap within the
        /// content width as it is created.
        /// </summary>
        private static KitScrollRow AddLabel(KitPopupPage page, string richText)
        {
            KitLabel made = null;
            page.AddElementToScrollView(sv =>
            {
                var label = MenuKit.CreateREPOLabel(richText, sv, default(Vector2));
                label.labelTMP.richText = true;
                label.labelTMP.fontSize = 14f;
                MenuUiHelpers.SizeWrappedLabel(label, richText, page.contentWidth);
                made = label;
                return label.rectTransform;
            }, 0f, 6f);
            return Elem(made);
        }

        /// <summary>
        /// Adds a full-width, 24-unit button with a fixed 14-point caption, matching the toggle and
        /// the candidate rows.
        /// </summary>
        private KitButton AddActionButton(string caption, Action onClick, out KitScrollRow elem)
        {
            KitButton made = null;
            page.AddElementToScrollView(sv =>
            {
                made = MenuKit.CreateREPOButton(caption, onClick, sv, default(Vector2));
                made.labelTMP.richText = true;
                made.labelTMP.enableAutoSizing = false;
                made.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(made, new Vector2(page.contentWidth, 24f));
                return made.rectTransform;
            }, 0f, 2f);
            elem = Elem(made);
            return made;
        }

        /// <summary>
        /// Gets the scroll-row component from a created control. It returns null when the control
        /// was never made, and SetVisibility then skips it.
        /// </summary>
        private static KitScrollRow Elem(Component made)
        {
            return made != null ? made.GetComponent<KitScrollRow>() : null;
        }

        /// <summary>
        /// Writes visibility only when it differs, so calling this every Tick does not reassign
        /// visibility on unchanged rows.
        /// </summary>
        private static void SetVisibility(KitScrollRow elem, bool visible)
        {
            if (elem != null && elem.visibility != visible)
            {
                elem.visibility = visible;
            }
        }

        /// <summary>
        /// Unscaled time of the latest Tick while this tab was visible. It is shared by all
        /// instances and starts at negative infinity.
        /// </summary>
        internal static float VoiceTabSeenAt { get; private set; } = float.NegativeInfinity;

        /// <summary>
        /// All inputs of the channel card, compared so UpdateChannelCard can skip frames where
        /// nothing shown would change.
        /// </summary>
        private readonly struct CardKey : IEquatable<CardKey>
        {
            private readonly int[] members;
            private readonly PrivateVoiceScope scope;
            private readonly int secondsLeft;
            private readonly ulong absent;
            private readonly bool host;
            private readonly int pairA;
            private readonly int status;

            internal CardKey(int[] members, PrivateVoiceScope scope, int secondsLeft, ulong absent, bool host, int pairA, int status)
            {
                this.members = members;
                this.scope = scope;
                this.secondsLeft = secondsLeft;
                this.absent = absent;
                this.host = host;
                this.pairA = pairA;
                this.status = status;
            }

            /// <summary>
            /// The member array is compared by reference, not by contents. A new array from
            /// MemberActors with the same members still counts as a change.
            /// </summary>
            public bool Equals(CardKey other)
            {
                return members == other.members && scope == other.scope && secondsLeft == other.secondsLeft &&
                       absent == other.absent && host == other.host && pairA == other.pairA && status == other.status;
            }

            public override bool Equals(object obj)
            {
                return obj is CardKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                // Mixes only three of the fields. Keys that are equal still hash alike, since
                // Equals compares those three as well.
                return secondsLeft ^ (int)absent ^ (int)scope;
            }
        }
    }
}
