/*
 * Builds and drives a moderation history tab inside a popup page. It gathers saved and in-session
 * audit entries and caches derived data for each one. It filters them by search text, event class
 * and initiator, and pages the matches newest first, ten at a time. Picking a row swaps the list
 * for a detail view that parses the entry text into labeled fields, with actions to copy, open the
 * Steam profile, ban, list all events for that player, or open notes. Build creates the widgets
 * once, and Tick polls the audit log's append counter to pull new rows in. The entries list and
 * its per-entry caches stay index-aligned because IndexEntry runs once for every entry added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using Steamworks;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

// Event log manager page with a detail mode for the row the user picks.
internal sealed class HistoryPageController
{
    /// <summary>
    /// Host page for everything here: band buttons go through AddElement and BandRow.For(page), and
    /// list, detail and filter widgets go into its scroll view.
    /// </summary>
    private readonly KitPopupPage page;

    /// <summary>
    /// Row slots per list page; TotalPages, RenderList and SelectSlot all convert between
    /// page-relative slots and view positions with it.
    /// </summary>
    private const int PageSize = 10;
    /// <summary>
    /// Upper bound on detail label rows; SelectSlot drops any lines BuildDetailLines produces
    /// beyond this count.
    /// </summary>
    private const int DetailRows = 20;
    /// <summary>
    /// Width pinned on row buttons, chips and links, and the wrap width passed to SizeWrappedLabel
    /// for detail lines.
    /// </summary>
    private const float DetailWidth = 250f;
    private static readonly Vector2 BandPos = new Vector2(ModStyle.BandLeft, 20f);
    /// <summary>
    /// Every entry string in arrival order: saved history first, then this session's rows, then
    /// live appends from Tick. An index here also addresses entryTimes, entryStripped,
    /// entryStrippedLower and entryInitiators.
    /// </summary>
    private List<string> entries;
    /// <summary>
    /// Ascending indices into entries that pass all current filters; RebuildView clears and refills
    /// it, and EntryIndexAt reads it from the end.
    /// </summary>
    private readonly List<int> view = new List<int>();
    /// <summary>
    /// Zero-based list page; every filter change resets it to 0 so the view opens on its newest
    /// matches.
    /// </summary>
    private int pageIndex;
    /// <summary>
    /// Already trimmed and lowercased by OnSearchChanged, so RebuildView can compare it ordinally
    /// against entryStrippedLower.
    /// </summary>
    private string searchText = "";
    /// <summary>
    /// Index into FacetLabels; 0 means no event-class filter, and FacetMatches switches on the
    /// other values.
    /// </summary>
    private int facetIndex;
    private int initiatorIndex;
    /// <summary>
    /// Distinct By values in first-seen order. The null at index 0 stands for the All choice, so a
    /// real initiator never sits at 0 and initiatorIndex 0 skips the filter.
    /// </summary>
    private readonly List<string> initiators = new List<string> { null };
    /// <summary>
    /// Ordinal set that keeps initiators free of duplicates; values differing only in letter case
    /// count as distinct.
    /// </summary>
    private readonly HashSet<string> seenInitiators = new HashSet<string>(StringComparer.Ordinal);
    private readonly List<string> entryInitiators = new List<string>();
    private readonly List<string> entryStripped = new List<string>();
    private readonly List<string> entryStrippedLower = new List<string>();
    /// <summary>
    /// Timestamp per entry, or null when none was supplied; BuildDetailLines then falls back to the
    /// bracketed text in the entry itself.
    /// </summary>
    private readonly List<DateTime?> entryTimes = new List<DateTime?>();
    private static readonly string[] FacetLabels = { "All", "Kicks & bans", "Flood", "Mute", "Moderator", "Info" };
    /// <summary>
    /// Position of the Mute chip in FacetLabels; RefreshFacetChips treats that chip specially.
    /// </summary>
    private const int FacetMute = 3;

    private KitButton eventsBtn, notesBtn;
    private KitScrollRow eventsElem, notesElem;
    private KitLabel emptyLabel;
    private KitScrollRow emptyElem;

    private KitInputField searchField;
    private KitScrollRow searchElem;
    private ChipRow facetChips;
    private KitScrollRow facetElem;
    private KitButton initiatorBtn;
    private KitScrollRow initiatorElem;

    private KitButton prevBtn, nextBtn, backBtn, copyBtn, steamBtn, banBtn;
    private KitLabel pageLabel;

    private readonly KitButton[] rows = new KitButton[PageSize];
    private readonly KitScrollRow[] rowElems = new KitScrollRow[PageSize];
    private readonly KitLabel[] detailRows = new KitLabel[DetailRows];
    private readonly KitScrollRow[] detailRowElems = new KitScrollRow[DetailRows];
    /// <summary>
    /// Stripped text of the entry shown in detail mode; ShowList sets it back to null, which makes
    /// CopyDetail do nothing.
    /// </summary>
    private string detailRaw;
    /// <summary>
    /// Steam ID parsed from the selected entry's core fields, or null when the entry has none; it
    /// gates the Steam, Ban, events and notes actions.
    /// </summary>
    private string detailSteamId;
    private string detailName = "";
    private bool detailMode;
    private bool tabVisible = true;
    /// <summary>
    /// Last NotesStore.Revision drawn into the notes caption; Tick compares against it to redraw
    /// only when notes change while the detail is open.
    /// </summary>
    private int notesRevisionSeen = -1;
    /// <summary>
    /// Value of AuditLog.Appended already consumed; Tick takes the difference from the current
    /// counter as the number of new tail rows.
    /// </summary>
    private int seenAppended;
    /// <summary>
    /// Turns true once any indexed entry's kind begins with Global voice and never turns back,
    /// keeping the Mute chip offered.
    /// </summary>
    private bool hasLegacyMute;

    // Raised when new history rows were appended to the page.
    internal Action CountChanged;

    private int ViewCount => view.Count;
    /// <summary>
    /// Ceiling division with a floor of one page. Example: 23 matches gives (23 + 9) / 10 = 3
    /// pages; 0 matches gives 0, raised to 1, so the label reads Page 1/1.
    /// </summary>
    private int TotalPages => Math.Max(1, (ViewCount + PageSize - 1) / PageSize);

    /// <summary>
    /// Total of all collected entries, not the filtered view; search, facet and initiator filters
    /// do not change it.
    /// </summary>
    internal int Count => entries.Count;

    internal HistoryPageController(KitPopupPage page)
    {
        this.page = page;
        // Saved history first (and honoring that toggle), then this session's still-displayed entries.
        var collected = CollectEntries();
        // Snapshot taken right after collecting, so Tick later adds only rows appended after the
        // constructor already read the in-memory log.
        seenAppended = AuditLog.Appended;
        entries = new List<string>(collected.Count);
        foreach ((string entry, DateTime? when) in collected)
        {
            entries.Add(entry);
            // Indexing each entry as it is added keeps every cache list aligned with entries by
            // position.
            IndexEntry(entry, when);
        }
        // Fills view before Build's final ShowList renders the first page.
        RebuildView();
    }

    /// <summary>
    /// Returns saved history followed by the in-memory log, each entry paired with its optional
    /// timestamp.
    /// </summary>
    private static List<(string entry, DateTime? when)> CollectEntries()
    {
        IReadOnlyList<(string entry, DateTime? when)> inMem = AuditLog.GetTimedEntries();
        var all = new List<(string entry, DateTime? when)>(inMem.Count);
        // When persistence is off, only the in-memory entries are returned.
        if (ModConfig.PersistHistory.Value)
        {
            // The in-memory entry strings are passed with the configured count to PastEntries; its
            // results are placed ahead of the in-memory entries.
            var seen = new HashSet<string>();
            foreach ((string e, _) in inMem)
                seen.Add(e);
            all.AddRange(AuditStore.PastEntries(ModConfig.PersistedHistoryCount.Value, seen));
        }
        all.AddRange(inMem);
        return all;
    }

    internal void Build()
    {
        // Creates the band widgets once; ShowList, SelectSlot and SetTabVisible later only toggle
        // which of them are active and call Relayout.
        page.AddElement(t =>
        {
            prevBtn = MenuKit.CreateREPOButton(Loc.T("< Prev"), Prev, t, BandPos);
            nextBtn = MenuKit.CreateREPOButton(Loc.T("Next >"), Next, t, BandPos);
            backBtn = MenuKit.CreateREPOButton(Loc.T("< Back"), ShowList, t, BandPos);
            copyBtn = MenuKit.CreateREPOButton(Loc.T("Copy"), CopyDetail, t, BandPos);
            steamBtn = MenuKit.CreateREPOButton("Steam", OpenSteam, t, BandPos);
            // Rich text is turned on before the colored caption is written, so the color tag
            // renders instead of showing as text.
            steamBtn.labelTMP.richText = true;
            steamBtn.labelTMP.text = "<color=#66c0f4>Steam</color>";
            banBtn = MenuKit.CreateREPOButton(Loc.T("Ban"), BanDetail, t, BandPos);
            banBtn.labelTMP.richText = true;
            banBtn.labelTMP.text = "<color=#ef5350>" + Loc.T("Ban") + "</color>";
            pageLabel = MenuKit.CreateREPOLabel("", t, BandPos);

            // List: Prev | page | Next. Detail: Back | Steam | Copy | Ban.
            var band = BandRow.For(page);
            // Every band button is registered regardless of mode. The third argument carries the
            // widest caption a widget will show: Page 99/99 for the page label and the Copied text
            // for Copy.
            band.Add(prevBtn, PageSize, null);
            band.Add(backBtn, PageSize, null);
            band.Add(pageLabel, DetailRows, Loc.T("Page {0}/{1}", 99, 99)); // widest caption
            band.Add(steamBtn, DetailRows, null);
            band.Add(nextBtn, 30, null);
            band.Add(copyBtn, 30, Loc.T("Copied")); // longest caption
            band.Add(banBtn, BanBandOrder, null);
        });

        // Search box sits above the rows so the whole filtering capability reads as one unit.
        // Facet chips then filter by event class (kicks, flood, mute...) without typing. The initiator
        // field filters by who acted.
        page.AddElementToScrollView(sv =>
        {
            // Each edit goes to OnSearchChanged, which normalizes the text and skips rebuilding
            // when it has not changed.
            searchField = MenuKit.CreateSearchBar(MenuUiHelpers.SearchHint(Loc.T("name, id, action")), OnSearchChanged, sv);
            searchField.labelTMP.fontSize = 14f;
            return searchField.rectTransform;
        }, 0f, 2f);
        // Reads the field the callback assigned once AddElementToScrollView returns; if the
        // callback has not run, the element stays null and every later visibility toggle skips it.
        // The same pattern follows each scroll-view element below.
        searchElem = searchField != null ? searchField.GetComponent<KitScrollRow>() : null;

        page.AddElementToScrollView(sv =>
        {
            // One chip per facet label; PickFacet receives the tapped chip's index.
            facetChips = ChipRow.Create(sv, DetailWidth, 24f, 14f, FacetLabels.Length, PickFacet);
            // Paints captions at creation using the view count the constructor already built.
            RefreshFacetChips();
            return facetChips.rectTransform;
        }, 0f, 2f);
        facetElem = facetChips != null ? facetChips.rectTransform.GetComponent<KitScrollRow>() : null;

        page.AddElementToScrollView(sv =>
        {
            // Opens the picker built from initiators; RenderList hides this button until at least
            // one real initiator has been indexed.
            initiatorBtn = MenuKit.CreateREPOButton(InitiatorCaption(), OpenInitiatorPicker, sv);
            initiatorBtn.labelTMP.richText = true;
            initiatorBtn.labelTMP.fontSize = 14f;
            MenuUiHelpers.PinButtonSize(initiatorBtn, new Vector2(DetailWidth, 24f));
            return initiatorBtn.rectTransform;
        }, 0f, 2f);
        initiatorElem = initiatorBtn != null ? initiatorBtn.GetComponent<KitScrollRow>() : null;

        for (int i = 0; i < PageSize; i++)
        {
            // Copies the loop variable because C# for-loop variables are shared across iterations;
            // without the copy, every row callback would see the final value PageSize.
            int slot = i;
            page.AddElementToScrollView(sv =>
            {
                // A row remembers only its slot; SelectSlot combines it with pageIndex at click
                // time, so it opens whatever entry is currently shown there.
                rows[slot] = MenuKit.CreateREPOButton("", () => SelectSlot(slot), sv);
                rows[slot].labelTMP.richText = true;
                rows[slot].labelTMP.enableAutoSizing = false;
                rows[slot].labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(rows[slot], new Vector2(DetailWidth, 24f));
                return rows[slot].rectTransform;
            }, 0f, 2f);
            rowElems[slot] = rows[slot] != null ? rows[slot].GetComponent<KitScrollRow>() : null;
        }

        for (int i = 0; i < DetailRows; i++)
        {
            int slot = i;
            page.AddElementToScrollView(sv =>
            {
                detailRows[slot] = MenuKit.CreateREPOLabel("", sv);
                // Word wrapping lets long detail lines grow downward; SelectSlot sizes each label
                // to the wrapped text at DetailWidth.
                detailRows[slot].labelTMP.enableWordWrapping = true;
                detailRows[slot].labelTMP.richText = true;
                detailRows[slot].labelTMP.fontSize = 14f;
                return detailRows[slot].rectTransform;
            }, 0f, 2f);
            detailRowElems[slot] = detailRows[slot] != null ? detailRows[slot].GetComponent<KitScrollRow>() : null;
        }

        // Detail link labels are variable text drawn at real widths, clipped to the column.
        eventsBtn = AddDetailLink(ShowAllEventsForDetail, out eventsElem);
        notesBtn = AddDetailLink(OpenDetailNotes, out notesElem);

        page.AddElementToScrollView(sv =>
        {
            // RenderList later switches this text to the no-matches message when entries exist but
            // none pass the filters.
            emptyLabel = MenuKit.CreateREPOLabel(Loc.T("No moderation events yet."), sv);
            emptyLabel.labelTMP.fontSize = 14f;
            return emptyLabel.rectTransform;
        }, 0f, 0f);
        emptyElem = emptyLabel != null ? emptyLabel.GetComponent<KitScrollRow>() : null;

        // Leaves the tab in list mode with the first page rendered.
        ShowList();
    }

    /// <summary>
    /// Numeric band argument for Ban, larger than the 30 passed for Next and Copy.
    /// </summary>
    private const int BanBandOrder = 35;

    /// <summary>
    /// Adds a fixed-width, non-autosized button for the detail view and returns both the button and
    /// its scroll row through the out parameter, either of which may be null.
    /// </summary>
    private KitButton AddDetailLink(System.Action onClick, out KitScrollRow elem)
    {
        KitButton btn = null;
        page.AddElementToScrollView(sv =>
        {
            btn = MenuKit.CreateREPOButton("", onClick, sv);
            btn.labelTMP.enableAutoSizing = false;
            btn.labelTMP.fontSize = 14f;
            MenuUiHelpers.PinButtonSize(btn, new Vector2(DetailWidth, 24f));
            return btn.rectTransform;
        }, 0f, 2f);
        elem = btn != null ? btn.GetComponent<KitScrollRow>() : null;
        return btn;
    }

    /// <summary>
    /// Showing returns to list mode, so any open detail is dropped. Hiding deactivates every widget
    /// this controller owns and relayouts the band so the other tab's buttons can take the space.
    /// </summary>
    internal void SetTabVisible(bool visible)
    {
        tabVisible = visible;
        if (visible)
        {
            ShowList();
            return;
        }
        for (int i = 0; i < PageSize; i++)
            if (rowElems[i] != null) rowElems[i].visibility = false;
        HideDetail();
        if (emptyElem != null) emptyElem.visibility = false;
        // Focus is dropped before the search row is hidden.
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
        BandRow.For(page).Relayout();
    }

    private void UnfocusSearch()
    {
        if (searchField != null && searchField.inputStringSystem != null)
            searchField.inputStringSystem.isFocused = false;
    }

    /// <summary>
    /// Called repeatedly by the owner. It refreshes the notes caption when notes change under an
    /// open detail, then pulls any newly appended audit rows into entries.
    /// </summary>
    internal void Tick()
    {
        // The notes link is only visible for entries with a valid Steam ID, so this skips entries
        // without one.
        if (tabVisible && detailMode && NotesStore.Revision != notesRevisionSeen
            && notesElem != null && notesElem.visibility)
            SetNotesCaption();

        int appended = AuditLog.Appended;
        if (appended == seenAppended) return;
        int newCount = appended - seenAppended;
        seenAppended = appended;

        // Clear can drop older rows while a save is pending, so read the tail.
        IReadOnlyList<(string entry, DateTime? when)> memory = AuditLog.GetTimedEntries();
        // Example: seenAppended was 40 and Appended is now 43, but memory holds only 2 entries
        // after a clear, so newCount drops from 3 to 2 and both are taken.
        if (newCount > memory.Count) newCount = memory.Count;
        if (newCount <= 0) return;

        // Takes the last newCount in-memory rows, the newest ones, in order, so entries keeps
        // arrival order.
        for (int i = memory.Count - newCount; i < memory.Count; i++)
        {
            entries.Add(memory[i].entry);
            IndexEntry(memory[i].entry, memory[i].when);
        }
        RebuildView();
        // In detail mode the detail stays untouched; the new rows show up once the user goes back
        // to the list.
        if (tabVisible && !detailMode) RenderList();
        CountChanged?.Invoke();
    }

    /// <summary>
    /// Switches to list mode: hides detail widgets, shows the search and facet rows, activates
    /// Prev, page label and Next, and renders the current page. Does nothing while the tab is
    /// hidden.
    /// </summary>
    internal void ShowList()
    {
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
        // Resets a Copied caption left over from a detail view.
        SetCopyCaption(Loc.T("Copy"));

        RenderList();
        BandRow.For(page).Relayout(); // wide three-button list band
        // Rewind the shared kit scroll so the next popup doesn't inherit this tab's scroll position.
        page.scrollView.SetScrollPosition(0f);
    }

    /// <summary>
    /// Maps each slot to a view position. Example: pageIndex 2, slot 3 gives position 23; with 25
    /// matches it is shown, and slots 5 to 9 are hidden.
    /// </summary>
    private void RenderList()
    {
        for (int slot = 0; slot < PageSize; slot++)
        {
            int idx = pageIndex * PageSize + slot;
            bool occupied = idx < ViewCount;
            if (rowElems[slot] != null) rowElems[slot].visibility = occupied;
            if (occupied && rows[slot] != null) rows[slot].labelTMP.text = RowCaption(EntryAt(idx), rows[slot].labelTMP);
        }
        // More than one item means at least one real initiator besides the null All entry.
        if (initiatorElem != null) initiatorElem.visibility = initiators.Count > 1;
        RefreshFacetChips();
        if (emptyElem != null) emptyElem.visibility = ViewCount == 0;
        // Distinguishes an empty log from filters that match nothing.
        if (emptyLabel != null && ViewCount == 0)
            emptyLabel.labelTMP.text = entries.Count == 0
                ? Loc.T("No moderation events yet.")
                : Loc.T("No matching events.");
        MenuUiHelpers.SetButtonEnabled(prevBtn, pageIndex > 0);
        // Next is enabled only before the last page, so on the single page of an empty view both
        // buttons are disabled.
        MenuUiHelpers.SetButtonEnabled(nextBtn, pageIndex < TotalPages - 1);
        if (pageLabel != null) pageLabel.labelTMP.text = Loc.T("Page {0}/{1}", pageIndex + 1, TotalPages);
    }

    /// <summary>
    /// Opens the detail view for the clicked slot, ignoring slots past the end of the view. It
    /// hides the list and filters, swaps the band to Back, Copy and, when allowed, Steam and Ban,
    /// and lays out up to DetailRows parsed lines.
    /// </summary>
    private void SelectSlot(int slot)
    {
        if (!tabVisible) return;
        int global = pageIndex * PageSize + slot;
        if (global >= ViewCount) return;

        int entryIndex = EntryIndexAt(global);
        string stripped = MenuUiHelpers.StripRichText(entries[entryIndex]);
        detailRaw = stripped;
        detailMode = true;

        // Uses the cached timestamp for the entry's real index, not its view position.
        List<string> lines = BuildDetailLines(stripped, entryTimes[entryIndex]);
        int showCount = Math.Min(DetailRows, lines.Count);
        for (int i = 0; i < DetailRows; i++)
        {
            bool show = i < showCount;
            if (detailRowElems[i] != null) detailRowElems[i].visibility = show;
            if (show && detailRows[i] != null)
            {
                detailRows[i].labelTMP.text = lines[i];
                MenuUiHelpers.SizeWrappedLabel(detailRows[i], lines[i], DetailWidth);
            }
        }

        for (int i = 0; i < PageSize; i++)
            if (rowElems[i] != null) rowElems[i].visibility = false;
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
        // Name and Steam ID come from the core fields only, so values in the meta tail are never
        // taken as the target.
        detailSteamId = TargetSteamIdOf(stripped);
        detailName = TargetNameOf(stripped);
        // One validity check gates the Steam button and both detail links together.
        bool canOpenSteam = SteamUtils.TryParseValidSteamId(detailSteamId, out _);
        SetActiveSafe(steamBtn, canOpenSteam);
        if (eventsElem != null) eventsElem.visibility = canOpenSteam;
        if (notesElem != null) notesElem.visibility = canOpenSteam;
        if (canOpenSteam)
        {
            // The link caption is fitted to the row width at the label's current position.
            if (eventsBtn != null) eventsBtn.labelTMP.text = FitToRow(Loc.T("All events for this player"), eventsBtn.labelTMP);
            SetNotesCaption();
        }
        SetActiveSafe(banBtn, CanBanDetail());
        BandRow.For(page).Relayout(); // detail band picks up the hidden Back/Copy slots
        // Fresh detail lists should show from the top.
        page.scrollView.SetScrollPosition(0f);
    }

    private void HideDetail()
    {
        for (int i = 0; i < DetailRows; i++)
            if (detailRowElems[i] != null) detailRowElems[i].visibility = false;
        if (eventsElem != null) eventsElem.visibility = false;
        if (notesElem != null) notesElem.visibility = false;
    }

    /// <summary>
    /// Produces the detail lines. First comes a colored title from the event kind, then the time,
    /// then one line per parsed field with the raw body repeated small underneath; with no fields,
    /// the body alone.
    /// </summary>
    private static List<string> BuildDetailLines(string raw, DateTime? when)
    {
        // Everything after the first "] " is the body; with no bracketed prefix the whole string
        // is used.
        int cut = raw.IndexOf("] ", StringComparison.Ordinal);
        string body = cut >= 0 ? raw.Substring(cut + 2) : raw;

        List<string> lines = new List<string>
        {
            "<size=135%><color=" + SevColor(raw) + ">● " + EventTitle(raw) + "</color></size>"
        };

        // A stored timestamp is formatted with the invariant culture; otherwise the text inside
        // the leading brackets is used, and an empty result adds no time line.
        string time = when.HasValue ? when.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : TimeOf(raw);
        if (time.Length > 0) lines.Add("<size=85%><color=#9aa4ad>" + time + "</color></size>");

        // Labeled rows for known actions; anything unparseable falls back to the raw remainder below.
        List<(string label, string value)> fields = ParseFields(body);
        if (fields.Count > 0)
        {
            foreach ((string label, string value) in fields)
                lines.Add("<size=85%><color=#8a94a0>" + LabelText(label) + "</color></size>  "
                          + "<color=#e6eaee>" + ValueText(label, value) + "</color>");
            lines.Add("<size=75%><color=#69737d>" + body + "</color></size>");
        }
        else
        {
            lines.Add("<color=#cdd2d8>" + body + "</color>");
        }
        return lines;
    }

    // Field labels stay English while parsing; LabelText/ValueText localize them for display.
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
        _ => label,
    };

    /// <summary>
    /// Only the Host sentinel in a By field is translated; other values, such as a name with its
    /// Steam ID, are shown as parsed.
    /// </summary>
    private static string ValueText(string label, string value)
        => label == "By" && value == "Host" ? Loc.T("Host") : value;

    /// <summary>
    /// Puts the stripped entry text on the system clipboard; the Copied caption stays until
    /// ShowList or the next SelectSlot resets it.
    /// </summary>
    private void CopyDetail()
    {
        if (string.IsNullOrEmpty(detailRaw)) return;
        GUIUtility.systemCopyBuffer = detailRaw;
        SetCopyCaption(Loc.T("Copied"));
    }

    private void OpenSteam() => SteamUtils.OpenProfile(detailSteamId);

    /// <summary>
    /// Requires a parseable Steam ID and ModerationActions' approval for that ID; RefreshBanButton
    /// reuses this to show or hide Ban.
    /// </summary>
    private bool CanBanDetail()
    {
        return SteamUtils.TryParseValidSteamId(detailSteamId, out _)
               && ModerationActions.CanBanFromHistory(detailSteamId);
    }

    /// <summary>
    /// Checks again at click time, because the state may have changed since the button was shown.
    /// If the check fails, it only refreshes the button.
    /// </summary>
    private void BanDetail()
    {
        if (!detailMode || !CanBanDetail())
        {
            RefreshBanButton();
            return;
        }
        // Captures the ID for the confirmation, whose completion callback refreshes the Ban
        // button.
        string steamId = detailSteamId;
        ModerationActions.ConfirmBanFromHistory(
            MenuUiHelpers.SanitizePlayerName(detailName, steamId),
            steamId, RefreshBanButton, "");
    }

    private void RefreshBanButton()
    {
        if (!tabVisible || !detailMode) return;
        SetActiveSafe(banBtn, CanBanDetail());
        BandRow.For(page).Relayout();
    }

    /// <summary>
    /// Returns to the list filtered by the selected player's Steam ID, with the facet and initiator
    /// filters reset so only the search applies.
    /// </summary>
    private void ShowAllEventsForDetail()
    {
        if (!tabVisible || !detailMode || !SteamUtils.TryParseValidSteamId(detailSteamId, out _)) return;
        string steamId = detailSteamId; // consumed after state changes below
        // Reset the other filters so only the search applies.
        facetIndex = 0;
        // The initiator caption is rewritten only when the index actually changed.
        if (initiatorIndex != 0)
        {
            initiatorIndex = 0;
            if (initiatorBtn != null) initiatorBtn.labelTMP.text = InitiatorCaption();
        }
        // SetValue fires OnSearchChanged, which rebuilds the view and resets paging.
        if (searchField != null && searchField.inputStringSystem != null)
            searchField.inputStringSystem.SetValue(steamId, true);
        else
            searchText = steamId;
        // Still true only if OnSearchChanged did not run, for example when the search already held
        // this ID or no search field exists; the view is then rebuilt here.
        if (detailMode)
        {
            pageIndex = 0;
            RebuildView();
            ShowList();
        }
    }

    /// <summary>
    /// Opens the notes page for the selected player. It stops if the tab is hidden, a page open is
    /// pending, the local user cannot moderate, or the ID is invalid. The room check tells the
    /// notes page whether the player is currently present.
    /// </summary>
    private void OpenDetailNotes()
    {
        if (!tabVisible || !detailMode) return;
        if (MenuUiHelpers.IsOpenPending) return;
        if (!ModerationActions.LocalCanModerate) return;
        if (!SteamUtils.TryParseValidSteamId(detailSteamId, out _)) return;
        string steamId = detailSteamId; // consumed after state changes below
        NotesPanelController.OpenPlayerPage(steamId,
            MenuUiHelpers.SanitizePlayerName(detailName, steamId),
            KnownNames.InRoom().ContainsKey(steamId), AfterDetailNotes);
    }

    // Refresh the detail after the notes editor closes.
    private void AfterDetailNotes()
    {
        if (!tabVisible || !detailMode) return;
        SetNotesCaption();
        RefreshBanButton();
    }

    /// <summary>
    /// Records the revision it renders, so Tick stops refreshing until NotesStore.Revision moves
    /// again.
    /// </summary>
    private void SetNotesCaption()
    {
        if (notesBtn == null) return;
        int n = NotesStore.CountFor(detailSteamId);
        notesRevisionSeen = NotesStore.Revision;
        notesBtn.labelTMP.text = FitToRow(Loc.T("Notes ({0})", n), notesBtn.labelTMP);
    }

    /// <summary>
    /// Returns the first Player core field of the entry body, or an empty string when none parses.
    /// </summary>
    private static string TargetNameOf(string strippedEntry)
    {
        int cut = strippedEntry.IndexOf("] ", StringComparison.Ordinal);
        string body = cut >= 0 ? strippedEntry.Substring(cut + 2) : strippedEntry;
        foreach ((string label, string value) in CoreFieldsOf(body))
            if (label == "Player") return value;
        return "";
    }

    /// <summary>
    /// Returns the first Steam ID core field, or null when the entry has none.
    /// </summary>
    private static string TargetSteamIdOf(string strippedEntry)
    {
        int cut = strippedEntry.IndexOf("] ", StringComparison.Ordinal);
        string body = cut >= 0 ? strippedEntry.Substring(cut + 2) : strippedEntry;
        foreach ((string label, string value) in CoreFieldsOf(body))
            if (label == "Steam ID") return value;
        return null;
    }

    // Event manager paging.
    private void Prev()
    {
        // Paging is bounded to 0..TotalPages-1, and ShowList re-renders the new page.
        if (pageIndex <= 0) return;
        pageIndex--;
        ShowList();
    }

    private void Next()
    {
        if (pageIndex >= TotalPages - 1) return;
        pageIndex++;
        ShowList();
    }

    private string EntryAt(int global) => entries[EntryIndexAt(global)];

    /// <summary>
    /// Reads view from the end so position 0 is the newest match. Example: view [2, 5, 7] maps
    /// position 0 to entry 7 and position 2 to entry 2.
    /// </summary>
    private int EntryIndexAt(int global) => view[view.Count - 1 - global];

    /// <summary>
    /// Normalizes to trimmed lowercase, so text differing only in case or surrounding spaces does
    /// not trigger a rebuild.
    /// </summary>
    private void OnSearchChanged(string value)
    {
        string next = (value ?? "").Trim().ToLowerInvariant();
        if (next == searchText) return;
        searchText = next;
        pageIndex = 0;
        RebuildView();
        ShowList();
    }

    /// <summary>
    /// Tapping the active chip again does nothing; any other chip resets paging and refilters.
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
    /// The active chip shows its facet color and the current match count; the others are grey.
    /// </summary>
    private void RefreshFacetChips()
    {
        if (facetChips == null) return;
        for (int i = 0; i < FacetLabels.Length; i++)
        {
            string text = FacetLabelText(i);
            string caption = i == facetIndex
                ? $"<color={FacetColor(i)}>{text}</color> <color=#6f7d88>{ViewCount}</color>"
                : "<color=#6f7d88>" + text + "</color>";
            // The third argument is false only for the Mute chip when no legacy mute row has been
            // indexed and Mute is not the active facet.
            facetChips.SetChip(i, caption, i != FacetMute || hasLegacyMute || facetIndex == FacetMute);
        }
        facetChips.Relayout();
    }

    // Localized chip label.
    private static string FacetLabelText(int idx) => idx switch
    {
        0 => Loc.T("All"),
        1 => Loc.T("Kicks & bans"),
        2 => Loc.T("Flood"),
        3 => Loc.T("Mute"),
        4 => Loc.T("Moderator"),
        5 => Loc.T("Info"),
        _ => FacetLabels[idx],
    };

    /// <summary>
    /// Index 0, All, and any index not listed fall to the default blue.
    /// </summary>
    private static string FacetColor(int idx) => idx switch
    {
        1 => "#ef5350",
        2 => "#ff7043",
        3 => "#b57ae0",
        4 => "#66bb6a",
        5 => "#8aa0b0",
        _ => "#66b2ff",
    };

    // Popup list of the distinct event initiators seen.
    private void OpenInitiatorPicker()
    {
        // A new picker page is built on every open from the current initiators list, with the
        // active choice drawn in blue.
        KitPopupPage picker = MenuUiHelpers.CreatePage(Loc.T("Events by"), () => { });
        for (int i = 0; i < initiators.Count; i++)
        {
            int index = i;
            string label = InitiatorName(i);
            string caption = i == initiatorIndex ? "<color=#66b2ff>" + label + "</color>" : label;
            // Closes the picker before applying the choice, which rebuilds and re-renders the
            // list.
            MenuUiHelpers.AddScrollViewButton(picker, caption, () =>
            {
                MenuUiHelpers.ClosePage(picker);
                PickInitiator(index);
            }, b => b.labelTMP.richText = true);
        }
        MenuUiHelpers.OpenPage(picker);
    }

    /// <summary>
    /// Out-of-range indices and a repeat of the current choice are ignored.
    /// </summary>
    private void PickInitiator(int index)
    {
        if (index < 0 || index >= initiators.Count || index == initiatorIndex) return;
        initiatorIndex = index;
        if (initiatorBtn != null) initiatorBtn.labelTMP.text = InitiatorCaption();
        pageIndex = 0;
        RebuildView();
        ShowList();
    }

    /// <summary>
    /// Display name for a picker entry: All for index 0, the localized Host for the sentinel,
    /// otherwise the part before " (" passed through SanitizePlayerName.
    /// </summary>
    private string InitiatorName(int index)
    {
        if (index == 0) return Loc.T("All");
        string caption = initiators[index] ?? "All";
        if (caption == "Host") return Loc.T("Host"); // sentinel, not a SteamID
        int paren = caption.IndexOf(" (", StringComparison.Ordinal);
        string name = paren > 0 ? caption.Substring(0, paren) : caption;
        return MenuUiHelpers.SanitizePlayerName(name, "Unknown");
    }

    private string InitiatorCaption()
    {
        if (initiatorIndex == 0) return Loc.T("By: All");
        string caption = initiators[initiatorIndex] ?? "All";
        if (caption == "Host") return Loc.T("By: Host");
        if (caption == "All") return Loc.T("By: All");
        int paren = caption.IndexOf(" (", StringComparison.Ordinal);
        string name = paren > 0 ? caption.Substring(0, paren) : caption;
        // Names over 18 characters are cut to 17 plus an ellipsis, so the caption stays at most 18
        // visible name characters.
        if (name.Length > 18) name = MenuUiHelpers.TruncateSafe(name, 17) + "…";
        return Loc.T("By: {0}", "<color=#66b2ff>" + name + "</color>");
    }

    // Indices of matching entries; EntryIndexAt reads them newest first.
    private void RebuildView()
    {
        // All three filters must pass. The initiator comparison is ordinal against the raw By
        // value, and the search is a substring match in the lowercased stripped text.
        view.Clear();
        for (int i = 0; i < entries.Count; i++)
        {
            if (facetIndex != 0 && !FacetMatches(entryStripped[i])) continue;
            if (initiatorIndex != 0 && !string.Equals(entryInitiators[i], initiators[initiatorIndex], StringComparison.Ordinal)) continue;
            if (searchText.Length > 0 && entryStrippedLower[i].IndexOf(searchText, StringComparison.Ordinal) < 0) continue;
            view.Add(i);
        }
    }

    // Computed once per entry; the caches run parallel to entries (live appends + saved replay).
    private void IndexEntry(string entry, DateTime? when)
    {
        // Each list gains exactly one item per call, in the same order, which keeps index
        // alignment with entries.
        entryTimes.Add(when);
        string stripped = MenuUiHelpers.StripRichText(entry);
        entryStripped.Add(stripped);
        entryStrippedLower.Add(stripped.ToLowerInvariant());
        string who = InitiatorOf(stripped);
        entryInitiators.Add(who);
        // A null initiator is recorded in entryInitiators but never added to the picker list.
        if (who != null && seenInitiators.Add(who)) initiators.Add(who);
        if (!hasLegacyMute && HistoryPatterns.EventKind(stripped).StartsWith("Global voice", StringComparison.OrdinalIgnoreCase))
            hasLegacyMute = true; // legacy rows still exist, so keep the old filter reachable
    }

    // The By field: "Name (SteamID)" or "Host".
    private static string InitiatorOf(string strippedEntry)
    {
        // Returns the first By core field, such as a name with its Steam ID in parentheses or the
        // Host sentinel, or null when the entry has none.
        int cut = strippedEntry.IndexOf("] ", StringComparison.Ordinal);
        string body = cut >= 0 ? strippedEntry.Substring(cut + 2) : strippedEntry;
        foreach ((string label, string value) in CoreFieldsOf(body))
            if (label == "By") return value;
        return null;
    }

    /// <summary>
    /// Classifies by lowercased event kind prefix. Facet 5 is everything the first four facets do
    /// not claim, so each entry falls into exactly one of facets 1 to 5.
    /// </summary>
    private bool FacetMatches(string strippedEntry)
    {
        string kind = HistoryPatterns.EventKind(strippedEntry).ToLowerInvariant();
        return facetIndex switch
        {
            1 => IsKicksAndBans(kind),
            2 => kind.StartsWith("rpc flood", StringComparison.Ordinal),
            3 => kind.StartsWith("global voice", StringComparison.Ordinal),
            4 => kind.StartsWith("moderator ", StringComparison.Ordinal),
            5 => !IsKicksAndBans(kind) && !kind.StartsWith("rpc flood", StringComparison.Ordinal)
                 && !kind.StartsWith("global voice", StringComparison.Ordinal)
                 && !kind.StartsWith("moderator ", StringComparison.Ordinal),
            _ => true,
        };
    }

    /// <summary>
    /// Besides kicks and bans, this class also takes ban lifts, protection changes, host takeovers
    /// and refused joins.
    /// </summary>
    private static bool IsKicksAndBans(string kind)
        => kind.StartsWith("kick request", StringComparison.Ordinal)
           || kind.StartsWith("ban request", StringComparison.Ordinal)
           || kind.StartsWith("banning", StringComparison.Ordinal)
           || kind.StartsWith("player kicked", StringComparison.Ordinal)
           || kind.StartsWith("player banned", StringComparison.Ordinal)
           || kind.StartsWith("ghost player", StringComparison.Ordinal)
           || kind.StartsWith("ban lifted", StringComparison.Ordinal)
           || kind.StartsWith("kick/ban protection", StringComparison.Ordinal)
           || kind.StartsWith("host takeover", StringComparison.Ordinal)
           || kind.StartsWith("join refused", StringComparison.Ordinal);

    // Severity dot and timestamp, then the friendly title with a target summary, fitted to the row.
    private string RowCaption(string entry, TMP_Text label)
    {
        // Builds a list row: a severity dot, the bracketed time prefix, and the title plus suffix
        // trimmed by CaptionWidth.Fit so the measured width fits RowBudget for this label.
        string stripped = MenuUiHelpers.StripRichText(entry);
        int cut = stripped.IndexOf("] ", StringComparison.Ordinal);
        string prefix = cut >= 0 ? stripped.Substring(0, cut + 1) : "";
        string body = cut >= 0 ? stripped.Substring(cut + 2) : stripped;

        string title = EventTitle(stripped);
        string suffix = CaptionSuffix(body);
        if (!string.IsNullOrEmpty(suffix)) title = title + " - " + suffix;

        string timePart = prefix.Length > 0 ? "<color=#9aa4ad>" + prefix + "</color> " : "";
        string head = "<color=" + SevColor(stripped) + ">●</color> " + timePart;
        // The head is passed to Fit separately, so the title is what gets shortened and the dot
        // and time stay whole.
        return head + CaptionWidth.Fit(head, title, RowBudget(label), t => label.GetPreferredValues(t).x);
    }

    // Column right edge from the real box corner.
    private static float RowBudget(TMP_Text label) =>
        246f - Mathf.Max(0f, label.rectTransform.localPosition.x);

    /// <summary>
    /// Same fitting with no fixed head, for single-caption buttons such as the detail links.
    /// </summary>
    private static string FitToRow(string text, TMP_Text label) =>
        CaptionWidth.Fit("", text, RowBudget(label), t => label.GetPreferredValues(t).x);

    // Primary target/actor for the browse row, after the event title.
    private static string CaptionSuffix(string body)
    {
        // Walks the parsed fields in order and returns the first summarizing one; Steam ID, Actor
        // # and Action are skipped. Example: Caller A followed by With B gives "A + B", and By
        // "Name (id)" gives "by Name".
        List<(string label, string value)> fields = ParseFields(body);
        for (int i = 0; i < fields.Count; i++)
        {
            (string label, string value) = fields[i];
            switch (label)
            {
                case "Player":
                    return value;
                case "Caller":
                    return i + 1 < fields.Count && fields[i + 1].label == "With"
                        ? value + " + " + fields[i + 1].value
                        : value;
                case "By" when value == "Host":
                    return Loc.T("by Host");
                case "By":
                case "Cancelled by":
                    int paren = value.IndexOf(" (", StringComparison.Ordinal);
                    return Loc.T("by {0}", paren > 0 ? value.Substring(0, paren) : value);
                case "Duration":
                case "Reason":
                    return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Checks run top to bottom, so specific prefixes win over the generic substring tests at the
    /// end. Example: ban lifted is green, although it contains "ban", which would otherwise be red.
    /// </summary>
    private static string SevColor(string strippedEntry)
    {
        string kind = HistoryPatterns.EventKind(strippedEntry).ToLowerInvariant();
        if (kind.StartsWith("announcement", StringComparison.Ordinal)) return "#4dd0e1";
        if (kind.StartsWith("rpc flood", StringComparison.Ordinal)) return "#ff7043";
        if (kind.StartsWith("global voice", StringComparison.Ordinal)) return "#b57ae0";
        if (kind.StartsWith("moderator granted", StringComparison.Ordinal)) return "#66bb6a";
        if (kind.StartsWith("moderator revoked", StringComparison.Ordinal)) return "#ffa726";
        if (kind.StartsWith("moderator token revoked", StringComparison.Ordinal)) return "#ffa726";
        // Uses orange when the Caps meta value shows only removals, and green otherwise.
        if (kind.StartsWith("moderator permissions changed", StringComparison.Ordinal))
            return ModeratorCapsText.DeltaOnlyRemoves(HistoryPatterns.MetaValueOf(strippedEntry, "Caps"))
                ? "#ffa726" : "#66bb6a";
        if (kind.StartsWith("moderator access length changed", StringComparison.Ordinal)) return "#66bb6a";
        if (kind.StartsWith("ban lifted", StringComparison.Ordinal)) return "#66bb6a";
        if (kind.StartsWith("kick/ban protection granted", StringComparison.Ordinal)) return "#66bb6a";
        if (kind.StartsWith("kick/ban protection removed", StringComparison.Ordinal)) return "#ffa726";
        if (kind.StartsWith("host takeover", StringComparison.Ordinal)) return "#ef5350";
        if (kind.StartsWith("join refused", StringComparison.Ordinal)) return "#ef5350";
        if (kind.StartsWith("voice blocked", StringComparison.Ordinal)) return "#ffa726";
        if (kind.StartsWith("steam id mismatch", StringComparison.Ordinal)) return "#ffa726";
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
        return "#8aa0b0"; // neutral slate for everything else
    }

    /// <summary>
    /// Maps the lowercased kind to a localized title. Broader prefixes such as admin menu come
    /// after their longer variants. Unrecognized kinds return EventKind in its original case.
    /// </summary>
    private static string EventTitle(string strippedEntry)
    {
        string kind = HistoryPatterns.EventKind(strippedEntry).ToLowerInvariant();
        if (kind.StartsWith("announcement", StringComparison.Ordinal)) return Loc.T("Announcement");
        if (kind.StartsWith("rpc flood", StringComparison.Ordinal)) return Loc.T("RPC Flood");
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
        if (kind.StartsWith("ban request", StringComparison.Ordinal)
            || kind.StartsWith("banning", StringComparison.Ordinal)) return Loc.T("Ban Request");
        if (kind.StartsWith("kick request", StringComparison.Ordinal)) return Loc.T("Kick Request");
        if (kind.StartsWith("player banned", StringComparison.Ordinal)) return Loc.T("Player Banned");
        if (kind.StartsWith("player kicked", StringComparison.Ordinal)) return Loc.T("Player Kicked");
        if (kind.StartsWith("run start countdown begun", StringComparison.Ordinal)) return Loc.T("Countdown Started");
        if (kind.StartsWith("run start countdown cancelled", StringComparison.Ordinal)) return Loc.T("Countdown Cancelled");
        if (kind.StartsWith("run started", StringComparison.Ordinal)) return Loc.T("Run Started");
        if (kind.StartsWith("start game", StringComparison.Ordinal)) return Loc.T("Start Game");
        if (kind.StartsWith("admin menu action", StringComparison.Ordinal))
            return AdminMenuActionTitle(strippedEntry);
        if (kind.StartsWith("admin menu settings", StringComparison.Ordinal)) return Loc.T("Admin Menu: Settings");
        if (kind.StartsWith("admin menu", StringComparison.Ordinal)) return "Admin Menu";
        if (kind.StartsWith("return to lobby", StringComparison.Ordinal)) return Loc.T("Back to Lobby");
        if (kind.StartsWith("player revived", StringComparison.Ordinal)) return Loc.T("Player Revived");
        if (kind.StartsWith("player healed", StringComparison.Ordinal)) return Loc.T("Player Healed");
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
        if (kind.StartsWith("steam id mismatch", StringComparison.Ordinal)) return Loc.T("Steam ID Mismatch");
        return HistoryPatterns.EventKind(strippedEntry);
    }

    // Admin menu action title, localized where known.
    private static string AdminMenuActionTitle(string stripped)
    {
        // Reads the action name from the body with AdminMenuActionPattern; if the pattern fails,
        // it returns the unlocalized Admin Menu.
        int cut = stripped.IndexOf("] ", StringComparison.Ordinal);
        string body = cut >= 0 ? stripped.Substring(cut + 2) : stripped;
        Match m = HistoryPatterns.AdminMenuActionPattern.Match(body);
        return m.Success ? AdminMenuTitle(m.Groups["action"].Value) : "Admin Menu";
    }

    /// <summary>
    /// Actions not listed also return the plain Admin Menu text.
    /// </summary>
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
        "Change level" => Loc.T("Admin Menu: Change level"),
        "Enable map" => Loc.T("Admin Menu: Map on"),
        "Disable map" => Loc.T("Admin Menu: Map off"),
        "Discover extraction point" => Loc.T("Admin Menu: Find extraction"),
        "Complete extraction point" => Loc.T("Admin Menu: Complete extraction"),
        "Set level count" => Loc.T("Admin Menu: Level count"),
        "Set money" => Loc.T("Admin Menu: Set money"),
        _ => "Admin Menu",
    };

    /// <summary>
    /// Takes the text between the leading character and the first ']'. Example: "[12:00:01] Kick"
    /// gives "12:00:01"; with no ']' or nothing inside, it returns an empty string.
    /// </summary>
    private static string TimeOf(string strippedEntry)
    {
        int close = strippedEntry.IndexOf(']');
        return close > 1 ? strippedEntry.Substring(1, close - 1) : "";
    }

    // Full detail fields. Core fields first, then the event's meta tail (Reason / Duration) as extra lines.
    private static List<(string label, string value)> ParseFields(string body)
    {
        // Splits the meta tail on '|' into labeled extras, parses the core fields from the body
        // before the tail, and appends the extras after them.
        var meta = new List<(string label, string value)>();
        Match metaTail = HistoryPatterns.MetaTailPattern.Match(body);
        if (metaTail.Success)
        {
            foreach (string raw in metaTail.Groups["meta"].Value.Split('|'))
            {
                string seg = raw.Trim();
                if (seg.Length == 0) continue;
                int colon = seg.IndexOf(':');
                // A segment with a colon after its first character becomes a label and value, such
                // as "Reason: spam"; otherwise the whole segment becomes an Info value.
                meta.Add(colon > 0 ? MetaField(seg.Substring(0, colon).Trim(), seg.Substring(colon + 1).Trim()) : ("Info", seg));
            }
            // Cutting at the tail's start keeps meta text out of the core patterns.
            body = body.Substring(0, metaTail.Index);
        }
        var fields = ParseCoreFields(body);
        fields.AddRange(meta);
        return fields;
    }

    // Machine words in the meta tail become localized labels.
    private static (string label, string value) MetaField(string label, string value)
    {
        // Order matters: the fixed time limit and expired words are checked first. Then the
        // removal-reason table is tried, and the remaining fixed words apply only when that table
        // gives no label.
        if (label == "Reason" && string.Equals(value, "time limit", StringComparison.Ordinal))
            return (label, Loc.T("Time limit"));
        if (label == "Reason" && string.Equals(value, "expired", StringComparison.Ordinal))
            return (label, Loc.T("Ban ran out"));
        if (label == "Duration") return (label, ToastText.DurationWord(value, Loc.Current) ?? value);
        if (label == "Reason")
        {
            string rawReason = RemovalReasons.FromTailValue(value);
            string translated = ReasonLabels.Label(rawReason);
            if (translated != null)
                return (label, translated);
        }
        if (label == "Reason" && string.Equals(value, "access expired", StringComparison.Ordinal))
            return (label, Loc.T("Access ran out"));
        if (label == "Reason" && string.Equals(value, "unused", StringComparison.Ordinal))
            return (label, Loc.T("Unused access"));
        if (label == "Access" && string.Equals(value, "permanent", StringComparison.Ordinal))
            return (label, Loc.T("Permanent"));
        return (label, value);
    }

    // Core fields only, with the meta tail cut off.
    private static List<(string label, string value)> CoreFieldsOf(string body)
    {
        // Same core parse without the meta extras; target name, Steam ID and initiator lookups use
        // this.
        Match tail = HistoryPatterns.MetaTailPattern.Match(body);
        if (tail.Success) body = body.Substring(0, tail.Index);
        return ParseCoreFields(body);
    }

    // Field labels stay English; only displayed values are localized here.
    private static List<(string label, string value)> ParseCoreFields(string body)
    {
        // Tries the patterns in a fixed order and returns on the first match: flood, ghost in its
        // strict then loose form, each target tier in turn, countdown begun, countdown cancels,
        // 1-on-1 voice. With no match, it only looks for a By field.
        var fields = new List<(string, string)>();

        Match flood = HistoryPatterns.FloodPattern.Match(body);
        if (flood.Success)
        {
            fields.Add(("Player", flood.Groups["name"].Value.Trim()));
            fields.Add(("Actor #", flood.Groups["actor"].Value));
            fields.Add(("Steam ID", flood.Groups["sid"].Value));
            if (flood.Groups["reason"].Value.Length > 0) fields.Add(("Reason", flood.Groups["reason"].Value));
            fields.Add(("Action", Loc.T("Auto-kick")));
            return fields;
        }

        // The strict form is tried first; the loose form covers ghost rows with no Steam ID, which
        // is why the sid group is checked before use.
        Match ghost = HistoryPatterns.GhostPatternStrict.Match(body);
        if (!ghost.Success) ghost = HistoryPatterns.GhostPattern.Match(body); // fall back: vanished player with no Steam ID
        if (ghost.Success)
        {
            fields.Add(("Player", ghost.Groups["name"].Value.Trim()));
            fields.Add(("Actor #", ghost.Groups["actor"].Value));
            if (ghost.Groups["sid"].Success) fields.Add(("Steam ID", ghost.Groups["sid"].Value));
            AddActionField(fields, ghost.Groups["verb"].Value);
            AddByField(fields, body);
            return fields;
        }

        // Tiers are scanned in order, and within a tier the first matching regex wins.
        foreach (Regex[] tier in HistoryPatterns.TargetPatternTiers)
        {
            foreach (Regex rx in tier)
            {
                Match m = rx.Match(body);
                if (!m.Success) continue;
                fields.Add(("Player", m.Groups["name"].Value.Trim()));
                fields.Add(("Steam ID", m.Groups["sid"].Value));
                AddActionField(fields, m.Groups["verb"].Value);
                AddByField(fields, body);
                return fields;
            }
        }

        Match begun = HistoryPatterns.CountdownBegunPattern.Match(body);
        if (begun.Success)
        {
            fields.Add(("Duration", begun.Groups["dur"].Value));
            return fields;
        }
        Match cancel = HistoryPatterns.CountdownCancelByPlayerPattern.Match(body);
        if (cancel.Success)
        {
            // Builds a By value in the same Name (SteamID) shape AddByField uses, so initiator
            // filtering and captions treat it alike.
            fields.Add(("By", cancel.Groups["name"].Value.Trim() + " (" + cancel.Groups["sid"].Value + ")"));
            return fields;
        }
        cancel = HistoryPatterns.CountdownCancelPattern.Match(body);
        if (cancel.Success)
        {
            // A named canceller becomes the Host sentinel or a Cancelled by field; without one,
            // the reason group is shown with its first letter capitalized.
            if (cancel.Groups["who"].Success)
            {
                string who = cancel.Groups["who"].Value;
                // "host" is matched case-blind.
                if (who.Equals("host", StringComparison.OrdinalIgnoreCase)) fields.Add(("By", "Host"));
                else fields.Add(("Cancelled by", who));
            }
            else
            {
                string reason = cancel.Groups["reason"].Value;
                string shown = string.Equals(reason, "a player is joining", StringComparison.Ordinal)
                    ? Loc.T("A player is joining")
                    : char.ToUpperInvariant(reason[0]) + reason.Substring(1);
                fields.Add(("Reason", shown));
            }
            return fields;
        }

        // 1-on-1 voice events: pair as Caller / With.
        Match pair = HistoryPatterns.Voice1on1BetweenPattern.Match(body);
        // The requested and joined forms are tried only when the between form fails, and all three
        // fill the same Caller and With labels.
        if (!pair.Success) pair = HistoryPatterns.Voice1on1RequestedPattern.Match(body);
        if (!pair.Success) pair = HistoryPatterns.Voice1on1JoinedPattern.Match(body);
        if (pair.Success)
        {
            fields.Add(("Caller", pair.Groups["a"].Value.Trim()));
            fields.Add(("With", pair.Groups["b"].Value.Trim()));
            return fields;
        }

        AddByField(fields, body);
        return fields;
    }

    // Translates verb case-blind so differently cased log verbs land on the same localized label;
    // unknown verbs are omitted.
    private static void AddActionField(List<(string label, string value)> fields, string verb)
    {
        // Lowercases the verb before matching, so Kicked and kicked give the same label; verbs not
        // listed add no Action field.
        string label = verb.ToLowerInvariant() switch
        {
            "kick" or "kicked" => Loc.T("Kicked"),
            "banned" or "ban" or "banning" => Loc.T("Banned"),
            "granted to" => Loc.T("Granted"),
            "revoked from" => Loc.T("Revoked"),
            "mute" => Loc.T("Mute"),
            "unmute" => Loc.T("Unmute"),
            _ => null,
        };
        if (label != null) fields.Add(("Action", label));
    }

    private static void AddByField(List<(string label, string value)> fields, string body)
    {
        // ByPattern yields "name (sid)". Failing that, a body ending in "by host", in any case,
        // records the Host sentinel, and otherwise nothing is added.
        Match by = HistoryPatterns.ByPattern.Match(body);
        if (by.Success)
        {
            fields.Add(("By", by.Groups["name"].Value + " (" + by.Groups["sid"].Value + ")"));
            return;
        }
        if (body.EndsWith("by host", StringComparison.OrdinalIgnoreCase))
            fields.Add(("By", "Host"));
    }

    private void SetCopyCaption(string text)
    {
        if (copyBtn != null) copyBtn.labelTMP.text = text;
    }

    /// <summary>
    /// Null widgets, such as ones Build never created, are skipped instead of being dereferenced.
    /// </summary>
    private static void SetActiveSafe(Component c, bool active)
    {
        if (c != null) c.gameObject.SetActive(active);
    }
}
