/*
 * Builds the header strip, the quick-action row and the tab band, and handles closing and
 * reopening the page. Handlers reopen through BackHere, which captures the scroll place before
 * CloseSub. Running the returned action later calls Open again with the same steam id, actor,
 * requested name and active tab, which builds a fresh page. Closed runs once per page: it drops
 * the head, releases the owner's suspension or the page watch, and fires afterClose only on a
 * close for good. RewriteHeader is called again on every slower watch tick. It draws from the live
 * Photon player when there is one, and from the Recent record otherwise, and Write skips labels
 * whose text is unchanged.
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

// The member page's header strip, quick-action row, tab band, and the reopen/close plumbing.
internal sealed partial class MemberPage
{
    private void Closed(bool forGood)
    {
        // The closed flag makes every later call a no-op, so a second close does not release the
        // owner twice.
        if (closed) return;
        closed = true;
        EscRowHeads.Drop(head);
        // This pairs with Open: the owner was suspended, or the page watch was set, when the page
        // opened.
        if (owner != null) owner.Unsuspend();
        else ModPanel.SetPageWatch(null);
        // CloseSub passes false, so closing in order to reopen or to show a popup never fires
        // afterClose.
        if (forGood) afterClose?.Invoke();
    }

    private void CloseSub()
    {
        Closed(false);
        MenuUiHelpers.ClosePage(sub);
    }

    private void Reopen()
    {
        ReopenOn(active);
    }

    private void ReopenOn(MemberTab tab)
    {
        // Reopening needs either a live actor or a steam id; without both it returns silently.
        var reopenable = actor > 0 && PhotonNetwork.CurrentRoom?.GetPlayer(actor) != null;
        if (!reopenable && steamId.Length == 0) return;
        // The owner stays as the back target only while its members panel is still open.
        var back = owner != null && ModPanel.IsOpenMembers(owner) ? owner : null;
        // requestedName is passed instead of the display name, so a page opened without a name
        // resolves it again.
        Open(steamId, actor, requestedName, afterClose, back, tab);
    }

    // Reopens the page at the same scroll place it was left.
    private Action BackHere()
    {
        // The offset and the at-end flag are captured now, before the page closes. A missing
        // scroll view counts as at the end.
        var scroll = sub.scrollView;
        var offset = scroll != null ? scroll.scrollOffset : 0f;
        var atEnd = scroll == null || scroll.atEnd;
        return () => MenuUiHelpers.OpenAgainAt(offset, atEnd, Reopen);
    }

    // Shows one tab's rows and hides the rest, then scrolls back to the top when asked.
    private void Select(MemberTab tab, bool scrollToTop)
    {
        // A tab the layout does not have falls back to the layout's landing tab.
        if (!layout.Has(tab)) tab = MemberPageRules.Landing(layout);
        active = tab;
        foreach (var bucket in tabRows)
        {
            var on = bucket.Key == tab;
            foreach (var row in bucket.Value)
                if (row != null) row.visibility = on;
        }

        StyleTabs();
        if (scrollToTop && sub.scrollView != null)
        {
            sub.scrollView.UpdateElements();
            sub.scrollView.SetScrollPosition(0f);
        }
    }

    private string TabCaption(MemberTab tab) => tab switch
    {
        MemberTab.Overview => Loc.T("Overview"),
        MemberTab.History => Loc.T("History"),
        MemberTab.Access => Loc.T("Access"),
        MemberTab.Looks => Loc.T("Looks"),
        _ => Loc.T("Notes ({0})", steamId.Length > 0 ? NotesStore.CountFor(steamId) : 0)
    };

    // The strip: head picture on the left, then three lines (name with its glyph toggles, status,
    // steam id); the voice meter, when offered, takes the right side of the first two lines.
    private void BuildHeader(Transform parent, float maskTopY, Player member, bool star, bool shield)
    {
        // Positions count down from the mask top, less the top gap. The head square sits at the
        // left, and the three text lines stack below the top, next to it.
        var top = maskTopY - MemberPageRules.TopGap;
        var left = sub.bandLeft;
        var right = sub.bandRight;
        var width = right - left;

        headSlot = HeadPreview.NewRect("SP Member Page Head Slot", parent);
        headSlot.anchorMin = headSlot.anchorMax = Vector2.zero;
        headSlot.pivot = Vector2.zero;
        headSlot.sizeDelta = new(HeadSlotWidth, HeadSlotWidth);
        headSlot.localPosition = new(left, top - HeadSlotWidth);

        var textLeft = left + HeadSlotWidth;
        var baseWidth = Mathf.Max(50f, width - HeadSlotWidth);

        var nameY = top - MemberPageRules.NameLineHeight;
        var statusY = nameY - MemberPageRules.StatusLineHeight;
        var steamY = statusY - MemberPageRules.SteamLineHeight;
        // When a voice meter is added, AddToHeader returns its left x. The name and status lines
        // then stop HeaderControlGap short of the meter, with a minimum of 50. The steam line
        // keeps baseWidth, since the meter covers only the first two lines.
        var lineWidth = VoiceHoldRow.AddToHeader(parent, member, right, nameY, MemberPageRules.NameLineHeight, statusY, MemberPageRules.StatusLineHeight) is { } meterLeft
            ? Mathf.Max(50f, meterLeft - HeaderControlGap - textLeft)
            : baseWidth;

        nameLabel = HeaderLine(parent, textLeft, nameY, lineWidth, MemberPageRules.NameLineHeight, NameFont);

        // The glyph toggles sit on the name's line, right after the name, which is cut short
        // enough to leave them room.
        var glyphs = (star ? 1 : 0) + (shield ? 1 : 0);
        if (glyphs > 0)
        {
            // For example, with a line width of 200 and two glyphs, the clamp is 200 - 2 × (13 +
            // 5) = 164. A name 100 wide is shown 102 wide, and the first glyph starts at textLeft
            // + 107.
            var clamp = Mathf.Max(30f, lineWidth - (glyphs * (StarSide + StarGap)));
            var nameWidth = nameLabel.labelTMP.GetPreferredValues(name).x;
            var shown = Mathf.Min(clamp, nameWidth + 2f);
            nameLabel.labelTMP.rectTransform.sizeDelta = nameLabel.rectTransform.sizeDelta = new(shown, MemberPageRules.NameLineHeight);
            var glyphX = textLeft + shown + StarGap;
            // The glyphs are centered vertically on the name line.
            var glyphY = nameY + ((MemberPageRules.NameLineHeight - StarSide) * 0.5f);
            if (star)
            {
                var toggle = GlyphToggleIcon.Create(GlyphToggleIcon.Star, parent, new(glyphX, glyphY),
                    StarSide, IsStarred, PressStar);
                // The shield is placed after the star's actual width.
                glyphX += toggle.Width + StarGap;
            }

            if (shield)
                GlyphToggleIcon.Create(GlyphToggleIcon.Shield, parent, new(glyphX, glyphY),
                    StarSide, IsProtected, PressProtect);
        }

        statusLabel = HeaderLine(parent, textLeft, statusY, lineWidth, MemberPageRules.StatusLineHeight, StatusFont);
        steamLabel = HeaderLine(parent, textLeft, steamY, baseWidth, MemberPageRules.SteamLineHeight, SteamFont);
    }

    // One header line: a rich-text single-line label positioned bottom-left at (x, y).
    private static KitLabel HeaderLine(Transform parent, float x, float y, float width, float height, float font)
    {
        var label = MenuKit.CreateREPOLabel("", parent, default);
        var tmp = label.labelTMP;
        tmp.richText = true;
        tmp.enableAutoSizing = false;
        tmp.fontSize = font;
        tmp.raycastTarget = false;
        tmp.alignment = TextAlignmentOptions.MidlineLeft;
        ModStyle.ConfigureSingleLineEllipsis(tmp);
        label.rectTransform.anchorMax = label.rectTransform.anchorMin = Vector2.zero;
        tmp.rectTransform.sizeDelta = label.rectTransform.sizeDelta = new(width, height);
        label.rectTransform.localPosition = new(x, y, 0f);
        return label;
    }

    // Redraws the head, the colored name, the status line and the steam id.
    private void RewriteHeader()
    {
        // The player counts as not live once they have left or when there is no actor. lastRole
        // changes only while they are live, so a departed player keeps their last role.
        var member = left || actor <= 0 ? null : PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        if (member != null) lastRole = RoleResolver.ResolveByPlayer(member);
        var rememberedHead = member == null && steamId.Length > 0 ? RecentPlayers.Find(steamId) : null;

        if (headSlot != null)
        {
            if (member != null)
            {
                MembersPanelController.ReadHead(actor, out headAvatar, out var look, out var top, out var bottom);
                EscRowHeads.ShowIn(head, headSlot, look, top, bottom);
            }
            else
            {
                headAvatar = null;
                ReadRememberedHead(rememberedHead);
                EscRowHeads.ShowIn(head, headSlot, drawnLook, drawnTop, drawnBottom);
            }
        }

        // A live player, or one with no record, uses the resolved color. An absent player with a
        // record uses the remembered hex.
        var nameColor = member != null || rememberedHead == null
            ? NameColors.Resolve(steamId.Length > 0 ? steamId : null, lastRole, actor)
            : RecentText.ParseHex(rememberedHead.NameHex);
        // The name is colored only when the setting is on and a color exists, and the color passes
        // through Legible first. Otherwise it uses the default light text color.
        var paintedName = ModConfig.ShowModeratorNameColor.Value && nameColor is { } painted
            ? "<color=#" + NameColors.ToHex(NameColors.Legible(painted)) + ">" + name + "</color>"
            : "<color=#e6eaee>" + name + "</color>";
        Write(nameLabel, paintedName);
        Write(statusLabel, member != null ? StatusLine(member) : AwayLine(rememberedHead));
        Write(steamLabel, steamId.Length > 0 ? "<color=#6f7d88>" + steamId + "</color>" : "");
    }

    // The remembered head is recomposed only when its stored inputs or the heads toggle change.
    private void ReadRememberedHead(RecentPlayer record)
    {
        var look = record?.Look ?? "";
        var top = record?.TopHex ?? "";
        var bottom = record?.BottomHex ?? "";
        var headsOn = ModConfig.ShowLobbyHeads.Value;
        // The head is recomposed only when the look, the colors or the heads toggle have changed
        // since the last draw.
        if (look == drawnLookText && top == drawnTopHex && bottom == drawnBottomHex && headsOn == drawnHeadsOn) return;

        drawnLookText = look;
        drawnTopHex = top;
        drawnBottomHex = bottom;
        drawnHeadsOn = headsOn;

        // With lobby heads off, the remembered picture is the stock head.
        drawnLook = headsOn ? RecentText.DrawnLook(look, steamId) : HeadLook.Stock;
        // Unparsable or empty hex values fall back to the neutral head and jaw colors.
        drawnTop = RecentText.ParseHex(top) is { } topPicked ? topPicked : EscRowHeads.Neutral;
        drawnBottom = RecentText.ParseHex(bottom) is { } bottomPicked ? bottomPicked : EscRowHeads.NeutralJaw;
    }

    // The status line for a player who is not live on this page: a duplicate claim, a departure,
    // or the remembered last-seen state.
    private string AwayLine(RecentPlayer record)
    {
        // This case is an absent page with no actor, while the room holds more than one claimant
        // of this steam id. LiveActorFor returns 0 in exactly that case.
        if (!left && actor <= 0 && SharedInRoom())
            return "<color=#6f7d88>● " + Loc.T("In the room: more than one player claims this Steam ID") + "</color>";

        if (record == null)
            return left ? "<color=#6f7d88>" + Loc.T("That player has already left the room") + "</color>" : "";

        var state = "<color=#6f7d88>○ " + RecentText.LastSeenText(record.LastUnix) + "</color>";
        var final = RememberedState(record);
        if (final.Length > 0) state += "  <color=#6f7d88>" + final + "</color>";
        return state;
    }

    private bool SharedInRoom() =>
        steamId.Length > 0
        && PhotonNetwork.CurrentRoom != null
        && PlayerRegistry.Instance.FindActorNumber(steamId) > 0
        && PlayerRegistry.Instance.CountLiveClaimants(steamId) > 1;

    // The remembered health as it was last seen, or nothing when none was recorded.
    private static string RememberedState(RecentPlayer record)
    {
        // The first match wins: death gives the dead mark, negative health gives nothing, a
        // positive maximum gives "40/100 HP", and otherwise "40 HP". Any result gets "· when last
        // seen" appended.
        var health = record.Died ? DeadMark
            : record.Health < 0 ? ""
            : record.HealthMax > 0 ? $"{record.Health}/{record.HealthMax} HP"
            : $"{record.Health} HP";
        return health.Length > 0 ? health + " " + Loc.T("· when last seen") : "";
    }

    private static void Write(KitLabel label, string text)
    {
        // A null label is ignored. Equal text is not written again, which matters because this
        // runs on every watch tick.
        if (label == null || label.labelTMP.text == text) return;
        label.labelTMP.text = text;
    }

    // "<role> · owner/protected" plus the health or the dead mark; an unknown role shows the
    // ghost or loading word instead.
    private string StatusLine(Player member)
    {
        if (left || member == null)
            return "<color=#6f7d88>" + Loc.T("That player has already left the room") + "</color>";

        var role = lastRole;
        var roleUnknown = RoleUnknown(member, role);
        // A player counts as ready when they are the local player or are Present.
        var ready = member.IsLocal || MemberPresence.StateOf(actor) == MemberPresenceState.Present;

        // An unknown role shows "ghost" or "loading" in place of the role label, depending on
        // presence.
        var line = roleUnknown
            ? "<color=" + ModStyle.RoleHex(role) + ">●</color> "
              + (MemberPresence.StateOf(actor) == MemberPresenceState.Ghost ? "<color=#ffaa00>" + Loc.T("ghost") + "</color>"
                  : "<color=#8aa0b0>" + Loc.T("loading") + "</color>")
            : "<color=" + ModStyle.RoleHex(role) + ">● " + ModStyle.RoleLabel(role) + "</color>";

        var owner = LobbyOwner.IsOwnerActor(actor);
        // The owner mark takes the place of the protected mark. The host reads its own protected
        // list, while other viewers ask MembersPanelController.
        var protect = !owner && (SemiFunc.IsMasterClient()
            ? ProtectedPlayers.IsProtectedActor(actor)
            : MembersPanelController.ListsAsProtected(actor, role, ready));
        if (owner) line += " <color=#6f7d88>" + Loc.T("· owner") + "</color>";
        else if (protect) line += " <color=#6f7d88>" + Loc.T("· protected") + "</color>";

        // When there is no avatar from the head read, the registry's avatar for the actor is used.
        var avatar = headAvatar != null ? headAvatar : PlayerRegistry.Instance.AvatarForActor(actor);
        if (MembersPanelController.IsDead(avatar))
            line += "  <color=#ef5350><b>" + DeadMark + "</b></color>";
        else
        {
            var current = MembersPanelController.HealthOf(avatar, out var maximum);
            // A negative health means the health is unknown, so nothing is added.
            if (current >= 0) line += "  " + HealthText.Current(current, maximum);
        }

        return line;
    }

    // A row of pill buttons from origin: each is sized to its caption (or its alternate, whichever is
    // wider); when the row does not fit, the font steps down together and the widths are squeezed,
    // and any spare width is shared out evenly.
    internal static KitButton[] BuildButtonRow(Transform parent, Vector2 origin, float width, float height, RowButton[] items)
    {
        // The first pass creates every button at font 14 and measures its caption, or its
        // alternate when that is wider. `natural` is the sum of those widths plus both paddings.
        var buttons = new KitButton[items.Length];
        var captionWidths = new float[items.Length];
        var natural = 0f;
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            var button = MenuKit.CreateREPOButton(item.Caption, item.Click, parent, origin);
            var tmp = button.labelTMP;
            tmp.enableAutoSizing = false;
            tmp.richText = false;
            tmp.fontSize = 14f;
            tmp.enableWordWrapping = false;
            tmp.margin = Vector4.zero;
            var captionWidth = tmp.GetPreferredValues(item.Caption).x;
            if (item.Alternate != null)
                captionWidth = Mathf.Max(captionWidth, tmp.GetPreferredValues(item.Alternate).x);
            captionWidths[i] = captionWidth;
            natural += captionWidth + (ButtonPad * 2f);
            buttons[i] = button;
        }

        // The space between buttons is taken out of the width before fitting.
        var room = width - (ButtonGap * Mathf.Max(0, items.Length - 1));
        var scale = TabBandLayout.FitScale(natural, room);
        // The font is 14 times the fit scale, but never below ButtonFontMin.
        var font = Mathf.Max(ButtonFontMin, 14f * scale);
        var used = 0f;
        foreach (var captionWidth in captionWidths)
            used += (captionWidth * font / 14f) + (ButtonPad * 2f);

        // Spare room is shared out evenly, while an overflow at the minimum font squeezes every
        // width by room / used. For example, with room 300, used 240 and 3 buttons, each gets 20
        // extra. With used 360, the squeeze is 0.833 and nothing extra is added.
        var extra = items.Length != 0 ? Mathf.Max(0f, room - used) / items.Length : 0f;
        var squeeze = used > room && used > 0f ? room / used : 1f;
        var x = origin.x;
        for (var i = 0; i < items.Length; i++)
        {
            var button = buttons[i];
            var buttonWidth = (((captionWidths[i] * font / 14f) + (ButtonPad * 2f)) * squeeze) + extra;
            var size = new Vector2(buttonWidth, height);
            MenuUiHelpers.PinButtonSize(button, size);

            // The pill is made the first child so it is drawn behind the label, and it stretches
            // over the whole button.
            var pill = HeadPreview.NewRect("Pill", button.rectTransform);
            pill.SetAsFirstSibling();
            pill.anchorMin = Vector2.zero;
            pill.anchorMax = Vector2.one;
            pill.offsetMin = pill.offsetMax = Vector2.zero;
            var fill = pill.gameObject.AddComponent<RoundedBoxGraphic>();
            fill.raycastTarget = false;
            fill.Radius = PillRadius;
            fill.color = PillFill;

            var label = button.labelTMP;
            label.fontSize = font;
            label.alignment = TextAlignmentOptions.Midline;
            ModStyle.ConfigureSingleLineEllipsis(label);
            var labelRect = label.rectTransform;
            labelRect.anchorMin = labelRect.anchorMax = Vector2.zero;
            labelRect.pivot = Vector2.zero;
            labelRect.sizeDelta = size;
            labelRect.localPosition = Vector3.zero;

            // The style is applied after the layout, so it can restyle the finished button.
            items[i].Style?.Invoke(button);
            button.rectTransform.localPosition = new(x, origin.y, 0f);
            x += buttonWidth + ButtonGap;
        }

        return buttons;
    }

    private void BuildQuickActions(Transform parent, float maskTopY, MemberQuickAction[] actions)
    {
        var buttons = new List<RowButton>(actions.Length);
        foreach (var action in actions)
        {
            switch (action)
            {
                case MemberQuickAction.Spectate:
                    buttons.Add(new(Loc.T("Spectate"), PressSpectate));
                    break;
                case MemberQuickAction.SteamProfile:
                    buttons.Add(new(Loc.T("Steam profile"), () => SteamUtils.OpenProfile(steamId)));
                    break;
                case MemberQuickAction.Banish:
                    // The alternate is the opposite word to the current banish state, so the width
                    // fits both captions of the toggle.
                    buttons.Add(new(BanishButton.Caption(actor), () => BanishButton.Press(actor),
                        b => BanishButton.Drive(b, actor),
                        BanishedActors.Contains(actor) ? Loc.T("Banish") : Loc.T("Unbanish")));
                    break;
                case MemberQuickAction.KickOrBan:
                    buttons.Add(new(Loc.T("Kick or ban"), PressKickOrBan, MenuUiHelpers.MakeDanger));
                    break;
                case MemberQuickAction.Ban:
                    buttons.Add(new(Loc.T("Ban"), PressBanAway, MenuUiHelpers.MakeDanger));
                    break;
                case MemberQuickAction.Lift:
                    buttons.Add(new(Loc.T("Lift ban"), PressLiftAway, MenuUiHelpers.MakeSafe));
                    break;
            }
        }

        // The row sits QuickTop below the mask top, with its bottom edge QuickRowHeight lower.
        var y = maskTopY - MemberPageRules.QuickTop - MemberPageRules.QuickRowHeight;
        BuildButtonRow(parent, new(sub.bandLeft, y), sub.bandRight - sub.bandLeft, MemberPageRules.QuickRowHeight, buttons.ToArray());
    }

    private bool IsStarred()
    {
        var record = RecentPlayers.Find(steamId);
        return record != null && record.Starred;
    }

    private void PressStar()
    {
        var record = RecentPlayers.Find(steamId);
        // Without a Recent record the star does nothing.
        if (record == null) return;
        RecentPlayers.SetStar(steamId, !record.Starred);
    }

    private void PressSpectate()
    {
        var member = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        if (member == null)
        {
            ModerationActions.RefuseGone(actor, "Spectate");
            return;
        }

        // CloseSub is handed over, so starting to spectate closes the page.
        MembersPanelController.StartSpectate(member, CloseSub);
    }

    private void PressKickOrBan()
    {
        var member = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        if (member == null)
        {
            ModerationActions.RefuseGone(actor, "Kick/ban");
            return;
        }

        // Permission to kick is checked again at press time, since it may have changed since the
        // page was built.
        if (!ModerationActions.ShouldShowKickForMember(member))
        {
            NotificationCenter.EnqueueReply(Loc.T("You can no longer kick or ban {0}", name), ModStyle.SevInfo);
            return;
        }

        var back = BackHere();
        CloseSub();
        // The second action reopens the page on the Notes tab, scrolled to the top.
        ModerationActions.HandleMemberKick(actor, back,
            () => MenuUiHelpers.OpenAgainAt(0f, false, () => ReopenOn(MemberTab.Notes)));
    }

    private void PressBanAway()
    {
        // A viewer who is not host uses the moderator path for absent bans. The host bans from
        // history and rebuilds the page afterwards.
        if (!SemiFunc.IsMasterClient())
        {
            if (!ModerationActions.ModeratorMayBanAbsent(steamId))
            {
                ModerationActions.ExplainNoAbsentBan(steamId, MenuUiHelpers.SanitizePlayerName(name, steamId));
                return;
            }

            ModerationActions.ConfirmBanAbsentAsModerator(MenuUiHelpers.SanitizePlayerName(name, steamId), steamId, "");
            return;
        }

        if (!ModerationActions.CanBanFromHistory(steamId))
        {
            NotificationCenter.EnqueueReply(Loc.T("Not banned: this player can no longer be banned"), ModStyle.SevInfo);
            return;
        }

        ModerationActions.ConfirmBanFromHistory(MenuUiHelpers.SanitizePlayerName(name, steamId), steamId, RebuildHere, "", "Profile");
    }

    private void PressLiftAway()
    {
        // Lifting needs the viewer to be host, a known ban and a steam id that parses.
        if (!SemiFunc.IsMasterClient() || !ModerationActions.IsKnownBanned(steamId)
            || !SteamIdText.TryParse(steamId, out var steam64)) return;

        var shown = MenuUiHelpers.SanitizePlayerName(name, steamId);
        var auditName = MenuUiHelpers.SanitizePlayerName(name, "Unknown");
        var details = steamId;
        // The first ban with the same 64-bit id supplies the details. Otherwise only the id is
        // shown.
        foreach (var ban in Bans.Snapshot())
        {
            if (ban.SteamId == steam64)
            {
                details = BansPanelController.IdWithDetails(ban);
                break;
            }
        }

        var back = BackHere();
        CloseSub();
        MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Lift ban"), ModStyle.ConfirmDanger,
            Loc.T("Lift the persistent ban on {0}?\n{1}\nOnly this host's list is affected.", shown, details),
            () =>
            {
                // A successful lift shows a notice and sends the ban list to all moderators. The
                // failure notice shows only if the viewer is still host.
                if (ModerationActions.LiftBanAsHost(steam64, auditName))
                {
                    NotificationCenter.EnqueueReply(Loc.T("Lifted {0}'s ban", shown), ModStyle.SevInfo);
                    BanSync.SendListToAllModerators();
                }
                else if (SemiFunc.IsMasterClient())
                    NotificationCenter.EnqueueReply(Loc.T("Could not lift {0}'s ban", shown), ModStyle.SevRevoke);

                back();
            },
            back, Loc.T("Lift"), Loc.T("Keep"), confirmLeft: false);
    }

    /// <summary>
    /// Rebuilding reopens the page at the same scroll place. Because Open recomputes the layout,
    /// any change in the facts is picked up.
    /// </summary>
    private void RebuildHere()
    {
        if (closed) return;
        var back = BackHere();
        CloseSub();
        back();
    }

    private void BuildTabBand(Transform parent, float y)
    {
        var tabs = layout.Tabs;
        // With no tabs, no band is built.
        if (tabs.Length == 0) return;
        var captions = new string[tabs.Length];
        for (var i = 0; i < tabs.Length; i++) captions[i] = TabCaption(tabs[i]);
        tabBand = FlatTabBand.Create(parent, new(sub.bandLeft, y), sub.bandRight - sub.bandLeft, MemberPageRules.BandHeight, captions,
            i => Select(tabs[i], true), 6f);
        StyleTabs();
    }

    private void StyleTabs()
    {
        var tabs = layout.Tabs;
        // If the active tab is not in the layout, IndexOf gives -1.
        tabBand?.Paint(System.Array.IndexOf(tabs, active), i => TabCaption(tabs[i]));
    }
}
