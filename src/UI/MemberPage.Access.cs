/*
 * Builds the rows of the History, Access and Looks tabs and the handlers their buttons call. Each
 * Build method appends labels and buttons to the shared scroll view in `sub`, and the page's Build
 * records which rows each tab added. Access state is carried in fields: `grantToken` and
 * `awayGrant` are set while building and read later by PickPermission, PaintGrid and the
 * change-length and revoke handlers, so the grid and the buttons act on the grant that was shown.
 * Most handlers take BackHere before CloseSub, so the page can reopen at the same scroll place
 * once the popup is done. Host-only actions check SemiFunc.IsMasterClient again inside their
 * callbacks, because those callbacks run later, after a popup.
 */
namespace SharePermissions.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using Kit;
using Net;
using Photon.Pun;
using Photon.Realtime;
using Players;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// History, Access and Looks tabs for MemberPage: the remembered record, moderator grant,
// promote, protect, grant editing, and the name color / lobby head editors.
internal sealed partial class MemberPage
{
    // The remembered record: when they were met, sessions, time together, their last lobby, other
    // names, the health when last seen, and a head they built that differs from the one shown.
    private void BuildHistory()
    {
        // Without a Recent record this tab adds no rows. Build still stores an empty row list for
        // it.
        var record = RecentPlayers.Find(steamId);
        if (record == null) return;

        // The header joins four facts with middle dots: the first-met date, the session count, the
        // time spent together and the hosted count. The whole line is then shrunk to 75% size.
        var header = Loc.T("met {0}", RecentText.LocalDate(record.FirstUnix)) + " · "
                   + Loc.T("sessions: {0}", record.Sessions) + " · "
                   + RecentText.TogetherText(record.Minutes) + " · "
                   + Loc.T("hosted you: {0}", record.Hosted);
        MenuUiHelpers.AddLabel(sub, "<size=75%><color=#cdd2d8>" + header + "</color></size>");
        // The empty fallback turns a missing lobby into "", so the line is skipped. Names that
        // look like opaque room names are hidden as well.
        var where = MenuUiHelpers.SanitizePlayerName(record.Lobby, "");
        if (where.Length > 0 && !PlayerNotesCore.LooksLikeOpaqueRoomName(where))
        {
            MenuUiHelpers.AddLabel(sub, Dim(Loc.T("Last lobby: {0}", where)));
        }

        var aliases = new List<string>();
        // The loop starts at index 1, so Names[0] is never listed. An alias is kept only if it
        // still has a visible glyph once its rich text is stripped, so blank names and names made
        // only of tags drop out.
        for (var i = 1; i < record.Names.Count; i++)
        {
            var alias = MenuUiHelpers.SanitizePlayerName(record.Names[i], "");
            if (alias.Length > 0 && MenuUiHelpers.HasVisibleGlyph(MenuUiHelpers.StripRichText(alias))) aliases.Add(alias);
        }

        if (aliases.Count > 0)
            MenuUiHelpers.AddLabel(sub, Dim(Loc.T("Also known as: {0}", string.Join(", ", aliases))));

        // RememberedState returns "" when no health and no death was recorded, and then no line is
        // added.
        var state = RememberedState(record);
        if (state.Length > 0)
            MenuUiHelpers.AddLabel(sub, Dim(state));

        // This runs only when the built head text differs from the stored Look. Even then, a stock
        // or whole drawn head is not listed.
        if (record.BuiltLook != record.Look)
        {
            var built = RecentText.DrawnLook(record.BuiltLook, steamId);
            if (!built.IsStock && !built.IsWhole)
                MenuUiHelpers.AddLabel(sub, "<size=75%><color=#6f7d88>" + Loc.T("Their built head") + "</color>  " +
                                            "<color=#e6eaee>" + MyHeadPage.PieceNames(built, " · ") + "</color></size>");
        }
    }

    // A moderator gets the grant's permissions and actions; a player with the mod can be promoted;
    // an unknown role waits for loading; anyone else needs the mod.
    private void BuildAccess(Player member)
    {
        // The order of checks matters. A moderator gets the grant view. A ModUser with a steam id
        // gets Promote. RoleUnknown is tested only after these, so a player still loading sees a
        // wait line instead of "requires the mod". A ModUser without a steam id falls through to
        // the later checks.
        var role = RoleResolver.ResolveByPlayer(member);
        if (role == ModRole.Moderator)
        {
            BuildModeratorAccess(member);
            return;
        }

        if (role == ModRole.ModUser && steamId.Length > 0)
        {
            BuildPromote();
            return;
        }

        if (RoleUnknown(member, role))
        {
            MenuUiHelpers.AddLabel(sub, Dim(Loc.T("Their role shows once they finish loading")));
            return;
        }

        MenuUiHelpers.AddLabel(sub, Dim(Loc.T("Promote requires the mod installed")));
    }

    private void BuildModeratorAccess(Player member)
    {
        // The token is looked up for the live actor. grantToken is only overwritten when a token
        // exists, and the grid, Change how long and PickPermission all work on that value.
        var token = AuthorizedActors.TokenFor(actor);
        if (string.IsNullOrEmpty(token))
            MenuUiHelpers.AddLabel(sub, Dim(Loc.T("No live grant on this actor yet - waiting for their token to re-present")));
        else
        {
            grantToken = token;

            // What they may do and for how long, on one line when it fits, otherwise on two.
            var what = Loc.T("What {0} may do", name);
            var length = TokensPanelController.AccessLengthText(grantToken);
            // The label is first measured with word wrap off. If the single line is wider than the
            // content it is rebuilt as two lines, with `what` above `length`, and SizeWrappedLabel
            // fits the label to whichever text was chosen.
            sub.AddElementToScrollView(sv =>
            {
                var inline = Dim(what + "  ·  " + length);
                var label = MenuKit.CreateREPOLabel(inline, sv, default);
                label.labelTMP.richText = true;
                label.labelTMP.fontSize = 14f;
                label.labelTMP.enableWordWrapping = false;
                var shown = label.labelTMP.GetPreferredValues(inline).x <= sub.contentWidth
                    ? inline : Dim(what + "\n" + length);
                label.labelTMP.text = shown;
                MenuUiHelpers.SizeWrappedLabel(label, shown, sub.contentWidth);
                return label.rectTransform;
            }, topPadding: 0f, padBottom: 6f);

            BuildPermissionGrid();
        }

        // The row holds at most three buttons: Change how long (only with a live token), either
        // Cancel hand-over or Make host, and Revoke.
        var changeover = new List<RowButton>(3);
        if (!string.IsNullOrEmpty(token))
            changeover.Add(new(Loc.T("Change how long"), PressChangeHowLong));

        // A pending hand-over that can be cancelled takes precedence, so Make host is never
        // offered next to Cancel hand-over.
        var handoverCancel = HandoverButton.CancelShows(actor);
        if (handoverCancel) changeover.Add(new(Loc.T("Cancel hand-over"),
            () => HandoverButton.Cancel(sub, CloseSub, Reopen),
            MenuUiHelpers.MakeCaution));
        else if (HandoverButton.Shows(member))
            changeover.Add(new(Loc.T("Make host"),
                () => HandoverButton.Press(sub, actor, name, CloseSub, Reopen),
                MenuUiHelpers.MakeCaution));

        // Revoke is offered even when no live token is present.
        changeover.Add(new(Loc.T("Revoke moderator access"), PressRevoke, MenuUiHelpers.MakeDanger));

        var row = changeover.ToArray();
        // The buttons sit in a holder 24 units tall, anchored bottom-left and as wide as the
        // content. BuildButtonRow fits their captions into that width.
        sub.AddElementToScrollView(sv =>
        {
            var holder = HeadPreview.NewRect("SP Member Grant Actions", sv);
            holder.anchorMin = holder.anchorMax = Vector2.zero;
            holder.pivot = Vector2.zero;
            holder.sizeDelta = new(sub.contentWidth, 24f);
            BuildButtonRow(holder, Vector2.zero, sub.contentWidth, 24f, row);
            return holder;
        }, topPadding: 4f, padBottom: 2f);

        // The pending hand-over line appears under the row only while Cancel hand-over is offered.
        if (handoverCancel)
        {
            var ask = HandoverButton.PendingLine();
            if (!string.IsNullOrEmpty(ask)) MenuUiHelpers.AddLabel(sub, Dim(ask));
        }
    }

    // The permission chips, and under them one line that explains the chip under the pointer.
    private void BuildPermissionGrid()
    {
        // The permission list is read again on every build. Chip indices, PickPermission and
        // TickGrid all index into this array, so it has to be set before the grid is created.
        permissions = MenuUiHelpers.Permissions();
        sub.AddElementToScrollView(sv =>
        {
            // The grid is created inside the scroll-view callback, and PaintGrid lights the chips
            // at once from the caps held.
            grid = ChipGrid.Create(sv, sub.contentWidth, GridColumns, GridCellHeight, GridFont,
                permissions.Length, PickPermission);
            PaintGrid();
            return grid.rectTransform;
        }, 2f, 2f);

        // The line is sized to the tallest text it can show, so hovering never moves the rows below.
        sub.AddElementToScrollView(sv =>
        {
            var prompt = GridPrompt();
            var label = MenuKit.CreateREPOLabel(prompt, sv, default);
            var tmp = label.labelTMP;
            tmp.richText = true;
            tmp.fontSize = 14f;
            tmp.enableWordWrapping = true;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.alignment = TextAlignmentOptions.TopLeft;
            // The height starts at two dim lines and grows to the tallest explanation or prompt at
            // content width.
            var height = tmp.GetPreferredValues(Dim("A\nA"), sub.contentWidth, 0f).y;
            // Every explanation is measured at content width, and the tallest one sets the height.
            // This keeps the rows below still while the text changes on hover.
            foreach (var (_, _, what) in permissions)
                height = Mathf.Max(height, tmp.GetPreferredValues(GridLine(what), sub.contentWidth, 0f).y);
            height = Mathf.Max(height, tmp.GetPreferredValues(prompt, sub.contentWidth, 0f).y);
            label.rectTransform.sizeDelta = tmp.rectTransform.sizeDelta = new(sub.contentWidth, height);
            gridLine = label;
            // -1 means "nothing hovered", so TickGrid leaves the prompt in place until a chip is
            // pointed at.
            gridHovered = -1;
            return label.rectTransform;
        }, 0f, 6f);
    }

    private ModeratorCaps HeldCaps() => PromotedTokenStore.CapsFor(grantToken);

    private void PaintGrid()
    {
        if (grid == null) return;
        var held = HeldCaps();
        for (var i = 0; i < permissions.Length; i++)
            grid.SetChip(i, permissions[i].Id, true, (held & permissions[i].Caps) != 0);
        grid.Relayout();
    }

    // Toggles one permission: on a stored grant of an absent player, or on a live moderator.
    private void PickPermission(int index)
    {
        // An index outside the permission list is ignored.
        if (index < 0 || index >= permissions.Length) return;
        var cap = permissions[index].Caps;

        // For an absent player the stored grant is edited. If any bit of the chip's mask is held,
        // all its bits are cleared; otherwise they are set. When the store refuses the change, the
        // page is rebuilt rather than repainted, so it shows what the store really holds.
        if (awayGrant)
        {
            var held = PromotedTokenStore.CapsFor(grantToken);
            if (!ModerationActions.SetGrantCaps(grantToken,
                    (held & cap) != 0 ? held & ~cap : held | cap))
            {
                RebuildHere();
                return;
            }

            PaintGrid();
            RefreshOverviewCaps();
            return;
        }

        // For a live moderator the token is looked up fresh for the actor instead of using
        // grantToken, so the toggle starts from that token's current caps. After the call, the
        // grid and the Overview permission line are repainted from the store.
        var live = PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(actor));
        ModerationActions.SetModeratorCaps(actor, steamId,
            ((live & cap) != 0 ? live & ~cap : live | cap));
        PaintGrid();
        RefreshOverviewCaps();
    }

    private static string GridPrompt() => "<size=75%><color=#6f7d88>"
                                          + Loc.T("Point at a permission to see what it covers. Click to turn it on or off.")
                                          + "</color></size>";

    private static string GridLine(string what) => "<size=75%><color=#cdd2d8>" + what + "</color></size>";

    // Rewrites the line under the grid when the hovered chip changes.
    private void TickGrid()
    {
        // This runs only while the Access tab is active and both the grid and its line exist. A
        // hover counts only when this page is the current menu page, so a popup on top reads as
        // nothing hovered.
        if (grid == null || gridLine == null || active != MemberTab.Access) return;
        var screen = MenuManager.instance;
        var over = screen != null && screen.currentMenuPage == sub.menuPage ? grid.HoveredIndex() : -1;
        // The text is rewritten only when the hovered index changes, not on every frame.
        if (over == gridHovered) return;
        gridHovered = over;
        gridLine.labelTMP.text = over >= 0 && over < permissions.Length
            ? GridLine(permissions[over].What) : GridPrompt();
    }

    private void PressChangeHowLong()
    {
        // The token is captured before the page closes, so the chosen length applies to the grant
        // that was shown.
        var token = grantToken;
        var back = BackHere();
        CloseSub();
        ModerationActions.ChooseAccessLength(
            Loc.T("How long should {0} keep moderator access?\nCounted from now.", name),
            hours =>
            {
                // The length is applied only if the viewer is host when the pick arrives. The
                // notice follows only a successful change.
                if (!SemiFunc.IsMasterClient()) return;

                if (ModerationActions.SetGrantLength(token, hours))
                    NotificationCenter.EnqueueReply(Loc.T("Changed how long {0} keeps access", name),
                        ModStyle.SevInfo);
                back();
            }, back);
    }

    private void PressRevoke()
    {
        var back = BackHere();
        // Confirming demotes by actor and steam id. Keep runs `back`, which reopens the page where
        // it was.
        CloseSub();
        MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Revoke access"), ModStyle.ConfirmDanger,
            Loc.T("Take moderator access back from {0}?\nIt stops working immediately, rejoins included.", name),
            () => ModerationActions.DemoteModerator(actor, steamId),
            back, Loc.T("Revoke"), Loc.T("Keep"), confirmLeft: true);
    }

    // A stored moderator grant of an absent player: its length, its permissions, and changing its
    // length or revoking it.
    private void BuildAwayAccess()
    {
        // GrantForSteamId returns the grant along with the number of grants for this steam id.
        // With no grant the tab stays empty. Setting awayGrant makes PickPermission edit the
        // stored grant instead of a live moderator.
        var away = ModerationActions.GrantForSteamId(steamId, out var count);
        if (away == null) return;

        grantToken = away.Value.Token;
        awayGrant = true;
        var what = Loc.T("What {0} may do", name);
        var length = TokensPanelController.AccessLengthText(grantToken);

        MenuUiHelpers.AddLabel(sub, Dim(what + "\n" + length));
        // With more than one grant, a note says which one is shown.
        if (count > 1)
            MenuUiHelpers.AddLabel(sub, Dim(Loc.T("{0} grants for this player; showing the one they used last", count)));
        BuildPermissionGrid();
        MenuUiHelpers.AddLabel(sub, Dim(Loc.T("Applies when they next join.")));

        // Both buttons are always offered here. There is no hand-over button, since the player is
        // absent.
        var row = new RowButton[] { new(Loc.T("Change how long"), PressChangeHowLong),
            new(Loc.T("Revoke moderator access"), PressRevokeAway, MenuUiHelpers.MakeDanger) };
        sub.AddElementToScrollView(sv =>
        {
            var holder = HeadPreview.NewRect("SP Member Grant Actions", sv);
            holder.anchorMin = holder.anchorMax = Vector2.zero;
            holder.pivot = Vector2.zero;
            holder.sizeDelta = new(sub.contentWidth, 24f);
            BuildButtonRow(holder, Vector2.zero, sub.contentWidth, 24f, row);
            return holder;
        }, topPadding: 4f, padBottom: 2f);
    }

    private void PressRevokeAway()
    {
        // The token and the sanitized name are captured before closing. The confirm step revokes
        // only if the viewer is still host and the grant is still in the store. `back` runs in
        // every case.
        var token = grantToken;
        var shown = MenuUiHelpers.SanitizePlayerName(name, steamId);
        var back = BackHere();
        CloseSub();
        MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Revoke access"), ModStyle.ConfirmDanger,
            Loc.T("Take moderator access back from {0}?\n{1}\nIt stops working immediately, rejoins included.", shown, steamId),
            () =>
            {
                if (SemiFunc.IsMasterClient())
                {
                    var grant = PromotedTokenStore.Find(token);
                    if (grant != null)
                    {
                        ModerationActions.RevokeIssuedToken(token, null);
                        NotificationCenter.EnqueueReply(Loc.T("Revoked {0}'s access", shown), ModStyle.SevInfo);
                    }
                }

                back();
            },
            back, Loc.T("Revoke"), Loc.T("Keep"), confirmLeft: true);
    }

    private void BuildPromote()
    {
        // An unproven claim on a steam id with a saved grant is promoted only after a warning.
        MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Promote to moderator"), () =>
        {
            var back = BackHere();
            CloseSub();
            // Whether the claim is unproven is decided at click time, not at build time. It picks
            // the warning text and is passed to PromoteModerator together with the chosen hours.
            var unproven = ModerationActions.IsUnprovenClaim(actor, steamId);
            ModerationActions.ChooseAccessLength(
                unproven
                    ? "<color=#ff8d00>" + Loc.T("{0} claims a Steam ID with a saved moderator grant, but has not proved it. It may be someone else.\nPromote anyway? The saved grant is kept.", name) + "</color>"
                    : Loc.T("Grant moderator access to {0}?", name),
                hours => { ModerationActions.PromoteModerator(actor, steamId, unproven, hours); back(); }, back);
        });

        if (!LobbyScope.IsStandIn)
        {
            // Any stored entry with the same steam id counts as a saved grant.
            var local = PromotedTokenStore.Entries().Exists(t => t.SteamId == steamId);
            if (local) MenuUiHelpers.AddLabel(sub, Dim(Loc.T("Has a saved moderator grant - Promote keeps its permissions")));
        }
    }

    private bool IsProtected() => ProtectedPlayers.Contains(steamId);

    private void PressProtect()
    {
        // Protect needs the player to still be in the room. It does nothing without a steam id or
        // for a moderator, which matches when Build shows the shield.
        var member = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        if (member == null)
        {
            ModerationActions.RefuseGone(actor, "Protect");
            return;
        }

        if (steamId.Length == 0 || RoleResolver.ResolveByPlayer(member) == ModRole.Moderator) return;

        var on = !ProtectedPlayers.Contains(steamId);
        // The audit name falls back to "Unknown_<actor>", while the remembered name falls back to
        // "".
        var auditName = MenuUiHelpers.SanitizePlayerName(member.NickName, $"Unknown_{actor}");
        var remembered = MenuUiHelpers.SanitizePlayerName(member.NickName, "");
        // The audit entry is written only when the set succeeds, and the name is recorded only
        // when protection is granted. A failed grant while the id is still not listed reports the
        // full list. RewriteHeader then redraws the "protected" status.
        if (ProtectedPlayers.SetProtected(steamId, on))
        {
            if (on) AuditEvents.KickProtectionGranted(auditName, steamId);
            else AuditEvents.KickProtectionRemoved(auditName, steamId);
            if (on) ProtectedNames.Record(steamId, remembered);
        }
        else if (on && !ProtectedPlayers.Contains(steamId))
            NotificationCenter.EnqueueReply(Loc.T("Protection list is full ({0})", 64), ModStyle.SevInfo);

        RewriteHeader();
    }

    // The name color and lobby head editors, each offered only when no signature look is held for
    // this steam id.
    private void BuildLooks(Player member)
    {
        // For an absent player the role is taken from the store: Moderator if a stored grant
        // exists, otherwise None. lookActor is 0 when absent, so nothing is read from a live
        // actor.
        var role = member != null
            ? RoleResolver.ResolveByPlayer(member)
            : (ModerationActions.GrantForSteamId(steamId, out _) != null
                ? ModRole.Moderator : ModRole.None);
        var lookActor = member != null ? actor : 0;

        // Each editor is offered only when no signature look is held for this steam id.
        if (NameColorsCore.SignatureHexFor(steamId) == null) BuildNameColor(role, lookActor);
        if (HeadStylesCore.SignatureFor(steamId) == null) BuildLobbyHead(role, lookActor);
    }

    private void BuildNameColor(ModRole role, int lookActor)
    {
        var resolved = NameColors.Resolve(steamId, role, lookActor);
        // The picker starts from white when no color resolves.
        var seed = resolved ?? Color.white;
        if (NameColors.OverrideListFull(steamId))
        {
            MenuUiHelpers.AddLabel(sub, Dim(Loc.T("Name color list is full ({0})", 64)));
            return;
        }

        MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Set name color"),
            () =>
            {
                var back = BackHere();
                CloseSub();
                ColorPickerPage.Open(Loc.T("{0}'s name color", name), Loc.T("Color for {0} only. Overrides the host and moderator colors for them.", name), seed,
                    picked =>
                    {
                        // The pick is applied only while the viewer is host. A successful override
                        // is broadcast. A refusal reports the full list only when the list is
                        // actually full.
                        if (!SemiFunc.IsMasterClient()) return;
                        if (NameColors.SetOverride(steamId, picked))
                        {
                            NameColorSync.Broadcast();
                            return;
                        }

                        if (NameColors.OverrideListFull(steamId))
                            NotificationCenter.EnqueueReply(Loc.T("Name color list is full ({0})", 64), ModStyle.SevInfo);
                    },
                    NameColors.GetOverride(steamId) != null ? Loc.T("Clear name color") : null,
                    NameColors.GetOverride(steamId) != null
                        ? () =>
                        {
                            if (SemiFunc.IsMasterClient() && NameColors.SetOverride(steamId, null))
                                NameColorSync.Broadcast();
                        }
                        : null, back);
            });
    }

    // The lobby head editor: when the player built a head and no override is set yet, the picker
    // opens empty and warns that a pick replaces the built head.
    private void BuildLobbyHead(ModRole role, int lookActor)
    {
        // Unlike the name color editor, the override is checked once, at build time. The clear
        // option follows that snapshot.
        var hasOverride = HeadStyles.GetOverride(steamId) != null;
        // An absent player, with lookActor 0, counts as having the stock built head.
        var built = lookActor > 0 ? BuiltHead(lookActor, role) : HeadLook.Stock;

        // A built head with no override means the picker opens with an empty identity and a
        // description that warns about replacement. Otherwise the picker opens on the resolved
        // head, or on "default" when nothing resolves.
        var superseded = !built.IsStock && !hasOverride;
        var identity = superseded ? "" : HeadStyles.Resolve(steamId, role, lookActor) ?? "default";

        var description = Loc.T("Head for {0} only. Overrides the host and moderator heads for them.", name);
        if (superseded) description += " " + Loc.T("It also replaces the head they built.");

        if (HeadStyles.OverrideListFull(steamId))
        {
            MenuUiHelpers.AddLabel(sub, Dim(Loc.T("Lobby head list is full ({0})", 64)));
            return;
        }

        MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Set lobby head"),
            () =>
            {
                var back = BackHere();
                CloseSub();
                HeadPickerPage.Open(Loc.T("{0}'s lobby head", name), description, identity, picked =>
                    {
                        if (!SemiFunc.IsMasterClient()) return;
                        if (HeadStyles.SetOverride(steamId, picked))
                        {
                            HeadStyleSync.Broadcast();
                            return;
                        }

                        if (HeadStyles.OverrideListFull(steamId))
                            NotificationCenter.EnqueueReply(Loc.T("Lobby head list is full ({0})", 64), ModStyle.SevInfo);
                    },
                    hasOverride ? Loc.T("Clear lobby head") : null,
                    hasOverride
                        ? () =>
                        {
                            if (SemiFunc.IsMasterClient() && HeadStyles.SetOverride(steamId, null))
                                HeadStyleSync.Broadcast();
                        }
                        : null, back);
            });
    }
}
