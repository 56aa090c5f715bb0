using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

// Notes inside a player sub-menu. Adding needs the Notes permission (bound at open, like the rest of the menu).
// New note row, then the newest-first list; tapping one opens its own page (edit + delete). The
// tag is one of five presets toggled from a chip grid; a tagged note stores the tag as a
// leading word and renders it in its own colour.
internal static class NotesSection
{
    private static readonly Color DeleteRest = new Color(0.604f, 0.643f, 0.678f); // #9aa4ad, a faint X until hovered
    private const float DeleteWidth = 22f;
    private const float ChipCellHeight = 20f;
    private const float ChipFont = 12f;
    private const float CounterWidth = 52f;
    private const float ActionWidth = 84f;
    private const float ActionHeight = 22f;
    // Action well: the link colour at this opacity over the input well.
    private const float ActionFill = 0.34f;
    // One-row chips need at least this page width; below it they wrap.
    private const float OneRowMinWidth = 340f;
    private const int MetaNameMax = 28;

    // Draft survives a rerender (the per-note Delete tap re-opens this list): without it the half-typed
    // note and its tag chip would snap back to empty and None every time something is deleted.
    private static string noteDraft = "";
    private static string noteDraftFor = "";
    private static NoteTag noteDraftTag = NoteTag.None;

    // Returns the list's section header row so its owner can centre a changed note on screen.
    internal static KitScrollRow Build(KitPopupPage sub, Action closeSub, string playerName, string steamId, Action reopen = null)
    {
        // Captures the current scroll spot so the list reopens where it was.
        Action reopenAtSpot()
        {
            // Null when there is no reopen callback, which is why callers invoke it with ?.
            if (reopen == null) return null;
            float offset = sub.scrollView != null ? sub.scrollView.scrollOffset : 0f;
            // With no scroll view, reopen at offset 0 and treat the list as scrolled to the end.
            bool atEnd = sub.scrollView == null || sub.scrollView.atEnd;
            return () => MenuUiHelpers.OpenAgainAt(offset, atEnd, reopen);
        }
        // The draft belongs to one player: opening a different player's notes clears the text and
        // the tag, while reopening the same player keeps them.
        if (noteDraftFor != (steamId ?? ""))
        {
            noteDraft = "";
            noteDraftTag = NoteTag.None;
            noteDraftFor = steamId ?? "";
        }

        if (string.IsNullOrEmpty(steamId))
        {
            MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Notes need a resolved Steam ID")));
            return null;
        }

        List<PlayerNote> notes = NotesStore.For(steamId);
        string mySteamId = ModerationActions.LocalSteamId ?? "";
        bool mayNotes = ModerationActions.LocalMay(ModeratorCaps.Notes);
        KitScrollRow header;
        MenuUiHelpers.AddLabel(sub, $"<size=115%>{Loc.T("Notes ({0})", notes.Count)}</size>", out header);

        if (mayNotes)
        {
            bool addDone = false;
            AddComposer(sub, () => noteDraftTag, t => noteDraftTag = t, () => noteDraft, v => noteDraft = v,
                Loc.T("Add note"), Add, AddOnEnter);

            void Add()
            {
                if (addDone) return;
                string text = NoteTagsCore.Compose(noteDraftTag, noteDraft);
                if (PlayerNotesCore.SanitizeText(text).Length == 0)
                {
                    NotificationCenter.EnqueueReply(Loc.T("Note not added - it is empty"), ModStyle.SevInfo);
                    return;
                }
                // Set only after the empty check, so an empty attempt can be fixed and retried,
                // while a second click or Enter during the close cannot add the note twice.
                addDone = true;
                // The draft is cleared only when the add succeeded, so a refused note (for example
                // a full target) is still there when the list reopens.
                if (TryAdd(steamId, playerName, text, edited: false))
                {
                    noteDraft = "";
                    noteDraftTag = NoteTag.None;
                }
                // Read the scroll spot before closeSub, while the page and its scroll view are
                // still there.
                Action back = reopenAtSpot();
                closeSub();
                back?.Invoke();
            }

            // Enter only submits a draft that has some text in it.
            void AddOnEnter()
            {
                // This checks the body alone, so a picked tag with no text is never sent by Enter.
                if (!string.IsNullOrWhiteSpace(noteDraft)) Add();
            }
        }
        else MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Adding or deleting notes needs the Notes permission from the host")));

        foreach (PlayerNote note in notes)
        {
            // A missing local id is never "mine", even against notes whose author id is also
            // empty.
            bool mine = mySteamId.Length > 0 && note.AuthorSteamId == mySteamId;

            bool deletable = Deletable(note, mayNotes, mySteamId);
            AddCard(sub, note, mine, deletable, () =>
            {
                Action reopen = reopenAtSpot();
                closeSub();
                // Only the author, and only while holding the Notes permission, gets the edit
                // composer.
                OpenNotePage(note, playerName, mine && mayNotes, deletable, reopen);
            }, () =>
            {
                Action reopen = reopenAtSpot();
                closeSub();
                ConfirmDelete(note, playerName, reopen);
            });
        }
        return header;
    }

    // Needs the Notes permission, and then the host or the note's author may delete. One place, one rule.
    private static bool Deletable(in PlayerNote note, bool mayNotes, string mySteamId)
        => mayNotes && (SemiFunc.IsMasterClient() || (note.AuthorSteamId.Length > 0 && note.AuthorSteamId == mySteamId));

    // One row, preview on the left and an X pinned to the far right.
    private static void AddCard(KitPopupPage sub, PlayerNote note, bool mine, bool deletable, Action open, Action delete)
    {
        NoteTag tag = NoteTagsCore.Split(note.Text, out string body);
        string who = MenuUiHelpers.TruncateSafe(note.AuthorName.Length > 0 ? note.AuthorName : Loc.T("unknown"), MetaNameMax);
        string author = mine ? $"<color=#66b2ff>{who} {Loc.T("(you)")}</color>" : who;
        string caption = $"{NoteTagStyle.Lead(tag)}{body}  <size=75%><color=#9aa4ad>{author} · {ShortDate(note.CreatedUnix)}</color></size>";
        sub.AddElementToScrollView(sv =>
        {
            GameObject go = new GameObject("Note Card", typeof(RectTransform));
            RectTransform row = go.transform as RectTransform;
            row.SetParent(sv, false);
            // Bottom-left anchors and pivot make the localPositions below plain offsets from the
            // row's corner.
            row.anchorMin = row.anchorMax = row.pivot = Vector2.zero;

            // Sized from the wrapped caption, so a one-line card is shorter than a multi-line one.
            float width = sub.contentWidth - DeleteWidth;
            KitButton preview = MenuKit.CreateREPOButton("", open, row);
            Colour(preview, ModStyle.DimBody, ModStyle.ControlHover);
            preview.labelTMP.enableAutoSizing = false;
            preview.labelTMP.richText = true;
            preview.labelTMP.fontSize = 14f;
            // Pin to the target width first so the wrap measurement uses it. 24 is the one-line
            // height, and rowHeight never drops below it.
            MenuUiHelpers.PinButtonSize(preview, new Vector2(width, 24f));
            preview.labelTMP.text = caption;
            MenuUiHelpers.SizeWrappedButton(preview, caption, width);
            float rowHeight = Mathf.Max(24f, preview.rectTransform.sizeDelta.y);
            preview.rectTransform.localPosition = Vector3.zero;
            row.sizeDelta = new Vector2(sub.contentWidth, rowHeight);

            // The X rests faint and takes the ban colour on hover and click.
            if (deletable)
            {
                KitButton del = MenuKit.CreateREPOButton("", delete, row);
                Colour(del, DeleteRest, ModStyle.SevBan);
                // Colour sets the click colour to yellow, so the ban colour has to be set after
                // that call.
                if (del.menuButton != null) del.menuButton.colorClick = ModStyle.SevBan;
                CellCaption(del, "X", 14f, TextAlignmentOptions.Center);
                PinCell(del, new Vector2(ChipCellHeight, 24f));
                // The y of rowHeight - 24 puts the X beside the first line. For a 48 tall two-line
                // card the X sits at y 24, the top half.
                del.rectTransform.localPosition = new Vector3(width + 2f, rowHeight - 24f, 0f);
            }
            return row;
        }, 0f, 2f);
    }

    // The tag row is part of the scroll content, so it leaves with the page instead of stealing height.
    private static void AddComposer(KitPopupPage page, Func<NoteTag> getTag, Action<NoteTag> setTag,
        Func<string> getText, Action<string> setText, string action, Action act, Action onSubmit)
    {
        // Null until the input row is built. The chip grid is added first, so Set and chip taps
        // check for it before updating the counter.
        KitInputField field = null;

        // Character counter for the composed note; only an edit or a chip tap changes it, so this is
        // not a per-frame poll.
        string Measure() => Counter(NoteTagsCore.Compose(getTag(), getText()));
        void Set(string v)
        {
            setText(v ?? "");
            // The field's own label shows the counter, so every edit rewrites it.
            if (field != null) field.labelTMP.text = Measure();
        }

        page.AddElementToScrollView(sv =>
        {
            float width = page.contentWidth;
            // Declared before it is assigned so the click callback can repaint the same grid.
            ChipGrid grid = null;
            // The chips go in one row when the page is wide enough, otherwise three per row, so
            // five tags wrap as 3 + 2.
            grid = ChipGrid.Create(sv, width, width >= OneRowMinWidth ? NoteTagsCore.Offered.Length : 3,
                ChipCellHeight, ChipFont, NoteTagsCore.Offered.Length, i =>
                {
                    // A click toggles: tapping the active tag clears it back to a plain note.
                    NoteTag picked = NoteTagsCore.Offered[i];
                    // Tapping the tag that is already picked clears it back to None.
                    setTag(picked == getTag() ? NoteTag.None : picked);
                    if (grid != null) Paint(grid, getTag());
                    if (field != null) field.labelTMP.text = Measure();
                });
            Paint(grid, getTag());
            return grid.rectTransform;
        }, 2f, 2f);

        page.AddElementToScrollView(sv =>
        {
            // Enter submits the row's main action.
            KitInputField draftField = MenuKit.CreateREPOInputField("", v => Set(v), sv, default, false,
                Loc.T("add a note"), getText());
            field = draftField;
            draftField.labelTMP.richText = true;
            draftField.labelTMP.fontSize = 14f;
            draftField.labelTMP.text = Measure();
            draftField.onSubmit = onSubmit;

            // The action button sits in the composer's slot and does what Enter does.
            RectTransform slot = draftField.MakeComposer(CounterWidth, 90f);
            float slotW = slot.sizeDelta.x;
            KitButton send = MenuKit.CreateREPOButton("", act, slot);
            Colour(send, ModStyle.ControlHover, ModStyle.LinkHover);
            GameObject wellGo = new GameObject("Pill", typeof(RectTransform), typeof(RoundedBoxGraphic));
            RectTransform well = (RectTransform)wellGo.transform;
            well.SetParent(send.rectTransform, false);
            // First sibling so the well draws behind the caption. It ignores raycasts, so clicks
            // still reach the button.
            well.SetAsFirstSibling();
            well.anchorMin = Vector2.zero;
            well.anchorMax = Vector2.one;
            well.offsetMax = well.offsetMin = Vector2.zero;
            RoundedBoxGraphic wellG = wellGo.GetComponent<RoundedBoxGraphic>();
            wellG.raycastTarget = false;
            wellG.Radius = 4f;
            wellG.color = new Color(ModStyle.LinkRest.r, ModStyle.LinkRest.g, ModStyle.LinkRest.b, ActionFill);
            float fit = CellCaption(send, action, 14f, TextAlignmentOptions.Center);
            // Shrinks the 14pt font when the caption, plus padding, would be wider than the slot.
            send.labelTMP.fontSize = ChipGridLayout.FitFont(14f, fit, slotW, 4f);
            PinCell(send, new Vector2(slotW, ActionHeight));
            RectTransform anchor = send.rectTransform;
            // Anchored at the slot's left middle with a bottom-left pivot. Moving down by half the
            // height (11) centres the 22 tall button.
            anchor.anchorMax = anchor.anchorMin = new Vector2(0f, 0.5f);
            anchor.pivot = Vector2.zero;
            anchor.anchoredPosition = new Vector2(0f, -(ActionHeight / 2f));
            return draftField.rectTransform;
        }, 2f, 8f);
    }

    private static void Colour(KitButton button, Color rest, Color hover)
    {
        MenuButton mb = button.menuButton;
        if (mb == null) return;
        mb.customColors = true;
        mb.colorNormal = rest;
        mb.colorHover = hover;
        // Falls back to ControlHover when the game's asset manager is not available.
        mb.colorClick = AssetManager.instance != null ? AssetManager.instance.colorYellow : ModStyle.ControlHover;
    }

    // Label only, no backing rect: the mark IS the button. Returns the caption's preferred width.
    private static float CellCaption(KitButton button, string text, float fontSize, TextAlignmentOptions alignment)
    {
        // Default X-sized cell. Callers re-pin it with PinCell to their own size.
        MenuUiHelpers.PinButtonSize(button, new Vector2(DeleteWidth, 24f));
        TextMeshProUGUI caption = button.labelTMP;
        caption.richText = true;
        caption.enableAutoSizing = false;
        caption.fontSize = fontSize;

        caption.margin = Vector4.zero;
        caption.alignment = alignment;
        caption.enableWordWrapping = false;
        caption.overflowMode = TextOverflowModes.Overflow;
        RectTransform rt = caption.rectTransform;
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.pivot = Vector2.zero;
        rt.localPosition = Vector3.zero;
        caption.text = text;
        caption.ForceMeshUpdate();
        // The 2 added to the preferred width is slack so the text is not clipped right at its
        // edge.
        return caption.GetPreferredValues(text).x + 2f;
    }

    private static void PinCell(KitButton button, Vector2 cell)
    {
        RectTransform rt = button.labelTMP.rectTransform;
        rt.sizeDelta = cell;
        rt.localPosition = Vector3.zero;
        MenuUiHelpers.PinButtonSize(button, cell);
    }

    // Every offered tag as a chip in its own colour, the picked one shown selected.
    private static void Paint(ChipGrid grid, NoteTag picked)
    {
        for (int i = 0; i < NoteTagsCore.Offered.Length; i++)
        {
            NoteTag tag = NoteTagsCore.Offered[i];
            grid.SetChip(i, NoteTagStyle.Label(tag), visible: true, isPicked: tag == picked,
                tint: NoteTagStyle.Color(tag));
        }
        grid.Relayout();
    }

    // Detached from the list so Back returns to it (refreshed).
    private static void OpenNotePage(PlayerNote note, string playerName, bool editable, bool deletable, Action back)
    {
        NoteTag tag = NoteTagsCore.Split(note.Text, out string body);
        KitPopupPage page = MenuUiHelpers.CreatePage(Loc.T("Note"), () => back?.Invoke(), true);
        bool done = false;
        MenuUiHelpers.AddLabel(page, $"<size=115%>{playerName}</size>");
        MenuUiHelpers.AddLabel(page, $"{NoteTagStyle.Lead(tag)}<color=#e6eaee>{body}</color>");
        // Invariant culture keeps the same fixed date pattern whatever the player's locale.
        string when = DateTimeOffset.FromUnixTimeSeconds(note.CreatedUnix).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        string author = note.AuthorName.Length > 0 ? note.AuthorName : Loc.T("unknown");
        string meta = Loc.T("by {0}", author) + "\n" + when;
        // Lobby names that look opaque are hidden; only readable ones are shown.
        if (note.LobbyName.Length > 0 && !PlayerNotesCore.LooksLikeOpaqueRoomName(note.LobbyName))
            meta += "\n" + Loc.T("Lobby: {0}", note.LobbyName);
        MenuUiHelpers.AddLabel(page, $"<size=75%><color=#9aa4ad>{meta}</color></size>");

        // Editable by its author while they may add notes.
        if (editable)
        {
            // The tag is part of the edit, so toggling it then saving is enough.
            NoteTag editTag = tag;
            string draft = body;
            AddComposer(page, () => editTag, t => editTag = t, () => draft, v => draft = v, Loc.T("Save"), Save, Save);

            void Save()
            {
                if (done) return;
                // The saved text is checked after sanitising, so a whitespace-only edit counts as
                // empty.
                string text = PlayerNotesCore.SanitizeText(NoteTagsCore.Compose(editTag, draft));
                if (text.Length == 0)
                {
                    NotificationCenter.EnqueueReply(Loc.T("Note not saved - it is empty"), ModStyle.SevInfo);
                    return;
                }
                done = true;

                // Guard the race where the copy we opened from has since been deleted.
                if (NotesStore.Find(note.Id) == null) { NotificationCenter.EnqueueReply(Loc.T("That note was deleted"), ModStyle.SevInfo); MenuUiHelpers.ClosePage(page, null); back?.Invoke(); return; }
                NoteTag sameTag = NoteTagsCore.Split(text, out string sameBody);
                // Compared against the tag and body the page opened with, so a save with no change
                // closes without deleting and re-adding.
                if (sameTag == tag && sameBody == body) { MenuUiHelpers.ClosePage(page, null); back?.Invoke(); return; } // nothing changed - skip the DB/network churn

                // The sync path carries no id, so an edit removes the old note everywhere, then adds the
                // new text as a fresh note.
                DeleteEverywhere(note.Id);
                // The raw composed text is passed so TryAdd can tell whether it will be shortened.
                // The original lobby name is kept rather than the current one.
                TryAdd(note.TargetSteamId, playerName, NoteTagsCore.Compose(editTag, draft), edited: true, lobbyName: note.LobbyName);
                MenuUiHelpers.ClosePage(page, null);
                back?.Invoke();
            }
        }
        if (deletable)
        {
            MenuUiHelpers.AddScrollViewButton(page, Loc.T("Delete note"), ConfirmEntryNote, MenuUiHelpers.MakeDestructive);

            void ConfirmEntryNote()
            {
                // The same done flag as Save, so only one of save or delete can run from this
                // page.
                if (done) return;
                done = true;
                MenuUiHelpers.ClosePage(page, null);
                ConfirmDelete(note, playerName, back);
            }
        }
        MenuUiHelpers.OpenPage(page);
    }

    // Asks before deleting; either answer goes back to the list.
    private static void ConfirmDelete(PlayerNote note, string playerName, Action back)
    {
        MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Delete note"), ModStyle.ConfirmDanger,
            Loc.T("Delete this note about {0}?\n{1}", playerName, Excerpt(note.Text)),
            () =>
            {
                DeleteEverywhere(note.Id);
                NotificationCenter.EnqueueReply(Loc.T("Note deleted"), ModStyle.SevInfo);
                back?.Invoke();
            }, back, Loc.T("Delete"), Loc.T("Keep"), defaultToLeft: false);
    }

    private static string Excerpt(string text)
    {
        string clean = MenuUiHelpers.StripRichText(text ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        // Rich text and line breaks are stripped first; past 90 characters the text is cut, so a
        // 150 character note shows 90 plus "...".
        return clean.Length <= 90 ? clean : clean.Substring(0, 90).TrimEnd() + "...";
    }

    private static void DeleteEverywhere(string id)
    {
        NotesStore.Delete(id);
        // The host tells everyone; a client only tells the host.
        if (SemiFunc.IsMasterClient()) NotesSync.BroadcastTombstone(id);
        else CommandSender.Send("NoteDelete", new object[] { id }, ReceiverGroup.MasterClient);
    }

    // Adds the note locally, then the host forwards it to everyone and a client sends it to the host.
    // edited: the confirm says "saved" rather than "added".
    private static bool TryAdd(string steamId, string playerName, string rawText, bool edited, string lobbyName = null)
    {
        // Defaults to the current lobby.
        lobbyName ??= GrantTokenCommand.CurrentLobbyLabel();

        string authorName = MenuUiHelpers.SanitizePlayerName(PhotonNetwork.LocalPlayer?.NickName, "unknown");
        bool trimmed = PlayerNotesCore.ExceedsMaxText(rawText);
        // "0" stands in for a missing local Steam ID. It never matches the empty id used for
        // "mine", so such notes are not shown as the author's.
        if (NotesStore.TryAddLocal(steamId, rawText, ModerationActions.LocalSteamId ?? "0", authorName, lobbyName,
                out PlayerNote added, out string failReason))
        {
            if (SemiFunc.IsMasterClient()) NotesSync.ForwardNew(new List<PlayerNote> { added }, new List<string>(), -1);
            else NotesSync.SendOneToHost(added);
            string confirm = edited
                ? (trimmed ? Loc.T("Note saved - shortened to {0} characters", PlayerNotesCore.MaxText)
                           : Loc.T("Note saved"))
                : (trimmed ? Loc.T("Note added - shortened to {0} characters", PlayerNotesCore.MaxText)
                           : Loc.T("Note added"));
            NotificationCenter.EnqueueReply(confirm, ModStyle.SevInfo);
            return true;
        }

        // A dropped note gets a confirm, like every other refusal; the caller clears its draft only on success.
        if (failReason == "target-full")
            NotificationCenter.EnqueueReply(Loc.T("Note not added - {0} already has {1} notes", playerName, PlayerNotesCore.MaxPerTarget), ModStyle.SevInfo);
        else if (failReason == "empty")
            NotificationCenter.EnqueueReply(edited ? Loc.T("Note not saved - it is empty") : Loc.T("Note not added - it is empty"), ModStyle.SevInfo);
        return false;
    }

    internal static string ShortDate(long createdUnix)
    {
        // Compared by local calendar date, not 24-hour spans: a note from 23:50 read at 00:10
        // shows "yesterday".
        DateTime day = DateTimeOffset.FromUnixTimeSeconds(createdUnix).ToLocalTime().Date;
        int daysAgo = (DateTime.Now.Date - day).Days;
        // Zero or negative, so a timestamp ahead of the local clock still reads "today".
        if (daysAgo <= 0) return Loc.T("today");
        if (daysAgo == 1) return Loc.T("yesterday");
        if (daysAgo < 7) return Loc.T("{0}d ago", daysAgo);
        return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string Counter(string text)
    {
        int chars = PlayerNotesCore.StoredLength(text);
        // Up to 180 the counter is muted, from 181 to 200 it is amber, and above 200 it is red.
        string colour = chars > PlayerNotesCore.MaxText ? "#ef5350"
            : (chars > 180 ? "#ffa726" : "#6f7d88");
        return $"<size={"75%"}><color={colour}>{chars}/{PlayerNotesCore.MaxText}</color></size>";
    }
    private static string Hint(string text) => $"<size={"75%"}><color=#6f7d88>{text}</color></size>";
}

internal static class NoteTagStyle
{
    // The leading word carries the note's verdict, so the caption colours it by these.
    internal static string Label(NoteTag tag) => tag switch
    {
        NoteTag.Good => Loc.T("Good"),
        NoteTag.Warning => Loc.T("Warning"),
        NoteTag.Toxic => Loc.T("Toxic"),
        NoteTag.Griefer => Loc.T("Griefer"),
        NoteTag.Cheater => Loc.T("Cheater"),
        _ => "",
    };

    internal static string Hex(NoteTag tag) => tag switch
    {
        NoteTag.Good => "#66bb6a",     // green
        NoteTag.Warning => "#e0b84d",  // amber: doubt before a verdict
        NoteTag.Toxic => "#b57ae0",    // violet
        NoteTag.Griefer => "#ff7043",  // orange
        NoteTag.Cheater => "#ef5350",  // red
        _ => "#9aa4ad",                // muted, the quiet default note colour
    };

    /// <summary>
    /// A hex that fails to parse falls back to white.
    /// </summary>
    internal static Color Color(NoteTag tag)
        => ColorUtility.TryParseHtmlString(Hex(tag), out Color c) ? c : UnityEngine.Color.white;

    // The coloured tag word and a space, or nothing on a plain note.
    internal static string Lead(NoteTag tag)
        => tag == NoteTag.None ? "" : $"<color={Hex(tag)}>{Label(tag)}</color> ";
}
