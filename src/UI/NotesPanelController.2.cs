/*
 * Lists every player who has notes, ten per page, with search and an InLobby / Mine / All filter.
 * Build creates a pinned band holding Prev, the page label and Next. It also adds scroll rows:
 * header, search, filter chips, ten pairs of caption button and preview label, and an empty-state
 * label. Reload snapshots the room, the note directory and a display-name map. RebuildView then
 * filters directory indices into view, and Render fills the current page from them. Tick reloads
 * when the note revision or the room's player count moves. Search, filter and paging only rebuild
 * and render from the last snapshot.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using SharePermissions.Players;
using UnityEngine;
using SharePermissions.UI.Kit;

namespace SharePermissions.UI;

/// <summary>
/// The Notes tab's page: one row per player under Notes, in the directory's
/// order, ten rows per page, a search box, and the InLobby / Mine / All
/// filter. Filtering runs against a names dictionary captured at Reload.
/// </summary>
internal sealed class NotesPanelController
{
    /// <summary>
    /// Declaration order matches the chip indexes 0, 1, 2, which PickFilter casts straight to
    /// Filter and PaintFilter paints in that order.
    /// </summary>
    private enum Filter { InLobby, Mine, All }

    private const int PageSize = 10;

    /* The filter chips: three columns. */
    private const int FilterColumns = 3;
    private const float FilterCellHeight = 20f;
    private const float FilterFont = 12f;

    private readonly KitPopupPage page;
    private KitLabel header;
    private KitScrollRow headerElem;
    private KitInputField searchField;
    private KitScrollRow searchElem;
    private ChipGrid filterChips;
    private KitScrollRow filterElem;

    /* static so the next popup's Notes reopens with the last filter. */
    private static Filter rememberedFilter = Filter.All;

    /// <summary>
    /// Ceiling division with a floor of one page: 0 entries give 1 page, 10 give 1, 11 give (11 +
    /// 9) / 10 = 2.
    /// </summary>
    private int TotalPages => Math.Max(1, (view.Count + PageSize - 1) / PageSize);
    private readonly KitButton[] rows = new KitButton[PageSize];
    private readonly KitScrollRow[] rowElems = new KitScrollRow[PageSize];
    private readonly KitLabel[] previews = new KitLabel[PageSize];
    private readonly KitScrollRow[] previewElems = new KitScrollRow[PageSize];
    private KitLabel emptyLabel;
    private KitScrollRow emptyElem;
    private KitButton prevBtn;
    private KitButton nextBtn;
    private KitLabel pageLabel;

    private List<NotedPlayer> directory = new List<NotedPlayer>();
    /// <summary>
    /// Reload adds one entry per directory player. RebuildView, Render and RowCaption index it
    /// directly, so it must be rebuilt whenever directory is replaced.
    /// </summary>
    private readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
    private Dictionary<string, Player> room = new Dictionary<string, Player>(StringComparer.Ordinal);
    /// <summary>
    /// Holds indices into directory, not players, so it is only valid for the directory it was
    /// built from; Reload always rebuilds both together.
    /// </summary>
    private readonly List<int> view = new List<int>();
    private string search = "";
    /// <summary>
    /// The initializer reads the static, so each new controller starts on the filter last picked in
    /// any popup.
    /// </summary>
    private Filter filter = rememberedFilter;
    private int pageIndex;
    private bool tabVisible = true;
    private int readRevision = -1;
    /// <summary>
    /// PlayerCount is never negative, so -1 here makes the first visible Tick reload if Reload has
    /// not yet stored real values.
    /// </summary>
    private int seenPlayerCount = -1;

    internal NotesPanelController(KitPopupPage page)
    {
        this.page = page;
    }

    internal static void ResetFilter()
    {
        rememberedFilter = Filter.All;
    }

    internal void Build()
    {
        // All three band controls share this position; BandRow then lays them out side by side.
        var bandPos = new Vector2(ModStyle.BandLeft, FilterCellHeight);
        page.AddElement((Transform t) =>
        {
            prevBtn = MenuKit.CreateREPOButton(Core.Loc.T("< Prev"), Prev, t, bandPos);
            nextBtn = MenuKit.CreateREPOButton(Core.Loc.T("Next >"), Next, t, bandPos);
            pageLabel = MenuKit.CreateREPOLabel("", t, bandPos);
            var row = BandRow.For(page);
            row.Add(prevBtn, PageSize, null);
            row.Add(pageLabel, 20, Core.Loc.T("Page {0}/{1}", 99, 99));
            row.Add(nextBtn, 30, null);
        });

        page.AddElementToScrollView(sv =>
        {
            header = MenuKit.CreateREPOLabel("", sv, default);
            header.labelTMP.richText = true;
            header.labelTMP.fontSize = 14;
            return header.rectTransform;
        }, 0f, 6f);
        // header is only assigned inside the factory, so the null check keeps Build going if no
        // label was produced.
        headerElem = header != null ? header.GetComponent<KitScrollRow>() : null;

        page.AddElementToScrollView(sv =>
        {
            searchField = MenuKit.CreateSearchBar(MenuUiHelpers.SearchHint(Core.Loc.T("name, id, text")), OnSearchChanged, sv);
            searchField.labelTMP.fontSize = 14;
            return searchField.rectTransform;
        }, 0f, 2f);
        searchElem = searchField != null ? searchField.GetComponent<KitScrollRow>() : null;

        page.AddElementToScrollView(sv =>
        {
            filterChips = ChipGrid.Create(sv, 250f, FilterColumns, FilterCellHeight, FilterFont, FilterColumns, PickFilter);
            // The chips are painted as soon as they exist, so they show the remembered filter from
            // the first frame.
            PaintFilter();
            return filterChips.rectTransform;
        }, 0f, 2f);
        filterElem = filterChips != null ? filterChips.rectTransform.GetComponent<KitScrollRow>() : null;

        for (var i = 0; i < PageSize; i++)
        {
            // slot is copied because a for-loop variable is shared across iterations; without the
            // copy every row would call OnRowClicked with PageSize.
            var slot = i;
            page.AddElementToScrollView(sv =>
            {
                var btn = MenuKit.CreateREPOButton("", () => OnRowClicked(slot), sv, default);
                /* Rich text for the caption's markup; a fixed size without
                 * auto-sizing. */
                btn.labelTMP.richText = true;
                btn.labelTMP.enableAutoSizing = false;
                btn.labelTMP.fontSize = 14;
                MenuUiHelpers.PinButtonSize(btn, new Vector2(250f, 24f));
                rows[slot] = btn;
                return btn.rectTransform;
            }, 0f, 0f);
            rowElems[i] = rows[i] != null ? rows[i].GetComponent<KitScrollRow>() : null;

            page.AddElementToScrollView(sv =>
            {
                var preview = MenuKit.CreateREPOLabel("", sv, default);
                preview.labelTMP.richText = true;
                preview.labelTMP.fontSize = 14;
                /* One line's height at the preview's size. */
                var h = preview.labelTMP.GetPreferredValues(PreviewMarkup("Ag")).y;
                preview.rectTransform.sizeDelta = new Vector2(250f, h);
                preview.labelTMP.rectTransform.sizeDelta = new Vector2(250f, h);
                preview.labelTMP.alignment = TextAlignmentOptions.Left;
                ModStyle.ConfigureSingleLineEllipsis(preview.labelTMP);
                previews[slot] = preview;
                return preview.rectTransform;
            }, 0f, 6f);
            previewElems[i] = previews[i] != null ? previews[i].GetComponent<KitScrollRow>() : null;
        }

        page.AddElementToScrollView(sv =>
        {
            emptyLabel = MenuKit.CreateREPOLabel("", sv, default);
            emptyLabel.labelTMP.richText = true;
            emptyLabel.labelTMP.fontSize = 14;
            return emptyLabel.rectTransform;
        }, 0f, 0f);
        emptyElem = emptyLabel != null ? emptyLabel.GetComponent<KitScrollRow>() : null;

        /* After every row above, so a Steam name reaching the cache redraws
         * against what rows[] actually holds. */
        page.gameObject.AddComponent<SteamNameWatcher>().OnNames = Reload;
        // Build ends with a Reload, so the first page is filled as soon as the widgets exist.
        Reload();
    }

    internal void SetTabVisible(bool visible)
    {
        // Set before anything else, because Reload and Render return early while this is false.
        tabVisible = visible;
        if (!visible)
        {
            // The search field is unfocused so keystrokes stop going into a field that is about to
            // be hidden.
            UnfocusSearch();
            for (var i = 0; i < PageSize; i++)
            {
                if (rowElems[i] != null)
                {
                    rowElems[i].visibility = false;
                }

                if (previewElems[i] != null)
                {
                    previewElems[i].visibility = false;
                }
            }

            foreach (var element in new KitScrollRow[] { headerElem, searchElem, filterElem, emptyElem })
            {
                if (element != null)
                {
                    element.visibility = false;
                }
            }

            SetActiveSafe(prevBtn, false);
            SetActiveSafe(nextBtn, false);
            SetActiveSafe(pageLabel, false);
            // The band is relaid out after its three controls change active state, in both
            // branches.
            BandRow.For(page).Relayout();
            return;
        }

        /* Not the pinned rows: Render() decides which of those show. */
        foreach (var element in new KitScrollRow[] { headerElem, searchElem, filterElem })
        {
            if (element != null)
            {
                element.visibility = true;
            }
        }

        SetActiveSafe(prevBtn, true);
        SetActiveSafe(nextBtn, true);
        SetActiveSafe(pageLabel, true);
        // tabVisible is already true here, so this Reload runs; its Render shows only the rows,
        // previews and empty label that the current page needs.
        Reload();
        BandRow.For(page).Relayout();
    }

    /* Polled while the tab is visible: reloads when the notes or the room's
     * player count changed. */
    internal void Tick()
    {
        if (!tabVisible)
        {
            return;
        }

        // Outside a room the count is 0, the same value Reload stores then, so it stays stable.
        var count = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
        // Both values must match to skip. A player swap that keeps the count equal is not noticed
        // until the revision changes or another reload runs.
        if (NotesStore.Revision == readRevision && count == seenPlayerCount)
        {
            return;
        }

        Reload();
    }

    internal void Reload()
    {
        if (page == null || !tabVisible)
        {
            return;
        }

        // The room snapshot drives the InLobby filter, the caption dot, the row click's in-lobby
        // flag and the Steam-name requests until the next Reload.
        room = KnownNames.InRoom();
        directory = PlayerNotesCore.Directory(NotesStore.All());
        readRevision = NotesStore.Revision;
        seenPlayerCount = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;

        names.Clear();
        foreach (var entry in directory)
        {
            names[entry.SteamId] = KnownNames.Display(entry.SteamId, room);
        }

        RebuildView();
        Render();
    }

    private void RebuildView()
    {
        view.Clear();
        // Without a local SteamID the Mine filter admits no one, because of the length check
        // below.
        var me = ModerationActions.LocalSteamId ?? "";
        for (var i = 0; i < directory.Count; i++)
        {
            var player = directory[i];
            if (filter == Filter.InLobby && !room.ContainsKey(player.SteamId))
            {
                continue;
            }

            if (filter == Filter.Mine)
            {
                if (me.Length == 0)
                {
                    continue;
                }

                if (!player.Notes.Exists(n => n.AuthorSteamId == me))
                {
                    continue;
                }
            }

            // A player is admitted by the core match against the captured display name, or by one
            // of their notes' tag labels.
            if (!PlayerNotesCore.Matches(player, names[player.SteamId], search) && !LabelMatches(player))
            {
                continue;
            }

            view.Add(i);
        }

        // Clamps the page after the list shrinks. For example, page index 2 with 25 entries
        // filtered down to 8 gives TotalPages 1, so pageIndex becomes 0.
        pageIndex = Math.Min(pageIndex, TotalPages - 1);
    }

    /* The search also matches the notes' tag labels. */
    private bool LabelMatches(NotedPlayer player)
    {
        if (search.Length == 0)
        {
            return false;
        }

        foreach (var note in player.Notes)
        {
            if (NoteLabelMatches(in note))
            {
                return true;
            }
        }

        return false;
    }

    private bool NoteLabelMatches(in PlayerNote note)
    {
        // Only the tag is needed here. Notes without a tag never match, and the label is compared
        // as a case-insensitive substring.
        var tag = NoteTagsCore.Split(note.Text, out _);
        return tag != NoteTag.None && NoteTagStyle.Label(tag).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void Render()
    {
        if (!tabVisible)
        {
            return;
        }

        if (header != null)
        {
            var title = "<size=115%>" +
                        Core.Loc.T("Notes on players ({0})", directory.Count) + "</size>";
            header.labelTMP.text = title;
            MenuUiHelpers.SizeWrappedLabel(header, title, 250f);
        }

        for (var r = 0; r < PageSize; r++)
        {
            // Maps slot to view position: on page index 1, slot 3 reads view[13]. A slot shows
            // only while that position exists, and its row and preview toggle together.
            var vi = pageIndex * PageSize + r;
            var on = vi < view.Count;
            if (rowElems[r] != null)
            {
                rowElems[r].visibility = on;
            }

            if (previewElems[r] != null)
            {
                previewElems[r].visibility = on;
            }

            if (!on || rows[r] == null)
            {
                continue;
            }

            var player = directory[view[vi]];
            rows[r].labelTMP.text = RowCaption(player, rows[r].labelTMP);
            if (previews[r] != null)
            {
                previews[r].labelTMP.text = PreviewLine(player);
            }

            // For players not in the room whose display name is still the raw SteamId, a Steam
            // name is requested. When it arrives, SteamNameWatcher calls Reload.
            if (!room.ContainsKey(player.SteamId) && names[player.SteamId] == player.SteamId)
            {
                KnownNames.RequestSteamName(player.SteamId);
            }
        }

        if (emptyElem != null)
        {
            // The empty label shows only with an empty view; its text tells "no notes at all"
            // apart from "all filtered out".
            emptyElem.visibility = view.Count == 0;
        }

        if (emptyLabel != null && view.Count == 0)
        {
            var body = "<color=#6f7d88>" + (directory.Count == 0
                            ? Core.Loc.T("No notes yet.")
                            : Core.Loc.T("No matching notes.")) + "</color>";
            emptyLabel.labelTMP.text = body;
            MenuUiHelpers.SizeWrappedLabel(emptyLabel, body, 250f);
        }

        // Prev and Next are disabled at the ends; the handlers also check the bounds themselves.
        MenuUiHelpers.SetButtonEnabled(prevBtn, pageIndex > 0);
        MenuUiHelpers.SetButtonEnabled(nextBtn, pageIndex < TotalPages - 1);
        if (pageLabel != null)
        {
            pageLabel.labelTMP.text = Core.Loc.T("Page {0}/{1}", pageIndex + 1, TotalPages);
        }
    }

    private void PaintFilter()
    {
        if (filterChips == null)
        {
            return;
        }

        filterChips.SetChip(0, Core.Loc.T("In lobby"), true, filter == Filter.InLobby, null);
        filterChips.SetChip(1, Core.Loc.T("Mine"), true, filter == Filter.Mine, null);
        filterChips.SetChip(2, Core.Loc.T("All"), true, filter == Filter.All, null);
        filterChips.Relayout();
    }

    private void PickFilter(int index)
    {
        // A click on the active chip changes nothing. A new pick is also written to the static, so
        // later popups reopen on it.
        var next = (Filter)index;
        if (next == filter)
        {
            return;
        }

        filter = rememberedFilter = next;
        pageIndex = 0;
        PaintFilter();
        RebuildView();
        Render();
        // The scroll is reset because the old position may lie past the end of the new, shorter
        // list.
        page.scrollView.SetScrollPosition(0f);
    }

    /// <summary>
    /// "● Name  Notes (4) · date": a green dot when the player is in the
    /// lobby, grey otherwise, the count in the tone of the player's most
    /// serious note, and the newest note's date. The name is fitted to the
    /// room left beside the label's offset.
    /// </summary>
    private string RowCaption(NotedPlayer player, TMP_Text label)
    {
        var state = room.ContainsKey(player.SteamId) ? "#9bd17a" : "#8aa0b0";
        var worst = NoteTagsCore.MostSerious(player.Notes);
        var noteHex = NoteTagStyle.Hex(worst);

        var tail = "  <size=75%><color=" + noteHex + ">" + Core.Loc.T("Notes ({0})", player.Notes.Count) + "</color><color=#9aa4ad> · " + NotesSection.ShortDate(player.NewestUnix) + "</color></size>";

        // The width is 246 minus the label's offset, clamped so a negative offset never widens it:
        // an offset of 10 leaves 236.
        var available = 246f - Mathf.Max(0f, label.rectTransform.localPosition.x);
        // The builder is passed so the whole caption, dot and tail included, can be measured while
        // only the name is shortened.
        return MenuUiHelpers.FitNameToRow(label,
            (n) => "<color=" + state + ">●</color> " + n + tail,
            names[player.SteamId],
            available);
    }

    /// <summary>
    /// The row's second line: the newest note, or under a search the first
    /// note whose text, author or tag label matches. Rich-text tags in the
    /// note's body are stripped.
    /// </summary>
    private string PreviewLine(NotedPlayer player)
    {
        // Without a search, or when no note matches, the first note in the player's list is shown.
        var match = player.Notes[0];
        if (search.Length > 0)
        {
            foreach (var note in player.Notes)
            {
                // The preview match also looks at the note text and author name, so the shown line
                // is the one that most likely caused the hit.
                if (note.Text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                    || note.AuthorName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                    || NoteLabelMatches(in note))
                {
                    match = note;
                    break;
                }
            }
        }

        var tag = NoteTagsCore.Split(match.Text, out var body);

        // Rich text is stripped from the body, so markup typed into a note shows as plain text
        // rather than restyling the row; the tag's own lead supplies the styling.
        return "<size=75%>" + NoteTagStyle.Lead(tag) + "<color=#6f7d88>" + MenuUiHelpers.StripRichText(body) + "</color></size>";
    }

    private static string PreviewMarkup(string text)
    {
        return "<size=75%><color=#6f7d88>" + text + "</color></size>";
    }

    private void OnSearchChanged(string value)
    {
        // Null counts as empty and the value is trimmed, so adding only spaces leaves search
        // unchanged and skips the rebuild.
        var next = (value ?? "").Trim();
        if (next == search)
        {
            return;
        }

        search = next;
        // Back to the first page, since the old page index may not exist in the new result set.
        pageIndex = 0;
        RebuildView();
        Render();

        if (page != null && page.scrollView != null)
        {
            page.scrollView.SetScrollPosition(0f);
        }
    }

    private void Prev()
    {
        if (pageIndex <= 0)
        {
            return;
        }

        pageIndex--;
        Render();
        page.scrollView.SetScrollPosition(0f);
    }

    private void Next()
    {
        if (pageIndex >= TotalPages - 1)
        {
            return;
        }

        pageIndex++;
        Render();
        page.scrollView.SetScrollPosition(0f);
    }

    private void OnRowClicked(int slot)
    {
        // Same slot-to-view mapping as Render. Clicks on slots past the end of the view, or while
        // another page is still opening, are ignored.
        var index = pageIndex * PageSize + slot;
        if (index >= view.Count || MenuUiHelpers.IsOpenPending)
        {
            return;
        }

        // Players who cannot moderate can browse the list but not open a player page.
        if (!ModerationActions.LocalCanModerate)
        {
            return;
        }

        UnfocusSearch();
        var steamId = directory[view[index]].SteamId;
        // If the name map lacks the id, the raw SteamId is used as the title.
        var name = names.TryGetValue(steamId, out var resolved) ? resolved : steamId;
        // Reload is passed as the close callback, so the list reflects edits once the page closes.
        OpenPlayerPage(steamId, name, room.ContainsKey(steamId), Reload);
    }

    /// <summary>
    /// The shared per-player page: header, open-profile, removal history,
    /// and the note editor.
    /// </summary>
    internal static void OpenPlayerPage(string steamId, string name, bool inLobby, Action afterClose)
    {
        // Static so other panels can open the same page. afterClose runs when the page closes, and
        // also after NotesSection's own close path has closed the page.
        var sub = MenuUiHelpers.CreatePage(Core.Loc.T("Player Notes"), afterClose);
        var state = inLobby
            ? "<color=#9bd17a>" + Core.Loc.T("in lobby") + "</color>  "
            : "<color=#6f7d88>" + Core.Loc.T("offline") + "</color>  ";
        MenuUiHelpers.AddLabel(sub,
            "<size=115%>" + name + "</size>\n<size=75%>" + state + "<color=#6f7d88>" + steamId + "</color></size>");
        MenuUiHelpers.AddScrollViewButton(sub, Core.Loc.T("Open Steam profile"),
            () => SteamUtils.OpenProfile(steamId), null);
        MembersPanelController.BuildRemovedBeforeSection(sub, steamId);
        // The last callback reopens this page with the same arguments, building a fresh page.
        NotesSection.Build(sub, () =>
        {
            MenuUiHelpers.ClosePage(sub, null);
            afterClose();
        }, name, steamId, () => OpenPlayerPage(steamId, name, inLobby, afterClose));

        MenuUiHelpers.OpenPage(sub);
    }

    private void UnfocusSearch()
    {
        if (searchField != null && searchField.inputStringSystem != null)
        {
            searchField.inputStringSystem.isFocused = false;
        }
    }

    private static void SetActiveSafe(UnityEngine.Component c, bool active)
    {
        // Null components are tolerated, and SetActive is only called when the state actually
        // differs.
        if (c != null && c.gameObject.activeSelf != active)
        {
            c.gameObject.SetActive(active);
        }
    }
}
