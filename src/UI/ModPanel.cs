using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.UI.Kit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace SharePermissions.UI
{
    /// <summary>The moderation / settings panel: a tabbed page whose tabs depend on the local
    /// player's role (host, moderator, guest or main menu).</summary>
    internal static class ModPanel
    {
        internal const int TabMembers = 0;
        internal const int TabHistory = 1;
        internal const int TabAccess = 2;
        internal const int TabSettings = 3;
        /// <summary>The extras page, reached through the header's mic button.</summary>
        internal const int TabExtras = 4;
        /// <summary>Index of the Recent panel; on the team panels it is the second sub-band inside
        /// the combined Members tab.</summary>
        internal const int TabRecent = 5;
        internal const int TabNotes = 6;

        internal const int SubRoster = 0;
        internal const int SubRecent = 1;
        internal const int SubBans = 2;

        private static KitPopupPage current;

        // Open Members view for host or moderator.
        private static MembersPanelController currentMembers;
        private static KitPopupPage currentMembersPage;

        // The open page's per-tick watcher, set by whatever view made it up.
        private static System.Action pageWatch;

        // Set while a rebuild of the open panel is pending.
        private static bool rebuilding;
        // The local lobby role changed since the panel was built: an open Settings tab is rebuilt
        // at the next tick.
        private static bool lobbyRoleChanged;
        private static bool lobbyRoleHooked;

        // How long a panel kind change must be observed stable before the panel is rebuilt.
        internal const float PanelKindSettleSeconds = 2f;

        // The header's mic button is sized from the title's measured ink height, with the scale
        // capped so an overlong title cannot push the button off the panel's right edge.
        private const float TitleMicHeightShare = 0.8f;
        private const float TitleMicMinScale = 1f;
        private const float TitleMicMaxScale = 2.6f;
        private const float TitleMicPad = 2f;
        private const float TitleMicGap = 6f;

        // The header's "Lobby" back button: a chevron and a caption on one line, placed left of
        // the measured title.
        private const float LobbyChevronShare = 0.8f;
        private const float LobbyChevronGap = 0.35f;
        private const float LobbyCapShare = 0.55f;
        private const float LobbyMaxFontScale = 2.2f;

        internal static bool IsOpen => current != null;

        // Returns false when no Members view is up or no player is given.
        // afterClose reopens the caller's panel when the member page closes.
        internal static bool OpenMember(string steamId, System.Action afterClose)
        {
            var members = OpenMembers();
            if (members == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(steamId))
            {
                return false;
            }
            return members.OpenMember(steamId, afterClose);
        }

        /// <summary>True while a Members view is up.</summary>
        internal static bool HasMembers => OpenMembers() != null;

        /// <summary>The Members view while its panel is actually the open one.</summary>
        private static MembersPanelController OpenMembers()
        {
            var page = current;
            var members = currentMembers;
            // currentMembers and currentMembersPage outlive a closed page. Comparing that page
            // against current keeps a stale view from a closed or rebuilt panel from being
            // returned.
            return page != null && members != null && ReferenceEquals(currentMembersPage, page)
                ? members
                : null;
        }

        /// <summary>Opens a player's profile view. Refuses while no panel is up or while a page is
        /// still opening.</summary>
        internal static bool OpenProfile(string steamId, System.Action afterClose,
            MemberTab? tab = null)
        {
            if (current == null || string.IsNullOrEmpty(steamId) || MenuUiHelpers.IsOpenPending)
            {
                return false;
            }
            return MemberPage.Open(steamId, 0, "", afterClose, null, tab);
        }

        /// <summary>The open page's per-tick watcher, set by whatever view made it up.</summary>
        internal static void SetPageWatch(System.Action watch) => pageWatch = watch;

        private static void TickPageWatch()
        {
            pageWatch?.Invoke();
        }

        /// <summary>True while <paramref name="members"/> is the list the panel is showing.</summary>
        internal static bool IsOpenMembers(MembersPanelController members)
            => ReferenceEquals(OpenMembers(), members);

        /// <summary>Closes the panel, but only while its page is the menu's top one.</summary>
        internal static bool CloseIfTopmost()
        {
            var page = current;
            if (page == null)
            {
                return false;
            }
            var menu = MenuManager.instance;
            // A page stacked above the panel leaves it open.
            if (menu == null || menu.currentMenuPage != page.menuPage)
            {
                return false;
            }
            // The close callback clears current, so IsOpen turns false once the page is closed.
            MenuUiHelpers.ClosePage(page, () => current = null);
            return true;
        }

        private static void HookLobbyRole()
        {
            if (lobbyRoleHooked)
            {
                return;
            }
            lobbyRoleHooked = true;
            // Subscribed at most once: the flag stays set, so later opens do not add the handler
            // again.
            LobbyScope.RoleChanged += OnLobbyRoleChanged;
        }

        /// <summary>Only notes the change while a panel is open; the next tick decides whether an
        /// open Settings tab is rebuilt.</summary>
        private static void OnLobbyRoleChanged()
        {
            try
            {
                // With no panel open nothing is noted, and Open clears the flag anyway.
                if (current != null)
                {
                    lobbyRoleChanged = true;
                }
            }
            catch (System.Exception ex)
            {
                // A throwing handler would break the event's other subscribers: contain it, and leave a trace.
                Plugin.Logger.LogError($"Mod panel: noting the lobby role change failed: {ex}");
            }
        }

        internal static PanelKind CurrentKind()
        {
            if (OnMainMenu)
            {
                return PanelKind.MainMenu;
            }
            if (!SemiFunc.IsMultiplayer())
            {
                return PanelKind.None;
            }
            // The master client check comes before the moderator check, so a host who is also a
            // moderator gets the Host panel. The main menu check comes before the multiplayer one.
            if (SemiFunc.IsMasterClient())
            {
                return PanelKind.Host;
            }
            if (ModerationActions.LocalIsModerator)
            {
                return PanelKind.Moderator;
            }
            // With player calls off, a guest gets the bare settings page.
            if (!SharePermissions.Players.HostCapabilities.PlayerCalls)
            {
                return PanelKind.PlayerSettings;
            }
            return PanelKind.PlayerCalls;
        }

        /// <summary>True on the game's start screen, outside any room.</summary>
        internal static bool OnMainMenu
        {
            get =>
                !PhotonNetwork.InRoom &&
                RunManager.instance != null &&
                SemiFunc.IsMainMenu();
        }

        /// <summary>Forget per-kind tab memory, so the next panel opens on its default landing tab
        /// instead of the last one used.</summary>
        internal static void ResetLastTabs()
        {
            lastTab.Clear();
            membersSub = SubRoster;
            NotesPanelController.ResetFilter();
            TokensPanelController.ResetSection();
        }

        // The tab the next panel of this kind opens on.
        private static readonly Dictionary<PanelKind, int> lastTab =
            new Dictionary<PanelKind, int>();

        // The active sub-band of the combined Members tab (roster / recent calls / bans),
        // remembered the same way the tab is.
        private static int membersSub = SubRoster;

        /// <summary>Opens the panel on the kind's last tab, or its landing tab the first time.</summary>
        internal static void Open()
        {
            // No new panel while another page is still opening.
            if (MenuUiHelpers.IsOpenPending)
            {
                return;
            }
            var kind = CurrentKind();
            // A remembered tab is reused only if the current kind still has it, since the role may
            // have changed since it was stored.
            Open(lastTab.TryGetValue(kind, out int last) && HasTab(kind, last)
                ? last
                : LandingTab(kind));
        }

        internal static void Open(int initialTab, bool expandBans = false)
        {
            HookLobbyRole();
            // The panel about to be built already reflects the current role.
            lobbyRoleChanged = false;
            var kind = CurrentKind();
            if (kind == PanelKind.None)
            {
                // No panel for this kind: nothing is opened and IsOpen turns false.
                current = null;
                return;
            }
            bool team = kind == PanelKind.Host || kind == PanelKind.Moderator;

            // A ban notification opens Members/Bans; a request for the Recent tab on a team panel
            // lands on Members/Recent.
            if (team && expandBans)
            {
                initialTab = TabMembers;
                membersSub = SubBans;
            }
            else if (team && initialTab == TabRecent)
            {
                initialTab = TabMembers;
                membersSub = SubRecent;
            }

            bool playerCalls = kind == PanelKind.PlayerCalls;
            var page = MenuUiHelpers.CreatePage(
                team ? Loc.T("Moderation")
                    : playerCalls ? Loc.T("1-on-1 calls")
                    : Loc.T("Settings"),
                () => current = null,
                true);
            current = page;

            WinterDecor.MarkTitle(page);

            // Labels whose count changes while the panel is open reserve their widest value.
            string Sized(string name) => name + " " + ModStyle.CountBadge(888, "0.12em");

            float maskTop = MenuUiHelpers.LayoutScrollMask(page, ModStyle.TabBandCarve);
            float tabY = maskTop - ModStyle.TabRowDrop;

            // Team panels (host/moderator) carry the Members tab with its sub-bands.
            var members = team ? new MembersPanelController(page) : null;
            // Set on every open, to null on non-team panels, so the previous panel's view is never
            // left paired with the new page.
            currentMembers = members;
            currentMembersPage = page;
            // Team panels also carry the Mod History log.
            var history = team ? new HistoryPageController(page) : null;

            // ESC first lets the history page take it back (an open toast's undo), as long as no
            // key row is listening and this page is topmost; otherwise the page's own close runs.
            var closeOnEsc = page.onEscapePressed;
            page.onEscapePressed = () =>
            {
                var menu = MenuManager.instance;
                if (!SettingsPanelController.AnyKeyRowListening
                    && history != null && menu != null
                    && menu.currentMenuPage == page.menuPage && history.EscapeBack())
                {
                    // The history page took the ESC, so the page's own close is skipped. With no
                    // earlier handler, the wrapper returns true.
                    return false;
                }
                return closeOnEsc?.Invoke() ?? true;
            };

            var notes = team ? new NotesPanelController(page) : null;
            var tokens = team ? new TokensPanelController(page) : null;
            var bans = team ? new BansPanelController(page) : null;
            var settingsCtrl = new SettingsPanelController(page, kind);
            var extras = team || playerCalls
                ? new ExtrasPanelController(page, kind)
                : null;
            var recent = new RecentPanelController(page);

            PanelSubBand membersBand = null;
            // The host counts promoted tokens and a moderator counts the client-side store.
            // Non-team panels have no Access tab.
            int initialTokenCount = !team
                ? 0
                : SemiFunc.IsMasterClient()
                    ? PromotedTokenStore.Entries().Count
                    : ClientTokenStore.Entries().Count;
            KitButton membersTab = null;
            KitButton notesTab = null;
            KitButton historyTab = null;
            KitButton tokensTab = null;
            KitButton settingsTab = null;
            KitButton recentTab = null;
            VoiceTabIcon extrasIcon = null;
            KitLabel lobbyLine = null;
            KitButton lobbyCountButton = null;
            string lobbyLineText = "";
            string lobbyCountText = "";
            float nextLobbyLineCheck = 0f;
            int active = TabMembers;
            // These three are assigned just before the ticks that read them are hooked up. C#
            // requires a captured local to be definitely assigned before its local function is
            // turned into a delegate, so those assignments must stay above the hooks.
            PanelKind pendingKind;
            float pendingSince;
            Color lobbyLineColor;

            string TokensBadge(int count) => Loc.T("Access {0}", ModStyle.CountBadge(count, "0.12em"));
            string ModBadge() => Loc.T("Mod log {0}", ModStyle.CountBadge(history?.Count ?? 0, "0.12em"));
            string NotesBadge() => Loc.T("Notes {0}", ModStyle.CountBadge(notes?.Count ?? 0, "0.12em"));
            string RecentBadge() => Loc.T("Recent {0}", ModStyle.CountBadge(recent.Count, "0.12em"));
            // Captions for the Members tab's three sub-bands, count attached where there is one.
            string SubBandLabel(int sub) => sub switch
            {
                SubRecent => RecentBadge(),
                SubBans => bans?.Count == null
                    ? Loc.T("Bans")
                    : Loc.T("Bans") + " " + ModStyle.CountBadge(bans.Count.Value, "0.12em"),
                _ => Loc.T("In lobby"),
            };

            void RefreshLabels()
            {
                if (members != null)
                {
                    SetTabCaption(membersTab, Loc.T("Members"), active == TabMembers);
                }
                if (notes != null)
                {
                    SetTabCaption(notesTab, NotesBadge(), active == TabNotes);
                }
                if (history != null)
                {
                    SetTabCaption(historyTab, ModBadge(), active == TabHistory);
                }
                if (tokens != null)
                {
                    SetTabCaption(tokensTab, TokensBadge(tokens.TabCount), active == TabAccess);
                }
                SetTabCaption(settingsTab, Loc.T("Settings"), active == TabSettings);
                SetTabCaption(recentTab, RecentBadge(), active == TabRecent);
                if (extrasIcon != null)
                {
                    extrasIcon.Active = active == TabExtras;
                }
                membersBand?.Paint(membersSub, SubBandLabel);
            }

            void SwitchTab(int which)
            {
                // A tab the kind does not have lands on the kind's fallback, and the Recent tab on
                // a team panel lands on Members.
                which = TabFor(kind, which);
                active = which;
                // lastTab stores the mapped tab, so a later Open reuses what was actually shown.
                lastTab[kind] = which;
                bool isMembersTab = which == TabMembers;
                membersBand?.Show(isMembersTab);
                members?.SetTabVisible(isMembersTab && membersSub == SubRoster);
                notes?.SetTabVisible(which == TabNotes);
                history?.SetTabVisible(which == TabHistory);
                tokens?.SetTabVisible(which == TabAccess);
                settingsCtrl.SetTabVisible(which == TabSettings);
                extras?.SetTabVisible(which == TabExtras);
                bans?.SetTabVisible(isMembersTab && membersSub == SubBans);
                // On team panels Recent lives under Members and shows only with that sub-band.
                // Elsewhere it is its own tab.
                recent.SetTabVisible(team ? isMembersTab && membersSub == SubRecent : which == TabRecent);
                RefreshLabels();
                // Every tab switch starts at the top of the scroll view.
                page.scrollView.SetScrollPosition(0f);
            }

            // The members band's click handler. Clicks on the current sub-band, or while another
            // tab is active, are no-ops.
            void SwitchMembersSub(int sub)
            {
                // Also rejects indices outside SubRoster..SubBans.
                if (active != TabMembers || sub == membersSub || sub < SubRoster || sub > SubBans)
                {
                    return;
                }
                membersSub = sub;
                SwitchTab(TabMembers);
            }

            // The tab row: host/moderator have five tabs spread over the band, the others two
            // packed from the left edge.
            void TabBand(Transform tabTransform)
            {
                KitButton[] tabs;
                float[] paintedWidths;
                float[] paintedHeights;
                void BuildTab(float fontSize)
                {
                    for (int i = 0; i < tabs.Length; i++)
                    {
                        var label = tabs[i].labelTMP;
                        label.richText = true;
                        label.fontSize = fontSize;
                        // Forced, so the label size read next reflects the new font and text.
                        label.ForceMeshUpdate();
                        var size = tabs[i].GetLabelSize();
                        paintedWidths[i] = size.x;
                        paintedHeights[i] = size.y;
                    }
                }
                // One click handler per tab, each capturing its own index.
                KitButton CreateFinalTab(string caption, int index)
                    => MenuKit.CreateREPOButton(caption,
                        () => SwitchTab(index),
                        tabTransform,
                        new Vector2(page.bandLeft, tabY));

                if (team)
                {
                    membersTab = CreateFinalTab(Loc.T("Members"), TabMembers);
                    notesTab = CreateFinalTab(NotesBadge(), TabNotes);
                    historyTab = CreateFinalTab(ModBadge(), TabHistory);
                    tokensTab = CreateFinalTab(TokensBadge(initialTokenCount), TabAccess);
                    settingsTab = CreateFinalTab(Loc.T("Settings"), TabSettings);
                    tabs = new[] { membersTab, notesTab, historyTab, tokensTab, settingsTab };
                }
                else
                {
                    settingsTab = CreateFinalTab(Loc.T("Settings"), TabSettings);
                    recentTab = CreateFinalTab(RecentBadge(), TabRecent);
                    tabs = new[] { settingsTab, recentTab };
                }

                // The header's mic button opens the Extras tab.
                if (extras != null)
                {
                    KitButton extrasBtn = MenuKit.CreateREPOButton(
                        "",
                        () => SwitchTab(TabExtras),
                        tabTransform,
                        new Vector2(page.bandLeft, tabY));
                    extrasIcon = VoiceTabIcon.Attach(extrasBtn);
                    PlaceTitleMic(page, extrasBtn, extrasIcon, tabY);
                }

                float bandLeft = page.bandLeft;
                float bandRight = page.bandRight;
                const float gap = ModStyle.TabHitboxGap;
                // Allocated before BuildTab runs, which fills one entry per tab.
                paintedWidths = new float[tabs.Length];
                paintedHeights = new float[tabs.Length];
                BuildTab(ModStyle.FontHeader);

                // Tabs that together would overrun the band are re-built at a smaller font.
                float widths = 0f;
                foreach (float w in paintedWidths) widths += w;
                // The room left for captions is the band minus the gaps between tabs. Example: a
                // 400-wide band with five tabs leaves 400 - 4*8 = 368; if FitScale returns 0.8,
                // the captions are rebuilt at 12.
                float fit = TabBandLayout.FitScale(widths, bandRight - bandLeft - gap * (tabs.Length - 1));
                if (fit < 1f)
                {
                    BuildTab(ModStyle.FontHeader * fit);
                }
                if (team)
                {
                    // The lobby line sits above the tab row on the team panels.
                    float tallest = 0f;
                    foreach (float h in paintedHeights)
                    {
                        tallest = Mathf.Max(tallest, h);
                    }
                    // The lobby line goes one tab height above the tab row.
                    lobbyLine = MenuUiHelpers.AddTitleSubtitle(page, tabTransform, tabY + tallest,
                        out float subtitleSpan);
                    if (lobbyLine != null)
                    {
                        if (kind == PanelKind.Host)
                        {
                            lobbyCountButton = BuildLobbyLineButton(tabTransform,
                                () => LobbySettingsPage.Open(() => nextLobbyLineCheck = 0f));
                        }
                        WriteLobbyLine(page, lobbyLine, lobbyCountButton,
                            lobbyLineText = LobbyName(), lobbyCountText = LobbyCount());
                    }
                    // When the subtitle takes room, the tab row moves down by its span and the
                    // mask's top padding grows by the same amount. tabY is a captured local, so
                    // the tab positions and lights below use the moved value.
                    if (subtitleSpan > 0f)
                    {
                        tabY -= subtitleSpan;
                        var pad = page.maskPadding;
                        page.maskPadding = new KitPadding(pad.left, pad.top + subtitleSpan, pad.right, pad.bottom);
                    }
                }
                // Team tabs are spread across the whole band; the two player tabs are packed from
                // the left.
                float[] positions = team
                    ? TabBandLayout.SpreadLeftEdges(paintedWidths, bandLeft, bandRight, gap)
                    : TabBandLayout.PackLeftEdges(paintedWidths, bandLeft, gap);
                for (int i = 0; i < tabs.Length; i++)
                {
                    MenuUiHelpers.PinButtonSize(tabs[i], new Vector2(paintedWidths[i], paintedHeights[i]));
                    tabs[i].rectTransform.localPosition = new Vector3(positions[i], tabY, 0f);
                }

                // One string of lights below the tabs.
                WinterDecor.HangLights(page, tabY, page.bandLeft, page.bandRight);
            }

            // The header's back-to-lobby button.
            void AddLobbyButton(Transform tabTransform)
            {
                var button = MenuKit.CreateREPOButton(
                    Loc.T("Lobby"),
                    ModerationActions.BackToLobby,
                    tabTransform,
                    new Vector2(page.bandLeft, tabY));

                PlaceTitleLobby(page, button, BackChevronIcon.Attach(button), tabY);
            }

            // Rebuilds the panel once a changed panel kind has been stable for the settle time.
            void SettleOpenKind()
            {
                var now = CurrentKind();
                // The kind is back to the one built: any pending change is dropped.
                if (now == kind)
                {
                    pendingKind = kind;
                    return;
                }
                // A new candidate kind restarts the clock, and flipping between two changed kinds
                // keeps restarting it. Example: a Host panel that sees Moderator at t=10 s and
                // still sees it at t=12 s may rebuild then.
                if (now != pendingKind)
                {
                    pendingKind = now;
                    pendingSince = Time.unscaledTime;
                    return;
                }
                if (Time.unscaledTime - pendingSince < PanelKindSettleSeconds)
                {
                    return;
                }
                // From here on the new kind has settled, and these guards only postpone.
                // pendingKind stays set, so a later tick retries once the page is topmost, no
                // rebuild or page opening is in flight, and no key row is waiting for a key.
                if (!ReferenceEquals(current, page) || rebuilding || MenuUiHelpers.IsOpenPending)
                {
                    return;
                }
                var menu = MenuManager.instance;
                if (menu == null || menu.currentMenuPage != page.menuPage)
                {
                    return;
                }
                if (SettingsPanelController.AnyKeyRowListening)
                {
                    return;
                }
                if (now == PanelKind.None)
                {
                    MenuUiHelpers.ClosePage(page, () => current = null);
                    return;
                }
                // The new kind keeps the active tab when it has it. Members/Recent maps to
                // TabRecent, which every non-team kind has, so a player viewing recent calls stays
                // on them. Anything else falls back to Settings.
                bool onRecent = team && active == TabMembers && membersSub == SubRecent;
                Rebuild(HasTab(now, active) ? active : onRecent ? TabRecent : TabSettings);
            }

            // Rebuilds an open Settings tab after the local lobby role changed.
            void TickLobbyRole()
            {
                if (!lobbyRoleChanged)
                {
                    return;
                }
                if (!ReferenceEquals(current, page) || rebuilding || MenuUiHelpers.IsOpenPending)
                {
                    return;
                }
                var menu = MenuManager.instance;
                if (menu == null || menu.currentMenuPage != page.menuPage)
                {
                    return;
                }
                if (SettingsPanelController.AnyKeyRowListening)
                {
                    return;
                }
                // The flag is cleared only after the guards pass, so a change noted while the page
                // is covered or a key row is listening is handled later. On any tab but Settings
                // the change is simply dropped.
                lobbyRoleChanged = false;
                if (active == TabSettings)
                {
                    Rebuild(TabSettings);
                }
            }

            // Re-reads the lobby line once a second and rewrites it only when it changed.
            void TickActiveLobbyLine()
            {
                if (lobbyLine == null || Time.unscaledTime < nextLobbyLineCheck)
                {
                    return;
                }
                // At most one read per second.
                nextLobbyLineCheck = Time.unscaledTime + 1f;
                string name = LobbyName();
                string count = LobbyCount();
                Color color = LobbyLineColor();
                // A change in colour alone is also rewritten.
                if (name == lobbyLineText && count == lobbyCountText && color == lobbyLineColor)
                {
                    return;
                }
                lobbyLineText = name;
                lobbyCountText = count;
                lobbyLineColor = color;
                WriteLobbyLine(page, lobbyLine, lobbyCountButton, name, count);
            }

            // The back-to-lobby button appears only in a run outside the lobby menu, and only for
            // a player allowed run control.
            if (kind != PanelKind.MainMenu && !SemiFunc.RunIsLobbyMenu()
                && ModerationActions.LocalMay(ModeratorCaps.RunControl))
            {
                page.AddElement(AddLobbyButton);
            }

            page.AddElement(TabBand);

            members?.Build();
            bans?.Build(expandBans);
            notes?.Build();
            history?.Build();
            tokens?.Build();
            settingsCtrl.Build();
            extras?.Build();
            recent.Build();

            // Count changes repaint the tab row.
            if (tokens != null)
            {
                // Hooked after Build; the SwitchTab call at the end paints the first counts
                // anyway.
                tokens.CountChanged = () => RefreshLabels();
            }
            if (history != null)
            {
                history.CountChanged = () => RefreshLabels();
            }
            if (notes != null)
            {
                notes.CountChanged = () => RefreshLabels();
            }
            recent.CountChanged = () => RefreshLabels();
            if (bans != null)
            {
                bans.CountChanged = () => RefreshLabels();
            }

            // The built kind starts as the pending one, so no settle timer runs until the kind
            // changes.
            pendingKind = kind;
            pendingSince = 0f;

            var refresher = page.gameObject.AddComponent<MembersRefresher>();
            if (members != null)
            {
                refresher.OnRefresh += members.Refresh;
                refresher.OnTick += members.Tick;
            }
            if (extras != null)
            {
                refresher.OnTick += extras.Tick;
            }
            refresher.OnTick += settingsCtrl.Tick;
            if (notes != null)
            {
                refresher.OnRefresh += notes.Reload;
                refresher.OnTick += notes.Tick;
            }
            refresher.OnTick += recent.Tick;
            if (bans != null)
            {
                refresher.OnTick += bans.Tick;
            }
            if (tokens != null)
            {
                refresher.OnTick += tokens.Tick;
            }
            if (history != null)
            {
                refresher.OnTick += history.Tick;
            }

            // Must run before TickActiveLobbyLine is hooked below, since that tick compares
            // against this value.
            lobbyLineColor = lobbyLine != null ? lobbyLine.labelTMP.color : ModStyle.Subtitle;

            if (team)
            {
                refresher.OnTick += TickActiveLobbyLine;
            }
            // pageWatch is read at every tick, so a watcher set after this point still runs.
            refresher.OnTick += TickPageWatch;

            refresher.OnTick += TickLobbyRole;
            refresher.OnTick += SettleOpenKind;

            if (team)
            {
                // The Members tab's sub-band, its labels sized for their widest counts.
                membersBand = new PanelSubBand(page,
                    "SP Members Tabs",
                    new[]
                    {
                        Loc.T("In lobby"),
                        Loc.T("Recent {0}", ModStyle.CountBadge(888, "0.12em")),
                        Sized(Loc.T("Bans")),
                    },
                    SwitchMembersSub);
            }
            // Sets the visible tab and paints every caption before the page is shown.
            SwitchTab(initialTab);
            MenuUiHelpers.OpenPage(page);
        }

        // The mic button sits right of the title, sized from the title's measured ink height.
        // fallbackY is used only when the title does not measure.
        private static void PlaceTitleMic(
            KitPopupPage page, KitButton button, VoiceTabIcon icon, float fallbackY)
        {
            float scale = TitleMicMinScale;
            float side = 16f * scale + 4f;

            // Right edge of the band, clear of the band's right edge.
            float rightEdge = page.bandRight - side;

            float y = fallbackY + 42f;
            if (MeasureTitle(page, out _, out float mRight, out float mFoot, out _, out float mInk))
            {
                // Example: a title ink height of 28 gives 28*0.8/14 = 1.6, so side = 16*1.6+4 =
                // 29.6. The clamp keeps side between 20 and 45.6.
                scale = Mathf.Clamp(mInk * TitleMicHeightShare / 14f,
                    TitleMicMinScale, TitleMicMaxScale);
                side = 16f * scale + 4f;
                // The button follows the title but never goes past bandRight - side.
                rightEdge = Mathf.Min(mRight + TitleMicGap, page.bandRight - side);
                // Centered on the title's ink height.
                y = mFoot + (mInk - side) / 2f;
            }

            MenuUiHelpers.PinButtonSize(button, new Vector2(side, side));
            button.rectTransform.localPosition = new Vector3(rightEdge, y, 0f);
            icon.Layout(side, side, scale);
        }

        private static void PlaceTitleLobby(
            KitPopupPage page, KitButton button, BackChevronIcon chevron, float fallbackY)
        {
            // The button is sized here from its measured label, not by the menu button.
            if (button.menuButton != null)
            {
                button.menuButton.resizeButton = false;
            }
            var label = button.labelTMP;
            var labelRect = label.rectTransform;
            var offset = labelRect.localPosition;
            label.enableAutoSizing = false;
            label.enableWordWrapping = false;
            label.margin = Vector4.zero;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.overflowMode = TextOverflowModes.Overflow;

            // With anchors and pivot at zero, the label's anchored position counts from the
            // button's bottom-left corner.
            labelRect.anchorMin = labelRect.anchorMax = Vector2.zero;
            labelRect.pivot = Vector2.zero;
            bool measured = MeasureTitle(page, out float tLeft, out float tRight, out float tFoot,
                out float tLetters, out float tInk);
            float baseline = 0f;
            float capTop = 0f;
            Vector2 size = default;
            void Measure(float fontSize)
            {
                label.fontSize = fontSize;
                label.ForceMeshUpdate();
                size = button.GetLabelSize();
                labelRect.sizeDelta = size;
                // The mesh is rebuilt again after the resize, so the line info read below matches
                // the final rect.
                label.ForceMeshUpdate();
                // Without visible ink, the whole label height stands in for the cap height.
                baseline = 0f;
                capTop = size.y;
                if (LastLineInk(label.textInfo, out float lt, out float ct))
                {
                    baseline = lt;
                    capTop = ct;
                }
            }

            Measure(15f);

            // The font steps up when the caption's cap height falls short of its share of the
            // title's ink height.
            if (measured && capTop - baseline > 0.5f)
            {
                // Example: a title ink of 40 and a caption cap of 11 give 40*0.55/11 = 2.0, so the
                // caption is remeasured at 30. The clamp caps the font at 15*2.2 = 33.
                float boost = Mathf.Clamp(tInk * LobbyCapShare / (capTop - baseline),
                    1f, LobbyMaxFontScale);
                // A boost within 1% skips the second measure.
                if (boost > 1.01f)
                {
                    Measure(15f * boost);
                }
            }

            float capHeight = capTop - baseline;
            // Example: a cap height of 10 gives a chevron of 8, a half of 4.8, and a step of 4.8 +
            // 3.5 = 8.3, which is the room left of the caption.
            float chevronSize = capHeight * LobbyChevronShare;
            float chevronHalf = chevronSize * 6f / 10f;
            float chevronStep = chevronHalf + capHeight * LobbyChevronGap;
            float capY = (baseline + capTop) / 2f;
            var buttonSize = new Vector2(chevronStep + size.x, size.y);
            MenuUiHelpers.PinButtonSize(button, buttonSize);
            // The pivot is the label's original local offset, shifted by the chevron room, as a
            // fraction of the new button size.
            button.rectTransform.pivot = new Vector2(
                (chevronStep - offset.x) / buttonSize.x,
                -offset.y / buttonSize.y);
            labelRect.anchoredPosition = new Vector2(chevronStep, 0f);
            chevron.Place(new Vector2(chevronHalf / 2f, capY), chevronSize);

            // Left of the measured title, centred on its ink; the band's left edge otherwise.
            float left = page.bandLeft;
            float y = fallbackY + 42f;
            if (measured)
            {
                // Clamped to the band's left edge, even when that brings the button against the
                // title.
                left = Mathf.Max(page.bandLeft, tLeft - TitleMicGap - buttonSize.x);
                // Puts the middle of the caption's cap height on the middle of the title's ink.
                y = tFoot + tInk / 2f - capY;
            }

            var pivot = button.rectTransform.pivot;
            // Adding pivot times size turns the bottom-left target into the pivot's position, so
            // the button's bottom-left corner lands on (left, y) whatever the pivot.
            button.rectTransform.localPosition = new Vector3(
                left + pivot.x * buttonSize.x,
                y + pivot.y * buttonSize.y,
                0f);
        }

        // Baseline and top of the last line's visible glyphs, or false when the run is empty.
        private static bool LastLineInk(TMPro.TMP_TextInfo info,
            out float baseline, out float top)
        {
            baseline = 0f;
            // Starts below any glyph, so a last line with no visible glyphs yields false.
            top = float.NegativeInfinity;
            if (info == null || info.lineCount <= 0)
            {
                return false;
            }
            int line = info.lineCount - 1;
            baseline = info.lineInfo[line].baseline;
            for (int i = 0; i < info.characterCount; i++)
            {
                var ch = info.characterInfo[i];
                if (ch.isVisible && ch.lineNumber == line && ch.topRight.y > top)
                {
                    top = ch.topRight.y;
                }
            }
            // Also false when every glyph on the last line ends at or below its baseline.
            return top > baseline;
        }

        // The title's extent and last-line ink, in the popup's own local frame, measured off the
        // rendered text. false when the title is missing or empty: the caller keeps its fallback.
        internal static bool MeasureTitle(KitPopupPage page,
            out float left, out float right, out float foot, out float letters, out float ink)
        {
            // Zeroed first, so every out value is defined on the false paths.
            left = right = foot = letters = ink = 0f;
            try
            {
                var label = page.headerTMP;
                if (label == null)
                {
                    return false;
                }
                label.ForceMeshUpdate();
                var bounds = label.textBounds;
                if (bounds.extents.x <= 0f || bounds.extents.y <= 0f)
                {
                    return false;
                }
                // The bottom-left corner sits on the last line's baseline.
                var info = label.textInfo;
                // Falls back to the bounds' bottom when there is no line info.
                float lastBaseline = (info != null && info.lineCount > 0)
                    ? info.lineInfo[info.lineCount - 1].baseline
                    : bounds.min.y;
                // Both corners go from the label's frame through world space into the page's
                // frame.
                var bl = page.transform.InverseTransformPoint(
                    label.transform.TransformPoint(new Vector3(bounds.min.x, lastBaseline, 0f)));
                var tr = page.transform.InverseTransformPoint(
                    label.transform.TransformPoint(new Vector3(bounds.max.x, bounds.max.y, 0f)));
                left = bl.x;
                right = tr.x;
                foot = bl.y;
                letters = tr.y - bl.y;
                if (LastLineInk(info, out float baseline, out float top))
                {
                    var inkTopLeft = page.transform.InverseTransformPoint(
                        label.transform.TransformPoint(new Vector3(bounds.min.x, top, 0f)));
                    ink = inkTopLeft.y - bl.y;
                }
                // An ink height of 1 or less, or one taller than the whole text, is replaced by
                // the full letter height.
                if (ink <= 1f || ink > letters)
                {
                    ink = letters;
                }
                // A title no more than one unit tall, or with no width, counts as unmeasured.
                return letters > 1f && right > left;
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogWarning("[SharePermissions] Popup title not measured, its buttons placed by fallback: " + ex.Message);
                return false; // keep the caller's fallback
            }
        }

        // The clickable lobby line button (host only): a plain left-anchored label made a link.
        private static KitButton BuildLobbyLineButton(Transform parent, System.Action onClick)
        {
            var button = MenuKit.CreateREPOButton("", onClick, parent, Vector2.zero);
            button.gameObject.AddComponent<LobbyLineHover>();
            var label = button.labelTMP;
            label.enableAutoSizing = false;
            // The line carries a rich-text color span around the lobby name.
            label.richText = true;
            label.fontStyle = FontStyles.Normal;
            label.fontSize = ModStyle.FontSubtitle;
            label.enableWordWrapping = false;
            label.margin = Vector4.zero;
            label.alignment = TextAlignmentOptions.Midline;
            label.overflowMode = TextOverflowModes.Overflow;
            var rect = label.rectTransform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.localPosition = Vector3.zero;
            // A 1 by 14 placeholder; WriteLobbyLine resizes it to its text.
            MenuUiHelpers.PinButtonSize(button, new Vector2(1f, ModStyle.SubtitleHeight));
            MenuUiHelpers.MakeLink(button);
            return button;
        }

        // Writes the lobby name and count into the line, or into the count button when there is
        // one (the button is then sized to its text and centred on the band).
        private static void WriteLobbyLine(KitPopupPage page, KitLabel line, KitButton countButton,
            string name, string count)
        {
            var color = LobbyLineColor();
            string nameHex = "#" + ColorUtility.ToHtmlStringRGB(color);
            // Each "<" gets a zero-width space after it, so a name cannot form a tag. In
            // particular, a "</noparse>" inside the name cannot end the noparse span and let the
            // markup after it through.
            string safeName = name.Replace("<", "<\u200B");
            string Compose(string n) => "<color=" + nameHex + "><noparse>" + n + "</noparse></color>";
            string ComposeLink(string n)
            {
                string c = Compose(n);
                if (n.Length > 0)
                {
                    return count.Length > 0 ? c + " " + count : c;
                }
                return count;
            }

            var label = line.labelTMP;
            label.richText = true;
            // Only the name gets the lobby colour, through its span; the count keeps the subtitle
            // colour.
            label.color = ModStyle.Subtitle;
            float left = page.bandLeft;
            float available = page.bandRight - page.bandLeft;
            float y = line.rectTransform.localPosition.y;
            // Without a count button, as on moderator panels, the text goes straight into the line
            // label.
            if (countButton == null)
            {
                label.text = name.Length == 0
                    ? count
                    : MenuUiHelpers.FitNameToRow(label, ComposeLink, safeName, available);
                return;
            }

            // With a count button, the line label is emptied and the button carries the text, so
            // it is not drawn twice.
            label.text = "";
            var countLabel = countButton.labelTMP;
            string countPacked = name.Length == 0
                ? count
                : MenuUiHelpers.FitNameToRow(countLabel, ComposeLink, safeName, available);
            countLabel.text = countPacked;
            // Example: in a band from 0 to 400, a text measuring 119 wide pins the button to 120
            // and places it at x = 140, centred.
            float countWidth = countPacked.Length == 0
                ? 0f
                : Mathf.Min(available, countLabel.GetPreferredValues(countPacked).x + 1f);
            var fit = new Vector2(Mathf.Max(1f, countWidth), ModStyle.SubtitleHeight);
            MenuUiHelpers.PinButtonSize(countButton, fit);
            countLabel.rectTransform.sizeDelta = fit;
            countButton.rectTransform.localPosition = new Vector3(left + (available - fit.x) / 2f, y, 0f);
            // Toggled only on change, and hidden while there is nothing to show.
            if (countButton.gameObject.activeSelf != countPacked.Length > 0)
            {
                countButton.gameObject.SetActive(countPacked.Length > 0);
            }
        }

        // The lobby name line's colour: the advertised colour of a lobby running this mod, lifted
        // for the dark background; a visible lobby with a server name gets the toast colour.
        private static Color LobbyLineColor()
        {
            Room room = PhotonNetwork.CurrentRoom;
            Hashtable props = room?.CustomProperties;
            if (room != null && props != null)
            {
                // Only a room advertising a parsable "spmod" version takes the advertised colour.
                if (props.TryGetValue("spmod", out object modRaw)
                    && LobbyAdvertCore.TryParseVersion(modRaw, out var _))
                {
                    // Without a parsable "spcol", the default is #66b2ff, the same colour
                    // SetTabCaption gives the active tab.
                    int hex = props.TryGetValue("spcol", out object colorRaw)
                        && LobbyAdvertCore.TryParseColorHex(colorRaw, out int parsed)
                            ? parsed
                            : int.Parse("66b2ff",
                                System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture);
                    int lifted = LobbyAdvertCore.LiftForDarkRow(hex);
                    // The 0xRRGGBB value is unpacked one byte per channel; 0x336699 gives (0.2,
                    // 0.4, 0.6).
                    return new Color(
                        ((lifted >> 16) & 0xFF) / 255f,
                        ((lifted >> 8) & 0xFF) / 255f,
                        (lifted & 0xFF) / 255f);
                }
                if (room.IsVisible && props.ContainsKey("server_name"))
                {
                    return ModStyle.ToastText;
                }
            }
            return ModStyle.Subtitle;
        }

        // "(current/max)", with just one number while the cap is unknown.
        private static string LobbyCount()
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return "";
            }
            // Example: 3 players under a cap of 6 give "(3/6)"; with MaxPlayers 0, just "(3)".
            return room.MaxPlayers > 0
                ? $"({room.PlayerCount}/{room.MaxPlayers})"
                : $"({room.PlayerCount})";
        }

        // The named lobby label when there is one, otherwise "<host>'s lobby".
        private static string LobbyName()
        {
            string named = GrantTokenCommand.NamedLobbyLabel();
            if (named.Length > 0)
            {
                return named;
            }
            string nick = MenuUiHelpers.SanitizePlayerName(PhotonNetwork.MasterClient?.NickName, "");
            // Empty when there is neither a named label nor a usable host name; the line then
            // shows only the count.
            return nick.Length > 0 ? Loc.T("{0}'s lobby", nick) : "";
        }

        // The tab a panel kind opens on the first time.
        private static int LandingTab(PanelKind kind)
        {
            switch (kind)
            {
                case PanelKind.PlayerCalls:
                    return TabExtras;
                case PanelKind.PlayerSettings:
                case PanelKind.MainMenu:
                    return TabSettings;
                default:
                    return TabMembers;
            }
        }

        // The tab a requested tab actually shows: a tab the panel does not have falls back to the
        // panel's default, and Recent on the team panels lands on the Members tab.
        private static int TabFor(PanelKind kind, int requested)
        {
            switch (kind)
            {
                case PanelKind.PlayerCalls:
                    // PlayerCalls falls back to Extras, its landing tab.
                    return requested == TabSettings || requested == TabRecent
                        ? requested : TabExtras;
                case PanelKind.PlayerSettings:
                case PanelKind.MainMenu:
                    return requested == TabRecent ? TabRecent : TabSettings;
                default:
                    // Team kinds pass every other request through unchanged.
                    return requested == TabRecent ? TabMembers : requested;
            }
        }

        // Whether the panel of this kind has the tab, so a remembered tab is only reused there.
        private static bool HasTab(PanelKind kind, int tab)
        {
            switch (kind)
            {
                case PanelKind.Host:
                case PanelKind.Moderator:
                    // Team panels have every tab from Members to Notes, including Extras and
                    // Recent, so a remembered Recent reopens as Members/Recent.
                    return tab >= TabMembers && tab <= TabNotes;
                case PanelKind.PlayerCalls:
                    return tab == TabSettings || tab == TabExtras || tab == TabRecent;
                case PanelKind.PlayerSettings:
                case PanelKind.MainMenu:
                    return tab == TabSettings || tab == TabRecent;
                default:
                    return false;
            }
        }

        // Closes the open panel and reopens it on the given tab at the next frame.
        internal static void Rebuild(int tab, bool expandBans = false)
        {
            if (rebuilding || current == null)
            {
                return;
            }
            // Only one rebuild runs at a time; requests made before it runs are dropped.
            rebuilding = true;
            MenuManager.instance.StartCoroutine(RebuildNextFrame(current, tab, expandBans));
        }

        private static System.Collections.IEnumerator RebuildNextFrame(KitPopupPage page, int tab, bool expandBans)
        {
            // The close and reopen happen one frame after the request, never inside the caller's
            // own call.
            yield return null;
            // The panel closed in that frame: it must stay down.
            if (current == null)
            {
                rebuilding = false;
                yield break;
            }
            try
            {
                // Closed with no callback, so current is not cleared here; Open then replaces it
                // with the new page.
                MenuUiHelpers.ClosePage(page, null);
                Open(tab, expandBans);
            }
            finally
            {
                // Cleared even if Open throws; otherwise every later Rebuild would be refused.
                rebuilding = false;
            }
        }

        private static void SetTabCaption(KitButton tab, string text, bool activeTab)
        {
            if (tab == null)
            {
                return; // built conditionally per panel kind
            }
            // The active tab is underlined and coloured.
            tab.labelTMP.text = activeTab ? "<u><color=#66b2ff>" + text + "</color></u>" : text;
        }
    }
}
