using System;
using System.Globalization;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Patches;
using SharePermissions.Players;
using SharePermissions.Voice;
using ModStyle = SharePermissions.UI.Kit.ModStyle;

namespace SharePermissions.UI
{
    /// <summary>
    /// The Members tab: ONE page, everyone's role on it at once.
    /// </summary>
    internal sealed class MembersPanelController
    {
        private const int MaxRows = 20;
        private const int MaxRemovalLines = 5;
        private const float HeadScale = 0.16f;
        private const float HeadNameShift = 18f;
        private const float HeadLeftOfText = 10f;

        private static EscRowHeads.State[] NewRowHeads()
        {
            var heads = new EscRowHeads.State[MaxRows];
            for (var i = 0; i < heads.Length; i++)
                heads[i] = new EscRowHeads.State(
                    HeadScale, HeadNameShift, HeadLeftOfText, "SP Members Head");
            return heads;
        }

        private readonly UI.Kit.KitPopupPage page;
        private readonly UI.Kit.KitButton[] rows = new UI.Kit.KitButton[MaxRows];
        private readonly UI.Kit.KitScrollRow[] rowElems = new UI.Kit.KitScrollRow[MaxRows];
        private readonly int[] rowActors = new int[MaxRows];

        private readonly string[] rowCaptionBase = new string[MaxRows];   // caption minus the talk dot
        private readonly bool[] rowTalking = new bool[MaxRows];
        private readonly float[] rowTalkHoldUntil = new float[MaxRows];

        private readonly EscRowHeads.State[] rowHeads = NewRowHeads();

        private readonly PlayerAvatar[] rowAvatars = new PlayerAvatar[MaxRows];

        private UI.Kit.KitLabel footer;
        private UI.Kit.KitScrollRow footerElem;
        private UI.Kit.KitLabel overflow;                                 // "players not shown" note, beyond the rows
        private UI.Kit.KitScrollRow overflowElem;
        private int overflowHidden;                                       // what that note was last filled with
        private bool tabVisible = true;                                    // host flipped to the Tokens tab
        private bool suspended;                                            // a sub-page is open above this one
        private Action manageWatch;                                        // notices when the sub-page's target leaves mid-open

        internal MembersPanelController(UI.Kit.KitPopupPage page)
        {
            this.page = page;
            for (var i = 0; i < MaxRows; i++) rowActors[i] = -1;
        }

        internal void Build()
        {
            for (var i = 0; i < MaxRows; i++)
            {
                var slot = i;
                page.AddElementToScrollView(sv =>
                {
                    rows[slot] = UI.Kit.MenuKit.CreateREPOButton("", () => OnRowClick(slot), sv);
                    rows[slot].labelTMP.richText = true;
                    rows[slot].labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(rows[slot], new Vector2(250f, 24f));
                    return rows[slot].rectTransform;
                }, 0f, 2f);
                rowElems[slot] = rows[slot] != null
                    ? rows[slot].GetComponent<UI.Kit.KitScrollRow>() : null;
            }

            page.AddElementToScrollView(sv =>
            {
                // Hidden until a refresh finds more players than there are rows.
                overflow = UI.Kit.MenuKit.CreateREPOLabel("", sv);
                overflow.labelTMP.richText = true;
                overflow.labelTMP.fontSize = 14f;
                return overflow.rectTransform;
            }, 0f, 2f);
            overflowElem = overflow != null ? overflow.GetComponent<UI.Kit.KitScrollRow>() : null;

            page.AddElementToScrollView(sv =>
            {
                // Everyone's page: the footer tells non-host clients where managing lives.
                var idleHint = SemiFunc.IsMasterClient()
                    ? Loc.T("Click a player to manage")
                    : Loc.T("Click a player for notes - the host manages roles");
                var text = $"<color=#6f7d88>{idleHint}</color>";
                footer = UI.Kit.MenuKit.CreateREPOLabel(text, sv);
                footer.labelTMP.richText = true;
                footer.labelTMP.fontSize = 14f;
                MenuUiHelpers.SizeWrappedLabel(footer, text, 250f);
                return footer.rectTransform;
            }, 4f, 0f);
            footerElem = footer != null ? footer.GetComponent<UI.Kit.KitScrollRow>() : null;

            Refresh();
        }

        /// <summary>
        /// Hide or show the Members tab's content. Re-showing rebuilds the rows from the live room,
        /// so on reopen a player who stepped away is gone and a newcomer has a row.
        /// </summary>
        internal void SetTabVisible(bool visible)
        {
            tabVisible = visible;
            if (visible) { Refresh(); return; }
            for (var i = 0; i < MaxRows; i++)
                if (rowElems[i] != null) rowElems[i].visibility = false;
            if (overflowElem != null) overflowElem.visibility = false;
            if (footerElem != null) footerElem.visibility = false;
        }

        internal void Refresh()
        {
            // A refresh while a sub-page is open or the Tokens tab is showing would flip row
            // visibility under that page; the close callbacks and SetTabVisible(true) refresh
            // afterwards instead.
            if (page == null || suspended || !tabVisible) return;

            var players = PhotonNetwork.PlayerList ?? Array.Empty<Player>();
            // A player still loading whose name shows no glyph yet is left out; the local
            // player and everyone past loading always get a row.
            players = Array.FindAll(players, p =>
                p.IsLocal ||
                MemberPresence.StateOf(p.ActorNumber) != MemberPresenceState.Loading ||
                MenuUiHelpers.HasVisibleGlyph(p.NickName));

            // Rows show only the first MaxRows players in PlayerList order; e.g. 23 players gives
            // hidden = 3, and 12 players gives 0, never a negative count.
            var hidden = Math.Max(0, players.Length - MaxRows);
            // overflowHidden starts at 0, so nothing is logged or relabelled until the count first
            // rises above zero, and again only when it changes.
            if (hidden != overflowHidden)
            {
                // Log transitions only: Refresh runs far too often to log every call.
                if (hidden > 0)
                    Plugin.Logger.LogWarning(
                        $"Members panel: {players.Length} players exceeds {MaxRows} rows; " +
                        $"showing first {MaxRows}, {hidden} not shown");
                else
                    Plugin.Logger.LogInfo(
                        $"Members panel: all {players.Length} players fit in {MaxRows} rows again");
                if (overflow != null)
                {
                    // CreateREPOLabel sizes the text to one line up front, so refilling is not
                    // enough: the label needs re-wrapping once it carries a number.
                    var text = $"<color=#6f7d88>{Loc.T("More players not shown: {0}", hidden)}</color>";
                    overflow.labelTMP.text = text;
                    MenuUiHelpers.SizeWrappedLabel(overflow, text, 250f);
                }
                overflowHidden = hidden;
            }

            for (var i = 0; i < MaxRows; i++)
            {
                var used = i < players.Length;
                if (rowElems[i] != null) rowElems[i].visibility = used;
                if (!used)
                {
                    // A freed slot must drop its head too: the next occupant may sort
                    // into this slot, and a leftover one would sit over the wrong name.
                    if (rowActors[i] >= 0) EscRowHeads.Drop(rowHeads[i]);
                    rowAvatars[i] = null;
                    rowActors[i] = -1;
                    rowCaptionBase[i] = "";
                    // Clear talking too: otherwise the next occupant opens with the dot
                    // still showing until its own hold timer ran out.
                    rowTalking[i] = false;
                    rowTalkHoldUntil[i] = 0f;
                    continue;
                }
                var p = players[i];
                // Slots are reassigned by list position, not by actor, so a slot can change owner
                // between refreshes; a new owner starts with no talk hold and a head marked for
                // recheck.
                if (rowActors[i] != p.ActorNumber)
                {
                    rowTalking[i] = false;   // a different player has no claim on the old hold
                    rowTalkHoldUntil[i] = 0f;
                    EscRowHeads.Recheck(rowHeads[i]);
                }
                rowActors[i] = p.ActorNumber;
                rowCaptionBase[i] = CaptionBase(p,
                    p.IsLocal ? MemberPresenceState.Present : MemberPresence.StateOf(p.ActorNumber));
                ApplyCaption(i);
            }

            if (overflowElem != null) overflowElem.visibility = hidden > 0;
            if (footerElem != null) footerElem.visibility = true;
        }

        internal void TickTalking()
        {
            if (page == null) return;
            // While a sub-page is open the rows are frozen, but the manage page still needs to
            // notice its target leaving, so only that watcher runs.
            if (suspended) { manageWatch?.Invoke(); return; }  // sub-page open above this tab
            if (!tabVisible) return;                           // host on the Tokens tab
            // Heads keep following even when talk dots are off; only the dot logic below depends
            // on ShowTalkDots.
            TickHeads();
            if (!ModConfig.ShowTalkDots.Value)
            {
                // Hide it flag and all: otherwise re-enabling shows a stale dot that clears only
                // when a player starts talking again.
                for (var i = 0; i < MaxRows; i++)
                    if (rowTalking[i])
                    {
                        rowTalking[i] = false;
                        rowTalkHoldUntil[i] = 0f;
                        ApplyCaption(i);
                    }
                return;
            }

            var now = Time.unscaledTime;
            var localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            var privateActive = PrivateVoiceChannel.LocalActive;
            for (var i = 0; i < MaxRows; i++)
            {
                var actor = rowActors[i];
                // Skips empty slots (-1) and the local player's row, whose talking flag therefore
                // stays false.
                if (actor < 0 || actor == localActor) continue;
                // The local player's own row never blinks.
                // With a private channel active, a member of it is heard through the private
                // speakers, so their level is read there.
                var level = privateActive && PrivateVoiceChannel.IsMemberActor(actor)
                    ? PrivateSpeakers.AmplitudeFor(actor)
                    : VoiceChatPatch.AmplitudeFor(actor);
                // Any level above the threshold extends the hold to 0.18 s past now, so short gaps
                // between syllables keep the dot lit instead of flickering.
                if (level > 0.005f)
                    rowTalkHoldUntil[i] = now + 0.18f;
                var shouldTalk = now < rowTalkHoldUntil[i];
                // The caption is rewritten only when the talking state flips, not on every tick.
                if (shouldTalk != rowTalking[i])
                {
                    rowTalking[i] = shouldTalk;
                    ApplyCaption(i);
                }
            }
        }

        // Keeps each row's head model in step with the member it shows.
        private void TickHeads()
        {
            for (var i = 0; i < MaxRows; i++)
            {
                var actor = rowActors[i];
                var label = rows[i] != null ? rows[i].labelTMP : null;
                if (actor < 0 || label == null) continue;

                var head = rowHeads[i];
                // The avatar and look are resolved only when EscRowHeads says the head is due;
                // between those checks the cached rowAvatars entry is reused for Follow.
                if (EscRowHeads.Due(head))
                {
                    var avatar = PlayerRegistry.Instance.AvatarForActor(actor);
                    rowAvatars[i] = avatar;
                    HeadLook look;
                    Color dot, jaw;
                    if (avatar != null)
                    {
                        look = ModConfig.ShowLobbyHeads.Value
                            ? HeadStyles.ResolveLookForAvatar(avatar) : HeadLook.Stock;
                        EscRowHeads.HeadColors(avatar, out dot, out jaw);
                    }
                    else
                    {
                        // No avatar yet: resolve the look from the member's Steam ID and role.
                        var row = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
                        look = ModConfig.ShowLobbyHeads.Value && row != null
                            ? HeadStyles.ResolveLook(
                                PlayerRegistry.Instance.Resolve(actor),
                                RoleResolver.ResolveByPlayer(row), actor)
                            : HeadLook.Stock;
                        // Without an avatar there are no colors to read, so use the neutral ones.
                        dot = EscRowHeads.Neutral;
                        jaw = EscRowHeads.NeutralJaw;
                    }
                    EscRowHeads.Show(head, label, look, dot, jaw);
                }

                var movedUnder = rowAvatars[i];
                EscRowHeads.Follow(head, label,
                    movedUnder != null ? movedUnder : null);
            }
        }

        private void ApplyCaption(int r)
        {
            if (rows[r] == null) return;
            // The dot is appended to rowCaptionBase rather than the current label text, so
            // toggling it never stacks dots.
            rows[r].labelTMP.text = rowTalking[r]
                ? rowCaptionBase[r] + "  <color=#d9e8a8>●</color>"
                : rowCaptionBase[r];
        }

        private void OnRowClick(int slot)
        {
            // slot comes from the closure captured in Build, so it is always within range; the
            // check only protects against misuse.
            if (slot < 0 || slot >= MaxRows) return;
            var actor = rowActors[slot];
            if (actor < 0) return;
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
            // rowActors can be stale between refreshes, so the player is looked up live and a
            // click on someone who left does nothing.
            if (player == null) return;   // they left since the last refresh

            if (player.IsLocal)
            {
                // Your own row has nothing to manage: it opens your notes page.
                if (ModerationActions.LocalCanModerate) OpenNotesOnly(player);
                return;
            }

            // Only the master client reaches the manage page; other clients get notes only, and
            // only while LocalCanModerate.
            if (SemiFunc.IsMasterClient())
                OpenActions(player);      // manage + note on anyone, protected or not
            else if (ModerationActions.LocalCanModerate)
                OpenNotesOnly(player);    // members get a notes page too, not a dead click
        }

        // The host's manage page: one player's mod status, kick / ban / demote from one place.
        private void OpenActions(Player player)
        {
            if (MenuUiHelpers.IsOpenPending) return;
            var role = RoleResolver.ResolveByPlayer(player);
            // The host row never opens a manage page, even for the host clicking it.
            if (role == ModRole.Host) return;   // the host is nobody else's to touch, same as anywhere
            var name = RowName(player);
            var steamId = PlayerRegistry.Instance.Resolve(player.ActorNumber) ?? "";
            var actor = player.ActorNumber;
            var presence = MemberPresence.StateOf(actor);
            // Unknown counts as not yet arrived only while the member is still loading or a ghost;
            // a present member with Unknown role falls through to the "requires the mod" text.
            var roleUnknown = role == ModRole.Unknown && presence != MemberPresenceState.Present;

            // Set before the page is created so a Refresh from anywhere in between leaves the rows
            // alone; both the back callback and CloseSub clear it again.
            suspended = true;
            var sub = MenuUiHelpers.CreatePage(Loc.T("Manage Member"),
                () => { suspended = false; manageWatch = null; Refresh(); });

            void CloseSub()
            {
                MenuUiHelpers.ClosePage(sub, null);
                suspended = false;
                manageWatch = null;
                Refresh();
            }

            var idLine = string.IsNullOrEmpty(steamId) ? "" : $"  <color=#6f7d88>{steamId}</color>";
            var targetLeft = false;
            UI.Kit.KitLabel identity = null;
            // Local functions read targetLeft and protection live, so RefreshIdentity can rebuild
            // the text after the page is open.
            string RoleIndicator() => roleUnknown
                ? $"<color={ModStyle.RoleHex(role)}>●</color> " + (presence == MemberPresenceState.Ghost
                    ? "<color=#ffaa00>" + Loc.T("ghost") + "</color>"
                    : "<color=#8aa0b0>" + Loc.T("loading") + "</color>")
                : $"<color={ModStyle.RoleHex(role)}>● {ModStyle.RoleLabel(role)}</color>";
            string Identity() =>
                $"<size=115%>{name}</size>\n<size=75%>{RoleIndicator()}"
                + $"{(ProtectedPlayers.IsProtectedActor(actor) ? " <color=#6f7d88>" + Loc.T("· protected") + "</color>" : "")}"
                + $"{idLine}"
                + $"{(targetLeft ? "\n<color=#6f7d88>" + Loc.T("That player has already left the room") + "</color>" : "")}</size>";
            string identityText = Identity();
            sub.AddElementToScrollView(parent =>
            {
                identity = UI.Kit.MenuKit.CreateREPOLabel(identityText, parent);
                identity.labelTMP.richText = true;
                identity.labelTMP.fontSize = 14f;
                MenuUiHelpers.SizeWrappedLabel(identity, identityText, 250f);
                return identity.rectTransform;
            }, 0f, 6f);

            void RefreshIdentity()
            {
                if (identity == null) return;
                var text = Identity();
                identity.labelTMP.text = text;
                MenuUiHelpers.SizeWrappedLabel(identity, text, 250f);
                if (sub != null && sub.scrollView != null) sub.scrollView.UpdateElements();
            }

            // Left the room: say so on the page.
            manageWatch = () =>
            {
                // Fires once: after targetLeft is set, later ticks return at once, and a player
                // still in the room changes nothing.
                if (targetLeft || PhotonNetwork.CurrentRoom?.GetPlayer(actor, false) != null) return;
                targetLeft = true;
                RefreshIdentity();
            };

            // Notes sit at the foot of this page. A jump button scrolls down to them.
            UI.Kit.KitScrollRow notesRow = null;
            if (!string.IsNullOrEmpty(steamId))
                MenuUiHelpers.AddScrollViewButton(sub,
                    $"<color=#66b2ff>{Loc.T("Go to notes ({0})", NotesStore.CountFor(steamId))}</color>",
                    () =>
                    {
                        // notesRow is assigned near the end of this method, after the button is
                        // built; the click runs later, when it is set.
                        if (notesRow != null && sub != null && sub.scrollView != null)
                            sub.scrollView.ScrollToRow(notesRow);
                    },
                    b => b.labelTMP.richText = true);

            if (role == ModRole.Moderator)
            {
                MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Revoke moderator access"), () =>
                {
                    CloseSub();
                    Confirm(Loc.T("Revoke access"),
                        Loc.T("Take moderator access back from {0}?\nIt stops working immediately, rejoins included.", name),
                        () => ModerationActions.DemoteModerator(actor, steamId));
                });

                // The grant token is read once at open; the switches re-read it through the actor
                // on use, but the length change keeps this captured token.
                var grantToken = AuthorizedActors.TokenFor(actor);
                // A moderator without a live token gets no permission switches or length button,
                // only this note.
                if (string.IsNullOrEmpty(grantToken))
                {
                    MenuUiHelpers.AddLabel(sub,
                        $"<size=75%><color=#6f7d88>{Loc.T("No live grant on this actor yet - waiting for their token to re-present")}</color></size>");
                }
                else
                {
                    MenuUiHelpers.AddLabel(sub,
                        $"<size=75%><color=#6f7d88>{Loc.T("What {0} may do", name)}\n{TokensPanelController.AccessLengthText(grantToken)}</color></size>");
                    MenuUiHelpers.AddPermissionSwitches(sub,
                        PromotedTokenStore.CapsFor(grantToken),
                        () => PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(actor)),
                        caps => ModerationActions.SetModeratorCaps(actor, steamId, caps));
                    MenuUiHelpers.AddScrollViewButton(sub,
                        Loc.T("Change how long"),
                        () =>
                        {
                            // Remember where the page was scrolled so it reopens at the same spot.
                            var scroll = sub.scrollView;
                            var offset = scroll != null ? scroll.scrollOffset : 0f;
                            var atEnd = scroll == null || scroll.atEnd;
                            CloseSub();
                            ModerationActions.ChooseAccessLength(
                                Loc.T("How long should {0} keep moderator access?\nCounted from now.", name),
                                hours =>
                                {
                                    // The chooser runs later; if host has passed to someone else
                                    // meanwhile, nothing is changed and the page is not reopened.
                                    if (!SemiFunc.IsMasterClient()) return;
                                    if (ModerationActions.SetGrantLength(grantToken, hours))
                                        NotificationCenter.EnqueueReply(
                                            Loc.T("Changed how long {0} keeps access", name),
                                            ModStyle.SevInfo);
                                    // Reopens only when the target is still in the room, at the
                                    // saved scroll spot.
                                    MenuUiHelpers.OpenAgainAt(offset, atEnd,
                                        () => { var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false); if (p != null) OpenActions(p); });
                                });
                        });
                }
            }
            // A mod user with a Steam ID can be promoted. Anyone else has no way to become one.
            else if (role == ModRole.ModUser && !string.IsNullOrEmpty(steamId))
            {
                MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Promote to moderator"), () =>
                {
                    CloseSub();
                    // Checked at click time, not at page open, so the warning reflects the claim
                    // as it stands when promoting.
                    var unproven = ModerationActions.IsUnprovenClaim(actor, steamId);
                    // Say what the grant lasts before it exists.
                    ModerationActions.ChooseAccessLength(
                        unproven
                            ? $"<color=#ff8d00>{Loc.T("{0} claims a Steam ID with a saved moderator grant, but has not proved it. It may be someone else.\nPromote anyway? The saved grant is kept.", name)}</color>"
                            : Loc.T("Grant moderator access to {0}?", name),
                        hours => ModerationActions.PromoteModerator(actor, steamId, unproven, hours));
                });

                // An inherited grant keeps its own limits on promote - the saved entry is reused -
                // so say so instead of implying the fresh default applies.
                if (PromotedTokenStore.Entries().Exists(t => t.SteamId == steamId))
                    MenuUiHelpers.AddLabel(sub,
                        $"<size=75%><color=#6f7d88>{Loc.T("Has a saved moderator grant - Promote keeps its permissions")}</color></size>");
            }
            else if (roleUnknown)
            {
                // Don't claim anything about someone whose role hasn't arrived yet.
                MenuUiHelpers.AddLabel(sub,
                    $"<size=75%><color=#6f7d88>{Loc.T("Their role shows once they finish loading - reopen this page then")}</color></size>");
            }
            else
                MenuUiHelpers.AddLabel(sub,
                    $"<size=75%><color=#6f7d88>{Loc.T("Promote requires the mod installed")}</color></size>");

            // Name colour actions are offered only to players without a signature colour for their
            // Steam ID.
            if (!string.IsNullOrEmpty(steamId)
                && NameColorsCore.SignatureHexFor(steamId) == null)
                BuildNameColorActions(sub, CloseSub, name, steamId, role, actor);

            // The same for heads: pick what everyone sees on this player's avatar.
            if (!string.IsNullOrEmpty(steamId)
                && HeadStylesCore.SignatureFor(steamId) == null)
                BuildLobbyHeadActions(sub, CloseSub, name, steamId, role, actor);

            // Moderators are never offered protection, and without a Steam ID there is nothing to
            // store it under.
            if (role != ModRole.Moderator && !string.IsNullOrEmpty(steamId))
            {
                // "Full" is about saving a new name: a protected player already on the list can
                // always be taken off it, the way any entry can be removed from a full list.
                if (!ProtectedPlayers.Contains(steamId)
                    && ProtectedPlayers.ConfiguredCount >= 64)
                    MenuUiHelpers.AddLabel(sub,
                        $"<size=75%><color=#6f7d88>" +
                        Loc.T("Protection list is full ({0})", 64) +
                        $"</color></size>");
                else
                {
                    // Same name the Kicked history line would record: stamped at flip time so
                    // the audit trail shows it landing, without a profile read on every open.
                    var auditName = MenuUiHelpers.SanitizePlayerName(
                        player.NickName, $"Unknown_{actor}");
                    MenuUiHelpers.AddScrollViewToggle(sub, Loc.T("Protect from moderators"),
                        ProtectedPlayers.Contains(steamId), on =>
                        {
                            // A false result with on set and the player still absent means the
                            // list filled meanwhile; a false result otherwise changes nothing and
                            // sends no notice.
                            if (ProtectedPlayers.SetProtected(steamId, on))
                            {
                                // Both directions audited: a removal grants no kicks at all, but
                                // it still changes what kick access a moderator's cap can touch.
                                if (on) AuditEvents.KickProtectionGranted(auditName, steamId);
                                else AuditEvents.KickProtectionRemoved(auditName, steamId);
                                // The history outlives the player: once a clean exit drops them
                                // from the room, this remembers the name the kick button needs.
                                if (on) ProtectedNames.Record(steamId,
                                    MenuUiHelpers.SanitizePlayerName(player.NickName, ""));
                            }
                            else if (on && !ProtectedPlayers.Contains(steamId))
                                NotificationCenter.EnqueueReply(
                                    Loc.T("Protection list is full ({0})",
                                          64),
                                    ModStyle.SevInfo);
                            // Runs on every toggle so the "protected" mark follows the stored
                            // state, whether or not the set succeeded.
                            RefreshIdentity();
                        });
                }
            }

            // AddKickBanButton decides itself whether to show the button.
            AddKickBanButton(sub, CloseSub, player);

            // Their notes go at the foot of the page: what has happened to them before reads
            // last.
            BuildRemovedBeforeSection(sub, steamId);
            // The reopen callback is only used when the target is still in the room; it rebuilds
            // the whole manage page.
            notesRow = NotesSection.Build(sub, CloseSub, name, steamId,
                () => { var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false); if (p != null) OpenActions(p); });

            MenuUiHelpers.OpenPage(sub);
        }

        private static void AddKickBanButton(UI.Kit.KitPopupPage sub, Action closeSub,
                                             Player player)
        {
            if (player == null || !ModerationActions.ShouldShowKickForMember(player)) return;
            var actor = player.ActorNumber;
            var name = RowName(player);
            // Check the target against the CURRENT Photon player at button click time,
            // never the captured open-time `player`.
            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Kick or ban"), () =>
            {
                var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
                // A player who has left (p == null) still goes through to HandleMemberKick with
                // the actor number; only a present player who can no longer be kicked is stopped.
                if (p != null && !ModerationActions.ShouldShowKickForMember(p))
                {
                    NotificationCenter.EnqueueReply(
                        Loc.T("You can no longer kick or ban {0}", name), ModStyle.SevInfo);
                    return;
                }
                // The page is closed before the kick flow starts, so its own popups are not opened
                // under this sub-page.
                closeSub();
                ModerationActions.HandleMemberKick(actor);
            });
        }

        /// <summary>
        /// A member's row opens notes-only: they can see the log, not moderate.
        /// The host's own notes panel stays in the Management popup home; this page is for the
        /// rest of the room, who otherwise had no way to reach their own entry.
        /// </summary>
        private void OpenNotesOnly(Player player)
        {
            // One sub-page at a time: a second click while one is opening is ignored.
            if (MenuUiHelpers.IsOpenPending) return;   // one sub-page at a time
            OpenNotesPage(RowName(player),
                PlayerRegistry.Instance.Resolve(player.ActorNumber) ?? "", player.ActorNumber);
        }

        /// <summary>
        /// Shared between the host's row management and a member's notes-only row. Suspends the
        /// parent page and refreshes it on back.
        /// </summary>
        private void OpenNotesPage(string name, string steamId, int actor)
        {
            suspended = true;
            var sub = MenuUiHelpers.CreatePage(Loc.T("Player Notes"),
                () => { suspended = false; Refresh(); });

            void CloseSub()
            {
                MenuUiHelpers.ClosePage(sub, null);
                suspended = false;
                Refresh();
            }

            var idLine = string.IsNullOrEmpty(steamId) ? "" : $"\n<size=75%><color=#6f7d88>{steamId}</color></size>";
            MenuUiHelpers.AddLabel(sub, $"<size=115%>{name}</size>{idLine}");
            // Actor numbers are positive in Photon, so 0 or less means no live player and no kick
            // button.
            AddKickBanButton(sub, CloseSub,
                actor > 0 ? PhotonNetwork.CurrentRoom?.GetPlayer(actor, false) : null);
            BuildRemovedBeforeSection(sub, steamId);
            NotesSection.Build(sub, CloseSub, name, steamId,
                () => OpenNotesPage(name, steamId, actor));
            MenuUiHelpers.OpenPage(sub);
        }

        /// <summary>"Removed before": the newest few removals of this Steam ID from the
        /// history on this computer, each with its kind, date, who acted and the reason.
        /// Adds nothing when there is no Steam ID or no removal.
        /// </summary>
        internal static void BuildRemovedBeforeSection(UI.Kit.KitPopupPage sub, string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            var facts = HistoryIndex.RemovalsOf(steamId);
            if (facts.Count == 0) return;

            MenuUiHelpers.AddLabel(sub, $"<size=115%>{Loc.T("Removed before")}</size>");
            var shown = 0;
            // Walks from the end of the list, so the newest removals are shown first if RemovalsOf
            // lists oldest first; at most MaxRemovalLines lines. With 8 removals, 5 are shown and
            // "+3 more" is added.
            for (var i = facts.Count - 1; i >= 0 && shown < MaxRemovalLines; i--, shown++)
                MenuUiHelpers.AddLabel(sub,
                    $"<size=75%><color=#cdd2d8>{RemovalLine(facts[i])}</color></size>");

            var more = facts.Count - shown;
            var footer = Loc.T("From the History on this computer.");
            if (more > 0)
                footer = $"{(more == 1 ? Loc.T("+1 more") : Loc.T("+{0} more", more))}  {footer}";
            MenuUiHelpers.AddLabel(sub, $"<size=75%><color=#6f7d88>{footer}</color></size>");
        }

        private static string RemovalLine(RemovalFact fact)
        {
            // Invariant culture keeps the date as yyyy-MM-dd whatever the machine locale.
            var date = fact.When.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var what = fact.Kind switch
            {
                RemovalKind.Kick => Loc.T("Kicked"),
                RemovalKind.Ban => Loc.T("Banned"),
                RemovalKind.PersistentBan => Loc.T("Banned (persistent)"),
                _ => Loc.T("Auto-kicked (flood)"),   // out-joining protection, never a ban
            };
            var line = $"{date} · {what}";
            // Flood kicks carry no actor or reason, so the line stops at the date and kind.
            if (fact.Kind == RemovalKind.FloodKick) return line;   // runtime, nobody acted
            var by = MenuUiHelpers.SanitizePlayerName(fact.ActorName, "");
            // The host wins over a recorded actor name; an empty sanitised name leaves the "by"
            // part out.
            var who = fact.ByHost ? Loc.T("by Host") : by.Length > 0 ? Loc.T("by {0}", by) : "";
            if (who.Length > 0) line += $" · {who}";
            var reason = ReasonLabels.Label(fact.ReasonCode);
            // A null label means no reason part is added.
            if (reason != null) line += $" · {reason}";
            return line;
        }

        private void BuildNameColorActions(UI.Kit.KitPopupPage sub, Action closeSub,
                                           string name, string steamId, ModRole role, int actor)
        {
            // The picker only adjusts: if this player has no color yet, start from the one they wear now.
            var seed = NameColors.Resolve(steamId, role, actor) ?? Color.white;

            // Checked at open and again after picking, since the list can fill while the picker is
            // open.
            if (NameColors.OverrideListFull(steamId))
            {
                MenuUiHelpers.AddLabel(sub, $"<size=75%><color=#6f7d88>" +
                    Loc.T("Name color list is full ({0})", 64) +
                    $"</color></size>");
                return;
            }

            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Set name color"), () =>
            {
                closeSub();
                ColorPickerPage.Open(
                    Loc.T("{0}'s name color", name),
                    Loc.T("Color for {0} only. Overrides the host and moderator colors for them.", name),
                    seed,
                    picked =>
                    {
                        // Broadcast only when the stored override actually changed.
                        if (NameColors.SetOverride(steamId, picked))
                            NameColorSync.Broadcast();
                        else if (NameColors.OverrideListFull(steamId))
                            NotificationCenter.EnqueueReply(
                                Loc.T("Name color list is full ({0})", 64),
                                ModStyle.SevInfo);
                    },
                    NameColors.GetOverride(steamId).HasValue ? Loc.T("Clear name color") : null,
                    NameColors.GetOverride(steamId).HasValue ? () =>
                    {
                        if (NameColors.SetOverride(steamId, null))
                            NameColorSync.Broadcast();
                    } : null
                );
            });
        }

        /// <summary>Host picks another member's lobby head.</summary>
        private void BuildLobbyHeadActions(UI.Kit.KitPopupPage sub, Action closeSub,
                                           string name, string steamId, ModRole role, int actor)
        {
            var hasOverride = HeadStyles.GetOverride(steamId) != null;

            // A moderator may have picked their own head; show which one.
            var own = role == ModRole.Moderator ? HeadStyles.OwnPickFor(actor) : null;
            if (own != null)
                MenuUiHelpers.AddLabel(sub,
                    $"<size=75%><color=#6f7d88>{Loc.T("Their own head")}</color>  <color=#e6eaee>{HeadPickerPage.DisplayName(own)}</color></size>");

            // The same for anyone's own built head, minus the pieces their role head already
            // shows. Masters with builds off stay stock.
            var built = SemiFunc.IsMasterClient() && !ModConfig.PlayersBuildHeads.Value
                ? HeadLook.Stock
                : AvatarSlotsCore.WithoutRoleLookAlikes(HeadStyles.BuiltFor(actor),
                    HeadStyles.ToHeadRole(role),
                    HeadStyles.HostHead, HeadStyles.ModeratorHead);
            if (!built.IsStock)
                MenuUiHelpers.AddLabel(sub,
                    $"<size=75%><color=#6f7d88>{Loc.T("Their built head")}</color>  <color=#e6eaee>{MyHeadPage.PieceNames(built)}</color></size>");

            // With a build and no override, the picker starts empty and warns that picking
            // replaces the build.
            var beatsBuilt = !built.IsStock && !hasOverride;
            // Otherwise the seed is the head they resolve to now, or "default" when nothing
            // resolves.
            var seed = beatsBuilt ? "" : HeadStyles.Resolve(steamId, role, actor) ?? "default";

            if (HeadStyles.OverrideListFull(steamId))
            {
                MenuUiHelpers.AddLabel(sub, $"<size=75%><color=#6f7d88>" +
                    Loc.T("Lobby head list is full ({0})", 64) +
                    $"</color></size>");
                return;
            }

            var description = Loc.T("Head for {0} only. Overrides the host and moderator heads for them.", name);
            if (beatsBuilt)
                // Said on the picker page too, so the user knows the pick replaces their build.
                description += " " + Loc.T("It also replaces the head they built.");

            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Set lobby head"), () =>
            {
                closeSub();
                HeadPickerPage.Open(
                    Loc.T("{0}'s lobby head", name),
                    description,
                    seed,
                    picked =>
                    {
                        if (HeadStyles.SetOverride(steamId, picked))
                            HeadStyleSync.Broadcast();
                        else if (HeadStyles.OverrideListFull(steamId))
                            NotificationCenter.EnqueueReply(
                                Loc.T("Lobby head list is full ({0})", 64),
                                ModStyle.SevInfo);
                    },
                    hasOverride ? Loc.T("Clear lobby head") : null,
                    hasOverride ? () =>
                    {
                        if (HeadStyles.SetOverride(steamId, null))
                            HeadStyleSync.Broadcast();
                    } : null);
            });
        }

        private static readonly Color ConfirmHeaderColor = ModStyle.ConfirmDanger;

        /// <summary>Destructive-action confirmation: "No" simply closes the popup, changing nothing.</summary>
        private static void Confirm(string verb, string message, Action onConfirm,
                                    Color? header = null, Action onNo = null)
            => MenuUiHelpers.ShowTwoOptionPopup(verb, header ?? ConfirmHeaderColor,
                message, onConfirm, onNo, Loc.T("Yes"), Loc.T("No"));

        private static string RowName(Player player)
        {
            var fallback = Loc.T("Player_{0}", player.ActorNumber);
            // A name that EXISTS but shows no glyph falls back the same as a missing one.
            if (!MenuUiHelpers.HasVisibleGlyph(MenuUiHelpers.StripRichText(player.NickName)))
                return fallback;
            // Display form only; comparison/lookup call sites keep raw names.
            return MenuUiHelpers.SanitizePlayerName(player.NickName, fallback);
        }

        private static string CaptionBase(Player player, MemberPresenceState presence)
        {
            var role = RoleResolver.ResolveByPlayer(player);
            var roleHex = ModStyle.RoleHex(role);
            var name = RowName(player);
            // The fitted name is only for the row caption; the manage and notes pages use the
            // unfitted RowName.
            name = CaptionWidth.FitRowName(name);
            if (player.IsLocal) name += " <color=#9aa4ad>" + Loc.T("(you)") + "</color>";
            var steamId = PlayerRegistry.Instance.Resolve(player.ActorNumber);
            // A note exists even while you cannot see who wrote it: the count is all there is to show.
            var notes = string.IsNullOrEmpty(steamId) ? 0 : NotesStore.CountFor(steamId);
            if (notes > 0)
                // Colored by what is written: a suspension or blocked-exit line makes the tag
                // the warning, so someone arriving new sees it before opening the page
                name += $" <size=75%><color={NoteTagStyle.Hex(NoteTagsCore.MostSerious(NotesStore.For(steamId)))}>({notes})</color></size>";
            var present = presence == MemberPresenceState.Present;
            var tag = presence == MemberPresenceState.Loading ? "<color=#8aa0b0>" + Loc.T("loading") + "</color>"
                : presence == MemberPresenceState.Ghost ? "<color=#ffaa00>" + Loc.T("ghost") + "</color>"
                : role == ModRole.Unknown ? "" : $"<color={roleHex}>{ModStyle.RoleLabel(role)}</color>";
            // Call out who moderators cannot kick, while the local client can moderate at all.
            var protectedRow = present && role != ModRole.Moderator
                && ModerationActions.LocalCanModerate
                && ProtectedActors.Contains(player.ActorNumber);
            if (protectedRow)
            {
                var flag = Loc.T("· protected");
                // With no role or presence tag before it, the leading "· " is trimmed so the flag
                // does not start with a separator.
                if (tag.Length == 0) flag = flag.TrimStart('·', ' ');
                tag += " <color=#6f7d88>" + flag + "</color>";
            }
            // Version tag: a present member running a build other than this one shows it.
            else if (present && ModUsers.Instance.VersionOf(steamId) is { } ver
                && ver != "2.36.1")
                tag += " <color=#6f7d88>v" + ver + "</color>";
            tag = tag.TrimStart();
            // An empty tag drops the small-size tail entirely, leaving only the dot and name.
            return tag.Length > 0 ? $"<color={roleHex}>●</color> {name}  <size=75%>{tag}</size>" : $"<color={roleHex}>●</color> {name}";
        }
    }
}
