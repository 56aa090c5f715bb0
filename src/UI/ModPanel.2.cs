/*
 * Builds the mod's single popup panel, whose tab set depends on whether the local player is host,
 * moderator, a player offered 1-on-1 calls, or a plain player. Open creates the page and one
 * controller per available tab, lays out a tab strip scaled to fit the band, hooks the
 * controllers' refresh and tick handlers onto a MembersRefresher, then switches to the first tab.
 * The open page, the tab remembered per kind and the rebuilding flag are static and shared across
 * opens. When the player's kind changes and stays changed for a settle period, the panel is
 * rebuilt one frame later or closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    internal static class ModPanel
    {
        /// <summary>
        /// Tab ids, not strip positions: the team strip shows them as Members, Notes, History,
        /// Access, Settings, Recent, Extras, and HasTab accepts the whole 0 to 6 range for host and
        /// moderator.
        /// </summary>
        internal const int TabMembers = 0;
        internal const int TabHistory = 1;
        internal const int TabAccess = 2;
        internal const int TabSettings = 3;
        internal const int TabExtras = 4;
        internal const int TabRecent = 5;
        internal const int TabNotes = 6;

        /// <summary>
        /// The open page or null; the close callbacks passed to CreatePage and ClosePage reset it,
        /// and IsOpen reads it.
        /// </summary>
        private static KitPopupPage current;
        /// <summary>
        /// Last tab shown for each panel kind, written by every Switch, so each kind reopens on its
        /// own tab.
        /// </summary>
        private static readonly Dictionary<PanelKind, int> lastTab = new();
        /// <summary>
        /// True from Rebuild until its coroutine ends; blocks a second Rebuild and the kind-change
        /// check meanwhile.
        /// </summary>
        private static bool rebuilding;

        internal static bool IsOpen => current != null;

        internal static bool CloseIfTopmost()
        {
            // Closes only when this panel's page is the menu manager's current page; with another
            // page on top or nothing open it returns false and changes nothing.
            var open = current;
            if (open == null) return false;
            var manager = MenuManager.instance;
            if (manager == null || manager.currentMenuPage != open.menuPage) return false;
            MenuUiHelpers.ClosePage(open, () => current = null);
            return true;
        }

        internal static PanelKind CurrentKind()
        {
            // Checks run in order, so outside multiplayer the result is None and the master client
            // is Host whatever the moderator and calls flags say.
            if (!SemiFunc.IsMultiplayer()) return PanelKind.None;
            if (SemiFunc.IsMasterClient()) return PanelKind.Host;
            if (ModerationActions.LocalIsModerator) return PanelKind.Moderator;
            return HostCapabilities.PlayerCalls ? PanelKind.PlayerCalls : PanelKind.PlayerSettings;
        }

        internal static void ResetLastTabs()
        {
            // Also resets the notes filter, so the next Open of every kind lands on its landing
            // tab.
            lastTab.Clear();
            NotesPanelController.ResetFilter();
        }

        internal static void Open()
        {
            // Ignored while a page open is still pending.
            if (MenuUiHelpers.IsOpenPending) return;
            var kind = CurrentKind();
            // Falls back to the kind's landing tab when nothing is remembered for this kind or the
            // remembered id is not one of its tabs; a first open as PlayerCalls therefore starts
            // on TabExtras.
            var initial = lastTab.TryGetValue(kind, out var last) && HasTab(kind, last) ? last : LandingTab(kind);
            Open(initial);
        }

        /// <summary>
        /// Builds a new page without closing any existing one; RebuildNextFrame closes the old page
        /// before calling this. expandBans only reaches the Access tab's Build.
        /// </summary>
        internal static void Open(int initialTab, bool expandBans = false)
        {
            var kind = CurrentKind();
            // With no panel kind nothing is built and current is cleared.
            if (kind == PanelKind.None)
            {
                current = null;
                return;
            }
            var team = kind is PanelKind.Host or PanelKind.Moderator;
            var calls = kind == PanelKind.PlayerCalls;
            var title = team ? Loc.T("Moderation") : (calls ? Loc.T("1-on-1 calls") : Loc.T("Settings"));
            var page = MenuUiHelpers.CreatePage(title, () => current = null);
            current = page;
            // The tab row sits TabRowDrop below the Y that LayoutScrollMask returns for a
            // TabBandCarve band.
            var tabY = MenuUiHelpers.LayoutScrollMask(page, ModStyle.TabBandCarve) - ModStyle.TabRowDrop;
            // Controllers exist only for tabs this kind shows; settings and recent always exist,
            // which is why later code calls them without ?.
            var members = team ? new MembersPanelController(page) : null;
            var history = team ? new HistoryPageController(page) : null;
            var notes = team ? new NotesPanelController(page) : null;
            var tokens = team ? new TokensPanelController(page) : null;
            var settings = new SettingsPanelController(page, kind);
            var extras = team || calls ? new ExtrasPanelController(page, kind) : null;
            var recent = new RecentPanelController(page);
            // Gives the Access caption a count when its button is made: the host reads the
            // promoted store, a moderator the client store. Later counts come from tokens.TabCount
            // through CountChanged.
            var initialTokenCount = team ? (SemiFunc.IsMasterClient() ? PromotedTokenStore.Entries().Count : ClientTokenStore.Entries().Count) : 0;

            // Buttons stay null until the AddElement callback creates them; SetTabCaption ignores
            // null buttons.
            KitButton membersTab = null;
            KitButton notesTab = null;
            KitButton historyTab = null;
            KitButton tokensTab = null;
            KitButton settingsTab = null;
            KitButton extrasTab = null;
            KitButton recentTab = null;
            VoiceTabIcon extrasIcon = null;
            // Id of the shown tab, shared by Switch, SyncTabVisuals and CheckKindStability.
            var active = 0;

            string HistoryCaption() => Loc.T("History {0}", ModStyle.CountBadge(history?.Count ?? 0, ModStyle.BadgeLiftTab));
            // Rewrites each existing caption so only the active tab is highlighted and History and
            // Access show current counts; the Extras tab has no text and toggles its icon's Active
            // state instead.
            void SyncTabVisuals()
            {
                if (members != null) SetTabCaption(membersTab, Loc.T("Members"), active == TabMembers);
                if (notes != null) SetTabCaption(notesTab, Loc.T("Notes"), active == TabNotes);
                if (history != null) SetTabCaption(historyTab, HistoryCaption(), active == TabHistory);
                if (tokens != null) SetTabCaption(tokensTab, AccessCaption(tokens.TabCount), active == TabAccess);
                SetTabCaption(settingsTab, Loc.T("Settings"), active == TabSettings);
                SetTabCaption(recentTab, Loc.T("Recent"), active == TabRecent);
                if (extrasIcon != null) extrasIcon.Active = active == TabExtras;
            }
            void Switch(int which)
            {
                // TabFor maps ids this kind lacks to an allowed tab, so active and lastTab always
                // hold a tab the kind shows and exactly one controller ends up visible.
                which = TabFor(kind, which);
                active = which;
                lastTab[kind] = which;
                members?.SetTabVisible(which == TabMembers);
                notes?.SetTabVisible(which == TabNotes);
                history?.SetTabVisible(which == TabHistory);
                tokens?.SetTabVisible(which == TabAccess);
                settings.SetTabVisible(which == TabSettings);
                extras?.SetTabVisible(which == TabExtras);
                recent.SetTabVisible(which == TabRecent);
                SyncTabVisuals();
                // Each switch starts the new tab scrolled to the top.
                page.scrollView.SetScrollPosition(0f);
            }

            // The back-to-lobby button is added only outside the lobby menu and for players
            // allowed RunControl; BandOrderLobby places it in the shared band row.
            if (!SemiFunc.RunIsLobbyMenu() && ModerationActions.LocalMay(ModeratorCaps.RunControl))
            {
                page.AddElement(t =>
                {
                    var backButton = MenuKit.CreateREPOButton(Loc.T("< Lobby"), ModerationActions.BackToLobby, t, new Vector2(ModStyle.BandLeft, ModStyle.BandY));
                    var band = BandRow.For(page);
                    band.Add(backButton, ModStyle.BandOrderLobby);
                    band.Relayout();
                });
            }
            page.AddElement(t =>
            {
                // Every button calls Switch with its own id; all start at BandLeft and are moved
                // after measuring.
                KitButton MakeTab(string caption, int index) =>
                    MenuKit.CreateREPOButton(caption, () => Switch(index), t, new Vector2(ModStyle.BandLeft, tabY));

                if (team)
                {
                    membersTab = MakeTab(Loc.T("Members"), TabMembers);
                    notesTab = MakeTab(Loc.T("Notes"), TabNotes);
                    historyTab = MakeTab(HistoryCaption(), TabHistory);
                    tokensTab = MakeTab(AccessCaption(initialTokenCount), TabAccess);
                    settingsTab = MakeTab(Loc.T("Settings"), TabSettings);
                    recentTab = MakeTab(Loc.T("Recent"), TabRecent);
                    extrasTab = MakeTab("", TabExtras);
                }
                else if (calls)
                {
                    extrasTab = MakeTab("", TabExtras);
                    settingsTab = MakeTab(Loc.T("Settings"), TabSettings);
                    recentTab = MakeTab(Loc.T("Recent"), TabRecent);
                }
                else
                {
                    settingsTab = MakeTab(Loc.T("Settings"), TabSettings);
                    recentTab = MakeTab(Loc.T("Recent"), TabRecent);
                }
                // Array order is the on-screen order; for call-only players the icon tab comes
                // first.
                var tabs = team
                    ? new[] { membersTab, notesTab, historyTab, tokensTab, settingsTab, recentTab, extrasTab }
                    : calls
                        ? new[] { extrasTab, settingsTab, recentTab }
                        : new[] { settingsTab, recentTab };
                // The Extras tab has an empty caption and shows the attached voice icon instead.
                if (extrasTab != null) extrasIcon = VoiceTabIcon.Attach(extrasTab);
                var left = ModStyle.BandLeft;
                var right = ModStyle.BandRight;

                var widths = new float[tabs.Length];
                var heights = new float[tabs.Length];
                // Fills widths and heights for every tab at the given font size; rich text is
                // enabled so the colour highlight parses.
                void Measure(float fontSize)
                {
                    var iconHeight = 0f;
                    for (var i = 0; i < tabs.Length; i++)
                    {
                        tabs[i].labelTMP.richText = true;
                        tabs[i].labelTMP.fontSize = fontSize;
                        // ForceMeshUpdate makes GetLabelSize reflect the font size just set.
                        tabs[i].labelTMP.ForceMeshUpdate();
                        var size = tabs[i].GetLabelSize();
                        widths[i] = size.x;
                        heights[i] = size.y;
                        if (tabs[i] != extrasTab) iconHeight = Mathf.Max(iconHeight, size.y);
                    }
                    // The icon slot is a fixed 18 wide and as tall as the tallest text label, but
                    // at least 18.
                    var iconIndex = Array.IndexOf(tabs, extrasTab);
                    if (iconIndex >= 0)
                    {
                        widths[iconIndex] = 18f;
                        heights[iconIndex] = Mathf.Max(iconHeight, 18f);
                    }
                }

                Measure(ModStyle.FontHeader);
                var naturalWidth = 0f;
                foreach (var width in widths) naturalWidth += width;
                // Available width is the band minus the gaps: with BandLeft 15, BandRight 285 and
                // seven team tabs that is 270 minus 6 times 8, so 222; with two tabs it is 262.
                var fitScale = TabBandLayout.FitScale(naturalWidth, right - left - ModStyle.TabHitboxGap * (tabs.Length - 1));
                // Labels are remeasured at a scaled font only when FitScale reports they do not
                // fit; otherwise they keep FontHeader.
                if (fitScale < 1f) Measure(ModStyle.FontHeader * fitScale);
                // Team tabs are spread across the whole band; the shorter player strips are packed
                // from the left edge.
                var leftEdges = team ? TabBandLayout.SpreadLeftEdges(widths, left, right, ModStyle.TabHitboxGap) : TabBandLayout.PackLeftEdges(widths, left, ModStyle.TabHitboxGap);
                for (var i = 0; i < tabs.Length; i++)
                {
                    // Each button's size is pinned to its measured label, and the icon is laid out
                    // with the same scale as the text.
                    MenuUiHelpers.PinButtonSize(tabs[i], new Vector2(widths[i], heights[i]));
                    tabs[i].rectTransform.localPosition = new Vector3(leftEdges[i], tabY, 0f);
                    if (tabs[i] == extrasTab) extrasIcon?.Layout(widths[i], heights[i], fitScale);
                }
            }); // start-tab strip: members | notes | history | tokens | settings | recent | (voice)
            // Controllers build after the page elements are registered; the Access tab gets
            // expandBans.
            members?.Build();
            notes?.Build();
            history?.Build();
            tokens?.Build(expandBans);
            settings.Build();
            extras?.Build();
            recent.Build();
            // Count changes in Access or History re-run SyncTabVisuals so the badges stay current.
            if (tokens != null) tokens.CountChanged = () => SyncTabVisuals();
            if (history != null) history.CountChanged = () => SyncTabVisuals();

            // Debounce state for kind changes: the candidate kind and when it was first seen.
            var pendingKind = kind;
            var pendingSince = 0f;

            // Example: the panel was built as Host and CurrentKind turns Moderator at t=10, so
            // pendingSince becomes 10; at t=11 it waits, from t=12 it acts. Returning to the built
            // kind clears the candidate, and a different new kind restarts the timer.
            void CheckKindStability()
            {
                var now = CurrentKind();
                if (now == kind)
                {
                    pendingKind = kind;
                    return;
                }
                if (now != pendingKind)
                {
                    pendingKind = now;
                    pendingSince = Time.unscaledTime;
                    return;
                }
                if (Time.unscaledTime - pendingSince < PanelKindSettleSeconds) return;
                // Acts only if this page is still the open, topmost panel, no rebuild or open is
                // pending, and no key row is listening for input.
                if (!ReferenceEquals(current, page) || rebuilding || MenuUiHelpers.IsOpenPending) return;
                var manager = MenuManager.instance;
                if (manager == null || manager.currentMenuPage != page.menuPage) return;
                if (SettingsPanelController.AnyKeyRowListening) return;
                // Losing every kind closes the panel; otherwise it is rebuilt on the same tab if
                // the new kind has it, else on Settings.
                if (now == PanelKind.None)
                {
                    MenuUiHelpers.ClosePage(page, () => current = null);
                    return;
                }
                Rebuild(HasTab(now, active) ? active : TabSettings);
            }

            // The refresher lives on the page's GameObject and drives every controller's periodic
            // refresh and tick, plus the kind check.
            var refresher = page.gameObject.AddComponent<MembersRefresher>();
            if (members != null)
            {
                refresher.OnRefresh += members.Refresh;
                refresher.OnTick += members.TickTalking;
            }
            if (extras != null) refresher.OnTick += extras.Tick;
            refresher.OnTick += settings.Tick;
            if (notes != null)
            {
                refresher.OnRefresh += notes.Reload;
                refresher.OnTick += notes.Tick;
            }
            refresher.OnTick += recent.Tick;
            if (history != null) refresher.OnTick += history.Tick;
            refresher.OnTick += CheckKindStability;
            // Switch runs before OpenPage, so the page first appears with one tab visible and its
            // captions set.
            Switch(initialTab);
            MenuUiHelpers.OpenPage(page);
        }

        /// <summary>
        /// Tab a kind opens on when nothing is remembered: Extras for call players, Settings for
        /// plain players, Members otherwise.
        /// </summary>
        private static int LandingTab(PanelKind kind) => kind switch
        {
            PanelKind.PlayerCalls => TabExtras,
            PanelKind.PlayerSettings => TabSettings,
            _ => TabMembers,
        };

        /// <summary>
        /// Example: PlayerSettings asking for TabHistory gets TabSettings; PlayerCalls asking for
        /// TabMembers gets TabExtras; team kinds pass ids through unchanged.
        /// </summary>
        private static int TabFor(PanelKind kind, int requested) => kind switch
        {
            PanelKind.PlayerCalls => requested is TabSettings or TabRecent ? requested : TabExtras,
            PanelKind.PlayerSettings => requested == TabRecent ? TabRecent : TabSettings,
            _ => requested
        };

        /// <summary>
        /// Which ids each kind's strip shows; None has no tabs.
        /// </summary>
        private static bool HasTab(PanelKind kind, int tab) => kind switch
        {
            PanelKind.Host or PanelKind.Moderator => tab is >= TabMembers and <= TabNotes,
            PanelKind.PlayerCalls => tab is TabSettings or TabExtras or TabRecent,
            PanelKind.PlayerSettings => tab is TabSettings or TabRecent,
            _ => false,
        };

        internal static void Rebuild(int tab, bool expandBans = false)
        {
            // No-op while a rebuild is already scheduled or nothing is open.
            if (rebuilding || current == null) return;
            rebuilding = true;
            // The coroutine runs on the MenuManager rather than on the page it replaces.
            MenuManager.instance.StartCoroutine(RebuildNextFrame(current, tab, expandBans));
        }

        private static IEnumerator RebuildNextFrame(KitPopupPage page, int tab, bool expandBans)
        {
            // Waits one frame; if the panel was closed meanwhile the rebuild is dropped.
            yield return null;
            if (current == null)
            {
                rebuilding = false;
                yield break;
            }
            try
            {
                // Closes the old page, then Open builds its replacement on the requested tab.
                MenuUiHelpers.ClosePage(page);
                Open(tab, expandBans);
            }
            finally
            {
                // Cleared even if Open throws, so a failed rebuild does not block later ones.
                rebuilding = false;
            }
        }

        private static void SetTabCaption(KitButton tab, string text, bool activeTab)
        {
            if (tab == null) return;
            // The active tab is wrapped in the same colour as RoleModeratorHex.
            tab.labelTMP.text = activeTab ? "<color=#66b2ff>" + text + "</color>" : text;
        }

        /// <summary>
        /// How long a changed panel kind must persist before CheckKindStability acts.
        /// </summary>
        internal const float PanelKindSettleSeconds = 2f;

        /// <summary>
        /// The CountBadge string is inserted as {0}; for 4 it reads Access followed by a small
        /// raised (4).
        /// </summary>
        internal static string AccessCaption(int count) => Loc.T("Access {0}", ModStyle.CountBadge(count, ModStyle.BadgeLiftTab));
    }
}
