/*
 * Drives the History page of the moderation popup. At construction it gathers persisted and
 * in-memory audit lines, files each one once into a set of parallel per-entry lists (stripped
 * text, lowercase text, title, time, initiator), and builds `view`, the indices that pass the
 * facet, initiator and search filters. `Build` must run before any rendering, because every widget
 * field stays null until then and each use is null-guarded. The list view shows `view` ten rows at
 * a time, newest first. Clicking a row switches to a detail view, which parses the entry into
 * label/value lines and offers copy, Steam, ban, notes and all-events actions. `Tick` polls
 * `AuditLog.Appended` each frame to file new lines and refresh the visible page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SharePermissions.Core;
using SharePermissions.Players;
using TMPro;
using UnityEngine;
using SharePermissions.UI.Kit;

namespace SharePermissions.UI
{
    // The History page: a 10-row list of recent moderation events, paged, with a detail view per
    // event. Owns every History widget and all of its state.
    //
    // Tick picks up newly appended audit entries and fires CountChanged only when something new
    // was filed.
    internal sealed class HistoryPageController
    {
        /// <summary>
        /// Sizes the row, head and row-element arrays, and drives page arithmetic: the global index
        /// of a slot is `pageIndex * PageSize + slot`.
        /// </summary>
        private const int PageSize = 10;
        /// <summary>
        /// Cap on shown detail lines; `SelectSlot` fills at most this many slots, so any further
        /// lines from `BuildDetailLines` are not displayed.
        /// </summary>
        private const int DetailRows = 20;

        private readonly KitPopupPage page;
        /// <summary>
        /// Raw entry texts, oldest first and only ever appended to. Each parallel list below is
        /// indexed by the same position, and `view` stores positions into it.
        /// </summary>
        private readonly List<string> entries;

        /// <summary>
        /// Zero-based page counted from the newest entry. Every filter change and
        /// `ShowAllEventsForDetail` reset it to 0.
        /// </summary>
        private int pageIndex;
        /// <summary>
        /// 0 means All; otherwise one of the Facet constants, which is also the chip index passed
        /// to `PickFacet`.
        /// </summary>
        private int facetIndex;
        /// <summary>
        /// Index into `initiators`; 0 is the null "All" slot and disables initiator filtering in
        /// `RebuildView`.
        /// </summary>
        private int initiatorIndex;
        private KitButton eventsBtn, notesBtn;
        private KitScrollRow eventsElem, notesElem;
        private KitLabel emptyLabel;
        private KitScrollRow emptyElem;
        private KitInputField searchField;
        private KitScrollRow searchElem;
        private ChipRow facetChips;
        /// <summary>
        /// These values are both chip positions in `FacetLabels` and the group numbers `GroupOf`
        /// returns, so the two must stay aligned.
        /// </summary>
        private const int FacetKicksBans = 1, FacetPlayer = 2, FacetAccess = 3, FacetAlerts = 4, FacetLobby = 5;
        private KitScrollRow facetElem;
        private KitButton initiatorBtn;
        private KitScrollRow initiatorElem;
        private KitButton prevBtn, nextBtn, backBtn, copyBtn, steamBtn, banBtn;
        private KitLabel pageLabel;
        private const int BanBandOrder = 35;
        /// <summary>
        /// Null when the open entry has no core "Steam ID" field. The Steam, notes, events and ban
        /// paths only act after `TryParseValidSteamId` accepts it.
        /// </summary>
        private string detailSteamId;
        private string detailName = "";

        /// <summary>
        /// Starts true. Most handlers return early while it is false, so input on a hidden tab
        /// changes no state.
        /// </summary>
        private bool tabVisible = true;

        /// <summary>
        /// Last `NotesStore.Revision` used for the notes caption; `Tick` recomputes the caption
        /// only when the store's revision differs from this.
        /// </summary>
        private int notesRevisionSeen = -1;

        /// <summary>
        /// Rich-text-stripped text of the entry open in detail view; null in list view.
        /// `CopyDetail` does nothing while it is null or empty.
        /// </summary>
        private string detailRaw;
        private bool detailMode;
        /// <summary>
        /// Scroll offset of the list at the moment a row was opened. `BackToList` restores it after
        /// `ShowList` has scrolled to the top.
        /// </summary>
        private float listOffset;
        /// <summary>
        /// Last `AuditLog.Appended` value already filed. `Tick` treats the difference from the
        /// current value as the number of new entries.
        /// </summary>
        private int seenAppended;

        /// <summary>
        /// Raised by `Tick` after new entries are filed, whether or not the current filters show
        /// them.
        /// </summary>
        internal Action CountChanged;

        // Indices into entries that pass the current filters; the newest entry is stored last.
        private readonly List<int> view = new List<int>();
        /// <summary>
        /// Always stored trimmed and lowercased, so it compares ordinally against the lowercased
        /// per-entry indexes.
        /// </summary>
        private string searchText = "";
        /// <summary>
        /// Slot 0 holds null and stands for "All". Later slots hold each distinct "By" value, in
        /// the order first seen.
        /// </summary>
        private readonly List<string> initiators = new List<string> { null };
        /// <summary>
        /// Ordinal set that guards `initiators`, so each distinct initiator string is appended only
        /// once.
        /// </summary>
        private readonly HashSet<string> seenInitiators = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One slot per entry: the entry's "By" value, or null when it has none. It is read by
        /// `RebuildView` and `InitiatorsLatestFirst`.
        /// </summary>
        private readonly List<string> entryInitiators = new List<string>();
        // Stripped and lowercased once per entry, ever (indexed in step with entries) so a search
        // keystroke never re-strips every entry per filtered view.
        private readonly List<string> entryStripped = new List<string>();
        private readonly List<string> entryStrippedLower = new List<string>();
        private readonly List<string> entryTitleLower = new List<string>();
        /// <summary>
        /// Stored timestamp per entry, or null. When null, the detail view falls back to the
        /// bracketed time text in the entry.
        /// </summary>
        private readonly List<DateTime?> entryTimes = new List<DateTime?>();

        private readonly KitButton[] rows = new KitButton[PageSize];
        /// <summary>
        /// One head per list row; `Assign(slot, null)` clears a slot, and this is done whenever
        /// rows are hidden.
        /// </summary>
        private readonly SteamRowHeads heads = new SteamRowHeads(PageSize, "SP Log Head");
        private readonly KitScrollRow[] rowElems = new KitScrollRow[PageSize];
        private readonly KitLabel[] detailRows = new KitLabel[DetailRows];
        private readonly KitScrollRow[] detailRowElems = new KitScrollRow[DetailRows];

        internal HistoryPageController(KitPopupPage page)
        {
            // The counter is read right after collecting, so `Tick` only files entries that were
            // appended after this snapshot.
            this.page = page;
            // Persisted lines from before this startup first (oldest first), then the live store.
            // Every entry is indexed as it is added.
            List<(string Entry, DateTime? When)> fresh = CollectEntries();
            seenAppended = AuditLog.Appended;

            // `IndexEntry` runs once per stored entry, in the same order, which keeps every
            // parallel list the same length as `entries`.
            entries = new List<string>(fresh.Count);
            foreach ((string entry, DateTime? when) in fresh)
            {
                entries.Add(entry);
                IndexEntry(entry, when);
            }
            // With the default filters (All, All, empty search), the first view holds every entry
            // index.
            RebuildView();
        }

        /// <summary>
        /// Builds the startup list. With `PersistHistory` on, the store's past lines come first;
        /// the in-memory texts, configured count and current scope are handed to `PastEntries`. The
        /// in-memory timed entries are always appended after, so the result stays oldest first.
        /// </summary>
        private static List<(string Entry, DateTime? When)> CollectEntries()
        {
            IReadOnlyList<(string Entry, DateTime? When)> mem = AuditLog.GetTimedEntries();
            var fresh = new List<(string Entry, DateTime? When)>(mem.Count);
            if (ModConfig.PersistHistory.Value)
            {
                var memSeen = new HashSet<string>();
                foreach ((string Entry, DateTime? When) in mem) memSeen.Add(Entry);
                fresh.AddRange(AuditStore.PastEntries(ModConfig.PersistedHistoryCount.Value, memSeen,
                    HistoryScope.Current()));
            }
            // In-memory entries go last, so they count as the newest in paging.
            fresh.AddRange(mem);
            return fresh;
        }

        private int ViewCount => view.Count;
        /// <summary>
        /// Ceiling division, never below 1, so the label reads "Page 1/1" even when empty. For
        /// example, 0→1, 10→1, 11→2 and 25→3.
        /// </summary>
        private int TotalPages => Math.Max(1, (ViewCount + PageSize - 1) / PageSize);
        /// <summary>
        /// Counts all filed entries regardless of filters; `Tick` keeps it current.
        /// </summary>
        internal int Count => entries.Count;

        /// <summary>
        /// The wording follows `HistoryScope.Current()`, where "me" selects the own-lobbies text.
        /// It is shown only when no entry exists at all.
        /// </summary>
        private static string EmptyText()
            => HistoryScope.Current() == "me"
                ? Loc.T("No moderation events in your lobbies yet.")
                : Loc.T("No moderation events in this host's lobbies yet.");

        // ---- construction ---------------------------------------------------------------------

        internal void Build()
        {
            // Creates the bottom band widgets once: Prev/Next and the page label for the list
            // view, and Back/Copy/Steam/Ban for the detail view. They are registered with the
            // page's BandRow. `ShowList` and `SelectSlot` later toggle which ones are active.
            page.AddElement(t =>
            {
                prevBtn = MenuKit.CreateREPOButton(Loc.T("< Prev"), Prev, t, BandPos);
                nextBtn = MenuKit.CreateREPOButton(Loc.T("Next >"), Next, t, BandPos);
                backBtn = MenuKit.CreateREPOButton(Loc.T("< Back"), BackToList, t, BandPos);
                copyBtn = MenuKit.CreateREPOButton(Loc.T("Copy"), CopyDetail, t, BandPos);
                steamBtn = MenuKit.CreateREPOButton("Steam", OpenSteam, t, BandPos);
                // The Steam caption is fixed rich-text colour markup and is not passed through
                // Loc.
                steamBtn.labelTMP.richText = true;
                steamBtn.labelTMP.text = "<color=#66c0f4>Steam</color>";
                banBtn = MenuKit.CreateREPOButton(Loc.T("Ban"), BanDetail, t, BandPos);
                MenuUiHelpers.MakeDanger(banBtn);
                // Text stays empty until `RenderList` writes "Page x/y".
                pageLabel = MenuKit.CreateREPOLabel("", t, BandPos);

                // The slots arrange per view - list or detail. The detail slots share the list
                // slots' Order, so they land where those widgets sit. The ban button gets its own
                // Order, so hiding it in the list view does not disturb the other slots.
                var band = BandRow.For(page);
                // Prev/Back, Page/Steam and Next/Copy each share an Order; BanBandOrder (35) sits
                // between the trailing ones and the lobby's.
                band.Add(prevBtn, ModStyle.BandOrderLeading, null);
                band.Add(backBtn, ModStyle.BandOrderLeading, null);
                // The page label and the copy button get an alternate caption as the third
                // argument (a two-digit page count, "Copied"); the rest pass null.
                band.Add(pageLabel, ModStyle.BandOrderMiddle, Loc.T("Page {0}/{1}", 99, 99));
                band.Add(steamBtn, ModStyle.BandOrderMiddle, null);
                band.Add(nextBtn, ModStyle.BandOrderTrailing, null);
                band.Add(copyBtn, ModStyle.BandOrderTrailing, Loc.T("Copied"));
                band.Add(banBtn, BanBandOrder, null);
            });

            // Adds the scroll-view rows. The search bar, facet chips and initiator button come
            // first, then the list rows, then the detail lines and links, then the empty-state
            // label. Each handle is kept for later visibility toggling.
            page.AddElementToScrollView(sv =>
            {
                searchField = MenuKit.CreateSearchBar(MenuUiHelpers.SearchHint(Loc.T("name, id, action")), OnSearchChanged, sv);
                searchField.labelTMP.fontSize = 14f;
                return searchField.rectTransform;
            }, 0f, 2f);
            // The KitScrollRow components are what `visibility` toggles act on; each lookup is
            // guarded like every widget use in the class.
            searchElem = searchField != null ? searchField.GetComponent<KitScrollRow>() : null;

            page.AddElementToScrollView(sv =>
            {
                // One chip per `FacetLabels` entry; a click hands the chip index to `PickFacet`.
                facetChips = ChipRow.Create(sv, page.contentWidth, 24f, 14f, FacetLabels.Length, PickFacet, false);
                RefreshFacetChips();
                return facetChips.rectTransform;
            }, 0f, 2f);
            facetElem = facetChips != null ? facetChips.rectTransform.GetComponent<KitScrollRow>() : null;

            page.AddElementToScrollView(sv =>
            {
                // Shown by `RenderList` only when `initiators` holds more than the "All" slot; a
                // click opens a separate chooser page.
                initiatorBtn = MenuKit.CreateREPOButton(InitiatorCaption(), OpenInitiatorPicker, sv, Vector2.zero);
                initiatorBtn.labelTMP.richText = true;
                initiatorBtn.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(initiatorBtn, new Vector2(page.contentWidth, 24f));
                return initiatorBtn.rectTransform;
            }, 0f, 2f);
            initiatorElem = initiatorBtn != null ? initiatorBtn.GetComponent<KitScrollRow>() : null;

            for (int i = 0; i < PageSize; i++)
            {
                // A C# for-loop variable is one shared variable, so without this copy every click
                // lambda would see `PageSize` and pass a wrong slot.
                int slot = i;
                page.AddElementToScrollView(sv =>
                {
                    rows[slot] = MenuKit.CreateREPOButton("", () => SelectSlot(slot), sv, Vector2.zero);
                    rows[slot].labelTMP.richText = true;
                    // Auto-size would step the caption down on long names and change the line
                    // height; the font size is pinned instead. An overflowing caption is cut by the
                    // row and readable in the detail view, which word-wraps.
                    rows[slot].labelTMP.enableAutoSizing = false;
                    rows[slot].labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(rows[slot], new Vector2(page.contentWidth, 24f));
                    return rows[slot].rectTransform;
                }, 0f, 2f);
                rowElems[i] = rows[i] != null ? rows[i].GetComponent<KitScrollRow>() : null;
            }

            for (int i = 0; i < DetailRows; i++)
            {
                int slot = i;
                page.AddElementToScrollView(sv =>
                {
                    // Detail labels wrap, and `SelectSlot` sizes each one to its text with
                    // `SizeWrappedLabel`.
                    detailRows[slot] = MenuKit.CreateREPOLabel("", sv, Vector2.zero);
                    detailRows[slot].labelTMP.enableWordWrapping = true;
                    detailRows[slot].labelTMP.richText = true;
                    // A wrapping slot is sized by SizeWrappedLabel, so its font size is pinned too.
                    detailRows[slot].labelTMP.fontSize = 14f;
                    return detailRows[slot].rectTransform;
                }, 0f, 2f);
                detailRowElems[i] = detailRows[i] != null ? detailRows[i].GetComponent<KitScrollRow>() : null;
            }

            // The all-events and notes links are built after the detail lines and start hidden;
            // `SelectSlot` shows them only for entries with a valid Steam ID.
            eventsBtn = AddDetailLink(ShowAllEventsForDetail, out eventsElem);
            notesBtn = AddDetailLink(OpenDetailNotes, out notesElem);

            // The empty-state text here is replaced by `RenderList` (`EmptyText` or "No matching
            // events.") whenever the view is empty.
            page.AddElementToScrollView(sv =>
            {
                emptyLabel = MenuKit.CreateREPOLabel(Loc.T("No moderation events yet."), sv, Vector2.zero);
                emptyLabel.labelTMP.fontSize = 14f;
                return emptyLabel.rectTransform;
            }, 0f, 0f);
            emptyElem = emptyLabel != null ? emptyLabel.GetComponent<KitScrollRow>() : null;

            // Leaves the page in list view with the first page rendered.
            ShowList();
        }

        // A detail-view link row (all events for the player / their notes), built identically both
        // times, only the click differs.
        private KitButton AddDetailLink(Action onClick, out KitScrollRow elem)
        {
            // Filled inside the callback, so it stays null if the callback does not produce a
            // button, and the out row is then null too.
            KitButton button = null;
            page.AddElementToScrollView(sv =>
            {
                var b = MenuKit.CreateREPOButton("", onClick, sv, Vector2.zero);
                // Same pinned label as the list rows; FitToRow ellipses the caption to the row.
                b.labelTMP.enableAutoSizing = false;
                b.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(b, new Vector2(page.contentWidth, 24f));
                button = b;
                return b.rectTransform;
            }, 0f, 2f);
            elem = button != null ? button.GetComponent<KitScrollRow>() : null;
            return button;
        }

        // The page is built either way; while the tab is not shown every History widget stays hidden.
        internal void SetTabVisible(bool visible)
        {
            // Showing the tab always returns to the list view, and `ShowList` also drops any open
            // detail view. Hiding it clears every row head so no head lingers over hidden rows.
            tabVisible = visible;
            if (visible) { ShowList(); return; }
            for (int i = 0; i < PageSize; i++)
            {
                if (rowElems[i] != null) rowElems[i].visibility = false;
                heads.Assign(i, null);
            }
            HideDetail();
            if (emptyElem != null) emptyElem.visibility = false;
            // Unfocused before hiding, so a focused field cannot keep taking key input while its
            // row is invisible.
            UnfocusSearch();
            if (searchElem != null) searchElem.visibility = false;
            if (facetElem != null) facetElem.visibility = false;
            if (initiatorElem != null) initiatorElem.visibility = false;
            SetActiveSafe(prevBtn, false);
            SetActiveSafe(nextBtn, false);
            SetActiveSafe(pageLabel, false);
            SetActiveSafe(backBtn, false);
            SetActiveSafe(copyBtn, false);
            SetActiveSafe(steamBtn, false);
            SetActiveSafe(banBtn, false);
            // Hiding the band's buttons must not leave an empty band behind.
            BandRow.For(page).Relayout();
        }

        private void UnfocusSearch()
        {
            // A focused field keeps swallowing key handling while the row is hidden.
            if (searchField != null && searchField.inputStringSystem != null)
                searchField.inputStringSystem.isFocused = false;
        }

        // Per-frame work: the row name heads, the notes caption while the detail view is open,
        // and filing any audit entries appended since the last pass.
        internal void Tick()
        {
            // Heads only update in list view; in detail view and on a hidden tab the rows are
            // hidden and their heads cleared.
            if (tabVisible && !detailMode) heads.Tick(rows);
            // Refreshes the notes count only when the notes store changed since the last caption
            // and the notes link is on screen.
            if (tabVisible && detailMode && NotesStore.Revision != notesRevisionSeen && notesElem != null && notesElem.visibility)
                SetNotesCaption();

            // `Appended` is a running count. If it has not moved, nothing new exists and the frame
            // ends here.
            int now = AuditLog.Appended;
            if (now == seenAppended) return;

            // Take what arrived since the last pass and file it.
            int fresh = now - seenAppended;
            seenAppended = now;
            IReadOnlyList<(string Entry, DateTime? When)> recent = AuditLog.GetTimedEntries();
            // The in-memory list may hold fewer lines than the counter moved by, so the take is
            // clamped. For example, seen 40 and now 43 with 100 recent entries files indices
            // 97..99. A counter that went backwards gives fresh ≤ 0, and the method returns
            // without filing.
            fresh = Math.Min(fresh, recent.Count);
            if (fresh <= 0) return;

            // The new lines are the last `fresh` items of the in-memory list, appended oldest
            // first so `entries` keeps its order.
            for (int i = recent.Count - fresh; i < recent.Count; i++)
            {
                entries.Add(recent[i].Entry);
                IndexEntry(recent[i].Entry, recent[i].When);
            }

            // `pageIndex` is kept, so on page 0 new entries appear at the top and push older rows
            // down. In detail view only `view` changes, and the list redraws on return.
            RebuildView();
            if (tabVisible && !detailMode) RenderList();
            // Raised only after at least one entry was filed.
            CountChanged?.Invoke();
        }

        // ---- navigation -----------------------------------------------------------------------

        private void BackToList()
        {
            ShowList();
            // `ShowList` scrolled to 0, so the saved offset is applied afterwards to land back
            // where the row was clicked.
            page.scrollView.ScrollToOffset(listOffset, false);
        }

        // Escape steps back to the list, but only while a detail view is open.
        internal bool EscapeBack()
        {
            // Returns false so the caller can handle Escape itself when the list is already
            // showing or the tab is hidden.
            if (!tabVisible || !detailMode) return false;
            BackToList();
            return true;
        }

        internal void ShowList()
        {
            // Does nothing on a hidden tab. Otherwise it switches to list view, clears the open
            // entry, sets the band for list mode, renders the page and scrolls to the top.
            if (!tabVisible) return;
            detailMode = false;
            HideDetail();
            detailRaw = null;
            if (searchElem != null) searchElem.visibility = true;
            if (facetElem != null) facetElem.visibility = true;
            SetActiveSafe(prevBtn, true);
            SetActiveSafe(nextBtn, true);
            SetActiveSafe(pageLabel, true);
            SetActiveSafe(backBtn, false);
            SetActiveSafe(copyBtn, false);
            SetActiveSafe(steamBtn, false);
            SetActiveSafe(banBtn, false);
            // Clears a "Copied" caption left from an earlier detail view.
            SetCopyCaption(Loc.T("Copy"));

            RenderList();
            BandRow.For(page).Relayout();
            page.scrollView.SetScrollPosition(0f);
        }

        // The list view's faces: names on the row heads, captions, page state, emptiness.
        private void RenderList()
        {
            // Shows one row per slot that has an entry on the current page and hides the rest. It
            // also refreshes chips, empty state and paging controls, and sets initiator
            // visibility.
            for (int i = 0; i < PageSize; i++)
            {
                // Global position counted from the newest. For example, pageIndex 1 and slot 3
                // give g = 13, which `EntryIndexAt` maps to `view[view.Count - 14]`.
                int g = pageIndex * PageSize + i;
                bool has = g < ViewCount;
                if (rowElems[i] != null) rowElems[i].visibility = has;
                // The head is assigned before the caption, because `RowCaption` subtracts
                // `heads.PendingShift` for this slot from the width budget.
                heads.Assign(i, has ? RowSteamId(EntryIndexAt(g)) : null);
                if (has && rows[i] != null) rows[i].labelTMP.text = RowCaption(EntryAt(g), rows[i].labelTMP, i);
            }
            if (initiatorElem != null) initiatorElem.visibility = initiators.Count > 1;
            RefreshFacetChips();
            if (emptyElem != null) emptyElem.visibility = ViewCount == 0;
            if (emptyLabel != null && ViewCount == 0)
                emptyLabel.labelTMP.text = entries.Count == 0 ? EmptyText() : Loc.T("No matching events.");
            MenuUiHelpers.SetButtonEnabled(prevBtn, pageIndex > 0);
            // Next is enabled only below the last page; with a single page both buttons are
            // disabled.
            MenuUiHelpers.SetButtonEnabled(nextBtn, pageIndex < TotalPages - 1);
            if (pageLabel != null) pageLabel.labelTMP.text = Loc.T("Page {0}/{1}", pageIndex + 1, TotalPages);
        }

        /// <summary>
        /// Opens the detail view for a list slot. It ignores slots past the view and a hidden tab.
        /// </summary>
        private void SelectSlot(int slot)
        {
            if (!tabVisible) return;
            int g = pageIndex * PageSize + slot;
            if (g >= ViewCount) return;

            int index = EntryIndexAt(g);
            // Stripped fresh from the raw entry; `detailRaw` is what Copy puts on the clipboard.
            string stripped = MenuUiHelpers.StripRichText(entries[index]);
            detailRaw = stripped;
            // Saved before any widget change so `BackToList` can return to this scroll position.
            listOffset = page.scrollView.scrollOffset;
            detailMode = true;

            // The stored timestamp, if any, takes precedence over the bracketed time text in
            // `BuildDetailLines`.
            List<string> lines = BuildDetailLines(stripped, entryTimes[index]);
            for (int i = 0; i < DetailRows; i++)
            {
                bool has = i < lines.Count;
                if (detailRowElems[i] != null) detailRowElems[i].visibility = has;
                if (has && detailRows[i] != null)
                {
                    detailRows[i].labelTMP.text = lines[i];
                    // Set after the text so the wrapped label's height follows the new line.
                    MenuUiHelpers.SizeWrappedLabel(detailRows[i], lines[i], page.contentWidth);
                }
            }

            // All list rows and their heads are hidden for the detail view, the same way
            // `SetTabVisible(false)` does.
            for (int i = 0; i < PageSize; i++)
            {
                if (rowElems[i] != null) rowElems[i].visibility = false;
                heads.Assign(i, null);
            }
            if (emptyElem != null) emptyElem.visibility = false;
            UnfocusSearch();
            if (searchElem != null) searchElem.visibility = false;
            if (facetElem != null) facetElem.visibility = false;
            if (initiatorElem != null) initiatorElem.visibility = false;
            SetActiveSafe(prevBtn, false);
            SetActiveSafe(nextBtn, false);
            SetActiveSafe(backBtn, true);
            SetActiveSafe(copyBtn, true);
            SetCopyCaption(Loc.T("Copy"));
            SetActiveSafe(pageLabel, false);
            // Both come from the core fields only, so a Steam ID or name inside the meta tail is
            // not used here.
            detailSteamId = TargetSteamIdOf(stripped);
            detailName = TargetNameOf(stripped);
            // Steam, all-events and notes are offered only when the entry's "Steam ID" parses as
            // valid.
            bool hasPlayer = SteamUtils.TryParseValidSteamId(detailSteamId, out _);
            SetActiveSafe(steamBtn, hasPlayer);
            if (eventsElem != null) eventsElem.visibility = hasPlayer;
            if (notesElem != null) notesElem.visibility = hasPlayer;
            if (hasPlayer)
            {
                if (eventsBtn != null) eventsBtn.labelTMP.text = FitToRow(Loc.T("All events for this player"), eventsBtn.labelTMP);
                SetNotesCaption();
            }
            // The ban button depends on both a valid ID and `ModerationActions.CanBanFromHistory`;
            // `RefreshBanButton` re-evaluates it later.
            SetActiveSafe(banBtn, CanBanDetail());
            BandRow.For(page).Relayout();
            page.scrollView.SetScrollPosition(0f);
        }

        /// <summary>
        /// Hides every detail line and both player links; band buttons are handled by the callers.
        /// </summary>
        private void HideDetail()
        {
            for (int i = 0; i < DetailRows; i++) if (detailRowElems[i] != null) detailRowElems[i].visibility = false;
            if (eventsElem != null) eventsElem.visibility = false;
            if (notesElem != null) notesElem.visibility = false;
        }

        // ---- detail view ----------------------------------------------------------------------

        private static List<string> BuildDetailLines(string raw, DateTime? when)
        {
            // The body is everything after the first "] ", which drops the time prefix. If the
            // entry has no "] ", the whole text is the body.
            int bracket = raw.IndexOf("] ", StringComparison.Ordinal);
            string body = bracket >= 0 ? raw.Substring(bracket + 2) : raw;

            var lines = new List<string>
            {
                "<size=135%><color=" + SevColor(raw) + ">● " + EventTitle(raw) + "</color></size>"
            };

            // A stored time is formatted as "yyyy-MM-dd HH:mm:ss" with the invariant culture.
            // Without one, `TimeOf` takes the bracket text; for "[13:24:03] Kick…" that gives
            // "13:24:03".
            string time = when != null ? when.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : TimeOf(raw);
            // An empty time adds no line.
            if (time.Length > 0) lines.Add("<size=85%><color=#9aa4ad>" + time + "</color></size>");

            List<(string Label, string Value)> fields = ParseFields(body);
            if (fields.Count > 0)
            {
                foreach ((string label, string value) in fields)
                {
                    lines.Add("<size=85%><color=#8a94a0>" + LabelText(label) + "</color></size>  <color=#e6eaee>"
                        + ValueText(label, value) + "</color>");
                }
                // When fields were parsed, the full body follows in small type, so the unparsed
                // wording is still visible.
                lines.Add("<size=75%><color=#69737d>" + body + "</color></size>");
            }
            else
            {
                // With no parsed fields, the body is the only line after the title and time.
                lines.Add("<color=#cdd2d8>" + body + "</color>");
            }
            return lines;
        }

        // The structured-field display names. Unknown labels pass through untranslated.
        private static string LabelText(string label) => label switch
        {
            "Player" => Loc.T("Player"),
            "By" => Loc.T("By"),
            "Cancelled by" => Loc.T("Cancelled by"),
            "Caller" => Loc.T("Caller"),
            "With" => Loc.T("With"),
            "Action" => Loc.T("Action"),
            "Reason" => Loc.T("Reason"),
            "Duration" => Loc.T("Duration"),
            "Access" => Loc.T("Access"),
            "Actor #" => Loc.T("Actor #"),
            "Info" => Loc.T("Info"),
            "Players killed" => Loc.T("Players killed"),
            "Valuables lost" => Loc.T("Valuables lost"),
            "Alerts not recorded" => Loc.T("Alerts not recorded"),
            _ => label
        };

        // Only the "Host" value of the By field is translated.
        private static string ValueText(string label, string value)
            => label == "By" && value == "Host" ? Loc.T("Host") : value;

        /// <summary>
        /// Copies the stripped entry text to the system clipboard. The caption stays "Copied" until
        /// `ShowList` or `SelectSlot` resets it.
        /// </summary>
        private void CopyDetail()
        {
            if (string.IsNullOrEmpty(detailRaw)) return;
            GUIUtility.systemCopyBuffer = detailRaw;
            SetCopyCaption(Loc.T("Copied"));
        }

        /// <summary>
        /// Reachable only through the Steam button, which `SelectSlot` activates only for a valid
        /// ID.
        /// </summary>
        private void OpenSteam()
        {
            SteamUtils.OpenProfile(detailSteamId);
        }

        /// <summary>
        /// Parsing comes first, so a null or malformed ID never reaches `CanBanFromHistory`.
        /// </summary>
        private bool CanBanDetail()
            => SteamUtils.TryParseValidSteamId(detailSteamId, out _)
               && ModerationActions.CanBanFromHistory(detailSteamId);

        private void BanDetail()
        {
            // Conditions may have changed since the button was shown, so they are checked again;
            // on failure the button state is refreshed instead.
            if (!detailMode || !CanBanDetail()) { RefreshBanButton(); return; }
            string id = detailSteamId;
            // `RefreshBanButton` is passed as the callback, so after the confirmation flow the
            // button is re-checked against the new ban state.
            ModerationActions.ConfirmBanFromHistory(MenuUiHelpers.SanitizePlayerName(detailName, id), id, RefreshBanButton, "", "History");
        }

        /// <summary>
        /// Applies only in detail view on a visible tab; relayout keeps the band closed up when the
        /// button hides.
        /// </summary>
        private void RefreshBanButton()
        {
            if (!tabVisible || !detailMode) return;
            SetActiveSafe(banBtn, CanBanDetail());
            BandRow.For(page).Relayout();
        }

        // Shows the player's whole recent-event history in the list view.
        private void ShowAllEventsForDetail()
        {
            // Clears the facet and initiator filters and searches for the Steam ID. The search is
            // a substring match over each entry's whole stripped text, so entries that mention the
            // ID in any field appear.
            if (!tabVisible || !detailMode || !SteamUtils.TryParseValidSteamId(detailSteamId, out _)) return;
            string id = detailSteamId;
            // The chips show this through `RefreshFacetChips` when `ShowList` renders.
            facetIndex = 0;  // all categories
            if (initiatorIndex != 0)
            {
                initiatorIndex = 0;
                if (initiatorBtn != null) initiatorBtn.labelTMP.text = InitiatorCaption();
            }
            // If `SetValue` raises `OnSearchChanged`, that handler rebuilds the view and calls
            // `ShowList`, which clears `detailMode`. If it does not, or the search already held
            // this ID, `detailMode` stays true.
            if (searchField != null && searchField.inputStringSystem != null)
                searchField.inputStringSystem.SetValue(id, true);
            else
                searchText = id;
            // Still in detail mode means no handler has rebuilt yet, so the view is rebuilt and
            // the list shown here.
            if (detailMode)
            {
                pageIndex = 0;
                RebuildView();
                ShowList();
            }
        }

        // ---- detail-view notes ----------------------------------------------------------------

        private void OpenDetailNotes()
        {
            // Guarded against a hidden tab, list view and a page open already pending.
            if (!tabVisible || !detailMode || MenuUiHelpers.IsOpenPending) return;

            // Only a local user who can moderate may open notes; an invalid ID is also refused.
            if (!ModerationActions.LocalCanModerate) return;
            if (!SteamUtils.TryParseValidSteamId(detailSteamId, out _)) return;

            string id = detailSteamId;
            NotesPanelController.OpenPlayerPage(id,
                MenuUiHelpers.SanitizePlayerName(detailName, id),
                AfterDetailNotes);
        }

        /// <summary>
        /// Runs when the notes page closes. The count and the ban button are refreshed, since
        /// either may have changed meanwhile.
        /// </summary>
        private void AfterDetailNotes()
        {
            if (!tabVisible || !detailMode) return;
            SetNotesCaption();
            RefreshBanButton();
        }

        /// <summary>
        /// Stamping the revision stops `Tick` from recomputing the caption every frame until the
        /// notes store changes again.
        /// </summary>
        private void SetNotesCaption()
        {
            if (notesBtn == null) return;
            int count = NotesStore.CountFor(detailSteamId);
            notesRevisionSeen = NotesStore.Revision;
            notesBtn.labelTMP.text = FitToRow(Loc.T("Notes ({0})", count), notesBtn.labelTMP);
        }

        // ---- row → SteamID --------------------------------------------------------------------

        // The target player's name from the entry's core fields, or "" when there is none.
        private static string TargetNameOf(string strippedEntry)
        {
            // The first "Player" core field wins. For auto-kick, ghost, teamkill and
            // target-pattern lines that is the named player.
            int bracket = strippedEntry.IndexOf("] ", StringComparison.Ordinal);
            string body = bracket >= 0 ? strippedEntry.Substring(bracket + 2) : strippedEntry;
            foreach ((string label, string value) in CoreFieldsOf(body))
                if (label == "Player") return value;
            return "";
        }

        // The entry's "Steam ID" field; rows without the field resolve to null.
        private static string TargetSteamIdOf(string strippedEntry)
        {
            // Takes the value of the first "Steam ID" core field as written; validation happens in
            // the callers.
            int bracket = strippedEntry.IndexOf("] ", StringComparison.Ordinal);
            string body = bracket >= 0 ? strippedEntry.Substring(bracket + 2) : strippedEntry;
            foreach ((string label, string value) in CoreFieldsOf(body))
                if (label == "Steam ID") return value;
            return null;
        }

        // Paging is a refresh: ShowList scrolls back to the top.
        private void Prev()
        {
            // Both are bounded by the same checks that set the buttons' enabled state, so a stray
            // click past either end does nothing.
            if (pageIndex > 0) { pageIndex--; ShowList(); }
        }

        private void Next()
        {
            if (pageIndex < TotalPages - 1) { pageIndex++; ShowList(); }
        }

        // ---- filtering ------------------------------------------------------------------------

        // view lists entries[] indices oldest first; pages count from the newest.
        private string EntryAt(int global) => entries[EntryIndexAt(global)];
        /// <summary>
        /// Maps a newest-first position onto `view`'s oldest-first order. For example, with 25
        /// matches, global 0 reads `view[24]` and global 24 reads `view[0]`.
        /// </summary>
        private int EntryIndexAt(int global) => view[view.Count - 1 - global];

        /// <summary>
        /// Normalizes the text and compares it with the current search; only a real change rebuilds
        /// the view and returns to page 1.
        /// </summary>
        private void OnSearchChanged(string value)
        {
            // Null becomes empty, so clearing the field shows every entry that passes the other
            // filters.
            string trimmed = (value ?? "").Trim().ToLowerInvariant();
            if (trimmed == searchText) return;  // the field re-fires when the game re-focuses it
            searchText = trimmed;
            pageIndex = 0;
            RebuildView();
            ShowList();
        }

        /// <summary>
        /// Picking the already selected chip keeps the current page.
        /// </summary>
        private void PickFacet(int index)
        {
            if (index == facetIndex) return;
            facetIndex = index;
            pageIndex = 0;
            RebuildView();
            ShowList();
        }

        /// <summary>
        /// The selected chip shows its colour and the number of entries in `view`; unselected chips
        /// are grey text without a count.
        /// </summary>
        private void RefreshFacetChips()
        {
            if (facetChips == null) return;
            for (int i = 0; i < FacetLabels.Length; i++)
            {
                string label = FacetLabelText(i);
                string text = i == facetIndex
                    ? $"<color={FacetColor(i)}>{label}</color> <color=#6f7d88>{ViewCount}</color>"
                    : "<color=#6f7d88>" + label + "</color>";
                facetChips.SetChip(i, text, true);
            }
            // Chip widths follow the captions, so the row reflows.
            facetChips.Relayout();
        }

        /// <summary>
        /// Gives the translated caption per chip index.
        /// </summary>
        private static string FacetLabelText(int idx) => idx switch
        {
            0 => Loc.T("All"),
            FacetKicksBans => Loc.T("Kicks & bans"),
            FacetPlayer => Loc.T("Player actions"),
            FacetAccess => Loc.T("Access"),
            FacetAlerts => Loc.T("Alerts"),
            FacetLobby => Loc.T("Lobby"),
            _ => FacetLabels[idx]
        };

        /// <summary>
        /// Index 0 (All) and any unlisted index get the default blue.
        /// </summary>
        private static string FacetColor(int idx) => idx switch
        {
            FacetKicksBans => "#ef5350",
            FacetPlayer => "#b57ae0",
            FacetAccess => "#66bb6a",
            FacetAlerts => "#ff7043",
            FacetLobby => "#8aa0b0",
            _ => "#66b2ff"
        };

        // A chooser page listing every initiator, opened on demand.
        private void OpenInitiatorPicker()
        {
            // A fresh chooser page is built on every open, so it lists the initiators known at
            // that moment, with the current one in blue.
            KitPopupPage picker = MenuUiHelpers.CreatePage(Loc.T("Events by"), () => { }, false);
            // Each button closes the chooser before applying, and `PickInitiator` ignores
            // re-picking the current one.
            foreach (int idx in InitiatorsLatestFirst())
            {
                int captured = idx;
                string label = InitiatorName(idx);
                string shown = idx == initiatorIndex ? "<color=#66b2ff>" + label + "</color>" : label;
                MenuUiHelpers.AddScrollViewButton(picker, shown, () =>
                {
                    MenuUiHelpers.ClosePage(picker);
                    PickInitiator(captured);
                }, b => b.labelTMP.richText = true);
            }
            MenuUiHelpers.OpenPage(picker);
        }

        // "All" first, then initiators ordered by their most recent entry.
        private List<int> InitiatorsLatestFirst()
        {
            // Walks `entryInitiators` from the newest entry and adds each distinct initiator's
            // slot the first time it appears. For example, entries by A then B (B newest) with
            // `initiators` [null, A, B] give [0, 2, 1].
            var order = new List<int>(initiators.Count) { 0 };
            var taken = new HashSet<string>(StringComparer.Ordinal);
            // Stops early once every slot is placed, so long histories are not fully walked when
            // all initiators appear recently.
            for (int k = entryInitiators.Count - 1; k >= 0 && order.Count < initiators.Count; k--)
            {
                string previous = entryInitiators[k];
                if (previous == null || !taken.Add(previous)) continue;
                int found = initiators.IndexOf(previous);
                // `found` > 0 skips slot 0, which holds null; any initiator the walk did not reach
                // is appended after, in first-seen order.
                if (found > 0) order.Add(found);
            }
            for (int idx = 1; idx < initiators.Count; idx++)
                if (!order.Contains(idx)) order.Add(idx);
            return order;
        }

        private void PickInitiator(int index)
        {
            // Out-of-range indices and re-selecting the current initiator are ignored.
            if (index < 0 || index >= initiators.Count || index == initiatorIndex) return;
            initiatorIndex = index;
            if (initiatorBtn != null) initiatorBtn.labelTMP.text = InitiatorCaption();
            pageIndex = 0;
            RebuildView();
            ShowList();
        }

        // The initiator's display name for the picker.
        private string InitiatorName(int index)
        {
            // Turns an initiator value into a picker label: "Host" is translated, a " (" suffix is
            // dropped, and the remaining name is sanitized with "Unknown" as fallback.
            if (index == 0) return Loc.T("All");
            string raw = initiators[index] ?? "All";
            if (raw == "Host") return Loc.T("Host");
            // `paren` > 0 means a value that starts with " (" is kept whole rather than cut to
            // nothing.
            int paren = raw.IndexOf(" (", StringComparison.Ordinal);
            string name = paren > 0 ? raw.Substring(0, paren) : raw;  // drop the "(Steam ID)" suffix
            return MenuUiHelpers.SanitizePlayerName(name, "Unknown");
        }

        private string InitiatorCaption()
        {
            // Builds the initiator button caption, with the name in blue.
            if (initiatorIndex == 0) return Loc.T("By: All");
            string raw = initiators[initiatorIndex] ?? "All";
            if (raw == "Host")
                return Loc.T("By: Host");
            if (raw == "All")
                return Loc.T("By: All");
            int paren = raw.IndexOf(" (", StringComparison.Ordinal);
            string name = paren > 0 ? raw.Substring(0, paren) : raw;
            // Names over 18 characters are cut to 17 plus an ellipsis; a 25-character name shows
            // as 17 characters and "…".
            if (name.Length > 18) name = MenuUiHelpers.TruncateSafe(name, 17) + "…";
            return Loc.T("By: {0}", $"<color=#66b2ff>{name}</color>");
        }

        // Applies the facet, initiator and search filters over the pre-indexed entries.
        private void RebuildView()
        {
            // Rebuilds `view` in entry order, oldest first. An entry must pass all three filters
            // to be kept.
            view.Clear();
            for (int i = 0; i < entries.Count; i++)
            {
                // The group is recomputed from the stripped text on each rebuild; only text,
                // title, time and initiator are cached per entry.
                if (facetIndex != 0 && !FacetMatches(entryStripped[i])) continue;
                if (initiatorIndex != 0
                    && !string.Equals(entryInitiators[i], initiators[initiatorIndex], StringComparison.Ordinal)) continue;
                // A search matches either the lowercased entry text or the lowercased display
                // title, so typing a shown title such as "kick request" finds those rows.
                if (searchText.Length > 0
                    && entryStrippedLower[i].IndexOf(searchText, StringComparison.Ordinal) < 0
                    && entryTitleLower[i].IndexOf(searchText, StringComparison.Ordinal) < 0) continue;
                view.Add(i);
            }
        }

        // Called once per entry, ever.
        private void IndexEntry(string entry, DateTime? when)
        {
            // Must be called exactly once for each `entries.Add`, in the same order; every cached
            // list is read by entry index in `RebuildView` and `SelectSlot`.
            entryTimes.Add(when);
            string stripped = MenuUiHelpers.StripRichText(entry);
            entryStripped.Add(stripped);
            entryStrippedLower.Add(stripped.ToLowerInvariant());
            entryTitleLower.Add(EventTitle(stripped).ToLowerInvariant());
            // A new distinct initiator extends the picker list; repeats only fill the per-entry
            // slot.
            string initiator = InitiatorOf(stripped);
            entryInitiators.Add(initiator);
            if (initiator != null && seenInitiators.Add(initiator)) initiators.Add(initiator);
        }

        // Only literal "By" labels register as initiators.
        private static string InitiatorOf(string strippedEntry)
        {
            // Only the core "By" field counts. "Cancelled by" and any meta-tail fields never
            // register as initiators.
            int bracket = strippedEntry.IndexOf("] ", StringComparison.Ordinal);
            string body = bracket >= 0 ? strippedEntry.Substring(bracket + 2) : strippedEntry;
            foreach ((string label, string value) in CoreFieldsOf(body))
                if (label == "By") return value;
            return null;
        }

        /// <summary>
        /// Short-circuits for the All facet before any kind parsing.
        /// </summary>
        private bool FacetMatches(string strippedEntry) => facetIndex == 0 || GroupOf(strippedEntry) == facetIndex;

        // Exactly one group per entry: the first match down an ordered waterfall, alerts first.
        private static int GroupOf(string strippedEntry)
        {
            // Order matters. For example, "host takeover blocked" becomes Alerts here before the
            // Kicks & bans check could claim it, while "host takeover banned" reaches Kicks &
            // bans. Any unlisted kind lands in Lobby.
            string kind = HistoryPatterns.EventKind(strippedEntry).ToLowerInvariant();
            if (IsAlertKind(kind)) return FacetAlerts;
            if (IsKicksAndBans(kind)) return FacetKicksBans;
            // Every kind starting with "moderator " (granted, revoked, permissions, access length)
            // is the Access group.
            if (kind.StartsWith("moderator ", StringComparison.Ordinal)) return FacetAccess;
            if (IsPlayerActionKind(kind)) return FacetPlayer;
            return FacetLobby;
        }

        /// <summary>
        /// Alert kinds; checked first in `GroupOf`.
        /// </summary>
        private static bool IsAlertKind(string kind) =>
            kind.StartsWith("rpc flood", StringComparison.Ordinal)
            || kind.StartsWith("possible teamkill", StringComparison.Ordinal)
            || kind.StartsWith("possible loot loss", StringComparison.Ordinal)
            || kind.StartsWith("host takeover blocked", StringComparison.Ordinal)
            || kind.StartsWith("voice blocked", StringComparison.Ordinal)
            || kind.StartsWith("steam id mismatch", StringComparison.Ordinal);

        /// <summary>
        /// Player-action kinds; reached in `GroupOf` only after alerts, kicks/bans and moderator
        /// kinds have failed.
        /// </summary>
        private static bool IsPlayerActionKind(string kind) =>
            kind.StartsWith("player revived", StringComparison.Ordinal)
            || kind.StartsWith("player healed", StringComparison.Ordinal)
            || kind.StartsWith("player punished", StringComparison.Ordinal)
            || kind.StartsWith("player banished", StringComparison.Ordinal)
            || kind.StartsWith("player unbanished", StringComparison.Ordinal)
            || kind.StartsWith("player muted", StringComparison.Ordinal)
            || kind.StartsWith("player mic set", StringComparison.Ordinal)
            || kind.StartsWith("player mic restored", StringComparison.Ordinal)
            || kind.StartsWith("global voice", StringComparison.Ordinal)
            || kind.StartsWith("spectate started", StringComparison.Ordinal)
            || kind.StartsWith("admin menu action", StringComparison.Ordinal);

        /// <summary>
        /// Only `SevColor` uses this, to give voice kinds one shared colour.
        /// </summary>
        private static bool IsMuteKind(string kind) =>
            kind.StartsWith("global voice", StringComparison.Ordinal)
            || kind.StartsWith("player muted", StringComparison.Ordinal)
            || kind.StartsWith("player mic set", StringComparison.Ordinal)
            || kind.StartsWith("player mic restored", StringComparison.Ordinal);

        /// <summary>
        /// The "ghost player" prefix covers both ghost kicks and ghost bans.
        /// </summary>
        private static bool IsKicksAndBans(string kind) =>
            kind.StartsWith("kick request", StringComparison.Ordinal)
            || kind.StartsWith("ban request", StringComparison.Ordinal)
            || kind.StartsWith("banning", StringComparison.Ordinal)
            || kind.StartsWith("player kicked", StringComparison.Ordinal)
            || kind.StartsWith("player banned", StringComparison.Ordinal)
            || kind.StartsWith("ghost player", StringComparison.Ordinal)
            || kind.StartsWith("ban lifted", StringComparison.Ordinal)
            || kind.StartsWith("kick/ban protection", StringComparison.Ordinal)
            || kind.StartsWith("host takeover banned", StringComparison.Ordinal)
            || kind.StartsWith("join refused", StringComparison.Ordinal)
            || kind.StartsWith("banned player refused", StringComparison.Ordinal);

        // "[13:24:03] Kick request for Name (Steam ID: ...)" →
        // "● [13:24:03] Kick Request - Name"; the dot carries the severity colour.
        private string RowCaption(string entry, TMP_Text label, int slot)
        {
            // Builds a list-row caption from the stripped entry: severity dot, grey time, then
            // title and suffix. The caption is fitted to the row's measured width.
            string stripped = MenuUiHelpers.StripRichText(entry);
            int bracket = stripped.IndexOf("] ", StringComparison.Ordinal);
            // The time keeps its brackets, such as "[13:24:03]"; without a "] " the row has no
            // time part.
            string time = bracket >= 0 ? stripped.Substring(0, bracket + 1) : "";
            string body = bracket >= 0 ? stripped.Substring(bracket + 2) : stripped;

            string title = EventTitle(stripped);
            string suffix = CaptionSuffix(body);
            if (!string.IsNullOrEmpty(suffix)) title += " - " + suffix;

            string timePart = time.Length > 0 ? "<color=#9aa4ad>" + time + "</color> " : "";
            string prefix = "<color=" + SevColor(stripped) + ">●</color> " + timePart;
            // Only the title is shortened: `CaptionWidth.Fit` gets the prefix separately. The
            // budget is `RowBudget` minus the head's pending shift. For example, contentWidth 400
            // with the label at x = 30 gives 366 before that shift.
            return prefix + CaptionWidth.Fit(prefix, title, RowBudget(label) - heads.PendingShift(slot, label),
                t => label.GetPreferredValues(t).x);
        }

        // The row's Steam ID when it is well formed, else null.
        private string RowSteamId(int index)
        {
            // A malformed ID yields null, and `RenderList` then assigns no head to the row.
            string s = TargetSteamIdOf(entryStripped[index]);
            return SteamIdText.IsWellFormed(s) ? s : null;
        }

        // The width a caption may take in a row, past the label's own left offset.
        private float RowBudget(TMP_Text label)
            => page.contentWidth - 4f - Mathf.Max(0f, label.rectTransform.localPosition.x);

        /// <summary>
        /// Fits a single caption with no prefix into the same row budget as the list rows.
        /// </summary>
        private string FitToRow(string text, TMP_Text label)
            => CaptionWidth.Fit("", text, RowBudget(label), t => label.GetPreferredValues(t).x);

        // ---- field parsing --------------------------------------------------------------------

        private static string CaptionSuffix(string body)
        {
            // The first field whose label appears in the switch decides the suffix; Steam ID,
            // Actor #, Action and Info are skipped. Core fields come before meta fields, so a core
            // "Player" outranks a meta "Reason". For example, [Player "X", Steam ID, Action, By
            // "Host"] gives "X".
            List<(string Label, string Value)> fields = ParseFields(body);
            for (int i = 0; i < fields.Count; i++)
            {
                switch (fields[i].Label)
                {
                    case "Player":
                        return fields[i].Value;
                    case "Caller":
                        // "With" follows "Caller" in the same voice channel event.
                        if (i + 1 < fields.Count && fields[i + 1].Label == "With")
                            return fields[i].Value + " + " + fields[i + 1].Value;
                        return fields[i].Value;
                    // Countdown lines give their duration, and cancel lines their reason, as the
                    // suffix.
                    case "Duration":
                    case "Reason":
                        return fields[i].Value;
                    // Names are cut at " (" by `FirstToken`, so "Name (id)" becomes "by Name".
                    case "By":
                    case "Cancelled by":
                        // The "Host" token names nobody specific; other names drop their
                        // "(Steam ID)" suffix.
                        return fields[i].Label == "By" && fields[i].Value == "Host"
                            ? Loc.T("by Host")
                            : Loc.T("by {0}", FirstToken(fields[i].Value));
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the text before the first " (", or the whole value when there is none or it
        /// starts at index 0.
        /// </summary>
        private static string FirstToken(string value)
        {
            int paren = value.IndexOf(" (", StringComparison.Ordinal);
            return paren > 0 ? value.Substring(0, paren) : value;
        }

        /// <summary>
        /// The first matching check wins, so more specific kinds must stay above the broad ones.
        /// The final `Contains("ban")` and `Contains("kick")` catch any remaining kind with those
        /// letters anywhere; everything else is grey-blue.
        /// </summary>
        private static string SevColor(string strippedEntry)
        {
            string kind = HistoryPatterns.EventKind(strippedEntry).ToLowerInvariant();
            if (kind.StartsWith("announcement", StringComparison.Ordinal)) return "#4dd0e1";
            if (kind.StartsWith("rpc flood", StringComparison.Ordinal)) return "#ff7043";
            if (IsMuteKind(kind)) return "#b57ae0";
            if (kind.StartsWith("moderator granted", StringComparison.Ordinal)) return "#66bb6a";
            if (kind.StartsWith("moderator revoked", StringComparison.Ordinal)) return "#ffa726";
            if (kind.StartsWith("moderator token revoked", StringComparison.Ordinal)) return "#ffa726";
            // The colour follows the "Caps" meta value: orange when `DeltaOnlyRemoves` reports
            // that only removals are present, green otherwise.
            if (kind.StartsWith("moderator permissions changed", StringComparison.Ordinal))
                return ModeratorCapsText.DeltaOnlyRemoves(HistoryPatterns.MetaValueOf(strippedEntry, "Caps"))
                    ? "#ffa726"
                    : "#66bb6a";
            if (kind.StartsWith("moderator access length changed", StringComparison.Ordinal)) return "#66bb6a";
            if (kind.StartsWith("ban lifted", StringComparison.Ordinal)) return "#66bb6a";
            if (kind.StartsWith("kick/ban protection granted", StringComparison.Ordinal)) return "#66bb6a";
            if (kind.StartsWith("kick/ban protection removed", StringComparison.Ordinal)) return "#ffa726";
            // This prefix covers both blocked and banned takeovers, so the later "host takeover"
            // title distinction does not affect colour.
            if (kind.StartsWith("host takeover", StringComparison.Ordinal)) return "#ef5350";
            if (kind.StartsWith("join refused", StringComparison.Ordinal)) return "#ef5350";
            if (kind.StartsWith("banned player refused", StringComparison.Ordinal)) return "#ef5350";
            if (kind.StartsWith("voice blocked", StringComparison.Ordinal)) return "#ffa726";
            if (kind.StartsWith("steam id mismatch", StringComparison.Ordinal)) return "#ffa726";
            if (kind.StartsWith("possible teamkill", StringComparison.Ordinal)) return "#ff7043";
            if (kind.StartsWith("possible loot loss", StringComparison.Ordinal)) return "#ff7043";
            // Ghost bans and kicks are listed here so they get ban red and kick orange before the
            // generic checks.
            if (kind.StartsWith("banning", StringComparison.Ordinal)
                || kind.StartsWith("ban request", StringComparison.Ordinal)
                || kind.StartsWith("player banned", StringComparison.Ordinal)
                || kind.StartsWith("ghost player banned", StringComparison.Ordinal)) return "#ef5350";
            if (kind.StartsWith("kick request", StringComparison.Ordinal)
                || kind.StartsWith("player kicked", StringComparison.Ordinal)
                || kind.StartsWith("ghost player kicked", StringComparison.Ordinal)) return "#ff7043";
            if (kind.StartsWith("run start countdown", StringComparison.Ordinal)) return "#8aa0b0";
            if (kind.StartsWith("private voice channel", StringComparison.Ordinal)) return "#8aa0b0";
            if (kind.StartsWith("private 1-on-1 voice channel", StringComparison.Ordinal)) return "#8aa0b0";
            if (kind.Contains("ban")) return "#ef5350";
            if (kind.Contains("kick")) return "#ff7043";
            return "#8aa0b0";
        }

        // The displayed title per event kind; kind strings stay English, only titles are translated.
        private static string EventTitle(string strippedEntry)
        {
            // Prefix checks in order, with the first hit winning. Longer prefixes that share a
            // start with a shorter one (such as the admin menu variants) must stay above it.
            string kind = HistoryPatterns.EventKind(strippedEntry).ToLowerInvariant();
            if (kind.StartsWith("announcement", StringComparison.Ordinal)) return Loc.T("Announcement");
            if (kind.StartsWith("rpc flood", StringComparison.Ordinal)) return Loc.T("RPC Flood");
            // The unmute check is listed first; "global voice mute" is not a prefix of "global
            // voice unmute", so either order matches the same way.
            if (kind.StartsWith("global voice unmute", StringComparison.Ordinal)) return Loc.T("Voice Unmute");
            if (kind.StartsWith("global voice mute", StringComparison.Ordinal)) return Loc.T("Voice Mute");
            if (kind.StartsWith("moderator granted", StringComparison.Ordinal)) return Loc.T("Access Granted");
            if (kind.StartsWith("moderator revoked", StringComparison.Ordinal)) return Loc.T("Access Revoked");
            if (kind.StartsWith("moderator token revoked", StringComparison.Ordinal)) return Loc.T("Access Revoked");
            if (kind.StartsWith("moderator permissions changed", StringComparison.Ordinal)) return Loc.T("Permissions Changed");
            if (kind.StartsWith("moderator access length changed", StringComparison.Ordinal)) return Loc.T("Access Length Changed");
            if (kind.StartsWith("ghost player banned", StringComparison.Ordinal)) return Loc.T("Ghost Banned");
            if (kind.StartsWith("ghost player kicked", StringComparison.Ordinal)) return Loc.T("Ghost Kicked");
            if (kind.StartsWith("ban lifted", StringComparison.Ordinal)) return Loc.T("Ban Lifted");
            if (kind.StartsWith("kick/ban protection granted", StringComparison.Ordinal)) return Loc.T("Protection granted");
            if (kind.StartsWith("kick/ban protection removed", StringComparison.Ordinal)) return Loc.T("Protection removed");
            if (kind.StartsWith("ban request", StringComparison.Ordinal) || kind.StartsWith("banning", StringComparison.Ordinal)) return Loc.T("Ban Request");
            if (kind.StartsWith("kick request", StringComparison.Ordinal)) return Loc.T("Kick Request");
            if (kind.StartsWith("player banned", StringComparison.Ordinal)) return Loc.T("Player Banned");
            if (kind.StartsWith("player kicked", StringComparison.Ordinal)) return Loc.T("Player Kicked");
            if (kind.StartsWith("run start countdown begun", StringComparison.Ordinal)) return Loc.T("Countdown Started");
            if (kind.StartsWith("run start countdown cancelled", StringComparison.Ordinal)) return Loc.T("Countdown Cancelled");
            if (kind.StartsWith("run started", StringComparison.Ordinal)) return Loc.T("Run Started");
            if (kind.StartsWith("start game", StringComparison.Ordinal)) return Loc.T("Start Game");
            if (kind.StartsWith("admin menu action", StringComparison.Ordinal)) return AdminMenuActionTitle(strippedEntry);
            if (kind.StartsWith("admin menu settings", StringComparison.Ordinal)) return Loc.T("Admin Menu: Settings");
            // Must follow the "action" and "settings" checks, since this prefix also matches both.
            if (kind.StartsWith("admin menu", StringComparison.Ordinal)) return "Admin Menu";  // bare legacy lines
            if (kind.StartsWith("return to lobby", StringComparison.Ordinal)) return Loc.T("Back to Lobby");
            if (kind.StartsWith("player revived", StringComparison.Ordinal)) return Loc.T("Player Revived");
            if (kind.StartsWith("player healed", StringComparison.Ordinal)) return Loc.T("Player Healed");
            if (kind.StartsWith("player punished", StringComparison.Ordinal)) return Loc.T("Player Punished");
            if (kind.StartsWith("player banished", StringComparison.Ordinal)) return Loc.T("Player Banished");
            if (kind.StartsWith("player unbanished", StringComparison.Ordinal)) return Loc.T("Player Unbanished");
            if (kind.StartsWith("player muted", StringComparison.Ordinal)) return Loc.T("Player Muted");
            if (kind.StartsWith("player mic set", StringComparison.Ordinal)) return Loc.T("Player Mic Set");
            if (kind.StartsWith("player mic restored", StringComparison.Ordinal)) return Loc.T("Player Mic Restored");
            if (kind.StartsWith("spectate started", StringComparison.Ordinal)) return Loc.T("Spectate Started");
            if (kind.StartsWith("possible teamkill", StringComparison.Ordinal)) return Loc.T("Possible Teamkill");
            if (kind.StartsWith("possible loot loss", StringComparison.Ordinal)) return Loc.T("Possible Loot Loss");
            if (kind.StartsWith("private voice channel opened", StringComparison.Ordinal)) return Loc.T("Private Voice On");
            if (kind.StartsWith("private voice channel closed", StringComparison.Ordinal)) return Loc.T("Private Voice Off");
            if (kind.StartsWith("private voice channel key rotated", StringComparison.Ordinal)) return Loc.T("Private Voice Key");
            if (kind.StartsWith("private 1-on-1 voice channel opened", StringComparison.Ordinal)) return Loc.T("1-on-1 Voice On");
            if (kind.StartsWith("private 1-on-1 voice channel closed", StringComparison.Ordinal)) return Loc.T("1-on-1 Voice Off");
            if (kind.StartsWith("private 1-on-1 voice channel requested", StringComparison.Ordinal)) return Loc.T("1-on-1 Requested");
            if (kind.StartsWith("private 1-on-1 voice channel invitation", StringComparison.Ordinal)) return Loc.T("Call Joined");
            if (kind.StartsWith("host takeover blocked", StringComparison.Ordinal)) return Loc.T("Host Takeover Blocked");
            if (kind.StartsWith("host takeover banned", StringComparison.Ordinal)) return Loc.T("Host Takeover Banned");
            if (kind.StartsWith("voice blocked", StringComparison.Ordinal)) return Loc.T("Voice Blocked");
            if (kind.StartsWith("join refused", StringComparison.Ordinal)) return Loc.T("Join Refused");
            if (kind.StartsWith("banned player refused", StringComparison.Ordinal)) return Loc.T("Banned Player Refused");
            if (kind.StartsWith("steam id mismatch", StringComparison.Ordinal)) return Loc.T("Steam ID Mismatch");

            // `EventKind` is called again, rather than reusing `kind`, so the fallback keeps the
            // kind's original casing.
            return HistoryPatterns.EventKind(strippedEntry);  // unrecognized kind: shows as written
        }

        /// <summary>
        /// Reads the "action" group of `AdminMenuActionPattern` from the body; a non-matching line
        /// gets the plain title.
        /// </summary>
        private static string AdminMenuActionTitle(string stripped)
        {
            int bracket = stripped.IndexOf("] ", StringComparison.Ordinal);
            string body = bracket >= 0 ? stripped.Substring(bracket + 2) : stripped;
            // The body excludes the bracketed time, the same split used throughout.
            var match = HistoryPatterns.AdminMenuActionPattern.Match(body);
            if (!match.Success) return "Admin Menu";
            return AdminMenuTitle(match.Groups["action"].Value);
        }

        // Unknown actions fall back to the plain "Admin Menu" title.
        internal static string AdminMenuTitle(string action) => action switch
        {
            "Kill player" => Loc.T("Admin Menu: Kill"),
            "Heal player" => Loc.T("Admin Menu: Heal"),
            "Revive player" => Loc.T("Admin Menu: Revive"),
            "Give crown" => Loc.T("Admin Menu: Give crown"),
            "Return player to truck" => Loc.T("Admin Menu: Back to truck"),
            "Teleport to player" => Loc.T("Admin Menu: Teleport"),
            "Summon player" => Loc.T("Admin Menu: Summon"),
            "Spawn item" => Loc.T("Admin Menu: Spawn item"),
            "Spawn valuable" => Loc.T("Admin Menu: Spawn valuable"),
            "Spawn enemy" => Loc.T("Admin Menu: Spawn enemy"),
            "Spawn cosmetic box" => Loc.T("Admin Menu: Spawn cosmetic box"),
            "Change level" => Loc.T("Admin Menu: Change level"),
            "Enable map" => Loc.T("Admin Menu: Map on"),
            "Disable map" => Loc.T("Admin Menu: Map off"),
            "Discover extraction point" => Loc.T("Admin Menu: Find extraction"),
            "Complete extraction point" => Loc.T("Admin Menu: Complete extraction"),
            "Set level count" => Loc.T("Admin Menu: Level count"),
            "Set money" => Loc.T("Admin Menu: Set money"),
            _ => "Admin Menu"
        };

        /// <summary>
        /// Returns the characters between index 1 and the first ']'; "[13:24:03] …" gives
        /// "13:24:03". When ']' is at index 0 or 1, or absent, the result is empty.
        /// </summary>
        private static string TimeOf(string strippedEntry)
        {
            // Only the first ']' counts, so a ']' later in the text does not extend the time.
            int end = strippedEntry.IndexOf(']');
            return end > 1 ? strippedEntry.Substring(1, end - 1) : "";
        }

        // Label/value pairs split out of the entry's extra detail. The trailing "[k:v|...]" meta tail is its
        // own field set, split off first so the core parse below sees the prose fields untouched.
        private static List<(string Label, string Value)> ParseFields(string body)
        {
            // For example, a tail "[Reason:expired|foo]" yields ("Reason", "Ban ran out") via
            // `MetaField` and ("Info", "foo"). The core fields parsed from the remaining body are
            // placed before them.
            var fields = new List<(string Label, string Value)>();
            Match tail = HistoryPatterns.MetaTailPattern.Match(body);
            if (tail.Success)
            {
                // Empty tokens, as from "a||b", are skipped.
                foreach (string token in tail.Groups["meta"].Value.Split('|'))
                {
                    string pair = token.Trim();
                    if (pair.Length == 0) continue;
                    // The split is at the first colon only, so values may contain colons. A token
                    // with no colon, or one starting with ':', becomes an "Info" field.
                    int colon = pair.IndexOf(':');
                    if (colon > 0)
                        fields.Add(MetaField(pair.Substring(0, colon).Trim(), pair.Substring(colon + 1).Trim()));
                    else
                        fields.Add(("Info", pair));
                }
                // The core parse gets only the prose before the tail, so the core patterns never
                // match inside it.
                body = body.Substring(0, tail.Index);
            }
            List<(string Label, string Value)> core = ParseCoreFields(body);
            // Meta fields follow core fields, which is why `CaptionSuffix` prefers core labels.
            core.AddRange(fields);  // meta fields last
            return core;
        }

        // Display copy for known meta values; unknown tokens remain unchanged.
        private static (string Label, string Value) MetaField(string label, string value)
        {
            // Checks run in order and the first applies. The exact "time limit" and "expired"
            // reasons come first; then Duration; then any reason `ReasonLabels` knows.
            if (label == "Reason" && string.Equals(value, "time limit", StringComparison.Ordinal))
                return (label, Loc.T("Time limit"));
            if (label == "Reason" && string.Equals(value, "expired", StringComparison.Ordinal))
                return (label, Loc.T("Ban ran out"));
            // A duration `DurationWord` cannot render (null) is shown as stored.
            if (label == "Duration")
                return (label, ToastText.DurationWord(value, Loc.Current) ?? value);
            // The pattern `is string` fails on null, so unmapped reasons fall through to the
            // literal checks below.
            if (label == "Reason" && ReasonLabels.Label(RemovalReasons.FromTailValue(value)) is string reason)
                return (label, reason);
            // Reached only when `ReasonLabels` returned null for these values.
            if (label == "Reason" && string.Equals(value, "access expired", StringComparison.Ordinal))
                return (label, Loc.T("Access ran out"));
            if (label == "Reason" && string.Equals(value, "unused", StringComparison.Ordinal))
                return (label, Loc.T("Unused access"));
            // Any other label/value pair is returned unchanged.
            if (label == "Access" && string.Equals(value, "permanent", StringComparison.Ordinal))
                return (label, Loc.T("Permanent"));
            return (label, value);
        }

        // The core field set alone - the caption-side entry points call this after stripping the
        // meta tail so their switches never have to know it exists.
        private static List<(string Label, string Value)> CoreFieldsOf(string body)
        {
            // Strips the meta tail as `ParseFields` does but drops it, so "Player", "Steam ID" and
            // "By" come only from the prose.
            Match tail = HistoryPatterns.MetaTailPattern.Match(body);
            if (tail.Success) body = body.Substring(0, tail.Index);
            return ParseCoreFields(body);
        }

        /// <summary>
        /// A cascade of patterns where the first family that matches supplies the fields and
        /// returns. The order is: flood auto-kick, ghost, teamkill/loot loss, target tiers,
        /// countdown begun, countdown cancels, 1-on-1 voice, and finally only a "By" field. An
        /// unmatched line without a by-clause yields an empty list.
        /// </summary>
        private static List<(string Label, string Value)> ParseCoreFields(string body)
        {
            var fields = new List<(string Label, string Value)>();
            // Flood lines get player, actor, Steam ID, an optional reason and a fixed "Auto-kick"
            // action.
            Match match = HistoryPatterns.FloodPattern.Match(body);
            if (match.Success)
            {
                fields.Add(("Player", match.Groups["name"].Value.Trim()));
                fields.Add(("Actor #", match.Groups["actor"].Value));
                fields.Add(("Steam ID", match.Groups["sid"].Value));
                if (match.Groups["reason"].Value.Length > 0)
                    fields.Add(("Reason", match.Groups["reason"].Value));
                fields.Add(("Action", Loc.T("Auto-kick")));
                return fields;   // no By field for automatic kicks
            }

            // The strict ghost pattern first, then the looser one.
            match = HistoryPatterns.GhostPatternStrict.Match(body);
            // The loose ghost pattern may match without a "sid" group, so Steam ID is added only
            // when that group matched.
            if (!match.Success) match = HistoryPatterns.GhostPattern.Match(body);
            if (match.Success)
            {
                fields.Add(("Player", match.Groups["name"].Value.Trim()));
                fields.Add(("Actor #", match.Groups["actor"].Value));
                if (match.Groups["sid"].Success)
                    fields.Add(("Steam ID", match.Groups["sid"].Value));
                AddActionField(fields, match.Groups["verb"].Value);
                AddByField(fields, body);  // the ban/kick lines close with "- by X"
                return fields;
            }

            // `match` is reused for the loot-loss try, so `teamkill` remembers which pattern
            // succeeded and which groups to read.
            match = HistoryPatterns.PossibleTeamkillPattern.Match(body);
            bool teamkill = match.Success;
            if (!teamkill) match = HistoryPatterns.PossibleLootLossPattern.Match(body);
            if (match.Success)
            {
                fields.Add(("Player", match.Groups["name"].Value.Trim()));
                string id = match.Groups["sid"].Value.Trim();
                if (id.Length > 0) fields.Add(("Steam ID", id));
                // Teamkill lines expose the count group "n"; loot-loss lines expose "amount",
                // shown with a "$" prefix.
                if (teamkill)
                    fields.Add(("Players killed", match.Groups["n"].Value));
                else
                    fields.Add(("Valuables lost", "$" + match.Groups["amount"].Value));
                return fields;
            }

            // Tiered target patterns: the first match in the first matching tier wins.
            foreach (Regex[] tier in HistoryPatterns.TargetPatternTiers)
            {
                // Patterns within a tier are tried in array order, and the whole loop ends at the
                // first success.
                foreach (Regex pattern in tier)
                {
                    match = pattern.Match(body);
                    if (!match.Success) continue;
                    fields.Add(("Player", match.Groups["name"].Value.Trim()));
                    fields.Add(("Steam ID", match.Groups["sid"].Value));
                    AddActionField(fields, match.Groups["verb"].Value);
                    AddByField(fields, body);  // the ban/kick lines close with "- by X"
                    return fields;
                }
            }

            // Countdown-begun lines carry only the duration, which `CaptionSuffix` then uses.
            match = HistoryPatterns.CountdownBegunPattern.Match(body);
            if (match.Success)
            {
                fields.Add(("Duration", match.Groups["dur"].Value));
                return fields;
            }

            // Checked before the general cancel pattern below.
            match = HistoryPatterns.CountdownCancelByPlayerPattern.Match(body);
            if (match.Success)
            {
                // Built in the same "name (sid)" shape `AddByField` produces, so initiator
                // grouping, `FirstToken` and `InitiatorName` treat both alike.
                fields.Add(("By", match.Groups["name"].Value.Trim() + " (" + match.Groups["sid"].Value + ")"));
                return fields;
            }

            // A match yields either a "who" group or a "reason" group; each is handled below.
            match = HistoryPatterns.CountdownCancelPattern.Match(body);
            if (match.Success)
            {
                // The "by X" actor form must not render as "Reason: by X".
                if (match.Groups["who"].Success)
                {
                    // "host" in any case maps to the shared "Host" token; any other actor becomes
                    // "Cancelled by".
                    string who = match.Groups["who"].Value;
                    // A host cancel becomes the same "Host" By field as elsewhere.
                    fields.Add(who.Equals("host", System.StringComparison.OrdinalIgnoreCase)
                        ? ("By", "Host")
                        : ("Cancelled by", who));
                }
                else
                {
                    // Reasons start lowercase in the log; the display capitalizes them.
                    string reason = match.Groups["reason"].Value;
                    // The one known reason gets a translated text; any other reason is shown with
                    // its first character upper-cased.
                    string reasonDisplay = string.Equals(reason, "a player is joining", StringComparison.Ordinal)
                        ? Loc.T("A player is joining")
                        : char.ToUpperInvariant(reason[0]) + reason.Substring(1);
                    fields.Add(("Reason", reasonDisplay));
                }
                return fields;
            }

            // The 1-on-1 voice channel parties, shown as Caller and With.
            match = HistoryPatterns.Voice1on1BetweenPattern.Match(body);
            // Between, requested and joined lines all expose groups "a" and "b", shown as Caller
            // and With.
            if (!match.Success) match = HistoryPatterns.Voice1on1RequestedPattern.Match(body);
            if (!match.Success) match = HistoryPatterns.Voice1on1JoinedPattern.Match(body);
            if (match.Success)
            {
                // `CaptionSuffix` joins these as "a + b" because With directly follows Caller.
                fields.Add(("Caller", match.Groups["a"].Value.Trim()));
                fields.Add(("With", match.Groups["b"].Value.Trim()));
                return fields;
            }

            // The fallback for every other line; it adds at most one "By" field.
            AddByField(fields, body);  // source field last
            return fields;
        }

        /// <summary>
        /// Maps the matched verb, case-insensitively, to a translated action; verbs not in the
        /// table add no field.
        /// </summary>
        private static void AddActionField(List<(string Label, string Value)> fields, string verb)
        {
            // For example, "Kicked" and "kick" both give "Kicked", while "granted to" gives
            // "Granted".
            string action = verb.ToLowerInvariant() switch
            {
                "kick" or "kicked" => Loc.T("Kicked"),
                "banned" or "ban" or "banning" => Loc.T("Banned"),
                "granted to" => Loc.T("Granted"),
                "revoked from" => Loc.T("Revoked"),
                "mute" => Loc.T("Mute"),
                "unmute" => Loc.T("Unmute"),
                _ => null
            };
            // Appended after Player and Steam ID so the detail view lists the target first.
            if (action != null) fields.Add(("Action", action));
        }

        private static void AddByField(List<(string Label, string Value)> fields, string body)
        {
            // A named moderator with their Steam ID, else the "Host" token.
            Match match = HistoryPatterns.ByPattern.Match(body);
            // `ByPattern` takes precedence; the "by host" ending is matched case-insensitively
            // only when that pattern fails.
            if (match.Success)
                fields.Add(("By", match.Groups["name"].Value + " (" + match.Groups["sid"].Value + ")"));
            else if (body.EndsWith("by host", StringComparison.OrdinalIgnoreCase))
                fields.Add(("By", "Host"));  // the token stays English; ValueText translates it for display
        }

        // ---- small helpers --------------------------------------------------------------------

        private void SetCopyCaption(string text)
        {
            // Called on every view switch to reset the caption, and by Copy to confirm.
            if (copyBtn != null) copyBtn.labelTMP.text = text;
        }

        /// <summary>
        /// Toggles the whole GameObject, unlike the scroll rows, which toggle `visibility`; band
        /// widgets are then re-laid out with `Relayout`.
        /// </summary>
        private static void SetActiveSafe(Component c, bool active)
        {
            if (c != null) c.gameObject.SetActive(active);
        }

        /// <summary>
        /// All band widgets are created at this position; BandRow arranges them afterwards.
        /// </summary>
        private static readonly Vector2 BandPos = new Vector2(ModStyle.BandLeft, 20f);
        /// <summary>
        /// English chip labels; their count sets the number of chips, and `FacetLabelText` falls
        /// back to them for unlisted indices.
        /// </summary>
        private static readonly string[] FacetLabels = { "All", "Kicks & bans", "Player actions", "Access", "Alerts", "Lobby" };
    }
}
