/*
 * Shows a paged, searchable list of players met in earlier lobbies inside one popup page, and
 * opens a detail sub-page for any row. Build creates every element once and keeps each element's
 * scroll row so that later changes only flip visibility or text. Reload takes a fresh snapshot of
 * the stored list, its revision, the room size and the room roster. RebuildView then orders and
 * filters that snapshot into the view, and Render copies the current page of the view into ten
 * fixed button-and-detail slots. Tick and SetTabVisible decide when Reload runs, and every action
 * that changes the stored list calls Reload again afterwards.
 */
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
    // One page for everybody: the players you were in a lobby with, in the
    // order the list gives them. When somebody rejoins, the entry moves up and
    // the count goes up.
    //
    // Built once. After that only the rows change, so neither the card nor
    // the search box gets torn down while the keyboard is going over it.
    // Ticks while the tab is visible, and only does anything when the list or
    // the room's roster changed.
    internal sealed class RecentPanelController
    {
        /// <summary>
        /// Fixes how many slot pairs Build creates and the stride of the slot arithmetic, so the
        /// arrays below and every page index calculation depend on it.
        /// </summary>
        private const int PageSize = 10;
        private static readonly Color ClearHeaderColor = ModStyle.ConfirmDestructive;

        private readonly KitPopupPage page;
        private KitLabel header;
        private KitScrollRow headerElem;
        private KitScrollRow offElem;
        private KitInputField searchField;
        private KitScrollRow searchElem;
        private readonly KitButton[] rows = new KitButton[PageSize];
        private readonly KitScrollRow[] rowElems = new KitScrollRow[PageSize];
        private readonly KitLabel[] details = new KitLabel[PageSize];
        private readonly KitScrollRow[] detailElems = new KitScrollRow[PageSize];
        private KitLabel emptyLabel;
        private KitScrollRow emptyElem;
        private KitScrollRow clearElem;
        private KitButton prevBtn;
        private KitButton nextBtn;
        private KitLabel pageLabel;

        /// <summary>
        /// The full unfiltered snapshot; the header count and the Clear button use it, while the
        /// rows only ever show the filtered view.
        /// </summary>
        private List<RecentPlayer> all = new List<RecentPlayer>();
        /// <summary>
        /// The ordered, search-filtered subset; slot i on page p shows view[p * PageSize + i].
        /// </summary>
        private readonly List<RecentPlayer> view = new List<RecentPlayer>();
        /// <summary>
        /// Players in the current room keyed by SteamId with ordinal comparison; it drives the
        /// presence dot, the displayed name and the ordering passed to RebuildView.
        /// </summary>
        private Dictionary<string, Player> room = new Dictionary<string, Player>(StringComparer.Ordinal);
        private string search = "";
        private int pageIndex;
        /// <summary>
        /// Ceiling division with a floor of one page: 0 or 10 entries give 1 page, 11 entries give
        /// (11 + 9) / 10 = 2.
        /// </summary>
        private int TotalPages =>
            Math.Max(1, (view.Count + PageSize - 1) / PageSize);

        /// <summary>
        /// Revision and room size as of the last Reload; Tick compares against them to skip
        /// redundant work.
        /// </summary>
        private int seenRevision = -1;
        private int seenPlayerCount = -1;

        /// <summary>
        /// Starts true so the Reload at the end of Build actually renders.
        /// </summary>
        private bool tabVisible = true;

        internal RecentPanelController(KitPopupPage page)
        {
            this.page = page;
        }

        /// <summary>
        /// Must run once before the controller is used; the callbacks assign the fields, and
        /// everything later null-checks them in case an element was not created.
        /// </summary>
        internal void Build()
        {
            Vector2 bandPos = new Vector2(ModStyle.BandLeft, 20f);
            page.AddElement(t =>
            {
                prevBtn = MenuKit.CreateREPOButton(Loc.T("< Prev"), Prev, t, bandPos);
                nextBtn = MenuKit.CreateREPOButton(Loc.T("Next >"), Next, t, bandPos);
                pageLabel = MenuKit.CreateREPOLabel("", t, bandPos);
                var band = BandRow.For(page);
                band.Add(prevBtn, 10, null);
                band.Add(pageLabel, 20, Loc.T("Page {0}/{1}", 99, 99));
                band.Add(nextBtn, 30, null);
            });

            header = AddLabel("");
            headerElem = ElemOf(header);
            offElem = ElemOf(AddLabel(Hint(Loc.T("Not recording: turned off in Settings > Alerts > History."))));

            page.AddElementToScrollView(sv =>
            {
                searchField = MenuKit.CreateSearchBar(MenuUiHelpers.SearchHint(Loc.T("name, id")), OnSearchChanged, sv);
                searchField.labelTMP.fontSize = 14f;
                return searchField.rectTransform;
            }, 0f, 2f);
            // Stays null if the search bar was not built; every later use checks for that.
            searchElem = searchField != null ? searchField.GetComponent<KitScrollRow>() : null;

            for (int i = 0; i < PageSize; i++)
            {
                // The loop variable is shared by all iterations, so each closure captures its own
                // copy; capturing i would make every row report the final value.
                int slot = i;
                page.AddElementToScrollView(sv =>
                {
                    rows[slot] = MenuKit.CreateREPOButton("", () => OnRowClicked(slot), sv, default);
                    rows[slot].labelTMP.richText = true;
                    rows[slot].labelTMP.enableAutoSizing = false;
                    rows[slot].labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(rows[slot], new Vector2(250f, 24f));
                    return rows[slot].rectTransform;
                }, 0f, 0f);
                // rows[i] is read right after the call, so it is set only if the callback ran
                // inside AddElementToScrollView; otherwise the slot simply has no scroll row to
                // toggle.
                rowElems[i] = rows[i] != null ? rows[i].GetComponent<KitScrollRow>() : null;

                details[i] = AddLabel("");
                detailElems[i] = ElemOf(details[i]);
            }

            emptyLabel = AddLabel("");
            emptyElem = ElemOf(emptyLabel);

            // Captured by the callback the same way the row buttons are, then read back to find
            // its scroll row.
            KitButton clearBtn = null;
            page.AddElementToScrollView(sv =>
            {
                clearBtn = MenuKit.CreateREPOButton("", ConfirmClear, sv, default);
                clearBtn.labelTMP.richText = true;
                clearBtn.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(clearBtn, new Vector2(250f, 24f));
                clearBtn.labelTMP.text = "<color=#ef5350>" + Loc.T("Clear list") + "</color>";
                return clearBtn.rectTransform;
            }, 4f, 0f);
            clearElem = clearBtn != null ? clearBtn.GetComponent<KitScrollRow>() : null;

            // Fills the rows straight away; tabVisible is still true here.
            Reload();
        }

        // While another tab is showing, the elements above are hidden. The
        // band still has its own pager, and what a press on it does depends
        // on this flag.
        internal void SetTabVisible(bool visible)
        {
            // When the tab is hidden, everything is switched off directly because Render returns
            // early while the tab is hidden. When it is shown, only the search box and the band
            // are switched on here; Render, through Reload, decides the visibility of every other
            // element.
            tabVisible = visible;
            if (!visible)
            {
                UnfocusSearch();
                for (int i = 0; i < PageSize; i++)
                {
                    if (rowElems[i] != null) rowElems[i].visibility = false;
                    if (detailElems[i] != null) detailElems[i].visibility = false;
                }

                foreach (var e in new[] { headerElem, offElem, searchElem, emptyElem, clearElem })
                    if (e != null) e.visibility = false;

                SetActiveSafe(prevBtn, false);
                SetActiveSafe(nextBtn, false);
                SetActiveSafe(pageLabel, false);
                // The band's layout is redone after its three children change active state.
                BandRow.For(page).Relayout();
                return;
            }

            if (searchElem != null) searchElem.visibility = true;
            SetActiveSafe(prevBtn, true);
            SetActiveSafe(nextBtn, true);
            SetActiveSafe(pageLabel, true);
            // Reload comes after tabVisible is set so that Render is not skipped, and it also
            // catches any list change that happened while the tab was hidden.
            Reload();
            BandRow.For(page).Relayout();
        }

        internal void Tick()
        {
            // Nothing is compared while the tab is hidden; SetTabVisible(true) reloads
            // unconditionally instead.
            if (!tabVisible) return;

            // the row dot is online-or-not and the room roster can change
            // without the capped list changing at all
            int playerCount = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
            // For example, if nobody joined or left and the revision is unchanged, the call
            // returns; a guest joining changes the count from 3 to 4 and forces a Reload even when
            // the list is the same.
            if (RecentPlayers.Revision == seenRevision && playerCount == seenPlayerCount) return;

            Reload();
        }

        private void Reload()
        {
            if (page == null) return;
            all = RecentPlayers.All();
            seenRevision = RecentPlayers.Revision;
            seenPlayerCount = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
            // The roster is taken at the same moment as the count, so presence and ordering match
            // the numbers Tick compares against.
            room = KnownNames.InRoom();
            RebuildView();
            Render();
        }

        private void RebuildView()
        {
            view.Clear();
            // Presence takes part in the ordering through the room keys, and the search filter
            // runs after ordering, so matches keep their ordered positions.
            foreach (var p in RecentPlayersCore.Ordered(all, room.Keys))
                if (RecentPlayersCore.Matches(p, search)) view.Add(p);
            // Pulls the page back when the view shrinks: at page index 2 with only 12 entries
            // left, TotalPages is 2 and the index becomes 1.
            pageIndex = Math.Min(pageIndex, TotalPages - 1);
        }

        private void Render()
        {
            if (!tabVisible) return;

            // The count is the whole list, not the number of search matches.
            Relabel(header, "<size=115%>" + Loc.T("Recently played with ({0})", all.Count) + "</size>");
            if (headerElem != null) headerElem.visibility = true;

            bool recording = ModConfig.RememberRecentPlayers.Value;
            if (offElem != null) offElem.visibility = !recording;

            for (int i = 0; i < PageSize; i++)
            {
                // For example, page index 1 and slot 3 give entry 13.
                int idx = pageIndex * PageSize + i;
                bool shown = idx < view.Count;
                // Slots past the end keep their old text and are only hidden.
                if (shown && rows[i] != null)
                {
                    rows[i].labelTMP.text = RowCaption(view[idx], rows[i].labelTMP);
                    Relabel(details[i], DetailLine(view[idx]));
                }

                if (rowElems[i] != null) rowElems[i].visibility = shown;
                if (detailElems[i] != null) detailElems[i].visibility = shown;
            }

            bool notMatching = view.Count == 0;
            // Suppresses the empty message only when the list is empty, readable and recording is
            // off, because the off hint above already explains the blank page. If recording is on
            // and the list is empty, the message reads "Nobody yet"; if the list has entries but
            // none match, it reads "Nobody on the list matches".
            bool nothingYet = notMatching && all.Count == 0 && !RecentPlayers.FileUnreadable && !recording;
            bool notMatched = notMatching && !nothingYet;
            if (notMatched)
            {
                // A read failure takes priority over both other messages.
                string text = RecentPlayers.FileUnreadable
                    ? Loc.T("The list could not be read. It is tried again in a few seconds.")
                    : all.Count == 0
                        ? Loc.T("Nobody yet. Players you meet in lobbies appear here.")
                        : Loc.T("Nobody on the list matches.");
                Relabel(emptyLabel, "<color=#6f7d88>" + text + "</color>");
            }

            if (emptyElem != null) emptyElem.visibility = notMatched;
            if (clearElem != null) clearElem.visibility = all.Count > 0;

            MenuUiHelpers.SetButtonEnabled(prevBtn, pageIndex > 0);
            MenuUiHelpers.SetButtonEnabled(nextBtn, pageIndex < TotalPages - 1);
            if (pageLabel != null)
                pageLabel.labelTMP.text = Loc.T("Page {0}/{1}", pageIndex + 1, TotalPages);
        }

        // In the lobby right now: green dot and "in lobby". The dot is amber
        // for a starred entry. Otherwise the row says when it was last seen.
        private string RowCaption(RecentPlayer p, TMP_Text label)
        {
            bool here = room.ContainsKey(p.SteamId);
            // Being in the room outranks being starred: a starred player who is present gets the
            // green dot.
            string dot = here ? "#9bd17a" : p.Starred ? "#ffd24a" : "#8aa0b0";
            string tail = "  <size=75%>" + (here
                    ? "<color=#9bd17a>" + Loc.T("in lobby") + "</color>"
                    : "<color=#9aa4ad>" + LastSeenText(p.LastUnix) + "</color>")
                + "</size>";

            // A long name is clipped so the line stays on the row. The usable
            // width runs from the text's left edge to the width the row has.
            float maxWidth = 246f - Mathf.Max(
                0f, label.rectTransform.localPosition.x);
            // The caption builder is passed rather than a finished string, so the fitter can
            // measure dot, name and tail together while shortening only the name.
            return MenuUiHelpers.FitNameToRow(
                label, name => "<color=" + dot + ">●</color> " + name + tail, NameOf(p), maxWidth);
        }

        private static string DetailLine(RecentPlayer p)
        {
            return "<size=75%><color=#6f7d88>"
                 + Loc.T("met {0}", LocalDate(p.FirstUnix)) + " · "
                 + Loc.T("sessions: {0}", p.Sessions) + " · "
                 + TogetherText(p.Minutes) + "</color></size>";
        }

        // The in-lobby name wins; the remembered one is the fallback and is
        // sanitised on the way out.
        private string NameOf(RecentPlayer p)
        {
            // A player in the room is named from the live roster, never from the saved name.
            if (room.TryGetValue(p.SteamId, out _)) return KnownNames.Display(p.SteamId, room);
            string saved = MenuUiHelpers.SanitizePlayerName(p.Name, "");
            // If the saved name sanitises to nothing, the SteamId is shown instead.
            return saved.Length > 0 ? saved : p.SteamId;
        }

        private static string TogetherText(int minutes)
        {
            var (h, m) = RecentPlayersCore.Split(minutes);
            // The hours part appears only when it is above zero.
            return h > 0
                ? Loc.T("together: {0} h {1} min", h, m)
                : Loc.T("together: {0} min", m);
        }

        private static string LastSeenText(long unix)
        {
            // A missing timestamp, zero or negative, is reported as unknown instead of being
            // converted.
            if (unix <= 0) return Loc.T("Last seen: unknown");
            var then = DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
            // Day distance between local times: 0 reads as today, 1 as yesterday, and anything
            // else as a count of days.
            int days = HistoryFacts.DaysBetween(then, DateTime.Now);
            return days == 0 ? Loc.T("Last seen today")
                 : days == 1 ? Loc.T("Last seen yesterday")
                 : Loc.T("Last seen {0} days ago", days);
        }

        private static string LocalDate(long unix)
        {
            // Invariant culture keeps the yyyy-MM-dd form regardless of the player's locale; a
            // nonpositive timestamp prints "-".
            return unix <= 0
                ? "-"
                : DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime
                    .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void OnSearchChanged(string value)
        {
            // Null becomes an empty string and padding is trimmed, so typing only spaces after a
            // term returns early without resetting the page.
            string next = (value ?? "").Trim();
            if (next == search) return;
            search = next;
            // Any new term starts again at page 1 with the scroll view at the top.
            pageIndex = 0;
            RebuildView();
            Render();
            if (page != null && page.scrollView != null) page.scrollView.SetScrollPosition(0f);
        }

        private void Prev()
        {
            // Presses from the band are ignored while another tab is showing or when already on
            // the first page.
            if (!tabVisible || pageIndex <= 0) return;
            pageIndex--;
            Render();
            page.scrollView.SetScrollPosition(0f);
        }

        private void Next()
        {
            // Stops at the last page; a single page leaves no room to move.
            if (!tabVisible || pageIndex >= TotalPages - 1) return;
            pageIndex++;
            Render();
            page.scrollView.SetScrollPosition(0f);
        }

        // A row opens that one player's sub-page.
        private void OnRowClicked(int slot)
        {
            // Recomputed from the current page, and checked against view.Count, because the view
            // may have changed since the row was drawn.
            int idx = pageIndex * PageSize + slot;
            if (!tabVisible || idx >= view.Count || MenuUiHelpers.IsOpenPending) return;
            UnfocusSearch();
            OpenPlayer(view[idx]);
        }

        private void OpenPlayer(RecentPlayer p)
        {
            // The name and presence are captured when the sub-page opens, and its labels are not
            // refreshed afterwards.
            string name = NameOf(p);
            bool here = room.ContainsKey(p.SteamId);
            // Closing the sub-page reloads the list, so a star or forget made there shows up in
            // the order and the rows.
            var sub = MenuUiHelpers.CreatePage(Loc.T("Recent"), () => Reload());

            string presence = here ? "<color=#9bd17a>" + Loc.T("in lobby") + "</color>  "
                                   : "<color=#6f7d88>" + LastSeenText(p.LastUnix) + "</color>  ";
            MenuUiHelpers.AddLabel(sub, "<size=115%>" + name + "</size>\n<size=75%>"
                + presence + "<color=#6f7d88>" + p.SteamId + "</color></size>");

            string stats = Loc.T("met {0}", LocalDate(p.FirstUnix)) + " · "
                         + Loc.T("sessions: {0}", p.Sessions) + " · "
                         + TogetherText(p.Minutes) + " · "
                         + Loc.T("hosted you: {0}", p.Hosted);
            MenuUiHelpers.AddLabel(sub, "<size=75%><color=#cdd2d8>" + stats + "</color></size>");

            // the room's own name is often an opaque id, which is not shown
            string lobby = MenuUiHelpers.SanitizePlayerName(p.Lobby, "");
            if (lobby.Length > 0 && !PlayerNotesCore.LooksLikeOpaqueRoomName(lobby))
                MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Last lobby: {0}", lobby)));

            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Open Steam profile"),
                () => SteamUtils.OpenProfile(p.SteamId), null);

            MenuUiHelpers.AddScrollViewToggle(sub, Loc.T("Starred"), p.Starred,
                on => RecentPlayers.SetStar(p.SteamId, on));
            MenuUiHelpers.AddLabel(sub, Hint(Loc.T(
                "Starred players stay at the top and are never dropped from the list.")));

            // only a moderator gets a way into the notes
            if (ModerationActions.LocalCanModerate)
                MenuUiHelpers.AddScrollViewButton(sub,
                    Loc.T("Notes ({0})", NotesStore.CountFor(p.SteamId)),
                    () =>
                    {
                        // The sub-page is closed and the list reloaded before the notes page
                        // opens; Reload is also passed on so returning from notes refreshes again.
                        MenuUiHelpers.ClosePage(sub, null);
                        Reload();
                        NotesPanelController.OpenPlayerPage(p.SteamId, name, here, Reload);
                    }, null);

            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Forget"), () =>
            {
                // Closes this page first so the confirmation popup does not sit over it. Choosing
                // Keep leaves the player in place, and Forget removes the player and reloads.
                MenuUiHelpers.ClosePage(sub, null);
                Reload();
                MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Forget"), ModStyle.ConfirmDanger,
                    Loc.T("Forget {0}?\nThey come back the next time you play together.", name),
                    () =>
                    {
                        RecentPlayers.Forget(p.SteamId);
                        Reload();
                    },
                    null, Loc.T("Forget"), Loc.T("Keep"));
            }, null);
            MenuUiHelpers.OpenPage(sub);
        }

        private void ConfirmClear()
        {
            // Ignored while hidden or while another page is still opening.
            if (!tabVisible || MenuUiHelpers.IsOpenPending) return;
            UnfocusSearch();
            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Clear list"), ClearHeaderColor,
                Loc.T("Forget everyone you played with, starred players included?"),
                () =>
                {
                    RecentPlayers.Clear();
                    Reload();
                }, null, Loc.T("Delete"), Loc.T("Keep"));
        }

        /// <summary>
        /// Wraps the text to a width of 250 and returns null if the creation callback never ran;
        /// Relabel reuses the same width when the text changes.
        /// </summary>
        private KitLabel AddLabel(string richText)
        {
            KitLabel made = null;
            page.AddElementToScrollView(sv =>
            {
                made = MenuKit.CreateREPOLabel(richText, sv, default);
                made.labelTMP.richText = true;
                made.labelTMP.fontSize = 14f;
                MenuUiHelpers.SizeWrappedLabel(made, richText, 250f);
                return made.rectTransform;
            }, 0f, 6f);
            return made;
        }

        private static KitScrollRow ElemOf(KitLabel label)
        {
            // Returns null for a missing label, so callers can store the result without checking
            // it.
            return label != null ? label.GetComponent<KitScrollRow>() : null;
        }

        private static void Relabel(KitLabel label, string text)
        {
            // Skips labels that were never created.
            if (label == null) return;
            label.labelTMP.text = text;
            MenuUiHelpers.SizeWrappedLabel(label, text, 250f);
        }

        private static string Hint(string text)
        {
            return "<size=75%><color=#6f7d88>" + text + "</color></size>";
        }

        // Keyboard off the search box before a popup opens on top of it.
        private void UnfocusSearch()
        {
            if (searchField != null && searchField.inputStringSystem != null)
                searchField.inputStringSystem.isFocused = false;
        }

        private static void SetActiveSafe(Component c, bool active)
        {
            if (c != null) c.gameObject.SetActive(active);
        }
    }
}
