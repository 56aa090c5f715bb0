using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    // The whole Notes tab: search, lobby/mine/all filter, paged roster and the page opened
    // per player. Routing uses Select/Back/NoteOpen, visibility uses SetTabVisible/Tick, and
    // CountChanged feeds the tab-button count.
    internal sealed class NotesPanelController
    {
        private const int PageSize = 10;
        private const int FilterColumns = 3;
        private const float FilterCellHeight = 20f;
        private const float FilterFont = 12f;
        // Which roster view is showing. Remembered for the rest of the session.
        private enum Filter
        {
            InLobby,
            Mine,
            All
        }
        private static Filter rememberedFilter = Filter.All;
        // Fresh sessions open on "All", the standing default.
        internal static void ResetFilter() { rememberedFilter = Filter.All; }

        private readonly KitPopupPage page;
        // Re-collected after every note save, so the label is current again when the
        // client returns to the tab.
        internal int Count { get; private set; }
        // Raised whenever Count changes, so the tab caption can be re-painted.
        internal Action CountChanged;
        /// <summary>
        /// Ceiling division with a floor of one page, so an empty view still reads "Page 1/1". For
        /// example, 23 entries give (23 + 9) / 10 = 3 pages, and 0 entries give 1.
        /// </summary>
        private int TotalPages => Math.Max(1, (view.Count + PageSize - 1) / PageSize);

        private bool tabVisible = true;
        // Head captions come from this toggle; remember what it said last paint so
        // SteamRowHeads.Tick only redraws the rows when it has really flipped.
        private bool captionsWithHeads;

        private readonly KitButton[] rows = new KitButton[PageSize];
        private readonly KitScrollRow[] rowElems = new KitScrollRow[PageSize];
        // Search field, filter bar and the empty state are hidden with their rows when the
        // tab is switched away.
        private KitInputField searchField;
        private KitScrollRow searchElem;
        private ChipGrid filterChips;
        private KitScrollRow filterElem;
        private KitLabel emptyLabel;
        private KitScrollRow emptyElem;
        private KitButton prevBtn, nextBtn;
        private KitLabel pageLabel;
        // Avatars shown on the left of each row.
        private readonly SteamRowHeads heads = new SteamRowHeads(PageSize, "SP Notes Head");
        private List<NotedPlayer> directory = new List<NotedPlayer>();
        private readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
        private Dictionary<string, Player> room = new Dictionary<string, Player>(StringComparer.Ordinal);
        private readonly List<int> view = new List<int>();
        private string search = "";
        /// <summary>
        /// Each new controller starts on the last filter picked this session. ResetFilter only
        /// affects controllers built after it.
        /// </summary>
        private Filter filter = rememberedFilter;
        // fingerprint of the snapshot last read and the player count at that moment, so a
        // tab switch only re-reads the files when something really changed
        private int readRevision = -1;
        private int seenPlayerCount = -1;
        // the directory count is recomputed once per save, not on every menu update
        private int countRevision = -1;
        private int pageIndex;

        internal NotesPanelController(KitPopupPage page)
        {
            this.page = page;
            SyncCount();
        }

        // The search bar + filter bar + paged roster rows and the prev/page/next band, one
        // scroll row per element so each KitScrollRow.visibility is independently toggleable.
        internal void Build()
        {
            Vector2 bandPos = new Vector2(ModStyle.BandLeft, ModStyle.BandY);
            page.AddElement(t =>
            {
                prevBtn = MenuKit.CreateREPOButton(Loc.T("< Prev"), Prev, t, bandPos);
                nextBtn = MenuKit.CreateREPOButton(Loc.T("Next >"), Next, t, bandPos);
                pageLabel = MenuKit.CreateREPOLabel("", t, bandPos);
                var band = BandRow.For(page);
                band.Add(prevBtn, ModStyle.BandOrderLeading);
                band.Add(pageLabel, ModStyle.BandOrderMiddle, Loc.T("Page {0}/{1}", 99, 99));
                band.Add(nextBtn, ModStyle.BandOrderTrailing);
            });

            page.AddElementToScrollView(sv =>
            {
                searchField = MenuKit.CreateSearchBar(
                    MenuUiHelpers.SearchHint(Loc.T("name, id, text")), OnSearchChanged, sv);
                searchField.labelTMP.fontSize = 14f;
                return searchField.rectTransform;
            }, 0f, 2f);
            searchElem = searchField != null ? searchField.GetComponent<KitScrollRow>() : null;

            page.AddElementToScrollView(sv =>
            {
                filterChips = ChipGrid.Create(sv, page.contentWidth, FilterColumns, FilterCellHeight, FilterFont, 3, PickFilter);
                PaintFilter();
                return filterChips.rectTransform;
            }, 0f, 2f);
            filterElem = filterChips != null ? filterChips.rectTransform.GetComponent<KitScrollRow>() : null;

            for (int s = 0; s < PageSize; s++)
            {
                // Copy of the loop variable, so each row's click lambda captures its own slot.
                int slot = s;
                page.AddElementToScrollView(sv =>
                {
                    KitButton b = MenuKit.CreateREPOButton("", () => OnRowClicked(slot), sv, default(Vector2));
                    b.labelTMP.richText = true;
                    b.labelTMP.enableAutoSizing = false;
                    b.labelTMP.fontSize = 14f;
                    // Rows fill the content width.
                    MenuUiHelpers.PinButtonSize(b, new Vector2(page.contentWidth, 24f));
                    rows[slot] = b;
                    return b.rectTransform;
                }, 0f, 2f);
                // Read right after the builder call. It stays null if rows[s] was not assigned,
                // and every use null-checks it.
                rowElems[s] = rows[s] != null ? rows[s].GetComponent<KitScrollRow>() : null;
            }

            // The empty state is a scroll-view row of its own; PinButtonSize is skipped for it.
            page.AddElementToScrollView(sv =>
            {
                emptyLabel = MenuKit.CreateREPOLabel("", sv, default(Vector2));
                emptyLabel.labelTMP.richText = true;
                emptyLabel.labelTMP.fontSize = 14f;
                return emptyLabel.rectTransform;
            }, 0f, 0f);
            emptyElem = emptyLabel != null ? emptyLabel.GetComponent<KitScrollRow>() : null;

            // One Steam name listener for the session.
            page.gameObject.AddComponent<SteamNameWatcher>().OnNames = Reload;
            Reload();
        }

        // Called on every tab switch. Hiding every roster piece (not just the rows) is what
        // keeps it off screen; coming back re-reads and re-renders the last page with search,
        // filter and page position intact.
        internal void SetTabVisible(bool visible)
        {
            tabVisible = visible;
            if (!visible)
            {
                UnfocusSearch();
                for (int s = 0; s < PageSize; s++)
                {
                    if (rowElems[s] != null) rowElems[s].visibility = false;
                    heads.Assign(s, null);
                }
                // The search bar, the filter bar and the empty state are scroll rows too.
                foreach (KitScrollRow element in new[] { searchElem, filterElem, emptyElem })
                {
                    if (element != null) element.visibility = false;
                }
                SetActiveSafe(prevBtn, false);
                SetActiveSafe(nextBtn, false);
                SetActiveSafe(pageLabel, false);
                BandRow.For(page).Relayout();
                return;
            }

            if (searchElem != null) searchElem.visibility = true;
            if (filterElem != null) filterElem.visibility = true;
            SetActiveSafe(prevBtn, true);
            SetActiveSafe(nextBtn, true);
            SetActiveSafe(pageLabel, true);
            // Row and empty-state visibility come back through Render, not here.
            Reload();
            BandRow.For(page).Relayout();
        }

        // Once a frame: pick up new notes and joins, and flip between the per-row head icons
        // and the caption-prefixed marker with the setting. The count itself is checked every
        // frame - it is a revision compare until a save actually happens.
        internal void Tick()
        {
            SyncCount();
            if (!tabVisible) return;
            // Joins and leaves are detected by the room's player count alone. With no room the
            // count is 0.
            int playerCount = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
            if (NotesStore.Revision != readRevision || playerCount != seenPlayerCount)
            {
                Reload();
            }
            else if (SteamRowHeads.On != captionsWithHeads)
            {
                Render();
            }
            heads.Tick(rows);
        }

        // Recount only when NotesStore says the snapshot really changed, so the per-frame
        // Tick costs a compare instead of reading and parsing every notes file.
        private void SyncCount()
        {
            if (NotesStore.Revision == countRevision) return;
            int count = PlayerNotesCore.Directory(NotesStore.All()).Count;
            countRevision = NotesStore.Revision;
            // CountChanged fires only when the number differs, not on every revision bump.
            if (count == Count) return;
            Count = count;
            CountChanged?.Invoke();
        }

        internal void Reload()
        {
            // A no-op while hidden. SetTabVisible(true) calls it again on return.
            if (page == null || !tabVisible) return;
            // The room map is read first because Display and the in-lobby filter both use it.
            room = KnownNames.InRoom();
            directory = PlayerNotesCore.Directory(NotesStore.All());
            // Stamping the revision and player count here keeps Tick from reloading again next
            // frame. A Reload skipped while hidden leaves these stale, so the next visible Tick
            // catches up.
            readRevision = NotesStore.Revision;
            seenPlayerCount = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
            names.Clear();
            foreach (NotedPlayer player in directory)
            {
                // RebuildView and Render index names with [], so every directory id must have an
                // entry. Directory and names are always refreshed together here.
                names[player.SteamId] = KnownNames.Display(player.SteamId, room);
            }

            RebuildView();
            Render();
        }

        private void RebuildView()
        {
            view.Clear();
            string me = ModerationActions.LocalSteamId ?? "";
            for (int i = 0; i < directory.Count; i++)
            {
                NotedPlayer player = directory[i];
                if (filter == Filter.InLobby && !room.ContainsKey(player.SteamId)) continue;
                if (filter == Filter.Mine)
                {
                    // With no local id known, "Mine" shows nobody.
                    if (me.Length == 0 || !player.Notes.Exists(n => n.AuthorSteamId == me)) continue;
                }
                // A search by the tag's own word ("toxic") has to find the player too. Only
                // consulted when Matches already fails, so the common name/id search costs
                // nothing extra.
                if (!PlayerNotesCore.Matches(player, names[player.SteamId], search) && !LabelMatches(player)) continue;
                view.Add(i);
            }
            // Clamp after every rebuild so a view that shrank never leaves pageIndex past its last
            // page. With an empty view this lands on 0.
            pageIndex = Math.Min(pageIndex, TotalPages - 1);
        }

        // Whether any of the player's notes wears a tag whose display label contains the
        // search text.
        private bool LabelMatches(NotedPlayer player)
        {
            if (search.Length == 0) return false;
            foreach (var note in player.Notes)
            {
                if (NoteLabelMatches(note)) return true;
            }
            return false;
        }

        private bool NoteLabelMatches(in PlayerNote note)
        {
            NoteTag tag = NoteTagsCore.Split(note.Text, out _);
            return tag != NoteTag.None && NoteTagStyle.Label(tag).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Render()
        {
            if (!tabVisible) return;
            // Recorded before the captions are built, because RowCaption reads it to drop the
            // marker when heads are shown.
            captionsWithHeads = SteamRowHeads.On;
            int offset = pageIndex * PageSize;
            for (int slot = 0; slot < PageSize; slot++)
            {
                int entry = offset + slot;
                bool used = entry < view.Count;
                if (rowElems[slot] != null) rowElems[slot].visibility = used;
                // Assigned before the null-row skip, so an unused slot always has its avatar
                // cleared.
                heads.Assign(slot, used ? directory[view[entry]].SteamId : null);
                if (!used || rows[slot] == null) continue;
                NotedPlayer player = directory[view[entry]];
                rows[slot].labelTMP.text = RowCaption(player, rows[slot].labelTMP, slot);
                // A player outside the room still shown by raw ID: ask Steam for the name.
                if (!room.ContainsKey(player.SteamId) && names[player.SteamId] == player.SteamId)
                {
                    KnownNames.RequestSteamName(player.SteamId);
                }
            }
            // The bars only earn their space once the player list has anything on it at
            // all - with no notes the tab is completely empty.
            if (searchElem != null) searchElem.visibility = directory.Count > 0;
            if (filterElem != null) filterElem.visibility = directory.Count > 0;
            if (emptyElem != null) emptyElem.visibility = view.Count == 0;
            if (emptyLabel != null && view.Count == 0)
            {
                // An empty directory and an empty filtered view get different messages.
                string empty = "<color=#6f7d88>" + Loc.T(directory.Count == 0
                    ? "No notes yet. Add one from a player's page on the Members tab."
                    : "No matching notes.") + "</color>";
                emptyLabel.labelTMP.text = empty;
                MenuUiHelpers.SizeWrappedLabel(emptyLabel, empty, page.contentWidth);
            }
            MenuUiHelpers.SetButtonEnabled(prevBtn, pageIndex > 0);
            MenuUiHelpers.SetButtonEnabled(nextBtn, pageIndex < TotalPages - 1);
            if (pageLabel != null) pageLabel.labelTMP.text = Loc.T("Page {0}/{1}", pageIndex + 1, TotalPages);
        }

        private void PaintFilter()
        {
            if (filterChips == null) return;
            filterChips.SetChip(0, Loc.T("In lobby"), true, filter == Filter.InLobby);
            filterChips.SetChip(1, Loc.T("Mine"), true, filter == Filter.Mine);
            filterChips.SetChip(2, Loc.T("All"), true, filter == Filter.All);
            filterChips.Relayout();
        }

        private void PickFilter(int index)
        {
            // Chip index maps straight onto the enum: 0 InLobby, 1 Mine, 2 All. PaintFilter must
            // lay the chips out in the same order.
            var picked = (Filter)index;
            if (picked == filter) return;
            filter = rememberedFilter = picked;
            pageIndex = 0;
            PaintFilter();
            RebuildView();
            Render();
            page.scrollView.SetScrollPosition(0f);
        }

        // "<marker> <name>   Notes (3) · <date>" with the tail at a smaller size. The name is
        // cut to fit the row. After it comes the preview note's tag lead and as much of its
        // text as still fits; if even the bare tag does not fit, the caption stays alone.
        private string RowCaption(NotedPlayer player, TMP_Text label, int slot)
        {
            // The marker is green in the room and grey otherwise. It is left out when per-row head
            // icons carry the avatar.
            string lead = captionsWithHeads ? "" : "<color=" + (room.ContainsKey(player.SteamId) ? "#9bd17a" : "#8aa0b0") + ">●</color> ";
            string inLobby = room.ContainsKey(player.SteamId) ? "<color=#9bd17a>" + Loc.T("in lobby") + "</color><color=#6f7d88> · </color>" : "";
            string tail = "  <size=75%>" + inLobby + "<color=" + NoteTagStyle.Hex(NoteTagsCore.MostSerious(player.Notes)) + ">" +
                Loc.T("Notes ({0})", player.Notes.Count) + "</color><color=#9aa4ad> · " + NotesSection.ShortDate(player.NewestUnix) + "</color></size>";
            // Available width: the content width minus the label's offset and the pending
            // head icon shift.
            float rowMax = page.contentWidth - 4f - Mathf.Max(0f, label.rectTransform.localPosition.x) - heads.PendingShift(slot, label);
            string caption = MenuUiHelpers.FitNameToRow(label, n => lead + n + tail, names[player.SteamId], rowMax);
            PlayerNote preview = PreviewNote(player);
            NoteTag tag = NoteTagsCore.Split(preview.Text, out string text);
            text = MenuUiHelpers.StripRichText(text).Replace('\n', ' ').Replace('\r', ' ').Trim();
            // Text that is empty after stripping shows the bare tag lead if there is a tag and it
            // fits. Otherwise the name caption is shown alone.
            if (text.Length == 0) return tag == NoteTag.None || tagWidth("") > rowMax ? caption : WithText("");
            float tagWidth(string body) => label.GetPreferredValues(WithText(body)).x;
            // A lone "…" back from Fit is taken to mean none of the text fits.
            string fitted = CaptionWidth.Fit("", text, rowMax, tagWidth);
            return fitted != "…" ? WithText(fitted)
                // nothing of the text fits - the bare tag if it fits, else the caption alone
                : tag == NoteTag.None || tagWidth("") > rowMax ? caption
                : WithText("");

            string WithText(string body) =>
                caption + "  <size=75%>" + NoteTagStyle.Lead(tag) + "<color=#6f7d88>" + body + "</color></size>";
        }

        // The note the row's tail speaks for: the first one. With a search active the pick
        // flips to the first note whose text, author or tag label the search matches, so the
        // row hints why it matched.
        private PlayerNote PreviewNote(NotedPlayer player)
        {
            // Every directory entry needs at least one note, since Notes[0] throws on an empty
            // list.
            PlayerNote preview = player.Notes[0];
            if (search.Length == 0) return preview;
            foreach (var note in player.Notes)
            {
                if (note.Text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    note.AuthorName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    NoteLabelMatches(note))
                {
                    return note;
                }
            }
            return preview;
        }

        private void OnSearchChanged(string value)
        {
            string cleaned = (value ?? "").Trim();
            // Trimmed before the compare, so typing only surrounding spaces neither resets the
            // page nor rebuilds the view.
            if (cleaned == search) return;
            search = cleaned;
            // A new search or filter always restarts at page one, scrolled to the top.
            pageIndex = 0;
            RebuildView();
            Render();
            if (page != null && page.scrollView != null) page.scrollView.SetScrollPosition(0f);
        }

        private void Prev()
        {
            if (pageIndex <= 0) return;
            pageIndex--;
            Render();
            page.scrollView.SetScrollPosition(0f);
        }

        private void Next()
        {
            if (pageIndex >= TotalPages - 1) return;
            pageIndex++;
            Render();
            page.scrollView.SetScrollPosition(0f);
        }

        private void OnRowClicked(int slot)
        {
            int entry = pageIndex * PageSize + slot;
            // Clicks on a slot past the view are ignored, as is any click while another page open
            // is pending.
            if (entry >= view.Count || MenuUiHelpers.IsOpenPending) return;
            // Only a local user who can moderate opens the notes page.
            if (!ModerationActions.LocalCanModerate) return;
            UnfocusSearch();
            string steamId = directory[view[entry]].SteamId;
            string name = names.TryGetValue(steamId, out var n) ? n : steamId;
            // Reload runs after the page closes, so edits made there show in the roster.
            OpenPlayerPage(steamId, name, Reload);
        }

        // Opens a player's notes page. The page's own back action runs afterClose and then
        // back, when given; closing from the notes section runs afterClose only.
        internal static void OpenPlayerPage(string steamId, string name, Action afterClose, Action back = null)
        {
            KitPopupPage sub = MenuUiHelpers.CreatePage(Loc.T("Player Notes"), () => { afterClose(); back?.Invoke(); });
            // Presence is looked up fresh, since this static method has no access to the
            // controller's room map.
            bool present = KnownNames.InRoom().ContainsKey(steamId);
            string status = present
                ? "<color=#9bd17a>" + Loc.T("in lobby") + "</color>  "
                : "<color=#6f7d88>" + Loc.T("offline") + "</color>  ";
            MenuUiHelpers.AddLabel(sub, "<size=115%>" + name + "</size>\n<size=75%>" +
                status + "<color=#6f7d88>" + steamId + "</color></size>");
            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Open Steam profile"), () => SteamUtils.OpenProfile(steamId), null);
            MembersPanelController.BuildRemovedBeforeSection(sub, steamId);
            // The reopen callback passes the same afterClose and back, so a rebuilt page keeps the
            // full return chain. Closing from the section skips back.
            NotesSection.Build(sub, () => { MenuUiHelpers.ClosePage(sub); afterClose(); }, name, steamId, () => OpenPlayerPage(steamId, name, afterClose, back));
            MenuUiHelpers.OpenPage(sub);
        }

        // Clear the search field's own focus so key presses aren't swallowed after a
        // tab-away or a roster open.
        private void UnfocusSearch()
        {
            if (searchField != null && searchField.inputStringSystem != null)
            {
                searchField.inputStringSystem.isFocused = false;
            }
        }

        // null-safe SetActive; the row/band fields are only assigned inside their Build
        // builders
        private static void SetActiveSafe(Component c, bool active)
        {
            // SetActive is called only when the state actually differs.
            if (c != null && c.gameObject.activeSelf != active) c.gameObject.SetActive(active);
        }
    }
}
