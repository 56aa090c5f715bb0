/*
 * Builds the Settings tab of the mod menu as one scroll view of rows and keeps which rows show in
 * step with a group chip and with the switches the rows sit under. Build picks one of three
 * compositions from the panel kind: the host's (used on the main menu too), a moderator's mostly
 * read-only one, or a player's. Each composition sets currentGroup before a section, so Track
 * stamps every row with its group and its enclosing switch; FinishGroups then chooses a group and
 * ApplyVisibility hides the rest. Row callbacks write BepInEx config entries and ignore calls
 * while the initializing flag is up. Tick polls a key row that waits for a key and refreshes the
 * diagnostics lines.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using UnityEngine;

namespace SharePermissions.UI
{
    /// <summary>
    /// The Settings tab of the mod menu: one panel builder with a host, a moderator
    /// and a player composition.
    /// </summary>
    internal sealed class SettingsPanelController
    {
        /// <summary>
        /// Bounds of the per-player RPC drop-rate slider. RateMax also serves as the fallback
        /// maximum of the countdown and knock-strength ranges.
        /// </summary>
        private const int RateMin = 1;
        private const int RateMax = 300;
        /// <summary>
        /// Upper end of the auto-kick slider. Its lower end comes from the entry's declared range,
        /// falling back to 350.
        /// </summary>
        private const int KickRateMax = 1000;
        /// <summary>
        /// The size slider works in whole kilobytes, 1 to 256, while the config entry stores bytes;
        /// BytesPerKb converts in both directions.
        /// </summary>
        private const int SizeKbMin = 1;
        private const int SizeKbMax = 256;
        private const int BytesPerKb = 1024;
        /// <summary>
        /// Lost-valuables alert slider in thousands: 1 to 50 on the slider is a stored
        /// GriefAlertValue of 1,000 to 50,000.
        /// </summary>
        private const int GriefThousandsMin = 1;
        private const int GriefThousandsMax = 50;
        /// <summary>
        /// Slider step sizes. For example, moderator wait moves in 5-second steps.
        /// PunishStrengthStep is also the fallback minimum of the knock-strength range, so a
        /// strength entry with no declared range gets a 25 to 300 slider.
        /// </summary>
        private const int PunishWaitStep = 5;
        private const int PunishStrengthStep = 25;
        private const int CountdownStep = 5;
        private const int HistoryCountStep = 10;
        private const int KickRateStep = 10;

        /// <summary>
        /// Header tint of the popup that asks before the mod log is cleared.
        /// </summary>
        private static readonly Color ClearHeaderColor = ModStyle.ConfirmDestructive;

        // The group the player last sat on, per build, so a remounted panel comes
        // back where it was.
        private static readonly Dictionary<PanelKind, SettingsGroup> rememberedByKind = new Dictionary<PanelKind, SettingsGroup>();

        /// <summary>
        /// The popup page every row is added to. Its scroll view, content width and menu page are
        /// read throughout.
        /// </summary>
        private readonly KitPopupPage page;
        /// <summary>
        /// Fixed at construction. It decides which composition Build makes and is the key into
        /// rememberedByKind.
        /// </summary>
        private readonly PanelKind kind;
        /// <summary>
        /// The group that Track stamps on each row as the row is added. The builders set it before
        /// each section, and FinishGroups resets it to None.
        /// </summary>
        private SettingsGroup currentGroup;
        /// <summary>
        /// The innermost switch whose child rows are being built. HiddenWhileOff sets it for the
        /// length of its lambda, and Track stores it with each row.
        /// </summary>
        private KitToggle currentParent;
        /// <summary>
        /// The group whose rows show. FinishGroups picks it and PickGroup changes it.
        /// </summary>
        private SettingsGroup chosen;
        private ChipGrid groupChips;
        /// <summary>
        /// Chip grid layout: three columns of 22-unit cells with 12-point captions.
        /// </summary>
        private const int ChipColumns = 3;
        private const float ChipCellHeight = 22f;
        private const float ChipFont = 12f;
        /// <summary>
        /// True while a builder runs. Row callbacks check it and return early, so a switch or
        /// slider created with its saved value writes nothing back, and a click during the build
        /// does nothing.
        /// </summary>
        private bool initializing;
        /// <summary>
        /// The two flood-protection switches are kept so each one's callback can read the other's
        /// state when it works out the FloodMode.
        /// </summary>
        private KitToggle masterToggle;
        private KitToggle logOnlyToggle;
        /// <summary>
        /// Kept so the button's own click can relabel it after writing the log.
        /// </summary>
        private KitButton diagLogButton;
        /// <summary>
        /// Unscaled time before which Tick skips the diagnostics refresh. It starts at 0, so the
        /// first tick that reaches the check refreshes at once.
        /// </summary>
        private float nextDiagRefreshAt;
        /// <summary>
        /// The key row on this panel that waits for a key, or null. Only one row waits at a time,
        /// because starting another ends this one first.
        /// </summary>
        private KeyCapture capture;
        /// <summary>
        /// Static, so AnyKeyRowListening can answer for any panel: the page of the row now waiting,
        /// or null. The constructor and EndCapture clear it.
        /// </summary>
        private static KitPopupPage listeningPage;
        /// <summary>
        /// Diagnostics lines refresh at most twice a second.
        /// </summary>
        private const float DiagRefreshSeconds = 0.5f;
        /// <summary>
        /// Set once AddCallKeyRows has run. KeyRowShown reads it, so the three call keys count as
        /// taken only on builds that show their rows.
        /// </summary>
        private bool callKeyRowsBuilt;

        // A frame on which a key row already took or cancelled its key.
        private static int keyTakenFrame = -1;

        // The keys GetKeyDown is checked against while one key row waits for a key.
        private static readonly KeyCode[] KeyboardKeys = BuildKeyboardKeys();

        /// <summary>
        /// Every tracked row in build order, with its group and its enclosing switch.
        /// ApplyVisibility walks this list, and RowGroups reads the groups from it.
        /// </summary>
        private readonly List<(KitScrollRow elem, SettingsGroup group, KitToggle parent)> elems =
            new List<(KitScrollRow elem, SettingsGroup group, KitToggle parent)>();
        /// <summary>
        /// False while the Settings tab itself is hidden. That hides every row and makes Tick end
        /// any key capture.
        /// </summary>
        private bool tabVisible = true;
        /// <summary>
        /// Maps each parent switch to the switch it was built under (null at top level), so ChainOn
        /// can walk from a row outward.
        /// </summary>
        private readonly Dictionary<KitToggle, KitToggle> parentOfSwitch = new Dictionary<KitToggle, KitToggle>();
        /// <summary>
        /// Diagnostics value labels, in the order Diagnostics.Build returned their lines. Tick
        /// matches them to fresh lines by index.
        /// </summary>
        private readonly List<KitLabel> diagLabels = new List<KitLabel>();

        /// <summary>
        /// These bounds are read from each entry's declared acceptable range on every access. The
        /// literal numbers are used only when the entry, its description or its range is missing.
        /// For example, a countdown entry declared 0 to 300 gives a 0 to 300 slider, and because
        /// its minimum is 0 the slider is given an Off caption.
        /// </summary>
        private static int KickRateMin => RangeOf(ModConfig.AutoKickRpcPerSecond, 350, 100000).min;
        private static int CountdownMin => RangeOf(ModConfig.StartCountdownSeconds, 0, RateMax).min;
        private static int CountdownMax => RangeOf(ModConfig.StartCountdownSeconds, 0, RateMax).max;
        private static int HistoryCountMin => RangeOf(ModConfig.PersistedHistoryCount, 10, 500).min;
        private static int HistoryCountMax => RangeOf(ModConfig.PersistedHistoryCount, 10, 500).max;
        private static int NotifySecondsMin => RangeOf(ModConfig.NotificationSeconds, 2, 10).min;
        private static int NotifySecondsMax => RangeOf(ModConfig.NotificationSeconds, 2, 10).max;
        private static int CallMinutesMin => RangeOf(ModConfig.Voice1on1MaxMinutes, 0, 30).min;
        private static int CallMinutesMax => RangeOf(ModConfig.Voice1on1MaxMinutes, 0, 30).max;
        private static int WaitMinutesMin => RangeOf(ModConfig.Voice1on1CooldownMinutes, 0, 30).min;
        private static int WaitMinutesMax => RangeOf(ModConfig.Voice1on1CooldownMinutes, 0, 30).max;
        private static int PunishTumbleMin => RangeOf(ModConfig.PunishTumbleSeconds, 1, 10).min;
        private static int PunishTumbleMax => RangeOf(ModConfig.PunishTumbleSeconds, 1, 10).max;
        private static int PunishWaitMin => RangeOf(ModConfig.PunishModeratorWaitSeconds, 0, 600).min;
        private static int PunishWaitMax => RangeOf(ModConfig.PunishModeratorWaitSeconds, 0, 600).max;
        /// <summary>
        /// With no declared range, knock strength runs from 25 to 300.
        /// </summary>
        private static int PunishStrengthMin => RangeOf(ModConfig.PunishStrengthPercent, PunishStrengthStep, RateMax).min;
        private static int PunishStrengthMax => RangeOf(ModConfig.PunishStrengthPercent, PunishStrengthStep, RateMax).max;

        /// <summary>
        /// The range a setting's description declares. Falls back to the given range
        /// when the description carries none.
        /// </summary>
        private static (int min, int max) RangeOf(ConfigEntry<int> entry, int fallbackMin, int fallbackMax)
        {
            // A null entry, a null description or a range that is not an int range all give null
            // here, and so the fallback pair is used.
            var range = entry?.Description?.AcceptableValues as AcceptableValueRange<int>;
            return range == null ? (fallbackMin, fallbackMax) : (range.MinValue, range.MaxValue);
        }

        /// <summary>
        /// This build is the host's own. MainMenu is the host's build shown on the
        /// main menu.
        /// </summary>
        private bool HostBuild => kind == PanelKind.Host || kind == PanelKind.MainMenu;

        /// <summary>True for the host's panel shown on the main menu.</summary>
        private bool MainMenuBuild => kind == PanelKind.MainMenu;

        /// <summary>
        /// True while any panel's key row waits. It is also true for the whole frame on which a row
        /// took, cleared or cancelled its key, so a check later that frame still reports the key
        /// press as used by the row.
        /// </summary>
        internal static bool AnyKeyRowListening => listeningPage != null || keyTakenFrame == Time.frameCount;

        /// <summary>
        /// Collects the KeyCodes that PollKeyCapture tests. None, Escape, Mouse0 and Mouse1 are
        /// left out, as is every code from 330 up. Escape and Backspace are handled before this
        /// list is scanned, and Mouse1 is offered separately for rows that allow it. The Contains
        /// check drops repeated values, so each key is tested once per frame.
        /// </summary>
        private static KeyCode[] BuildKeyboardKeys()
        {
            var keys = new List<KeyCode>();
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                switch (key)
                {
                    case KeyCode.None:
                    case KeyCode.Escape:
                    case KeyCode.Mouse0:
                        break;
                    default:
                        if (key != KeyCode.Mouse1 && (int)key < 330 && !keys.Contains(key))
                            keys.Add(key);
                        break;
                }
            return keys.ToArray();
        }

        /// <summary>
        /// Clearing the static listeningPage drops any listening flag left set by an earlier
        /// controller, so AnyKeyRowListening does not stay true for a row that no longer exists.
        /// </summary>
        internal SettingsPanelController(KitPopupPage page, PanelKind kind)
        {
            this.page = page; this.kind = kind;
            listeningPage = null;
        }

        internal void Build()
        {
            // Moderator and player kinds branch off to their own builders and return. Only Host
            // and MainMenu fall through to the full host composition below, and any other kind
            // gets the player build without call rows.
            switch (kind)
            {
                case PanelKind.Moderator:
                    BuildReadOnly();
                    return;
                case PanelKind.PlayerCalls:
                    BuildPlayer(true);
                    return;
                case PanelKind.Host:
                case PanelKind.MainMenu:
                    break;
                default:
                    BuildPlayer(false);
                    return;
            }

            // Raised before the first row and lowered only after FinishGroups, so every callback
            // fired while rows are created with their saved values is ignored.
            initializing = true;
            AddLanguageSelector();
            AddGroupChips();
            if (MainMenuBuild)
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Lobby settings apply when you host.") + "</color></size>");

            // Rows are tagged with whatever currentGroup holds when they are added, so the order
            // of these assignments decides which chip each row shows under. General is set again
            // at the end for Diagnostics, which lands in the same chip as the key rows.
            currentGroup = SettingsGroup.General;
            AddModMenuKeyRow();
            AddReviveHealKeyRow();
            AddMemberSpectateKeyRow();
            AddMemberReviveKeyRow();
            AddGriefWatchKeyRow();
            BuildLobbyConfirmRow();

            // Read once so both flood switches open with states that match the stored mode:
            // Enabled is on unless the mode is Off, and Log only is on only for LogOnly.
            FloodMode mode = ModConfig.Mode.Value;
            currentGroup = SettingsGroup.Room;
            // The join policy row appears only on the main-menu build.
            if (MainMenuBuild) AddWhoCanJoinRow();
            AddLabel(HeadingText(Loc.T("Lobby"), Loc.T("Room-wide")));
            AddLockedLine();
            // Under the host's lock the countdown is a read-only value. It reads Off only when it
            // is 0 or less and the declared range starts at 0; otherwise it shows as seconds.
            if (LobbyRules.Locked)
                AddValue(Loc.T("Start countdown"), LobbyRules.StartCountdownSeconds <= 0 && CountdownMin == 0
                    ? Loc.T("Off") : Loc.T("{0} s", LobbyRules.StartCountdownSeconds));
            else
                AddSlider(Loc.T("Start countdown"), "", CountdownMin, CountdownMax, LobbyRules.StartCountdownSeconds,
                    Loc.T("{0} s"), OnCountdownSecondsChanged, CountdownStep, CountdownMin == 0 ? Loc.T("Off") : null);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Players running the mod see the countdown; you and moderators with Run control can cancel it. It begins once the game's own start prompt is confirmed; at 0 the run starts right away.") + "</color></size>");
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Hold Shift as you click Start to start at once, with no countdown and no prompt; Shift-click it during the countdown to start right then.") + "</color></size>");
            // This rule, like the other AddRuleToggle rows, turns into a plain On/Off value while
            // the lobby's rules are locked.
            AddRuleToggle(Loc.T("Only Run control leaves the shop"),
                LobbyRules.ShopStartNeedsRunControl, v => ModConfig.ShopStartNeedsRunControl.Value = v);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("In the shop, only you and moderators with Run control can hold the truck screen that drives on to the next level. Anyone else is let go. Off lets every player leave the shop.") + "</color></size>");
            AddRuleToggle(Loc.T("SP tag on my lobby"),
                LobbyRules.AdvertiseInServerList, v => ModConfig.AdvertiseInServerList.Value = v);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Players running the mod see your public lobby with the SP tag, listed first. Off keeps it unmarked. Applies at once to the lobby you are hosting.") + "</color></size>");
            AddLobbyNameColorRow();
            AddPublishSteamIdsRow();

            AddLabel(HeadingText(Loc.T("Flood protection"), Loc.T("Room-wide")));
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Runs in the lobby only.") + "</color></size>");
            // Its callback recomputes the mode from both switches and hides or shows the rows
            // built inside the lambda below.
            masterToggle = AddToggle(Loc.T("Enabled"), mode != FloodMode.Off, OnMasterToggled, out _);
            // The four controls and their notes built inside hide while Enabled is off;
            // OnMasterToggled calls ApplyDependents to reveal them again.
            HiddenWhileOff(masterToggle, () =>
            {
                // Log only is read together with Enabled: it changes the stored mode only while
                // Enabled is on.
                logOnlyToggle = AddToggle(Loc.T("Log only (don't kick)"), mode == FloodMode.LogOnly, OnLogOnlyToggled, out _);
                AddSlider(Loc.T("Drop RPCs over"), "", RateMin, RateMax, ModConfig.RpcFloodPerSecond.Value,
                    Loc.T("{0}/s"), OnRateChanged);
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Messages per second from one player above which they are dropped on your machine. This never kicks anyone.") + "</color></size>");
                AddSlider(Loc.T("Auto-kick over"), "", KickRateMin, KickRateMax, ModConfig.AutoKickRpcPerSecond.Value,
                    Loc.T("{0}/s"), OnKickRateChanged, KickRateStep);
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Messages per second from one player that gets them kicked. Kept above the drop rate so a normal lobby join never kicks anyone.") + "</color></size>");
                // The stored byte limit is rounded up to whole kilobytes for the slider. For
                // example, 1024 bytes shows as 1 KB and 1025 bytes as 2 KB.
                AddSlider(Loc.T("Max RPC size"), "", SizeKbMin, SizeKbMax, SizeKbShown(ModConfig.RpcMaxBytes.Value),
                    Loc.T("{0} KB"), OnSizeChanged);
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("One message larger than this gets its sender kicked at once.") + "</color></size>");
            });

            currentGroup = SettingsGroup.Protection;
            BuildLobbyGuardSection();
            BuildLateJoinPlusSection();
            // The locked line goes right before the Admin Menu and Punish sections, which are the
            // host-written rules in this group.
            AddLockedLine();
            // true makes the Admin Menu and Punish sections build editable host rows rather than a
            // moderator's summary.
            BuildAdminMenuSection(true);
            BuildPunishSection(true);

            currentGroup = SettingsGroup.Calls;
            AddLockedLine();
            // Host selects the editable call rules. The main-menu build passes Host here too.
            BuildVoice1on1Section(PanelKind.Host);
            BuildDuringCallSection();

            currentGroup = SettingsGroup.Looks;
            // The host's My head row never names a host's head choice lower down, so false lets
            // AddMyHeadRow write its own note.
            AddMyHeadRow(false);
            AddLockedLine();
            BuildNameColorsSection();
            BuildLobbyHeadsSection();
            BuildInterfaceSection();

            currentGroup = SettingsGroup.Alerts;
            BuildNotificationsSection(PanelKind.Host);
            BuildHistorySection(PanelKind.Host);

            currentGroup = SettingsGroup.General;
            BuildDiagnosticsSection();
            // Must run after every row is tracked, because the chips it enables and the group it
            // picks depend on which groups have rows.
            FinishGroups();
            initializing = false;
        }

        /// <summary>
        /// The moderator's build. Key rows appear only for the permissions the local moderator
        /// holds, and room-wide settings are shown as values or notes rather than controls. No
        /// locked line is added here.
        /// </summary>
        private void BuildReadOnly()
        {
            initializing = true;
            AddLanguageSelector();
            AddGroupChips();

            currentGroup = SettingsGroup.General;
            AddModMenuKeyRow();
            // The two revive keys come as a pair under ReviveHeal, and the spectate and watch keys
            // under Spectate. KeyRowShown applies the same tests, so a hidden key never blocks a
            // pick.
            if (ModerationActions.LocalMay(ModeratorCaps.ReviveHeal))
            {
                AddReviveHealKeyRow();
                AddMemberReviveKeyRow();
            }
            if (ModerationActions.LocalMay(ModeratorCaps.Spectate))
            {
                AddMemberSpectateKeyRow();
                AddGriefWatchKeyRow();
            }
            BuildLobbyConfirmRow();

            currentGroup = SettingsGroup.Room;
            // No badge here, unlike the host's Room-wide heading.
            AddLabel(HeadingText(Loc.T("Flood protection")));
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Runs in the lobby only.") + "</color></size>");
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("The host's flood protection settings govern the room. They are not shared with moderators, so none are shown here.") + "</color></size>");
            AddLabel("<size=115%>" + Loc.T("Lobby") + "</size>");
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("The host's countdown length applies.") + "</color></size>");

            currentGroup = SettingsGroup.Protection;
            BuildLobbyGuardSection();
            BuildLateJoinPlusSection();
            // false switches the Admin Menu and Punish sections to the moderator's read-only
            // summary.
            BuildAdminMenuSection(false);
            BuildPunishSection(false);

            currentGroup = SettingsGroup.Calls;
            BuildVoice1on1Section(PanelKind.Moderator);
            BuildDuringCallSection();

            currentGroup = SettingsGroup.Looks;
            // A moderator with a signature head gets no own-head row. The flag also tells
            // AddMyHeadRow that AddOwnHeadRow, lower down, names any head the host set, so the
            // note is not written twice.
            bool ownHeadRow = ModerationActions.LocalIsModerator && !HasSignatureHead;
            AddMyHeadRow(ownHeadRow);
            AddLabel(HeadingText(Loc.T("Name colors"), Loc.T("Host's setting")));
            // The host's colors show only when the host advertises them; otherwise a note says
            // none are set.
            if (NameColors.Advertised)
            {
                AddColorValue(Loc.T("Host"), NameColors.HostColor);
                AddColorValue(Loc.T("Moderator"), NameColors.ModeratorColor);
            }
            else
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Not set by this host.") + "</color></size>");
            // The own-color row is offered only to a moderator who has no signature color.
            if (ModerationActions.LocalIsModerator && !NameColors.SignatureColor(ModerationActions.LocalSteamId).HasValue)
                AddOwnColorRow();
            AddLabel(HeadingText(Loc.T("Lobby heads"), Loc.T("Host's setting")));
            if (HeadStyles.Advertised)
            {
                AddValue(Loc.T("Host"), HeadPickerPage.DisplayName(HeadStyles.HostHead));
                AddValue(Loc.T("Moderator"), HeadPickerPage.DisplayName(HeadStyles.ModeratorHead));
            }
            else
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Lobby heads not set by this host.") + "</color></size>");
            if (ownHeadRow)
                AddOwnHeadRow();
            BuildInterfaceSection();

            currentGroup = SettingsGroup.Alerts;
            BuildNotificationsSection(PanelKind.Moderator);
            BuildHistorySection(PanelKind.Moderator);

            currentGroup = SettingsGroup.General;
            BuildDiagnosticsSection();
            FinishGroups();
            initializing = false;
        }

        /// <summary>
        /// calls is true for the PlayerCalls kind. It adds the Calls section and passes PlayerCalls
        /// on, so the call and alert sections word themselves for a player. PlayerSettings gets no
        /// call rows at all.
        /// </summary>
        private void BuildPlayer(bool calls)
        {
            initializing = true;
            AddLanguageSelector();
            AddGroupChips();

            currentGroup = SettingsGroup.General;
            AddModMenuKeyRow();

            currentGroup = SettingsGroup.Calls;
            if (calls)
            {
                BuildVoice1on1Section(PanelKind.PlayerCalls);
                BuildDuringCallSection();
            }

            currentGroup = SettingsGroup.Looks;
            AddMyHeadRow(false);
            BuildInterfaceSection();

            currentGroup = SettingsGroup.Protection;
            BuildLobbyGuardSection();
            BuildLateJoinPlusSection();

            currentGroup = SettingsGroup.Alerts;
            // Both player kinds land in the non-moderator branches of the notifications and
            // history builders.
            PanelKind playerKind = calls ? PanelKind.PlayerCalls : PanelKind.PlayerSettings;
            BuildNotificationsSection(playerKind);
            BuildHistorySection(playerKind);
            FinishGroups();
            initializing = false;
        }

        /// <summary>
        /// The language row kept on every panel build: picking another language
        /// rebuilds the menu so every row label is read anew.
        /// </summary>
        private void AddLanguageSelector()
        {
            // Captured by the factory below. It stays null if the factory never runs, and then
            // Track skips it.
            KitButton languageRow = null;
            page.AddElementToScrollView(sv =>
            {
                // The label is filled after creation, because it mixes a fixed caption with the
                // native name of the current language in a rich-text color.
                languageRow = MenuKit.CreateREPOButton("", () =>
                {
                    LanguagePickerPage.Open(ModConfig.UiLanguage.Value,
                        picked =>
                        {
                            // Picking the language already in use returns early, so the menu is
                            // not rebuilt for nothing.
                            if (picked == ModConfig.UiLanguage.Value) return;
                            ModConfig.UiLanguage.Value = picked;
                            ModPanel.Rebuild(3, false);
                        });
                }, sv);
                languageRow.labelTMP.richText = true;
                languageRow.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(languageRow, new Vector2(page.contentWidth, 24f));
                languageRow.labelTMP.text = Loc.T("Language")
                    + "  <color=#e6eaee>" + LocTable.NativeName(ModConfig.UiLanguage.Value) + "</color>";
                return languageRow.rectTransform;
            }, padBottom: 2f);
            Track(languageRow);
        }

        /// <summary>
        /// For example, HeadingText("Lobby", "Room-wide") gives the title at 115% size, two spaces,
        /// then the badge at 75% in grey. With no badge, only the title is returned.
        /// </summary>
        private static string HeadingText(string title, string badge = null)
        {
            return badge == null ? "<size=115%>" + title + "</size>"
                : "<size=115%>" + title + "</size>  <size=75%><color=#8a94a0>" + badge + "</color></size>";
        }

        private static string ValueCaption(string name, string value)
        {
            return name + "  <color=#e6eaee>" + value + "</color>";
        }

        /// <summary>
        /// A read-only caption-and-value row.
        /// </summary>
        private void AddValue(string name, string value)
        {
            AddLabel("<color=#8a94a0>" + name + "</color>  <color=#e6eaee>" + value + "</color>");
        }

        /// <summary>
        /// A read-only color row: caption and hex, tinted in a legible version of the color.
        /// </summary>
        private void AddColorValue(string name, Color color)
        {
            // The printed hex is the stored color, but the text is tinted with
            // NameColors.Legible's version of it, so a very dark pick stays readable while its
            // real value is still shown.
            string hex = NameColors.ToHex(color);
            string shown = NameColors.ToHex(NameColors.Legible(color));
            AddLabel("<color=#8a94a0>" + name + "</color>  <color=#" + shown + ">#" + hex + "</color>");
        }

        private static string OnOff(bool on)
        {
            return on ? Loc.T("On") : Loc.T("Off");
        }

        /// <summary>
        /// Under the host's lock, a line naming who set the lobby's rules.
        /// </summary>
        private void AddLockedLine()
        {
            // Adds nothing unless the host's lock stands.
            if (!LobbyRules.Locked) return;
            AddLabel(Loc.T("Set by {0} for this lobby",
                MenuUiHelpers.SanitizePlayerName(LobbyRules.LockedBy)));
        }

        /// <summary>
        /// One lobby rule: a switch the host writes, or its value where the host's lock stands.
        /// </summary>
        private void AddRuleToggle(string text, bool value, Action<bool> write)
        {
            // Locked gives only the value. Unlocked, the callback checks the lock again at click
            // time, so a lock that takes effect after the row was built still stops the write.
            if (LobbyRules.Locked) { AddValue(text, OnOff(value)); return; }
            AddToggle(text, value, v =>
            {
                if (!initializing && !LobbyRules.Locked) write(v);
            }, out _);
        }

        private void BuildNameColorsSection()
        {
            AddLabel(HeadingText(Loc.T("Name colors"), Loc.T("Room-wide")));
            // Under the lock, the colors come from LobbyScope.Copy when one exists, each falling
            // back to its default color when the copy's hex does not parse. With no copy, the live
            // NameColors values show.
            if (LobbyRules.Locked)
            {
                LobbyCopy copy = LobbyScope.Copy;
                AddColorValue(Loc.T("Host"), copy != null
                    ? CopyColor(copy.HostColor, NameColors.DefaultHostColor) : NameColors.HostColor);
                AddColorValue(Loc.T("Moderator"), copy != null
                    ? CopyColor(copy.ModeratorColor, NameColors.DefaultModeratorColor) : NameColors.ModeratorColor);
            }
            else
            {
                // Each row reads its color afresh when it labels itself, so a pick or reset shows
                // at once.
                AddColorRow(Loc.T("Host"), Loc.T("Host name color"), Loc.T("Color for the host's name."),
                    () => NameColors.HostColor, NameColors.SetHostColor, NameColors.DefaultHostColor);
                AddColorRow(Loc.T("Moderator"), Loc.T("Moderator name color"), Loc.T("Color for moderators' names."),
                    () => NameColors.ModeratorColor, NameColors.SetModeratorColor, NameColors.DefaultModeratorColor);
            }
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Changes name colors for everyone running the mod: the lobby list, the name above the head and the escape menu. Very dark colors are lightened. Set one player's color from the Members tab.") + "</color></size>");
        }

        /// <summary>
        /// After a pick or a reset, the value is written, broadcast with NameColorSync, then read
        /// back through read(). The label therefore shows what was stored rather than what was
        /// picked.
        /// </summary>
        private void AddColorRow(string caption, string pickerTitle, string description,
            Func<Color> read, Action<Color> write, Color defaultColor)
        {
            KitButton row = null;
            page.AddElementToScrollView(sv =>
            {
                row = MenuKit.CreateREPOButton("", () => ColorPickerPage.Open(
                    pickerTitle, description, read(),
                    picked =>
                    {
                        write(picked);
                        NameColorSync.Broadcast();
                        Relabel(row, caption, read());
                    },
                    Loc.T("Reset to default"), () =>
                    {
                        write(defaultColor);
                        NameColorSync.Broadcast();
                        Relabel(row, caption, read());
                    }, null), sv);
                row.labelTMP.richText = true;
                row.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(row, new Vector2(page.contentWidth, 24f));
                Relabel(row, caption, read());
                return row.rectTransform;
            }, padBottom: 2f);
            Track(row);
        }

        /// <summary>
        /// Null-safe, because it can run from a picker callback after the row was built or without
        /// it.
        /// </summary>
        private static void Relabel(KitButton row, string caption, Color color)
        {
            if (row == null) return;
            string hex = NameColors.ToHex(color);
            string shown = NameColors.ToHex(NameColors.Legible(color));
            row.labelTMP.text = caption + "  <color=#" + shown + ">#" + hex + "</color>";
        }

        /// <summary>
        /// The color the host's lobby name shows in on the server list for players
        /// running the mod, or its value under the host's lock.
        /// </summary>
        private void AddLobbyNameColorRow()
        {
            // Under the lock, both lines are built once as plain labels and never refreshed.
            if (LobbyRules.Locked)
            {
                (string hex, string legible) = LobbyNameColorHexes();
                AddLabel("<color=#8a94a0>" + Loc.T("Lobby name color") + "</color>  <color=#" + legible + ">#" + hex + "</color>");
                // A note appears only when lifting for the dark list changed the color, and it
                // gives the shade the list uses.
                if (legible != hex)
                    AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Too dark for the list - shown as #{0}", legible) + "</color></size>");
                return;
            }

            // Refresh and PickColor capture these locals. They stay null until the factories below
            // run, so Refresh checks each one.
            KitButton row = null;
            KitLabel tooDark = null;
            KitScrollRow tooDarkElem = null;

            // Relabels the row and shows or hides the too-dark note. When hidden, the note's text
            // is empty and its row padding goes to -4 above and 0 below, closing the gap; when
            // shown, the padding is 0 above and 6 below.
            void Refresh()
            {
                (string hex, string legible) = LobbyNameColorHexes();
                if (row != null)
                    row.labelTMP.text = Loc.T("Lobby name color") + "  <color=#" + legible + ">#" + hex + "</color>";
                if (tooDark == null) return;
                bool show = legible != hex;
                string text = show ? "<size=75%><color=#6f7d88>" + Loc.T("Too dark for the list - shown as #{0}", legible) + "</color></size>" : "";
                tooDark.labelTMP.text = text;
                MenuUiHelpers.SizeWrappedLabel(tooDark, text, page.contentWidth);
                if (tooDarkElem == null) return;
                tooDarkElem.topPadding = show ? 0f : -4f;
                tooDarkElem.bottomPadding = show ? 6f : 0f;
            }

            void PickColor()
            {
                // Ignored during the build, and ignored when the lobby's rules are locked.
                if (initializing || LobbyRules.Locked) return;
                // The picker opens on the saved color, or on the moderator role color when the
                // saved hex does not parse.
                Color start = NameColors.TryParseHex(LobbyAdvertHost.ConfiguredColorHex(), out Color saved) ? saved : ModStyle.RoleModerator;
                ColorPickerPage.Open(Loc.T("Lobby name color"),
                    Loc.T("The color players running the mod see your lobby's name in on the server list. Very dark colors are lightened there so the name stays readable."),
                    start,
                    picked =>
                    {
                        // Two guards: the picker could have been open over a sync
                        // that arrived since PickColor's own check.
                        if (!LobbyRules.Locked) ModConfig.ServerListNameColor.Value = NameColors.ToHex(picked);
                        Refresh();
                    },
                    Loc.T("Reset to default"), () =>
                    {
                        // Reset stores the built-in default hex, under the same lock check as a
                        // pick.
                        if (!LobbyRules.Locked) ModConfig.ServerListNameColor.Value = "66b2ff";
                        Refresh();
                    }, null);
            }

            // The row is created with an empty label; Refresh fills it in once the note row below
            // exists.
            page.AddElementToScrollView(sv =>
            {
                row = MenuKit.CreateREPOButton("", PickColor, sv);
                row.labelTMP.richText = true;
                row.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(row, new Vector2(page.contentWidth, 24f));
                return row.rectTransform;
            }, padBottom: 2f);
            Track(row);

            page.AddElementToScrollView(sv =>
            {
                tooDark = MenuKit.CreateREPOLabel("", sv);
                tooDark.labelTMP.richText = true;
                tooDark.labelTMP.fontSize = 14f;
                return tooDark.rectTransform;
            }, padBottom: 6f);
            tooDarkElem = Track(tooDark);
            // Runs after both rows exist, so the first label and note state are set in one pass.
            Refresh();
        }

        /// <summary>
        /// Returns the stored hex and the hex the list actually shows after LiftForDarkRow. When
        /// the stored text does not parse, both are the stored text, so no too-dark note appears.
        /// </summary>
        private static (string stored, string legible) LobbyNameColorHexes()
        {
            string stored = LobbyAdvertHost.ConfiguredColorHex();
            string legible = LobbyAdvertCore.TryParseColorHex(stored, out int argb)
                ? LobbyAdvertCore.ToColorHex(LobbyAdvertCore.LiftForDarkRow(argb))
                : stored;
            return (stored, legible);
        }

        /// <summary>
        /// A missing or malformed hex in the lobby copy falls back to the given default color.
        /// </summary>
        private static Color CopyColor(string hex, Color fallback)
        {
            return NameColors.TryParseHex(hex, out Color parsed) ? parsed : fallback;
        }

        /// <summary>
        /// The lobby list's head choices for the host and for moderators, or their
        /// values under the host's lock.
        /// </summary>
        private void BuildLobbyHeadsSection()
        {
            AddLabel(HeadingText(Loc.T("Lobby heads"), Loc.T("Room-wide")));
            // As with name colors, the locked values come from the lobby copy when there is one,
            // or from the live HeadStyles otherwise.
            if (LobbyRules.Locked)
            {
                LobbyCopy copy = LobbyScope.Copy;
                AddValue(Loc.T("Host"), HeadPickerPage.DisplayName(
                    copy != null ? copy.HostHead : HeadStyles.HostHead));
                AddValue(Loc.T("Moderator"), HeadPickerPage.DisplayName(
                    copy != null ? copy.ModeratorHead : HeadStyles.ModeratorHead));
            }
            else
            {
                AddHeadRow(Loc.T("Host"), Loc.T("Host lobby head"),
                    Loc.T("Head for the host in the lobby list."),
                    () => HeadStyles.HostHead, HeadStyles.SetHostHead);
                AddHeadRow(Loc.T("Moderator"), Loc.T("Moderator lobby head"),
                    Loc.T("Head for moderators in the lobby list."),
                    () => HeadStyles.ModeratorHead, HeadStyles.SetModeratorHead);
            }
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Applies for everyone running the mod: the lobby player list and the list of dead players while spectating. Set a head for one player from the Members tab.") + "</color></size>");
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Moderators can pick their own head on their Settings tab, and it replaces the moderator head above for them. A head you set for one of them on the Members tab still wins over their pick.") + "</color></size>");
            // Under the lock this shows as On or Off.
            AddRuleToggle(Loc.T("Players may build their own heads"),
                LobbyRules.PlayersBuildHeads, v => ModConfig.PlayersBuildHeads.Value = v);
        }

        /// <summary>
        /// Works like AddColorRow, but for head ids, broadcast through HeadStyleSync and labelled
        /// with the head's display name.
        /// </summary>
        private void AddHeadRow(string caption, string pickerTitle, string description,
            Func<string> read, Action<string> write)
        {
            KitButton row = null;
            page.AddElementToScrollView(sv =>
            {
                row = MenuKit.CreateREPOButton("", () => HeadPickerPage.Open(
                    pickerTitle, description, read(),
                    picked =>
                    {
                        write(picked);
                        HeadStyleSync.Broadcast();
                        RelabelHead(row, caption, read());
                    }), sv);
                row.labelTMP.richText = true;
                row.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(row, new Vector2(page.contentWidth, 24f));
                RelabelHead(row, caption, read());
                return row.rectTransform;
            }, padBottom: 2f);
            Track(row);
        }

        private static void RelabelHead(KitButton row, string caption, string id)
        {
            if (row == null) return;
            row.labelTMP.text = caption + "  <color=#e6eaee>" + HeadPickerPage.DisplayName(id) + "</color>";
        }

        /// <summary>
        /// The moderator's own lobby head on Settings, shown instead of the shared
        /// moderator head. A head the host sets for the moderator wins over it.
        /// </summary>
        private void AddOwnHeadRow()
        {
            KitButton row = null;

            void Refresh()
            {
                if (row == null) return;
                // OwnHeadPick returns an empty string when nothing is saved or the saved value
                // does not parse, and the empty string reads as Host's choice.
                string id = OwnHeadPick();
                string shown = id.Length == 0 ? Loc.T("Host's choice") : HeadPickerPage.DisplayName(id);
                row.labelTMP.text = Loc.T("Your head") + "  <color=#e6eaee>" + shown + "</color>";
            }

            page.AddElementToScrollView(sv =>
            {
                row = MenuKit.CreateREPOButton("", () =>
                {
                    // Clicks during the build are ignored.
                    if (initializing) return;
                    string current = OwnHeadPick();
                    // Only a saved pick gets the Use the host's choice option. Choosing it saves
                    // an empty string, which reads back as no pick.
                    bool pinned = current.Length > 0;
                    string text = Loc.T("Your head in the lobby list while you are a moderator. Saved on this computer and used in every lobby you moderate; a head the host sets for you wins over it.");
                    // The extra sentence about built heads is added only when the saved avatar is
                    // not the stock one.
                    if (!AvatarSlotsCore.ParseConfig(ModConfig.MyAvatar.Value).IsStock)
                        text += " " + Loc.T("A head you build on the My head page is shown instead wherever the host shows built heads.");
                    HeadPickerPage.Open(Loc.T("Your lobby head"), text, current,
                        picked => { ModConfig.MyModeratorHead.Value = picked; Refresh(); },
                        pinned ? Loc.T("Use the host's choice") : null,
                        pinned
                            ? new Action(() => { ModConfig.MyModeratorHead.Value = ""; Refresh(); })
                            : null, null);
                }, sv);
                row.labelTMP.richText = true;
                row.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(row, new Vector2(page.contentWidth, 24f));
                Refresh();
                return row.rectTransform;
            }, padBottom: 2f);
            Track(row);

            // A head the host set for this player is named only when the host advertises heads.
            string hostPick = HeadStyles.Advertised ? HeadStyles.GetOverride(ModerationActions.LocalSteamId) : null;
            if (hostPick != null)
                AddLabel("<size=75%><color=#6f7d88>"
                    + Loc.T("The host set a head for you, and it is shown instead: {0}", HeadPickerPage.DisplayName(hostPick))
                    + "</color></size>");
            // Warns when the host's capabilities do not include applying an own head.
            if (!HostCapabilities.OwnHead)
                AddLabel("<size=75%><color=#6f7d88>"
                    + Loc.T("This host's version of the mod can't apply it yet.")
                    + "</color></size>");
        }

        /// <summary>
        /// The moderator's own name color on Settings, used instead of the shared
        /// moderator color. A color the host pins for the moderator wins over it.
        /// </summary>
        private void AddOwnColorRow()
        {
            KitButton row = null;
            KitLabel lookAlike = null;
            KitScrollRow lookAlikeElem = null;

            void Refresh()
            {
                // OwnColorHex normalises the saved text. Null means no pick, and the row then
                // reads Host's choice.
                string saved = OwnColorHex();
                Color c = default(Color);
                bool parsed = saved != null && NameColors.TryParseHex(saved, out c);
                if (row != null)
                {
                    string shown = parsed
                        ? "<color=#" + NameColors.ToHex(NameColors.Legible(c)) + ">#" + saved + "</color>"
                        : "<color=#e6eaee>" + Loc.T("Host's choice") + "</color>";
                    row.labelTMP.text = Loc.T("Your name color") + "  " + shown;
                }

                // The look-alike note needs a parsed pick, advertised host colors and a pick that
                // NameColors.IsOwnLookAlike flags. It is hidden the same way as the too-dark note,
                // with negative top padding and an empty text.
                bool lookAlikePick = parsed && NameColors.Advertised && NameColors.IsOwnLookAlike(c);
                if (lookAlike == null) return;
                string text = lookAlikePick
                    ? "<size=75%><color=#6f7d88>" + Loc.T("Too close to the host's color, so the moderator color is shown.") + "</color></size>"
                    : "";
                lookAlike.labelTMP.text = text;
                MenuUiHelpers.SizeWrappedLabel(lookAlike, text, page.contentWidth);
                if (lookAlikeElem == null) return;
                lookAlikeElem.topPadding = lookAlikePick ? 0f : -4f;
                lookAlikeElem.bottomPadding = lookAlikePick ? 6f : 0f;
            }

            page.AddElementToScrollView(sv =>
            {
                row = MenuKit.CreateREPOButton("", () =>
                {
                    // Clicks during the build are ignored. The picker opens on the saved color
                    // when it parses.
                    if (initializing) return;
                    string saved = OwnColorHex();
                    Color start = saved != null && NameColors.TryParseHex(saved, out Color c)
                        ? c : NameColors.ModeratorColor;   // no pick saved: the moderator shade shows as the starting point
                    ColorPickerPage.Open(Loc.T("Your name color"),
                        Loc.T("Your name's color while you are a moderator. Saved on this computer and used in every lobby you moderate; a color the host sets for you wins over it."),
                        start,
                        picked => { ModConfig.MyModeratorColor.Value = NameColors.ToHex(picked); Refresh(); },
                        saved != null ? Loc.T("Use the host's choice") : null,
                        saved != null
                            ? new Action(() => { ModConfig.MyModeratorColor.Value = ""; Refresh(); })
                            : null, null);
                }, sv);
                row.labelTMP.richText = true;
                row.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(row, new Vector2(page.contentWidth, 24f));
                return row.rectTransform;
            }, padBottom: 2f);
            Track(row);

            // Built once and refreshed in place, or every refresh would stack
            // a fresh copy of the line under the row.
            page.AddElementToScrollView(sv =>
            {
                lookAlike = MenuKit.CreateREPOLabel("", sv);
                lookAlike.labelTMP.richText = true;
                lookAlike.labelTMP.fontSize = 14f;
                return lookAlike.rectTransform;
            }, padBottom: 6f);
            lookAlikeElem = Track(lookAlike);
            Refresh();

            // A color the host pinned for this moderator is noted only when the host advertises
            // colors.
            if (NameColors.Advertised && NameColors.GetOverride(ModerationActions.LocalSteamId).HasValue)
                AddLabel("<size=75%><color=#6f7d88>"
                    + Loc.T("The host set a color for you, and it is shown instead.")
                    + "</color></size>");
            // Warns when the host's capabilities do not include applying an own color.
            if (!HostCapabilities.OwnColor)
                AddLabel("<size=75%><color=#6f7d88>"
                    + Loc.T("This host's version of the mod can't apply it yet.")
                    + "</color></size>");
        }

        /// <summary>
        /// True when HeadStylesCore holds a signature head for the local Steam ID.
        /// </summary>
        private static bool HasSignatureHead => HeadStylesCore.SignatureFor(ModerationActions.LocalSteamId) != null;

        /// <summary>
        /// The My head row, which opens the page where the player builds their head.
        /// </summary>
        private void AddMyHeadRow(bool hostChoiceNamedBelow = false)
        {
            KitButton made = null;
            page.AddElementToScrollView(sv =>
            {
                KitButton view = MenuKit.CreateREPOButton(Loc.T("My head"), () =>
                {
                    // The head builder page opens only after the build.
                    if (!initializing) MyHeadPage.Open();
                }, sv);
                view.labelTMP.richText = true;
                view.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(view, new Vector2(page.contentWidth, 24f));
                // A render of the saved pick beside the caption.
                view.gameObject.AddComponent<MyHeadThumb>().row = view.rectTransform;
                made = view;
                return view.rectTransform;
            }, padBottom: 2f);
            Track(made);
            // A signature head replaces all the notes below with MyHeadPage's signature line.
            if (HasSignatureHead)
            {
                AddLabel(MyHeadPage.SignatureLine);
                return;
            }
            // Only a non-host build warns that the host does not show built heads.
            if (!HostBuild && !HostCapabilities.Avatar)
                AddLabel("<size=75%><color=#6f7d88>"
                    + Loc.T("This host does not show built heads")
                    + "</color></size>");
            // The host-chose note needs no row lower down naming it, the host's build or
            // advertised heads, and an override for the local player. On the main menu it is
            // worded for the player's own future lobbies.
            if (!hostChoiceNamedBelow && (HostBuild || HeadStyles.Advertised)
                && HeadStyles.GetOverride(ModerationActions.LocalSteamId) != null)
                AddLabel("<size=75%><color=#6f7d88>"
                    + (MainMenuBuild
                        ? Loc.T("In your lobbies, the head you set for yourself is shown")
                        : Loc.T("The host chose your head here"))
                    + "</color></size>");
        }

        /// <summary>
        /// Local display preferences. Each switch writes its entry at once, and Animate lobby heads
        /// sits under Show lobby heads and hides with it.
        /// </summary>
        private void BuildInterfaceSection()
        {
            AddLabel("<size=115%>" + Loc.T("Interface") + "</size>");
            AddToggle(Loc.T("Head markers"), ModConfig.ShowHeadMarkers.Value, v => { if (!initializing) ModConfig.ShowHeadMarkers.Value = v; }, out _);
            AddToggle(Loc.T("Show name colors"), ModConfig.ShowModeratorNameColor.Value, v => { if (!initializing) ModConfig.ShowModeratorNameColor.Value = v; }, out _);
            // ParentSwitch is used rather than a plain write, so turning this on or off also
            // reveals or hides the animate row.
            KitToggle lobbyHeadSwitch = AddToggle(Loc.T("Show lobby heads"),
                ModConfig.ShowLobbyHeads.Value, ParentSwitch(ModConfig.ShowLobbyHeads), out _);
            HiddenWhileOff(lobbyHeadSwitch, () =>
            {
                AddToggle(Loc.T("Animate lobby heads"), ModConfig.AnimateLobbyHeads.Value, v => { if (!initializing) ModConfig.AnimateLobbyHeads.Value = v; }, out _);
            });
            AddToggle(Loc.T("Heads in the escape menu"), ModConfig.ShowEscMenuHeads.Value, v => { if (!initializing) ModConfig.ShowEscMenuHeads.Value = v; }, out _);
            AddToggle(Loc.T("Mod sounds"), ModConfig.ModSounds.Value, v => { if (!initializing) ModConfig.ModSounds.Value = v; }, out _);
            AddToggle(Loc.T("Highlight mod lobbies"), ModConfig.ServerListHighlight.Value, v => { if (!initializing) ModConfig.ServerListHighlight.Value = v; }, out _);
            AddWinterLookCycle();
            AddLabel("<size=75%><color=#6f7d88>"
                + Loc.T("Light snowfall and a snowflake by the title on this mod's menus. In season: 15 December to 7 January.")
                + "</color></size>");
        }

        /// <summary>
        /// Each click steps WinterLook to WinterSeason.Next and relabels from the stored value.
        /// Clicks during the build, or before the row exists, do nothing.
        /// </summary>
        private void AddWinterLookCycle()
        {
            KitButton row = null;
            page.AddElementToScrollView(sv =>
            {
                row = MenuKit.CreateREPOButton(WinterLookCaption(), () =>
                {
                    if (initializing || row == null) return;
                    ModConfig.WinterLook.Value = WinterSeason.Next(ModConfig.WinterLook.Value);
                    row.labelTMP.text = WinterLookCaption();
                }, sv);
                row.labelTMP.richText = true;
                row.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(row, new Vector2(page.contentWidth, 24f));
                return row.rectTransform;
            }, padBottom: 2f);
            Track(row);
        }

        /// <summary>
        /// Any value other than Always or Off reads as In season.
        /// </summary>
        private static string WinterLookName(WinterLook look)
        {
            switch (look)
            {
                case WinterLook.Always: return Loc.T("Always");
                case WinterLook.Off: return Loc.T("Off");
                default: return Loc.T("In season");
            }
        }

        /// <summary>
        /// The corner cycle hides while the HUD switch is off. The call key rows do not depend on
        /// it.
        /// </summary>
        private void BuildDuringCallSection()
        {
            AddLabel("<size=115%>" + Loc.T("During a call") + "</size>");
            KitToggle hudSwitch = AddToggle(Loc.T("Private channel HUD"),
                ModConfig.ShowPrivateChannelHud.Value, ParentSwitch(ModConfig.ShowPrivateChannelHud), out _);
            HiddenWhileOff(hudSwitch, () => AddCornerCycle());
            AddCallKeyRows();
        }

        /// <summary>
        /// The mod log controls appear only for the Host and Moderator kinds; Build passes Host for
        /// the main-menu build too. Player kinds get just the History heading and the Remember
        /// switch.
        /// </summary>
        private void BuildHistorySection(PanelKind kind)
        {
            bool modBuild = kind == PanelKind.Host || kind == PanelKind.Moderator;
            AddLabel("<size=115%>" + (modBuild ? Loc.T("Mod log") : Loc.T("History")) + "</size>");
            if (modBuild)
            {
                KitToggle persistSwitch = AddToggle(Loc.T("Keep the mod log across sessions"),
                    ModConfig.PersistHistory.Value, ParentSwitch(ModConfig.PersistHistory), out _);
                HiddenWhileOff(persistSwitch, () =>
                {
                    AddSlider(Loc.T("Past events to load"), "", HistoryCountMin, HistoryCountMax,
                        ModConfig.PersistedHistoryCount.Value, "", OnHistoryCountChanged, HistoryCountStep);
                    AddLabel("<size=75%><color=#6f7d88>" + Loc.T("How many past events the Mod log tab shows.") + "</color></size>");
                });
                // Only the host can clear the log or record grief alerts. A moderator still sees
                // the persistence and forensic rows.
                if (kind == PanelKind.Host)
                {
                    // MakeDestructive is applied after the button is sized.
                    AddButton(Loc.T("Clear the mod log"), ConfirmClearHistory, MenuUiHelpers.MakeDestructive);
                    AddToggle(Loc.T("Record kill and lost-valuables alerts"), ModConfig.RecordGriefAlerts.Value,
                        v => { if (!initializing) ModConfig.RecordGriefAlerts.Value = v; }, out _);
                    AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Written as a guess, at most one line per player a minute, and shared with your moderators.") + "</color></size>");
                }
                AddToggle(Loc.T("Write forensic log"), ModConfig.WriteForensicLog.Value,
                    v => { if (!initializing) ModConfig.WriteForensicLog.Value = v; }, out _);
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("The forensic log is a plain-text trail on disk, kept when you clear the mod log. Turning it off stops new lines; the existing file is left alone.") + "</color></size>");
            }
            AddToggle(Loc.T("Remember who I play with"), ModConfig.RememberRecentPlayers.Value,
                v => { if (!initializing) ModConfig.RememberRecentPlayers.Value = v; }, out _);
        }

        /// <summary>
        /// Visibility is reapplied at once, and Tick ends any key capture on its next call while
        /// the tab is hidden.
        /// </summary>
        internal void SetTabVisible(bool visible)
        {
            tabVisible = visible;
            ApplyVisibility();
        }

        /// <summary>
        /// A row shows only when SettingsGroups.RowVisible accepts it for the tab state and the
        /// chosen group, and every switch above it is on. Null rows are skipped.
        /// </summary>
        private void ApplyVisibility()
        {
            foreach ((KitScrollRow elem, SettingsGroup group, KitToggle parent) in elems)
                if (elem != null)
                    elem.visibility = SettingsGroups.RowVisible(tabVisible, group, chosen) && ChainOn(parent);
        }

        /// <summary>
        /// True when every switch above a row, from the innermost out, is on.
        /// </summary>
        private bool ChainOn(KitToggle parent)
        {
            // Walks outward through parentOfSwitch; a switch built at top level maps to null,
            // which ends the walk with true. A switch missing from the map also yields null. For
            // example, the lost-valuables slider checks Warn about kills, then Show notifications,
            // then stops. Past 16 switches the walk gives up and answers true.
            for (int depth = 0; parent != null && depth < 16; depth++)
            {
                if (!parent.state) return false;
                parentOfSwitch.TryGetValue(parent, out parent);
            }
            return true;
        }

        /// <summary>
        /// A switch whose rows hide while it is off. Anything built inside the lambda
        /// belongs to the switch, nested switches included.
        /// </summary>
        private void HiddenWhileOff(KitToggle parent, Action build)
        {
            // The switch's own parent is recorded before entering. currentParent is restored in
            // finally, so an exception in build does not leave later rows attached to this switch.
            // A null switch adds no map entry, and rows built in it get no enclosing switch at
            // all.
            KitToggle saved = currentParent;
            if (parent != null)
                parentOfSwitch[parent] = saved;
            currentParent = parent;
            try { build(); }
            finally { currentParent = saved; }
        }

        /// <summary>
        /// A switch that writes its entry and reveals or hides the rows built under it.
        /// </summary>
        private Action<bool> ParentSwitch(ConfigEntry<bool> entry)
        {
            // Writes the entry and reruns visibility, so child rows show or hide at once. During
            // the build it does nothing.
            return v =>
            {
                if (initializing) return;
                entry.Value = v;
                ApplyDependents();
            };
        }

        /// <summary>
        /// Visibility is applied first, then the scroll view updates its elements to match.
        /// </summary>
        private void ApplyDependents()
        {
            ApplyVisibility();
            page.scrollView.UpdateElements();
        }

        /// <summary>
        /// The chip grid above the rows that picks which settings group shows.
        /// </summary>
        private void AddGroupChips()
        {
            page.AddElementToScrollView(sv =>
            {
                groupChips = ChipGrid.Create(sv, page.contentWidth, ChipColumns, ChipCellHeight, ChipFont, SettingsGroups.Order.Length, PickGroup);
                return groupChips.rectTransform;
            }, padBottom: 2f);
            // Tracked like any other row, so it takes part in ApplyVisibility.
            if (groupChips != null) Track(groupChips.rectTransform.GetComponent<KitScrollRow>());
        }

        /// <summary>
        /// Picks the group to show from the one remembered for this kind, or a default from
        /// SettingsGroups.DefaultFor, passing both to SettingsGroups.Choose together with the chips
        /// for the groups that have rows. The third DefaultFor argument is true for every kind
        /// except PlayerSettings.
        /// </summary>
        private void FinishGroups()
        {
            // With nothing remembered, remembered keeps its default value.
            rememberedByKind.TryGetValue(kind, out SettingsGroup remembered);
            bool modBuild = HostBuild || kind == PanelKind.Moderator;
            SettingsGroup fallback = SettingsGroups.DefaultFor(HostBuild, modBuild, kind != PanelKind.PlayerSettings);
            chosen = SettingsGroups.Choose(remembered, fallback, SettingsGroups.ChipsFor(RowGroups()));
            // Rows added after this point would carry no group.
            currentGroup = SettingsGroup.None;
            RefreshGroupChips();
            ApplyVisibility();
        }

        /// <summary>
        /// One entry per tracked row, duplicates kept. RefreshGroupChips only tests membership.
        /// </summary>
        private List<SettingsGroup> RowGroups()
        {
            var groups = new List<SettingsGroup>();
            foreach ((KitScrollRow _, SettingsGroup group, KitToggle _) in elems)
                groups.Add(group);
            return groups;
        }

        /// <summary>
        /// A chip is enabled when some tracked row carries its group, and selected when that group
        /// is chosen. Relayout runs once, after every chip is set.
        /// </summary>
        private void RefreshGroupChips()
        {
            if (groupChips == null) return;
            List<SettingsGroup> groups = RowGroups();
            for (int i = 0; i < SettingsGroups.Order.Length; i++)
            {
                SettingsGroup group = SettingsGroups.Order[i];
                groupChips.SetChip(i, GroupCaption(group), groups.Contains(group), group == chosen, null);
            }
            groupChips.Relayout();
        }

        /// <summary>
        /// Ignores clicks during the build and clicks on the group already chosen. Otherwise it
        /// remembers the group for this kind across rebuilds, updates the chips and rows, ends a
        /// key capture whose row is now hidden, and scrolls back to the top.
        /// </summary>
        private void PickGroup(int index)
        {
            if (initializing) return;
            SettingsGroup group = SettingsGroups.Order[index];
            if (group == chosen) return;
            chosen = group;
            rememberedByKind[kind] = group;
            RefreshGroupChips();
            ApplyVisibility();
            if (capture != null && !IsShown(capture.Button)) EndCapture(capture);
            page.scrollView.SetScrollPosition(0f);
        }

        /// <summary>
        /// A null element, or one without a KitScrollRow, counts as hidden.
        /// </summary>
        private static bool IsShown(KitElement element)
        {
            KitScrollRow row = element != null ? element.GetComponent<KitScrollRow>() : null;
            return row != null && row.visibility;
        }

        private static string GroupCaption(SettingsGroup group)
        {
            switch (group)
            {
                case SettingsGroup.Room: return Loc.T("Room");
                case SettingsGroup.Protection: return Loc.T("Protection");
                case SettingsGroup.Calls: return Loc.T("Calls");
                case SettingsGroup.Looks: return Loc.T("Looks");
                case SettingsGroup.Alerts: return Loc.T("Alerts");
                case SettingsGroup.General: return Loc.T("General");
                // Any group without a chip caption, such as None, gets an empty string.
                default: return "";
            }
        }

        /// <summary>
        /// Turning on restores LogOnly or Kick from the Log only switch, and turning off stores
        /// Off. Either way the child rows are shown or hidden. For example, with Log only on,
        /// switching Enabled on stores LogOnly.
        /// </summary>
        private void OnMasterToggled(bool on)
        {
            if (initializing) return;
            ModConfig.Mode.Value = !on ? FloodMode.Off
                : logOnlyToggle != null && logOnlyToggle.state ? FloodMode.LogOnly : FloodMode.Kick;
            ApplyDependents();
        }

        /// <summary>
        /// Changes the mode only while Enabled is on. With Enabled off, the mode stays Off and this
        /// switch's state is picked up when Enabled is turned back on.
        /// </summary>
        private void OnLogOnlyToggled(bool logOnly)
        {
            if (initializing) return;
            if (masterToggle == null || !masterToggle.state) return;
            ModConfig.Mode.Value = logOnly ? FloodMode.LogOnly : FloodMode.Kick;
        }

        private void OnRateChanged(int value)
        {
            if (initializing) return;
            ModConfig.RpcFloodPerSecond.Value = value;
        }

        private void OnKickRateChanged(int value)
        {
            if (initializing) return;
            ModConfig.AutoKickRpcPerSecond.Value = value;
        }

        /// <summary>
        /// Rounds up to whole kilobytes. For example, 1 byte gives 1, 1024 gives 1, 1025 gives 2,
        /// and 0 gives 0, which is under the slider's minimum.
        /// </summary>
        private static int SizeKbShown(int bytes)
        {
            return (bytes + BytesPerKb - 1) / BytesPerKb;
        }

        /// <summary>
        /// Stores whole kilobytes as bytes, so 64 becomes 65536. A stored value that was not a
        /// multiple of 1024 is replaced once the slider moves.
        /// </summary>
        private void OnSizeChanged(int kilobytes)
        {
            if (initializing) return;
            ModConfig.RpcMaxBytes.Value = kilobytes * BytesPerKb;
        }

        private void OnHistoryCountChanged(int value)
        {
            if (initializing) return;
            ModConfig.PersistedHistoryCount.Value = value;
        }

        /// <summary>
        /// Ignored during the build, and ignored under the lobby lock.
        /// </summary>
        private void OnCountdownSecondsChanged(int value)
        {
            if (initializing || LobbyRules.Locked) return;
            ModConfig.StartCountdownSeconds.Value = value;
        }

        /// <summary>
        /// On the host's build this shows the grant rule and a note that depends on whether the
        /// Admin Menu is installed locally. On a moderator's build it shows whether access was
        /// granted.
        /// </summary>
        private void BuildAdminMenuSection(bool hostBuild)
        {
            AddLabel(HeadingText(Loc.T("Admin Menu"), hostBuild ? Loc.T("Room-wide") : null));
            if (hostBuild)
            {
                AddRuleToggle(Loc.T("Grant to moderators"), LobbyRules.GrantAdminMenu,
                    v => ModConfig.GrantAdminMenu.Value = v);
                AddLabel(AdminMenuBridge.IsAvailable
                    ? "<size=75%><color=#6f7d88>" + Loc.T("Lets your moderators open the R.E.P.O. Admin Menu. They need it installed too - it is a local menu. Turning this off re-locks it for everyone immediately.") + "</color></size>"
                    : "<size=75%><color=#6f7d88>" + Loc.T("The R.E.P.O. Admin Menu is not installed on this device, so nothing is granted. Install it to use this.") + "</color></size>");
                return;
            }
            bool hostOffers = HostCapabilities.AdminMenu;
            // A grant counts only when the host offers the Admin Menu and the local moderator also
            // holds the AdminMenu cap.
            bool granted = hostOffers && ModerationActions.LocalMay(ModeratorCaps.AdminMenu);
            AddValue(Loc.T("Granted by host"), OnOff(granted));
            // Three cases: granted; offered but not granted to this moderator; or not offered by
            // the host at all.
            string note = granted
                ? Loc.T("You may open the R.E.P.O. Admin Menu in-game if you have it installed.")
                : hostOffers
                    ? Loc.T("The host has not given you the Admin Menu permission.")
                    : Loc.T("The host either does not run the R.E.P.O. Admin Menu or does not grant it.");
            AddLabel("<size=75%><color=#6f7d88>" + note + "</color></size>");
        }

        private void BuildPunishSection(bool hostBuild)
        {
            AddLabel(HeadingText(Loc.T("Punish"), hostBuild ? Loc.T("Room-wide") : Loc.T("Host's setting")));
            if (hostBuild)
            {
                // Under the lock the three values are read-only. Moderator wait reads Off only
                // when it is 0 or less and its range starts at 0.
                if (LobbyRules.Locked)
                {
                    AddValue(Loc.T("Knocked down for"), Loc.T("{0} s", LobbyRules.PunishTumbleSeconds));
                    AddValue(Loc.T("Knock strength"), Loc.T("{0}%", LobbyRules.PunishStrengthPercent));
                    AddValue(Loc.T("Moderator wait"), LobbyRules.PunishModeratorWaitSeconds <= 0 && PunishWaitMin == 0
                        ? Loc.T("Off") : Loc.T("{0} s", LobbyRules.PunishModeratorWaitSeconds));
                }
                else
                {
                    AddSlider(Loc.T("Knocked down for"), "", PunishTumbleMin, PunishTumbleMax,
                        LobbyRules.PunishTumbleSeconds, Loc.T("{0} s"), OnPunishTumbleChanged);
                    AddSlider(Loc.T("Knock strength"), "", PunishStrengthMin, PunishStrengthMax,
                        LobbyRules.PunishStrengthPercent, Loc.T("{0}%"), OnPunishStrengthChanged, PunishStrengthStep);
                    AddSlider(Loc.T("Moderator wait"), "", PunishWaitMin, PunishWaitMax,
                        LobbyRules.PunishModeratorWaitSeconds, Loc.T("{0} s"), OnPunishWaitChanged, PunishWaitStep,
                        PunishWaitMin == 0 ? Loc.T("Off") : null);
                }
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Key 5 while spectating knocks the player you watch into a tumble, like a hit, and takes no health. Moderators need the Punish permission and wait this long between hits; you never wait.") + "</color></size>");
                return;
            }
            // A moderator's summary comes from HostCapabilities. A wait of 0 or less reads as no
            // wait between hits.
            string text = !HostCapabilities.Punish
                ? Loc.T("The host does not take Punish.")
                : HostCapabilities.PunishWaitSeconds > 0
                    ? Loc.T("Host's Punish: knocked down for {0} s at {1}% strength, {2} s between your hits.",
                        HostCapabilities.PunishTumbleSeconds, HostCapabilities.PunishStrengthPercent, HostCapabilities.PunishWaitSeconds)
                    : Loc.T("Host's Punish: knocked down for {0} s at {1}% strength, no wait between hits.",
                        HostCapabilities.PunishTumbleSeconds, HostCapabilities.PunishStrengthPercent);
            AddLabel("<size=75%><color=#6f7d88>" + text + "</color></size>");
        }

        /// <summary>
        /// The three punish handlers share the same guard: ignored during the build and under the
        /// lobby lock.
        /// </summary>
        private void OnPunishStrengthChanged(int value)
        {
            if (initializing || LobbyRules.Locked) return;
            ModConfig.PunishStrengthPercent.Value = value;
        }

        private void OnPunishTumbleChanged(int value)
        {
            if (initializing || LobbyRules.Locked) return;
            ModConfig.PunishTumbleSeconds.Value = value;
        }

        private void OnPunishWaitChanged(int value)
        {
            if (initializing || LobbyRules.Locked) return;
            ModConfig.PunishModeratorWaitSeconds.Value = value;
        }

        /// <summary>
        /// The badge depends on the kind: Host's setting for a moderator, Room-wide for the host,
        /// and none for a player.
        /// </summary>
        private void BuildVoice1on1Section(PanelKind kind)
        {
            string badge;
            switch (kind)
            {
                case PanelKind.Moderator: badge = Loc.T("Host's setting"); break;
                case PanelKind.Host: badge = Loc.T("Room-wide"); break;
                default: badge = null; break;
            }
            AddLabel(HeadingText(Loc.T("1-on-1 calls"), badge));
            if (kind == PanelKind.Host)
            {
                AddRuleToggle(Loc.T("Players may call the team"), LobbyRules.Voice1on1PlayersMayCall,
                    v => ModConfig.Voice1on1PlayersMayCall.Value = v);
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Players running the mod may call you or a moderator. Off stops new calls from players; a call already running goes on, and you and your moderators can still call any player.") + "</color></size>");
                // Under the lock the limits show as values. A length of 0 or less reads No limit,
                // and a wait of 0 or less reads Off, but only when the declared range starts at 0.
                if (LobbyRules.Locked)
                {
                    int maxMinutes = LobbyRules.Voice1on1MaxMinutes;
                    int waitMinutes = LobbyRules.Voice1on1CooldownMinutes;
                    AddValue(Loc.T("Max call length"), maxMinutes <= 0 && CallMinutesMin == 0
                        ? Loc.T("No limit") : Loc.T("{0} min", maxMinutes));
                    AddValue(Loc.T("Wait between calls"), waitMinutes <= 0 && WaitMinutesMin == 0
                        ? Loc.T("Off") : Loc.T("{0} min", waitMinutes));
                }
                else
                {
                    AddSlider(Loc.T("Max call length"), "", CallMinutesMin, CallMinutesMax,
                        LobbyRules.Voice1on1MaxMinutes, Loc.T("{0} min"), OnCallMaxMinutesChanged, 1,
                        CallMinutesMin == 0 ? Loc.T("No limit") : null);
                    AddSlider(Loc.T("Wait between calls"), "", WaitMinutesMin, WaitMinutesMax,
                        LobbyRules.Voice1on1CooldownMinutes, Loc.T("{0} min"), OnCallWaitMinutesChanged, 1,
                        WaitMinutesMin == 0 ? Loc.T("Off") : null);
                }
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Applies to calls moderators and players start; your own calls are never limited.") + "</color></size>");
                return;
            }
            // The Players may call value shows only when the host supports player calls.
            if (HostCapabilities.PlayerCalls)
                AddValue(Loc.T("Players may call the team"), OnOff(HostCapabilities.PlayersMayCall));
            // HostLimitText returns null when there are no limits, and then the fallback text is
            // used.
            string limits = HostLimitText() ?? Loc.T("The host set no limits.");
            AddLabel("<size=75%><color=#6f7d88>" + limits + "</color></size>");
            // Only the PlayerCalls kind gets the three rows from ExtrasPanelController, each
            // tracked under the Calls group.
            if (kind == PanelKind.PlayerCalls)
            {
                (KitScrollRow first, KitScrollRow second, KitScrollRow third) = ExtrasPanelController.AddLevelRows(page);
                Track(first);
                Track(second);
                Track(third);
            }
        }

        /// <summary>
        /// Returns null when both limits are 0 or less, so callers supply their own no-limits text.
        /// For example, 10 and 0 gives "calls up to 10 min", and 10 and 5 gives both parts.
        /// </summary>
        internal static string HostLimitText()
        {
            int maxMinutes = HostCapabilities.Voice1on1MaxMinutes;
            int waitMinutes = HostCapabilities.Voice1on1CooldownMinutes;
            if (maxMinutes > 0 && waitMinutes > 0)
                return Loc.T("Host limit: calls up to {0} min, {1} min between calls", maxMinutes, waitMinutes);
            if (maxMinutes > 0)
                return Loc.T("Host limit: calls up to {0} min", maxMinutes);
            if (waitMinutes > 0)
                return Loc.T("Host limit: {0} min between calls", waitMinutes);
            return null;
        }

        /// <summary>
        /// Both call-limit handlers are ignored during the build and under the lobby lock.
        /// </summary>
        private void OnCallMaxMinutesChanged(int value)
        {
            if (initializing || LobbyRules.Locked) return;
            ModConfig.Voice1on1MaxMinutes.Value = value;
        }

        private void OnCallWaitMinutesChanged(int value)
        {
            if (initializing || LobbyRules.Locked) return;
            ModConfig.Voice1on1CooldownMinutes.Value = value;
        }

        private void BuildLobbyConfirmRow()
        {
            AddToggle(Loc.T("Confirm back to lobby"), ModConfig.ConfirmBackToLobby.Value, v => { if (!initializing) ModConfig.ConfirmBackToLobby.Value = v; }, out _);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Asks before sending everyone back to the lobby. Only your own clicks.") + "</color></size>");
        }

        /// <summary>
        /// Notifications: the master switch, the moderation alerts on the host's and a
        /// moderator's build, and how long a notification stays on screen.
        /// </summary>
        private void BuildNotificationsSection(PanelKind kind)
        {
            AddLabel("<size=115%>" + Loc.T("Notifications") + "</size>");
            KitToggle notifySwitch = AddToggle(Loc.T("Show notifications"),
                ModConfig.ShowNotifications.Value, ParentSwitch(ModConfig.ShowNotifications), out _);
            bool modBuild = kind == PanelKind.Host || kind == PanelKind.Moderator;
            if (modBuild)
            {
                HiddenWhileOff(notifySwitch, () =>
                {
                    AddToggle(Loc.T("Warn when a removed player returns"),
                        ModConfig.ShowReturnAlerts.Value, v => { if (!initializing) ModConfig.ShowReturnAlerts.Value = v; }, out _);
                    string returnNote = MainMenuBuild
                        ? Loc.T("Counts the kicks and bans recorded in your own lobbies. Earlier sessions count only while Keep the mod log across sessions is on.")
                        : Loc.T("Counts the kicks and bans recorded in this host's lobbies. Earlier sessions count only while Keep the mod log across sessions is on.");
                    AddLabel("<size=75%><color=#6f7d88>" + returnNote + "</color></size>");
                    KitToggle griefSwitch = AddToggle(Loc.T("Warn about player kills and lost valuables"),
                        ModConfig.ShowGriefAlerts.Value, ParentSwitch(ModConfig.ShowGriefAlerts), out _);
                    HiddenWhileOff(griefSwitch, () =>
                    {
                        AddSlider(Loc.T("Lost valuables alert"), "", GriefThousandsMin, GriefThousandsMax,
                            ModConfig.GriefAlertValue.Value / 1000,
                            Loc.T("${0},000 in a minute"), OnGriefValueChanged);
                    });
                    AddLabel("<size=75%><color=#6f7d88>" + Loc.T("A kill is a best guess from what your game saw. Nothing is counted in the arena. Shown to you only.") + "</color></size>");
                });
            }
            // Time on screen sits outside the switch, so it stays visible while notifications are
            // off.
            AddSlider(Loc.T("Time on screen"), "", NotifySecondsMin, NotifySecondsMax,
                ModConfig.NotificationSeconds.Value, Loc.T("{0} s"), OnNotifySecondsChanged);
            string source = modBuild
                ? Loc.T("Moderation events, note reminders and your own role changes, shown to you only.")
                : Loc.T("Your own role changes, shown to you only.");
            AddLabel("<size=75%><color=#6f7d88>" + source + "</color></size>");
        }

        /// <summary>
        /// The 1-on-1 accept, decline and hang up key rows.
        /// </summary>
        private void AddCallKeyRows()
        {
            // Set before the rows are built, so KeyRowShown treats the call keys as taken for the
            // rest of this panel's life.
            callKeyRowsBuilt = true;
            ConfigEntry<KeyCode> accept = ModConfig.Voice1on1AcceptKey;
            ConfigEntry<KeyCode> decline = ModConfig.Voice1on1DeclineKey;
            ConfigEntry<KeyCode> hangup = ModConfig.Voice1on1HangUpKey;
            ConfigEntry<KeyCode> mod = ModConfig.ModMenuKey;
            ConfigEntry<KeyCode> revive = ModConfig.ReviveHealKey;
            ConfigEntry<KeyCode> spectate = ModConfig.MemberSpectateKey;
            ConfigEntry<KeyCode> watch = ModConfig.GriefWatchKey;
            ConfigEntry<KeyCode> memberRevive = ModConfig.MemberReviveKey;

            AddKeyRow(accept, new[] { decline, hangup, mod, revive, spectate, watch, memberRevive },
                k => ValueCaption(Loc.T("1-on-1 accept key"), InvitePrompt.KeyName(k)));
            AddKeyRow(decline, new[] { accept, hangup, mod, revive, spectate, watch, memberRevive },
                k => ValueCaption(Loc.T("1-on-1 decline key"), InvitePrompt.KeyName(k)));
            AddKeyRow(hangup, new[] { accept, decline, mod, revive, spectate, watch, memberRevive },
                k => ValueCaption(Loc.T("1-on-1 hang up key"), InvitePrompt.KeyName(k)));
            AddLabel("<size=75%><color=#6f7d88>"
                + Loc.T("Answer a 1-on-1 invite with these keys; the hang up key ends the call you're in. While a row waits for a key, Backspace switches that key off.")
                + "</color></size>");
        }

        private void AddModMenuKeyRow()
        {
            AddKeyRow(ModConfig.ModMenuKey,
                new[] { ModConfig.Voice1on1AcceptKey, ModConfig.Voice1on1DeclineKey, ModConfig.Voice1on1HangUpKey,
                    ModConfig.ReviveHealKey, ModConfig.MemberSpectateKey, ModConfig.GriefWatchKey, ModConfig.MemberReviveKey },
                k => ValueCaption(Loc.T("Mod menu key"), InvitePrompt.KeyName(k)));
            AddLabel("<size=75%><color=#6f7d88>"
                + Loc.T("Opens and closes this panel, on the main menu, in the lobby or during a run. While the row waits for a key, Backspace switches it off.")
                + "</color></size>");
        }

        private void AddReviveHealKeyRow()
        {
            AddKeyRow(ModConfig.ReviveHealKey,
                new[] { ModConfig.ModMenuKey, ModConfig.Voice1on1AcceptKey, ModConfig.Voice1on1DeclineKey,
                    ModConfig.Voice1on1HangUpKey, ModConfig.MemberSpectateKey, ModConfig.GriefWatchKey, ModConfig.MemberReviveKey },
                k => ValueCaption(Loc.T("Revive & heal key"), InvitePrompt.KeyName(k)));
            AddLabel("<size=75%><color=#6f7d88>"
                + Loc.T("Hold a dead player's head or a living player with the grabber and press this key to revive them and heal them to full, in a level. While the row waits for a key, Backspace switches it off.")
                + "</color></size>");
        }

        private void AddMemberSpectateKeyRow()
        {
            AddKeyRow(ModConfig.MemberSpectateKey,
                new[] { ModConfig.ModMenuKey, ModConfig.Voice1on1AcceptKey, ModConfig.Voice1on1DeclineKey,
                    ModConfig.Voice1on1HangUpKey, ModConfig.ReviveHealKey, ModConfig.GriefWatchKey, ModConfig.MemberReviveKey },
                k => ValueCaption(Loc.T("Members spectate key"), InvitePrompt.KeyName(k)), menuKey: true);
            AddLabel("<size=75%><color=#6f7d88>"
                + Loc.T("On the Members tab, point at a player and press this key to spectate them. The right, middle, 4th and 5th mouse buttons work too. While the row waits for a key, Backspace switches it off.")
                + "</color></size>");
        }

        private void AddMemberReviveKeyRow()
        {
            AddKeyRow(ModConfig.MemberReviveKey,
                new[] { ModConfig.ModMenuKey, ModConfig.Voice1on1AcceptKey, ModConfig.Voice1on1DeclineKey,
                    ModConfig.Voice1on1HangUpKey, ModConfig.ReviveHealKey, ModConfig.MemberSpectateKey, ModConfig.GriefWatchKey },
                k => ValueCaption(Loc.T("Members revive key"), InvitePrompt.KeyName(k)), menuKey: true);
            AddLabel("<size=75%><color=#6f7d88>"
                + Loc.T("On the Members tab, point at a player and press this key to revive them if they are dead or heal them if they are hurt, in a level. The right, middle, 4th and 5th mouse buttons work too. While the row waits for a key, Backspace switches it off.")
                + "</color></size>");
        }

        private void AddGriefWatchKeyRow()
        {
            AddKeyRow(ModConfig.GriefWatchKey,
                new[] { ModConfig.ModMenuKey, ModConfig.Voice1on1AcceptKey, ModConfig.Voice1on1DeclineKey,
                    ModConfig.Voice1on1HangUpKey, ModConfig.ReviveHealKey, ModConfig.MemberSpectateKey, ModConfig.MemberReviveKey },
                k => ValueCaption(Loc.T("Watch key"), InvitePrompt.KeyName(k)));
            AddLabel("<size=75%><color=#6f7d88>"
                + Loc.T("While a kill or lost-valuables alert is on screen, press this key to spectate that player. While the row waits for a key, Backspace switches it off.")
                + "</color></size>");
        }

        /// <summary>
        /// A row that shows a key and, once clicked, waits for the next key pressed.
        /// </summary>
        private void AddKeyRow(ConfigEntry<KeyCode> entry, ConfigEntry<KeyCode>[] others, Func<KeyCode, string> caption, bool menuKey = false)
        {
            KitButton keyRow = null;
            page.AddElementToScrollView(sv =>
            {
                keyRow = MenuKit.CreateREPOButton(caption(entry.Value), () =>
                {
                    if (initializing || keyRow == null) return;
                    if (capture != null) EndCapture(capture);
                    capture = new KeyCapture(entry, others, keyRow, caption, menuKey);
                    listeningPage = page;
                    keyRow.labelTMP.text = Loc.T("Press a key... (Esc cancels)");
                }, sv);
                keyRow.labelTMP.richText = true;
                keyRow.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(keyRow, new Vector2(page.contentWidth, 24f));
                return keyRow.rectTransform;
            }, padBottom: 2f);
            Track(keyRow);
        }

        /// <summary>
        /// The order of checks matters. Leaving the page ends the capture, Escape cancels, and
        /// nothing else is tested unless some key went down this frame. Then Backspace clears the
        /// key, Mouse1 is offered on rows that take mouse buttons, and finally the first key in
        /// KeyboardKeys that went down is offered.
        /// </summary>
        private void PollKeyCapture()
        {
            KeyCapture c = capture;
            if (c == null) return;
            MenuManager manager = MenuManager.instance;
            // With no menu manager, or another menu page current, the capture ends without
            // changing the key.
            if (manager == null || manager.currentMenuPage != page.menuPage)
            {
                EndCapture(c);
                return;
            }

            // Escape cancels; Backspace clears the key to nothing, switching that
            // feature off.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                // Marking the frame lets AnyKeyRowListening report this Escape press as the row's
                // own.
                keyTakenFrame = Time.frameCount;
                EndCapture(c);
                return;
            }

            if (!UnityEngine.Input.anyKeyDown) return;
            if (UnityEngine.Input.GetKeyDown(KeyCode.Backspace))
            {
                keyTakenFrame = Time.frameCount;
                // KeyCode.None switches off whatever the key drives.
                c.Entry.Value = KeyCode.None;
                EndCapture(c);
                return;
            }
            // The right mouse button counts only on rows that take mouse buttons.
            if (c.MenuKey && UnityEngine.Input.GetKeyDown(KeyCode.Mouse1))
            { OfferKey(c, KeyCode.Mouse1); return; }

            // When several keys go down in one frame, the first in KeyboardKeys order is the one
            // offered.
            foreach (KeyCode key in KeyboardKeys)
                if (UnityEngine.Input.GetKeyDown(key))
                { OfferKey(c, key); return; }
        }

        /// <summary>
        /// Whether the row for this key is built on this panel, so its key counts as taken.
        /// </summary>
        private bool KeyRowShown(ConfigEntry<KeyCode> entry)
        {
            if (entry == ModConfig.ReviveHealKey || entry == ModConfig.MemberReviveKey)
                return HostBuild || (kind == PanelKind.Moderator && ModerationActions.LocalMay(ModeratorCaps.ReviveHeal));
            if (entry == ModConfig.MemberSpectateKey || entry == ModConfig.GriefWatchKey)
                return HostBuild || (kind == PanelKind.Moderator && ModerationActions.LocalMay(ModeratorCaps.Spectate));
            if (entry == ModConfig.Voice1on1AcceptKey || entry == ModConfig.Voice1on1DeclineKey
                || entry == ModConfig.Voice1on1HangUpKey)
                return callKeyRowsBuilt;
            return true;
        }

        /// <summary>
        /// Takes the key or refuses it. A refusal leaves the row listening, so another
        /// key can be pressed without escaping.
        /// </summary>
        private void OfferKey(KeyCapture c, KeyCode key)
        {
            foreach (ConfigEntry<KeyCode> other in c.Others)
            {
                if (key != other.Value || !KeyRowShown(other)) continue;
                if (c.Button != null) c.Button.labelTMP.text = TakenCaption(other);
                return;
            }
            // Menu-key rows skip this check.
            if (!c.MenuKey && GameUsesKey(key))
            {
                if (c.Button != null) c.Button.labelTMP.text = Loc.T("The game uses that key - press another");
                return;
            }
            // Only an accepted key is stored; the frame is marked and the capture ends.
            keyTakenFrame = Time.frameCount;
            c.Entry.Value = key;
            EndCapture(c);
        }

        /// <summary>
        /// Both capture fields are cleared before relabelling. The caption is built from the
        /// entry's current value, so a cancel shows the old key and an accepted press shows the new
        /// one.
        /// </summary>
        private void EndCapture(KeyCapture c)
        {
            capture = null;
            listeningPage = null;
            if (c.Button != null) c.Button.labelTMP.text = c.Caption(c.Entry.Value);
        }

        /// <summary>
        /// Any entry not matched above reads as the hang up key.
        /// </summary>
        private static string TakenCaption(ConfigEntry<KeyCode> other)
        {
            if (other == ModConfig.ModMenuKey) return Loc.T("Already the mod menu key - press another");
            if (other == ModConfig.Voice1on1AcceptKey) return Loc.T("Already the accept key - press another");
            if (other == ModConfig.Voice1on1DeclineKey) return Loc.T("Already the decline key - press another");
            if (other == ModConfig.ReviveHealKey) return Loc.T("Already the revive & heal key - press another");
            if (other == ModConfig.MemberSpectateKey) return Loc.T("Already the Members spectate key - press another");
            if (other == ModConfig.GriefWatchKey) return Loc.T("Already the watch key - press another");
            if (other == ModConfig.MemberReviveKey) return Loc.T("Already the Members revive key - press another");
            return Loc.T("Already the hang up key - press another");
        }

        /// <summary>
        /// True when one of the game's bindings or movement directions uses this key.
        /// When the bindings cannot be read, the check is skipped.
        /// </summary>
        private static bool GameUsesKey(KeyCode key)
        {
            try
            {
                return GameUsesKeyRaw(key.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[SharePermissions] Game key bindings unreadable, key row check skipped: "
                    + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// NoInlining keeps this a separate call, so a type or member load failure raised when the
        /// runtime compiles it surfaces inside GameUsesKey's try block, where it is caught.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool GameUsesKeyRaw(string keyCodeName)
        {
            InputManager manager = InputManager.instance;
            // With no input manager there are no bindings to clash with.
            if (manager == null) return false;
            // Every input binding except push-to-talk is compared by its key text. Movement
            // directions count only when their binding index is 0 or more.
            foreach (InputKey inputKey in Enum.GetValues(typeof(InputKey)))
                if (inputKey != InputKey.PushToTalk && KeyText.IsBindingFor(manager.GetKeyString(inputKey), keyCodeName))
                    return true;
            foreach (MovementDirection direction in Enum.GetValues(typeof(MovementDirection)))
                if (manager.GetMovementBindingIndex(direction) >= 0
                    && KeyText.IsBindingFor(manager.GetMovementKeyString(direction), keyCodeName))
                    return true;
            return false;
        }

        private void OnNotifySecondsChanged(int value)
        {
            if (initializing) return;
            ModConfig.NotificationSeconds.Value = value;
        }

        /// <summary>
        /// Turns the slider's thousands back into the stored amount: 12 becomes 12,000.
        /// </summary>
        private void OnGriefValueChanged(int value)
        {
            if (initializing) return;
            ModConfig.GriefAlertValue.Value = value * 1000;
        }

        /// <summary>
        /// On Delete, the stored log is cleared first, and the in-memory AuditLog only if that
        /// succeeded. Either way a notice reports the result and the page closes. Keep does
        /// nothing.
        /// </summary>
        private void ConfirmClearHistory()
        {
            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Clear the mod log"), ClearHeaderColor,
                Loc.T("Delete the saved mod log of every lobby, yours and the ones you moderate in?\nThe forensic sharepermissions.log file is kept."),
                () =>
                {
                    bool cleared = AuditStore.ClearAll();
                    if (cleared) AuditLog.Clear();
                    NotificationCenter.EnqueueReply(cleared
                            ? Loc.T("Mod log cleared. The forensic log is kept.")
                            : Loc.T("The mod log could not be cleared. See the BepInEx log."),
                        cleared ? ModStyle.SevInfo : ModStyle.SevRevoke);
                    MenuUiHelpers.ClosePage(page, null);
                }, null, Loc.T("Delete"), Loc.T("Keep"), false);
        }

        /// <summary>
        /// The row builders share this pattern: the factory makes the element and sets made, then
        /// Track records its scroll row under the current group and switch. Labels get 6 units of
        /// bottom padding, controls 2.
        /// </summary>
        private void AddLabel(string richText)
        {
            KitLabel made = null;
            page.AddElementToScrollView(sv =>
            {
                KitLabel label = MenuKit.CreateREPOLabel(richText, sv);
                label.labelTMP.richText = true;
                label.labelTMP.fontSize = 14f;
                MenuUiHelpers.SizeWrappedLabel(label, richText, page.contentWidth);
                made = label;
                return label.rectTransform;
            }, padBottom: 6f);
            Track(made);
        }

        /// <summary>
        /// Returns the toggle so it can serve as a parent switch. elem gives its scroll row, or
        /// null when none was made.
        /// </summary>
        private KitToggle AddToggle(string text, bool defaultOn, Action<bool> onToggle, out KitScrollRow elem)
        {
            KitToggle made = null;
            page.AddElementToScrollView(sv =>
            {
                KitToggle toggle = MenuUiHelpers.CreateToggle(text, onToggle, sv, defaultOn);
                toggle.labelTMP.fontSize = 14f;
                ModStyle.FitRowCaption(toggle.labelTMP);
                made = toggle;
                return toggle.rectTransform;
            }, padBottom: 2f);
            elem = Track(made);
            return made;
        }

        /// <summary>
        /// The unit string is split into text before and after the value. minCaption is set only
        /// when given, for example Off for a range that starts at 0.
        /// </summary>
        private void AddSlider(string text, string description, int min, int max, int defaultValue, string unit,
            Action<int> onChanged, int step = 1, string minCaption = null)
        {
            KitSlider made = null;
            (string prefix, string postfix) = MenuUiHelpers.SplitUnit(unit);
            page.AddElementToScrollView(sv =>
            {
                KitSlider slider = MenuKit.CreateREPOSlider(text, description, onChanged, sv, default(Vector2),
                    min, max, defaultValue, prefix, postfix);
                slider.labelTMP.fontSize = 14f;
                ModStyle.FitRowCaption(slider.labelTMP);
                slider.step = step;
                if (minCaption != null) slider.minCaption = minCaption;
                made = slider;
                return slider.rectTransform;
            }, padBottom: 2f);
            Track(made);
        }

        /// <summary>
        /// configure runs after the button is sized, so it can restyle the finished button.
        /// </summary>
        private void AddButton(string richText, Action onClick, Action<KitButton> configure = null)
        {
            KitButton made = null;
            page.AddElementToScrollView(sv =>
            {
                KitButton button = MenuKit.CreateREPOButton(richText, onClick, sv);
                button.labelTMP.richText = true;
                button.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(button, new Vector2(page.contentWidth, 24f));
                configure?.Invoke(button);
                made = button;
                return button.rectTransform;
            }, padBottom: 2f);
            Track(made);
        }

        /// <summary>
        /// Each click cycles TopRight, BottomRight, BottomLeft, TopLeft, then back to TopRight. Any
        /// other stored value moves to TopRight.
        /// </summary>
        private void AddCornerCycle()
        {
            KitButton made = null;
            page.AddElementToScrollView(sv =>
            {
                made = MenuKit.CreateREPOButton(CornerCaption(), () =>
                {
                    if (initializing || made == null) return;
                    HudCorner next;
                    switch (ModConfig.PrivateChannelHudCorner.Value)
                    {
                        case HudCorner.TopRight: next = HudCorner.BottomRight; break;
                        case HudCorner.BottomRight: next = HudCorner.BottomLeft; break;
                        case HudCorner.BottomLeft: next = HudCorner.TopLeft; break;
                        default: next = HudCorner.TopRight; break;
                    }
                    ModConfig.PrivateChannelHudCorner.Value = next;
                    made.labelTMP.text = CornerCaption();
                }, sv);
                made.labelTMP.richText = true;
                made.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(made, new Vector2(page.contentWidth, 24f));
                return made.rectTransform;
            }, padBottom: 2f);
            Track(made);
        }

        /// <summary>
        /// Each click cycles Everyone, FriendsOnly, InvitesOnly, Nobody, then back to Everyone,
        /// starting from LobbyRules.WhoCanJoin. Clicks are ignored during the build and under the
        /// lock.
        /// </summary>
        private void AddWhoCanJoinRow()
        {
            KitButton made = null;
            page.AddElementToScrollView(sv =>
            {
                made = MenuKit.CreateREPOButton(WhoCanJoinCaption(), () =>
                {
                    if (initializing || made == null || LobbyRules.Locked) return;
                    JoinPolicy next;
                    switch (LobbyRules.WhoCanJoin)
                    {
                        case JoinPolicy.Everyone: next = JoinPolicy.FriendsOnly; break;
                        case JoinPolicy.FriendsOnly: next = JoinPolicy.InvitesOnly; break;
                        case JoinPolicy.InvitesOnly: next = JoinPolicy.Nobody; break;
                        default: next = JoinPolicy.Everyone; break;
                    }
                    ModConfig.WhoCanJoin.Value = next;
                    made.labelTMP.text = WhoCanJoinCaption();
                }, sv);
                made.labelTMP.richText = true;
                made.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(made, new Vector2(page.contentWidth, 24f));
                return made.rectTransform;
            }, padBottom: 2f);
            Track(made);
        }

        /// <summary>
        /// Local switches that every kind of build shows, in the Protection group.
        /// </summary>
        private void BuildLobbyGuardSection()
        {
            AddLabel("<size=115%>" + Loc.T("Lobby guard") + "</size>");
            AddToggle(Loc.T("Block host takeover"), ModConfig.BlockHostHijack.Value,
                v => { if (!initializing) ModConfig.BlockHostHijack.Value = v; }, out _);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Stay in the lobby when someone makes themselves host while the real host is still here; as the host, take the role back and ban them.") + "</color></size>");
            AddToggle(Loc.T("Voice guard"), ModConfig.VoiceGuard.Value,
                v => { if (!initializing) ModConfig.VoiceGuard.Value = v; }, out _);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Block voices played through another player's character, junk voice data and voice takeovers. A blocked voice is silent on your machine only.") + "</color></size>");
        }

        private void AddPublishSteamIdsRow()
        {
            AddToggle(Loc.T("Publish Steam IDs"), ModConfig.PublishSteamIds.Value,
                v => { if (!initializing) ModConfig.PublishSteamIds.Value = v; }, out _);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("In lobbies you host, every player sees each other's real Steam ID, so a faked name or ID is caught and recorded in the Mod log. Applies to the next lobby you host.") + "</color></size>");
        }

        /// <summary>
        /// Adds nothing unless LateJoinPlus is installed.
        /// </summary>
        private void BuildLateJoinPlusSection()
        {
            if (!LateJoinPlusBridge.Installed) return;
            AddLabel("<size=115%>LateJoinPlus</size>");
            AddToggle(Loc.T("Only late joining from LateJoinPlus"), ModConfig.LateJoinPlusJoinOnly.Value,
                v => { if (!initializing) ModConfig.LateJoinPlusJoinOnly.Value = v; }, out _);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Turns off LateJoinPlus's own moderation, guard, calls, colors and menus so they don't clash with this mod. Its late joining and bigger lobbies keep working. Takes effect at the next launch.") + "</color></size>");
        }

        private static string CornerName(HudCorner corner)
        {
            switch (corner)
            {
                case HudCorner.TopRight: return Loc.T("Top right");
                case HudCorner.BottomRight: return Loc.T("Bottom right");
                case HudCorner.BottomLeft: return Loc.T("Bottom left");
                case HudCorner.TopLeft: return Loc.T("Top left");
                // Any other value reads as Top right, matching where the cycle sends it.
                default: return Loc.T("Top right");
            }
        }

        /// <summary>
        /// One label per line from Diagnostics.Build at build time. Tick later refreshes them by
        /// index, so lines beyond the built count are never shown.
        /// </summary>
        private void BuildDiagnosticsSection()
        {
            AddLabel("<size=115%>" + Loc.T("Diagnostics") + "</size>");
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Live state, for working out why something is not behaving. The private channel's room name is never shown or logged - only a short fingerprint of it.") + "</color></size>");
            page.AddElementToScrollView(sv =>
            {
                diagLogButton = MenuKit.CreateREPOButton(Loc.T("Write diagnostics to log"), () =>
                {
                    Diagnostics.WriteToLog();
                    if (diagLogButton != null)
                        diagLogButton.labelTMP.text = Loc.T("Written to the BepInEx log");
                }, sv);
                diagLogButton.labelTMP.richText = true;
                diagLogButton.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(diagLogButton, new Vector2(page.contentWidth, 24f));
                return diagLogButton.rectTransform;
            }, padBottom: 2f);
            Track(diagLogButton);
            foreach (Diagnostics.Line line in Diagnostics.Build())
                AddDiagLine(line);
        }

        private void AddDiagLine(Diagnostics.Line line)
        {
            string text = FormatDiagLine(line);
            KitLabel made = null;
            page.AddElementToScrollView(sv =>
            {
                KitLabel label = MenuKit.CreateREPOLabel(text, sv);
                label.labelTMP.richText = true;
                label.labelTMP.fontSize = 14f;
                MenuUiHelpers.SizeWrappedLabel(label, text, page.contentWidth);
                made = label;
                return label.rectTransform;
            }, padBottom: 6f);
            Track(made);
            // Only value lines go into diagLabels. The heading and notes above are ordinary
            // labels.
            if (made != null) diagLabels.Add(made);
        }

        private static string FormatDiagLine(Diagnostics.Line line)
        {
            return "<color=#8a94a0>" + line.Label + "</color>  <color=#e6eaee>" + line.Value + "</color>";
        }

        /// <summary>
        /// Runs every frame while this panel is up: polls a waiting key row and
        /// refreshes the diagnostics lines while the General group shows.
        /// </summary>
        internal void Tick()
        {
            if (!tabVisible)
            {
                if (capture != null) EndCapture(capture);
                return;
            }
            if (capture != null && !IsShown(capture.Button)) EndCapture(capture);
            PollKeyCapture();

            if (diagLabels.Count == 0 || chosen != SettingsGroup.General) return;
            float now = Time.unscaledTime;
            if (now < nextDiagRefreshAt) return;
            nextDiagRefreshAt = now + DiagRefreshSeconds;
            List<Diagnostics.Line> lines = Diagnostics.Build();
            // Either list may be the shorter one, so only the overlapping part is updated.
            int count = Mathf.Min(diagLabels.Count, lines.Count);
            for (int i = 0; i < count; i++)
            {
                KitLabel label = diagLabels[i];
                if (label == null) continue;
                string text = FormatDiagLine(lines[i]);
                if (label.labelTMP.text == text) continue;
                label.labelTMP.text = text;
                MenuUiHelpers.SizeWrappedLabel(label, text, page.contentWidth);
            }
        }

        /// <summary>
        /// Returns the scroll row so callers such as AddToggle and the note rows can adjust it. An
        /// element without a KitScrollRow is not tracked and is never hidden by ApplyVisibility.
        /// </summary>
        private KitScrollRow Track(KitElement made)
        {
            if (made == null) return null;
            KitScrollRow elem = made.GetComponent<KitScrollRow>();
            if (elem != null)
                elems.Add((elem, currentGroup, currentParent));
            return elem;
        }

        /// <summary>
        /// For rows already in hand, such as the level rows from ExtrasPanelController. They are
        /// tagged the same way.
        /// </summary>
        private void Track(KitScrollRow elem)
        {
            if (elem != null)
                elems.Add((elem, currentGroup, currentParent));
        }

        /// <summary>
        /// A saved pick that parses to null and a parse failure both give an empty string, which
        /// callers read as no pick.
        /// </summary>
        internal static string OwnHeadPick()
            => HeadStylesCore.TryParseOwnPick(ModConfig.MyModeratorHead.Value, out var pick) ? pick ?? "" : "";

        internal static string OwnColorHex()
            => NameColorsCore.NormalizeHex(ModConfig.MyModeratorColor.Value);

        internal static string WinterLookCaption()
            => ValueCaption(Loc.T("Winter look"), WinterLookName(ModConfig.WinterLook.Value));

        internal static string CornerCaption()
            => ValueCaption(Loc.T("HUD corner"), CornerName(ModConfig.PrivateChannelHudCorner.Value));

        /// <summary>
        /// Any policy other than Everyone is tinted red.
        /// </summary>
        internal static string WhoCanJoinCaption()
        {
            JoinPolicy policy = LobbyRules.WhoCanJoin;
            string colored = "<color=" + (policy == JoinPolicy.Everyone ? "#e6eaee" : "#ef5350") + ">"
                + ModUi.JoinPolicyName(policy) + "</color>";
            return Loc.T("Who can join: {0}", colored);
        }

        /// <summary>
        /// One pending key change, fixed when the row is clicked. PollKeyCapture, OfferKey and
        /// EndCapture read it.
        /// </summary>
        private sealed class KeyCapture
        {
            /// <summary>The entry this row is changing.</summary>
            internal readonly ConfigEntry<KeyCode> Entry;
            /// <summary>The other key entries, so a pressed key already set in one is refused.</summary>
            internal readonly ConfigEntry<KeyCode>[] Others;
            /// <summary>The button whose label shows the capture state.</summary>
            internal readonly KitButton Button;
            /// <summary>How a settled captured key reads on its label.</summary>
            internal readonly Func<KeyCode, string> Caption;
            /// <summary>True for rows that also take the right mouse button and skip the
            /// game's own key check.</summary>
            internal readonly bool MenuKey;

            internal KeyCapture(ConfigEntry<KeyCode> entry, ConfigEntry<KeyCode>[] others, KitButton button,
                Func<KeyCode, string> caption, bool menuKey)
            { Entry = entry; Others = others; Button = button; Caption = caption; MenuKey = menuKey; }
        }

        /// <summary>
        /// A small render of the saved avatar beside the My head row's caption,
        /// rebuilt whenever the saved avatar changes.
        /// </summary>
        private sealed class MyHeadThumb : MonoBehaviour
        {
            internal RectTransform row;
            private RectTransform preview;
            private string shown;

            private void Update()
            {
                if (row == null) return;
                // A null setting reads as empty, so it compares equal to an empty string that was
                // shown before.
                string saved = ModConfig.MyAvatar.Value ?? "";
                if (preview != null && saved == shown) return;
                shown = saved;
                // The old preview is destroyed before the new one is built, so only one thumbnail
                // sits on the row.
                if (preview != null) Destroy(preview.gameObject);
                // Keeps HeadPickerPage.PreviewCentre's distance from the right of a 250-wide area,
                // measured from this row's own right edge. For example, with a 400-wide row and a
                // centre x of 200, the thumbnail sits at x 350.
                Vector2 centre = new Vector2(row.rect.width - (250f - HeadPickerPage.PreviewCentre.x),
                    HeadPickerPage.PreviewCentre.y);
                preview = HeadPreview.Build(row, AvatarSlotsCore.ParseConfig(saved), 0.24f,
                    centre);
            }
        }
    }
}
