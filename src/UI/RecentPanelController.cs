using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// The Recent tab: everyone this install has played with, 10 to a page, with whoever is in the
/// current lobby marked. A row opens that player's profile.
/// The page lives in ModPanel and belongs to ModPanel.PopupPage; this owns the tab's widgets on it.
/// </summary>
internal sealed class RecentPanelController
{
    private const int PageSize = 10;

    private readonly KitPopupPage page;
    private SharePermissions.UI.Kit.KitScrollRow offElem;
    private KitInputField searchField;

    private SharePermissions.UI.Kit.KitScrollRow searchElem;

    private KitLabel emptyLabel;

    private SharePermissions.UI.Kit.KitScrollRow emptyElem;
    private KitButton prevBtn, nextBtn;
    private KitLabel pageLabel;

    private readonly KitButton[] rows = new KitButton[PageSize];
    private readonly SharePermissions.UI.Kit.KitScrollRow[] rowElems = new SharePermissions.UI.Kit.KitScrollRow[PageSize];

    private List<RecentPlayer> all = new List<RecentPlayer>();
    private readonly List<RecentPlayer> view = new List<RecentPlayer>();
    private Dictionary<string, Player> room = new Dictionary<string, Player>(StringComparer.Ordinal);
    private string search = "";
    /// <summary>
    /// These start at -1 so the first Tick always reloads, even at revision 0 in an empty room.
    /// </summary>
    private int seenRevision = -1;
    private int seenPlayerCount = -1;
    private int pageIndex;
    /// <summary>
    /// This starts true so the Reload at the end of Build renders the rows.
    /// </summary>
    private bool tabVisible = true;

    internal int Count
    {
        get;
        private set;
    }

    // Counts the remembered players, so the badge and the header move as one. Synced when the tab
    // is built and whenever the list changes.
    private int countRevision = -1;

    // Whether the captions were last fitted with the display head on; Render re-fits when it changes.
    private bool captionsFitWithHeads;

    /// <summary>
    /// Raised only when the number changes, not on every revision.
    /// </summary>
    internal Action CountChanged;

    // The wearers on the page: the lobby's live head while the row's player is here, the remembered
    // head once they are not.
    private readonly EscRowHeads.State[] rowHeads = NewRowHeads();
    /// <summary>
    /// What each slot showed at the last render. Render compares against it before overwriting it,
    /// to know which slots changed player.
    /// </summary>
    private readonly RecentPlayer[] rowRecords = new RecentPlayer[PageSize];
    private readonly PlayerAvatar[] rowAvatars = new PlayerAvatar[PageSize];
    private readonly string[] drawnKey = new string[PageSize];
    private readonly HeadLook[] drawnLook = new HeadLook[PageSize];
    private readonly Color[] drawnTop = new Color[PageSize];
    private readonly Color[] drawnBottom = new Color[PageSize];

    private static EscRowHeads.State[] NewRowHeads()
    {
        var states = new EscRowHeads.State[PageSize];

        for (int i = 0; i < states.Length; i++)
            states[i] = new EscRowHeads.State(0.16f, 18f, 10f, "SP Recent Head");

        return states;
    }

    internal RecentPanelController(KitPopupPage page)
    {
        this.page = page;

        // CountChanged cannot be set yet inside the constructor, so this fills Count without
        // raising anything.
        SyncCount();
    }

    // A pure function of the memory, so it can key on the list revision alone.
    private void SyncCount()
    {
        // An unchanged revision means an unchanged list, so repeated ticks skip the read.
        if (RecentPlayers.Revision == countRevision) return;

        int n = RecentPlayers.All().Count;

        countRevision = RecentPlayers.Revision;

        // The revision can move with the count unchanged, for example when a record is updated. No
        // event is raised then.
        if (n == Count) return;

        Count = n;
        CountChanged?.Invoke();
    }

    /// <summary>
    /// Never fewer than one page: 0 players gives 1 page, 10 gives 1, 11 gives 2, 25 gives 3.
    /// </summary>
    private int TotalPages => Math.Max(1, (view.Count + PageSize - 1) / PageSize);

    internal void Build()
    {
        var bandPos = new Vector2(ModStyle.BandLeft, 20f);

        page.AddElement(t =>
        {
            prevBtn = MenuKit.CreateREPOButton(Loc.T("< Prev"), Prev, t, bandPos);
            nextBtn = MenuKit.CreateREPOButton(Loc.T("Next >"), Next, t, bandPos);
            pageLabel = MenuKit.CreateREPOLabel("", t, bandPos);

            // Fixed bricks for the buttons plus the counter's widest fill.
            var band = BandRow.For(page);

            band.Add(prevBtn, ModStyle.BandOrderLeading);
            // Sized for the widest counter, so the band does not shift as the page numbers change.
            band.Add(pageLabel, ModStyle.BandOrderMiddle, Loc.T("Page {0}/{1}", 99, 99));
            band.Add(nextBtn, ModStyle.BandOrderTrailing);
        });

        offElem = ElemOf(AddLabel(Hint(Loc.T("Not recording: Remember who I play with is off in Settings > Alerts."))));

        page.AddElementToScrollView(sv =>
        {
            searchField = MenuKit.CreateSearchBar(MenuUiHelpers.SearchHint(Loc.T("name, id")), OnSearchChanged, sv);
            searchField.labelTMP.fontSize = 14f;

            return searchField.rectTransform;
        }, 0f, 2f);
        // Null if no search bar was made. Every later use checks it.
        searchElem = searchField != null ? searchField.GetComponent<SharePermissions.UI.Kit.KitScrollRow>() : null;

        for (int i = 0; i < PageSize; i++)
        {
            // A copy per slot. Capturing the loop variable would make every row click with the
            // same final value.
            int slot = i;
            page.AddElementToScrollView(sv =>
            {
                var row = MenuKit.CreateREPOButton("", () => OnRowClicked(slot), sv);
                row.labelTMP.richText = true;
                row.labelTMP.enableAutoSizing = false;
                row.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(row, new Vector2(page.contentWidth, 24f));
                rows[slot] = row;

                return row.rectTransform;
            }, 0f, 2f);
            rowElems[i] = rows[i] != null ? rows[i].GetComponent<SharePermissions.UI.Kit.KitScrollRow>() : null;
        }

        emptyLabel = AddLabel("");
        emptyElem = ElemOf(emptyLabel);

        Reload();
    }

    internal void SetTabVisible(bool visible)
    {
        // Set before Reload, since Render returns early while the tab is hidden.
        tabVisible = visible;

        if (!visible)
        {
            // A focused search field outlives teardown and opening onto another tab would funnel the
            // game's typing into it.
            UnfocusSearch();

            DropHeads();

            for (int i = 0; i < PageSize; i++)
                if (rowElems[i] != null) rowElems[i].visibility = false;

            foreach (var e in new[] { offElem, searchElem, emptyElem })
                if (e != null) e.visibility = false;

            SetActiveSafe(prevBtn, false);
            SetActiveSafe(nextBtn, false);
            SetActiveSafe(pageLabel, false);

            BandRow.For(page).Relayout();

            return;
        }

        if (searchElem != null) searchElem.visibility = true;

        SetActiveSafe(prevBtn, true);
        SetActiveSafe(nextBtn, true);
        SetActiveSafe(pageLabel, true);
        // This is a Reload rather than a Render: the list and the lobby may have moved while
        // hidden, and Tick skipped them.
        Reload();

        BandRow.For(page).Relayout();
    }

    // Called by ModPanel's polling while this tab is the shown one.
    internal void Tick()
    {
        if (page == null) return;

        SyncCount();

        // Hidden tabs are inactive objects, so nothing a Reload would rebuild could be seen anyway;
        // the revision moves on while hidden and the next selection reloads.
        if (!tabVisible) return;

        // Reloads when the remembered list or the lobby's head count moved.
        int players = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;

        // Only the player count is compared, so the room map is reread when the count differs.
        if (RecentPlayers.Revision != seenRevision || players != seenPlayerCount)
            Reload();
        else if (SharePermissions.Core.ModConfig.ShowEscMenuHeads.Value != captionsFitWithHeads)

            // The setting changed since the last read, and the rows only measured their labels at
            // their own last render. Redraw re-fits them.
            Render();

        // Runs every tick, so a live head keeps following its avatar even when nothing reloaded.
        TickHeads();
    }

    private void TickHeads()
    {
        if (!SharePermissions.Core.ModConfig.ShowEscMenuHeads.Value)
        {
            DropHeads();

            return;
        }

        for (int i = 0; i < PageSize; i++)
        {
            var row = rowRecords[i];
            var label = rows[i] != null ? rows[i].labelTMP : null;

            // Empty slots and rows whose button is missing are skipped.
            if (row == null || label == null) continue;

            var state = rowHeads[i];

            // Due gates the head read. Follow below runs on every tick either way.
            if (EscRowHeads.Due(state))
            {
                // A player in the lobby shows the live head; anyone else shows the head the record
                // remembered.
                if (room.TryGetValue(row.SteamId, out var player) && player != null)
                {
                    MembersPanelController.ReadHead(player.ActorNumber, out var avatar, out var look, out var top, out var bottom);

                    rowAvatars[i] = avatar;

                    EscRowHeads.Show(state, label, look, top, bottom);
                }
                else
                {
                    rowAvatars[i] = null;

                    RememberedHead(i, row);

                    EscRowHeads.Show(state, label, drawnLook[i], drawnTop[i], drawnBottom[i]);
                }
            }

            EscRowHeads.Follow(state, label, rowAvatars[i] != null ? rowAvatars[i] : null);
        }
    }

    // What the record remembers wearing, rebuilt only when the row's own stored text changes. With
    // lobby heads off the look is stock, and a broken colour reads as the default.
    private void RememberedHead(int r, RecentPlayer record)
    {
        bool lobbyHeads = SharePermissions.Core.ModConfig.ShowLobbyHeads.Value;
        string text = record.Look ?? "";
        string top = record.TopHex ?? "";
        string bottom = record.BottomHex ?? "";
        // The lobby-heads setting is part of the key, so toggling it redraws. Newlines keep
        // neighbouring fields from running together into the same key.
        string key = $"{record.SteamId}\n{text}\n{top}\n{bottom}\n{lobbyHeads}";

        if (key == drawnKey[r]) return;

        drawnKey[r] = key;
        drawnLook[r] = lobbyHeads ? RecentText.DrawnLook(text, record.SteamId) : HeadLook.Stock;
        drawnTop[r] = RecentText.ParseHex(top) ?? EscRowHeads.Neutral;
        // A missing or unparseable colour falls back to the neutral colours rather than failing
        // the row.
        drawnBottom[r] = RecentText.ParseHex(bottom) ?? EscRowHeads.NeutralJaw;
    }

    private void DropHeads()
    {
        for (int i = 0; i < PageSize; i++)
        {
            EscRowHeads.Drop(rowHeads[i]);
            rowAvatars[i] = null;
        }
    }

    // Rereads the memory and the lobby and redraws.
    private void Reload()
    {
        if (page == null) return;

        // The revision and the count are taken with the read, so Tick compares against what was
        // actually drawn.
        all = RecentPlayers.All();
        seenRevision = RecentPlayers.Revision;
        seenPlayerCount = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
        room = KnownNames.InRoom();

        RebuildView();
        Render();
    }

    private void RebuildView()
    {
        view.Clear();

        // Filtering runs after ordering, so hits keep the lobby-aware order.
        foreach (var r in RecentPlayersCore.Ordered(all, room.Keys))
            if (RecentPlayersCore.Matches(r, search))
                view.Add(r);

        // Keeps the page in range when the view shrinks. On the third page with 12 hits left there
        // are 2 pages, so the view moves to the second. TotalPages is at least 1, so this never
        // goes below 0.
        pageIndex = Math.Min(pageIndex, TotalPages - 1);
    }

    private void Render()
    {
        if (!tabVisible) return;

        bool enabled = SharePermissions.Core.ModConfig.RememberRecentPlayers.Value;

        if (offElem != null) offElem.visibility = !enabled;

        captionsFitWithHeads = SharePermissions.Core.ModConfig.ShowEscMenuHeads.Value;

        // With heads off, every slot releases its head before the captions are fitted without
        // them.
        if (!captionsFitWithHeads) DropHeads();

        for (int i = 0; i < PageSize; i++)
        {
            // Page index 2, slot 3 shows view[23].
            int index = (pageIndex * PageSize) + i;
            bool has = index < view.Count;
            var player = has ? view[index] : null;
            var label = rows[i] != null ? rows[i].labelTMP : null;

            // An emptied slot drops its head; a slot that changed records re-checks it.
            if (player == null)
                EscRowHeads.Drop(rowHeads[i]);
            else if (rowRecords[i]?.SteamId != player.SteamId)
                EscRowHeads.Recheck(rowHeads[i]);

            // Stored only after the comparison above, which needs the previous record.
            rowRecords[i] = player;

            if (player == null) rowAvatars[i] = null;

            if (player != null)
                if (label != null) label.text = RowCaption(player, label, rowHeads[i]);

            if (rowElems[i] != null) rowElems[i].visibility = has;
        }

        // The empty page: an unreadable file, a search with no hits, and the empty list read
        // differently.
        bool empty = view.Count == 0;
        // With recording off and nothing ever remembered, only the off hint shows, not also
        // "Nobody yet". An unreadable file always gets its message.
        bool quiet = empty && all.Count == 0 && !RecentPlayers.FileUnreadable && !enabled;
        bool show = empty && !quiet;

        if (show)
        {
            string text = RecentPlayers.FileUnreadable
                ? Loc.T("The list could not be read. It is tried again in a few seconds.")
                : all.Count == 0
                    ? Loc.T("Nobody yet. Players you meet in lobbies appear here.")
                    : Loc.T("Nobody on the list matches.");

            Relabel(emptyLabel, "<color=#6f7d88>" + text + "</color>");
        }

        if (emptyElem != null) emptyElem.visibility = show;

        MenuUiHelpers.SetButtonEnabled(prevBtn, pageIndex > 0);
        MenuUiHelpers.SetButtonEnabled(nextBtn, pageIndex < TotalPages - 1);
        if (pageLabel != null) pageLabel.labelTMP.text = Loc.T("Page {0}/{1}", pageIndex + 1, TotalPages);
    }

    private string RowCaption(RecentPlayer p, TMP_Text label, EscRowHeads.State head)
    {
        bool inLobby = room.ContainsKey(p.SteamId);
        string presence = inLobby
            ? "<color=#9bd17a>" + Loc.T("in lobby") + "</color>"
            : "<color=#9aa4ad>" + RecentText.LastSeenText(p.LastUnix) + "</color>";
        string starred = p.Starred
            ? "<color=#ffd24a>" + Loc.T("Starred") + "</color><color=#6f7d88> · </color>"
            : "";

        // Smaller: a detail after the name, which stays the full size.
        string tail = $"  <size=75%>{starred}{presence}</size>";

        // The name fits the row: the panel's content width less the label's own left inset and,
        // while a head is shown beside another label, the head's shift.
        float lostHead = SharePermissions.Core.ModConfig.ShowEscMenuHeads.Value && head.shifted != label
            ? head.nameShift : 0f;
        // A negative label x counts as 0. With content width 400, a label at x 12 and a head shift
        // of 18 still to come, the name gets 400 - 4 - 12 - 18 = 366.
        float available = page.contentWidth - 4f - Mathf.Max(0f, label.rectTransform.localPosition.x) - lostHead;

        // The tail is fitted together with the name, so only the name is shortened to make room.
        return MenuUiHelpers.FitNameToRow(label, n => n + tail, NameOf(p), available);
    }

    // The lobby's display name while the player is here, what the record stores once they are not.
    private string NameOf(RecentPlayer p)
    {
        // Presence is decided by the same room map the caption uses, so the name and the "in
        // lobby" tag agree.
        return room.TryGetValue(p.SteamId, out _) ? KnownNames.Display(p.SteamId, room) : RecentText.StoredName(p);
    }

    // ---- handlers ----

    private void OnSearchChanged(string value)
    {
        // Null reads as empty. Edits that only add or remove surrounding spaces change nothing and
        // skip the rebuild.
        string trimmed = (value ?? "").Trim();

        if (trimmed == search) return;

        search = trimmed;
        // A new search always starts at page 1.
        pageIndex = 0;
        RebuildView();
        Render();

        // Page 1 can be taller than what is left to scroll down to.
        if (page != null && page.scrollView != null) page.scrollView.SetScrollPosition(0f);
    }

    private void Prev()
    {
        if (!tabVisible || pageIndex <= 0) return;

        pageIndex--;

        Render();
        page.scrollView.SetScrollPosition(0f);
    }

    private void Next()
    {
        if (!tabVisible || pageIndex >= TotalPages - 1) return;

        pageIndex++;

        Render();
        page.scrollView.SetScrollPosition(0f);
    }

    private void OnRowClicked(int slot)
    {
        int index = (pageIndex * PageSize) + slot;

        // The index is checked against the view at click time, since it can shrink after the
        // render. A pending open blocks a second one.
        if (!tabVisible || index >= view.Count || MenuUiHelpers.IsOpenPending) return;

        // Unfocused before leaving the tab, so typing on the profile does not land in the search
        // field.
        UnfocusSearch();

        // Reloads on return: a row opened through search must not stay in the filtered view once
        // its player is no longer remembered.
        ModPanel.OpenProfile(view[index].SteamId, Reload);
    }

    // ---- element helpers ----

    private KitLabel AddLabel(string richText)
    {
        // Filled inside the callback. If the callback never runs, null is returned.
        KitLabel made = null;

        page.AddElementToScrollView(sv =>
        {
            var label = MenuKit.CreateREPOLabel(richText, sv);
            label.labelTMP.richText = true;
            label.labelTMP.fontSize = 14f;
            MenuUiHelpers.SizeWrappedLabel(label, richText, page.contentWidth);
            made = label;

            return label.rectTransform;
        }, 0f, 6f);

        return made;
    }

    // The scroll row a label lives in, so a hiding pass can deactivate the row instead of leaving
    // an inactive label holding the column's space.
    private static SharePermissions.UI.Kit.KitScrollRow ElemOf(KitLabel label)
    {
        return label != null ? label.GetComponent<SharePermissions.UI.Kit.KitScrollRow>() : null;
    }

    private void Relabel(KitLabel label, string text)
    {
        if (label == null) return;

        label.labelTMP.text = text;
        MenuUiHelpers.SizeWrappedLabel(label, text, page.contentWidth);
    }

    private static string Hint(string text) => "<size=75%><color=#6f7d88>" + text + "</color></size>";

    private void UnfocusSearch()
    {
        // Focus is dropped directly on the input system, since a focused field captures the game's
        // typing.
        if (searchField != null && searchField.inputStringSystem != null) searchField.inputStringSystem.isFocused = false;
    }

    private static void SetActiveSafe(Component c, bool active)
    {
        if (c != null) c.gameObject.SetActive(active);
    }
}
