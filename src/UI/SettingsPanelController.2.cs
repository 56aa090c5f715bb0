using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI
{
    /// <summary>
    /// The settings tab: the mod's configuration, built as one page. <para>
    /// Used by the host panel, the moderator panel and the player panels, so their rows cannot
    /// drift apart; which rows apply depends on the panel kind.</para>
    ///
    /// Every control writes its <c>ConfigEntry</c> the moment it changes (autosave).
    ///
    /// Rows are grouped into sections picked through a row of chips. A row can also be shown only
    /// while another toggle reads on: build it inside <see cref="HiddenWhileOff"/>, and
    /// <see cref="ApplyDependents"/> then hides or shows it when the parent toggle changes.
    /// </summary>
    internal sealed class SettingsPanelController
    {

        /// <summary>
        /// Key capture state. Only one key row can be listening at a time: starting another first
        /// cancels the one in progress.
        /// </summary>
        private sealed class KeyCapture
        {
            internal readonly ConfigEntry<KeyCode> Entry;
            internal readonly ConfigEntry<KeyCode>[] Others;
            internal readonly KitButton Button;
            internal readonly Func<KeyCode, string> Caption;

            internal KeyCapture(
                ConfigEntry<KeyCode> entry,
                ConfigEntry<KeyCode>[] others,
                KitButton button,
                Func<KeyCode, string> caption)
            {
                Entry = entry;
                Others = others;
                Button = button;
                Caption = caption;
            }
        }

        /// <summary>Small preview of the player's built head, kept on the My head row and rebuilt
        /// whenever the stored head changes.</summary>
        private sealed class MyHeadThumb : MonoBehaviour
        {
            internal RectTransform row;
            private RectTransform preview;
            private string shown;

            private void Update()
            {
                if (row == null) return;
                // A null config is read as "", so null and empty compare equal and do not cause
                // rebuilds.
                var config = ModConfig.MyAvatar.Value ?? "";
                // Rebuilt only when the stored string changes; the preview is made on the first
                // frame, when none exists yet.
                if (preview != null && config == shown) return;
                shown = config;
                // The old preview is destroyed before the new one is built, so only one thumbnail
                // is ever under the row.
                if (preview != null) Destroy(preview.gameObject);
                preview = HeadPreview.Build(row, AvatarSlotsCore.ParseConfig(config), 0.24f,
                    HeadPickerPage.PreviewCentre, null);
            }
        }

        private readonly KitPopupPage page;
        private readonly PanelKind kind;
        private SettingsGroup currentGroup;
        private KitToggle currentParent;
        private SettingsGroup chosen;
        private ChipGrid groupChips;
        private const int ChipColumns = 3;
        private const float ChipCellHeight = 22f;
        private const float ChipFont = 12f;

        /// <summary>True while building the page: every control's OnToggled/OnChanged then skip the
        /// write back to its ConfigEntry, so building the page does not write the settings.</summary>
        private bool initializing;

        /// <summary>The flood master switch, kept if the other toggle needs to know its state.</summary>
        private KitToggle masterToggle;

        /// <summary>The flood log-only toggle, to compute <see cref="FloodMode.Full"/>.</summary>
        private KitToggle logOnlyToggle;

        /// <summary>The diagnostics request button.</summary>
        private KitButton diagLogButton;

        /// <summary>Earliest unscaled time the diagnostic values may next be re-read.</summary>
        private float nextDiagRefreshAt;

        /// <summary>The key row waiting for a key, if any.</summary>
        private KeyCapture capture;

        /// <summary>
        /// The page that is currently capturing a key, across all live panel pages, so the game's
        /// input handling can let the press through instead of treating it as a cancel. Static
        /// because only one key row listens at a time. Cleared when the capture ends.
        /// </summary>
        private static KitPopupPage listeningPage;

        /// <summary>How often the diagnostic values update while the tab is open.</summary>
        private const float DiagRefreshSeconds = 0.5f;

        // Slider ranges of the flood rows.
        private const int RateMin = 1;
        private const int RateMax = 300;

        /// <summary>Ceiling of the auto-kick slider.</summary>
        private const int KickRateMax = 1000;

        /// <summary>The smallest value of the RPC size slider, in kilobytes.</summary>
        private const int SizeKbMin = 1;

        private const int SizeKbMax = 256;
        private const int BytesPerKb = 1024;

        /// <returns>The limits a <c>ConfigEntry</c> was declared with, or the given fallback.</returns>
        private static (int Min, int Max) RangeOf(ConfigEntry<int> entry, int fallbackMin, int fallbackMax)
        {
            // A missing entry, a missing description or a validator that is not an int range all
            // give the fallback.
            var range = entry?.Description?.AcceptableValues as AcceptableValueRange<int>;
            return range == null ? (fallbackMin, fallbackMax) : (range.MinValue, range.MaxValue);
        }

        /// <summary>
        /// Only the minimum comes from the config; the slider's ceiling is always KickRateMax. If
        /// the declared minimum is above 1000, the slider's range is inverted.
        /// </summary>
        private static int KickRateMin => RangeOf(ModConfig.AutoKickRpcPerSecond, 350, 100000).Min;
        private static int CountdownMin => RangeOf(ModConfig.StartCountdownSeconds, 0, RateMax).Min;
        private static int CountdownMax => RangeOf(ModConfig.StartCountdownSeconds, 0, RateMax).Max;

        /// <summary>
        /// Slider ranges taken from the config's declared ranges, with fallbacks.
        /// </summary>
        private static int HistoryCountMin => RangeOf(ModConfig.PersistedHistoryCount, 10, 500).Min;
        private static int HistoryCountMax => RangeOf(ModConfig.PersistedHistoryCount, 10, 500).Max;
        private static int NotifySecondsMin => RangeOf(ModConfig.NotificationSeconds, 2, 10).Min;
        private static int NotifySecondsMax => RangeOf(ModConfig.NotificationSeconds, 2, 10).Max;

        /// <summary>Display range of the 1on1 limit boxes, minutes (0 off).</summary>
        private static int CallMinutesMin => RangeOf(ModConfig.Voice1on1MaxMinutes, 0, 30).Min;
        private static int CallMinutesMax => RangeOf(ModConfig.Voice1on1MaxMinutes, 0, 30).Max;
        private static int WaitMinutesMin => RangeOf(ModConfig.Voice1on1CooldownMinutes, 0, 30).Min;
        private static int WaitMinutesMax => RangeOf(ModConfig.Voice1on1CooldownMinutes, 0, 30).Max;

        private const int CountdownStep = 5;
        private const int HistoryCountStep = 10;
        private const int KickRateStep = 10;

        /// <summary>
        /// Global "a key row is waiting for one" state, readable from anywhere so the game's
        /// <c>InputManager</c> can let the press through instead of treating it as a cancel and
        /// consuming it. Also true for the frame in which a key row took its key.
        /// </summary>
        internal static bool AnyKeyRowListening =>
            listeningPage != null || keyTakenFrame == Time.frameCount;

        /// <summary>Every keyboard key a key row may take: no mouse buttons, no joystick buttons, no Escape.</summary>
        private static KeyCode[] BuildKeyboardKeys()
        {
            var keys = new List<KeyCode>();
            foreach (KeyCode code in Enum.GetValues(typeof(KeyCode)))
            {
                switch (code)
                {
                    case KeyCode.None:
                    // Escape cancels a capture and None means "off", so neither can be picked as a
                    // key.
                    case KeyCode.Escape:
                    case KeyCode.Mouse0:
                        continue;
                    default:
                        // Mouse1 and everything from JoystickButton0 up are left out, so a mouse
                        // click on the row cannot be taken as its key. The Contains check drops
                        // enum values that share a number, because GetValues returns aliases as
                        // repeats.
                        if (code == KeyCode.Mouse1 || code >= KeyCode.JoystickButton0 || keys.Contains(code)) continue;
                        keys.Add(code);
                        break;
                }
            }
            return keys.ToArray();
        }
        private readonly List<(KitScrollRow Elem, SettingsGroup Group, KitToggle Parent)> elems =
            new List<(KitScrollRow, SettingsGroup, KitToggle)>();
        private bool tabVisible = true;

        /// <summary>The diagnostic value labels, in the order the lines come out; see Tick.</summary>
        private readonly List<KitLabel> diagLabels = new List<KitLabel>();

        /// <param name="page">The page to build the rows on.</param>
        /// <param name="kind">Which rows appear.</param>
        internal SettingsPanelController(KitPopupPage page, PanelKind kind)
        {
            this.page = page;
            this.kind = kind;
            // A new controller clears the static flag, so a page torn down while listening cannot
            // leave it set.
            listeningPage = null;
        }

        /// <summary>Fills the page with the configuration controls.</summary>
        internal void Build()
        {
            switch (kind)
            {
                case PanelKind.Host:
                    // Until this flag is cleared at the end, every handler skips its write, so
                    // building reads the settings without saving them.
                    initializing = true;

                    AddLanguageSelector();
                    AddGroupChips();
                    currentGroup = SettingsGroup.General;
                    AddModMenuKeyRow();
                    AddReviveHealKeyRow();
                    BuildLobbyConfirmRow();

                    var mode = ModConfig.Mode.Value;
                    currentGroup = SettingsGroup.Room;
                    AddLabel(HeadingText(Loc.T("Flood protection"), Loc.T("Room-wide")));
                    AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Runs in the lobby only.") + "</color></size>");
                    // Flood mode is three states shown as two toggles: Off when the master is off,
                    // otherwise LogOnly or Full from the log-only toggle.
                    masterToggle = AddToggle(Loc.T("Enabled"), mode != FloodMode.Off, OnMasterToggled, out _);
                    HiddenWhileOff(masterToggle, delegate
                    {
                        // Both toggles start from the same stored mode, so the page shows that
                        // mode without writing it.
                        logOnlyToggle = AddToggle(Loc.T("Log only (don't kick)"), mode == FloodMode.LogOnly,
                            OnLogOnlyToggled, out _);
                        AddSlider(
                            Loc.T("Drop RPCs over"), "", RateMin, RateMax,
                            ModConfig.RpcFloodPerSecond.Value,
                            Loc.T("{0}/s"), OnRateChanged);
                        AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Messages per second from one player above which they are dropped on your machine. This never kicks anyone.") + "</color></size>");
                        AddSlider(
                            Loc.T("Auto-kick over"), "", KickRateMin, KickRateMax,
                            ModConfig.AutoKickRpcPerSecond.Value,
                            Loc.T("{0}/s"), OnKickRateChanged, KickRateStep,
                            null);
                        AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Messages per second from one player that gets them kicked. Kept above the drop rate so a normal lobby join never kicks anyone.") + "</color></size>");
                        AddSlider(
                            Loc.T("Max RPC size"), "", SizeKbMin, SizeKbMax,
                            SizeKbShown(ModConfig.RpcMaxBytes.Value),
                            Loc.T("{0} KB"), OnSizeChanged);
                        AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Largest single incoming RPC.") + "</color></size>");
                    });

                    AddLabel(HeadingText(Loc.T("Lobby"), Loc.T("Room-wide")));
                    AddSlider(Loc.T("Start countdown"), "",
                        CountdownMin, CountdownMax,
                        ModConfig.StartCountdownSeconds.Value, Loc.T("{0} s"), OnCountdownSecondsChanged, CountdownStep,
                        CountdownMin == 0 ? Loc.T("Off") : null);
                    AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Players running the mod see the countdown; you and moderators with Run control can cancel it. It begins once the game's own start prompt is confirmed; at 0 the run starts right away.") + "</color></size>");
                    AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Hold Shift as you click Start to start at once, with no countdown and no prompt; Shift-click it during the countdown to start right then.") + "</color></size>");
                    AddToggle(Loc.T("SP tag on my lobby"),
                        ModConfig.AdvertiseInServerList.Value,
                        (v) => { if (!initializing) ModConfig.AdvertiseInServerList.Value = v; }, out _);
                    AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Players running the mod see your public lobby with the SP tag, listed first. Off keeps it unmarked. Applies at once to the lobby you are hosting.") + "</color></size>");
                    AddLobbyNameColorRow();
                    AddPublishSteamIdsRow();

                    currentGroup = SettingsGroup.Protection;
                    BuildLobbyGuardSection();
                    BuildLateJoinPlusSection();
                    BuildAdminMenuSection(hostBuild: true);

                    currentGroup = SettingsGroup.Calls;
                    BuildVoice1on1Section(kind);
                    BuildDuringCallSection();

                    currentGroup = SettingsGroup.Looks;
                    AddMyHeadRow();
                    BuildNameColorsSection();
                    BuildLobbyHeadsSection();
                    BuildInterfaceSection(includeTeamRows: true);

                    currentGroup = SettingsGroup.Alerts;
                    BuildNotificationsSection(kind);
                    BuildHistorySection(kind);

                    // Diagnostics belongs to General, the group Tick refreshes.
                    currentGroup = SettingsGroup.General;
                    BuildDiagnosticsSection();
                    // Run after every row exists, because the chip states and the chosen group
                    // depend on the groups rows were tracked under.
                    FinishGroups();
                    initializing = false;
                    break;

                case PanelKind.Moderator:
                    BuildReadOnly();
                    break;

                case PanelKind.PlayerCalls:
                    BuildPlayer(calls: true);
                    break;

                default:
                    BuildPlayer(calls: false);
                    break;
            }
        }

        /// <summary>
        /// The moderator's page: the host's room-wide settings shown as values, the moderator's
        /// own choices as controls.
        /// </summary>
        private void BuildReadOnly()
        {
            initializing = true;
            AddLanguageSelector();
            AddGroupChips();
            currentGroup = SettingsGroup.General;
            AddModMenuKeyRow();
            AddReviveHealKeyRow();
            BuildLobbyConfirmRow();

            currentGroup = SettingsGroup.Room;
            AddLabel(HeadingText(Loc.T("Flood protection")));
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Runs in the lobby only.") + "</color></size>");
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("The host's flood protection settings govern the room. They are not shared with moderators, so none are shown here.") + "</color></size>");
            AddLabel(HeadingText(Loc.T("Lobby")));
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("The host's countdown length applies.") + "</color></size>");

            currentGroup = SettingsGroup.Protection;
            BuildLobbyGuardSection();
            BuildLateJoinPlusSection();
            BuildAdminMenuSection(hostBuild: false);

            currentGroup = SettingsGroup.Calls;
            BuildVoice1on1Section(kind);
            BuildDuringCallSection();

            currentGroup = SettingsGroup.Looks;
            // A moderator with a signature head gets no own-head row; the own-head row then
            // carries the host's choice, so AddMyHeadRow skips that note.
            bool ownHeadHere = ModerationActions.LocalIsModerator && !HasSignatureHead;
            AddMyHeadRow(ownHeadHere);
            AddLabel(HeadingText(Loc.T("Name colors"), Loc.T("Host's setting")));
            if (NameColors.Advertised)
            {
                AddColorValue(Loc.T("Host"), NameColors.HostColor);
                AddColorValue(Loc.T("Moderator"), NameColors.ModeratorColor);
            }
            else
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Not set by this host.") + "</color></size>");
            // Shown only without a signature color for this Steam ID.
            if (ModerationActions.LocalIsModerator
                && !NameColors.SignatureColor(ModerationActions.LocalSteamId).HasValue)
                AddOwnColorRow();
            AddLabel(HeadingText(Loc.T("Lobby heads"), Loc.T("Host's setting")));
            if (HeadStyles.Advertised)
            {
                AddValue(Loc.T("Host"), HeadPickerPage.DisplayName(HeadStyles.HostHead));
                AddValue(Loc.T("Moderator"), HeadPickerPage.DisplayName(HeadStyles.ModeratorHead));
            }
            else
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Lobby heads not set by this host.") + "</color></size>");
            if (ownHeadHere) AddOwnHeadRow();
            BuildInterfaceSection(includeTeamRows: true);

            currentGroup = SettingsGroup.Alerts;
            BuildNotificationsSection(kind);
            BuildHistorySection(kind);

            currentGroup = SettingsGroup.General;
            BuildDiagnosticsSection();
            FinishGroups();
            initializing = false;
        }

        /// <summary>
        /// The controls for a player without a role: settings that affect only this device.
        /// </summary>
        private void BuildPlayer(bool calls)
        {
            initializing = true;
            AddLanguageSelector();
            AddGroupChips();
            currentGroup = SettingsGroup.General;
            AddModMenuKeyRow();

            currentGroup = SettingsGroup.Calls;
            if (calls) { BuildVoice1on1Section(kind); BuildDuringCallSection(); }

            currentGroup = SettingsGroup.Looks;
            AddMyHeadRow();
            BuildInterfaceSection(includeTeamRows: false);

            currentGroup = SettingsGroup.Protection;
            BuildLobbyGuardSection();
            BuildLateJoinPlusSection();

            currentGroup = SettingsGroup.Alerts;
            // Alerts uses the player kinds, so the team-only rows stay out.
            var notifyKind = calls ? PanelKind.PlayerCalls : PanelKind.PlayerSettings;
            BuildNotificationsSection(notifyKind);
            BuildHistorySection(notifyKind);
            FinishGroups();
            initializing = false;
        }

        /// <summary>The active UI language's native name, a small row at the top of the tab.</summary>
        private void AddLanguageSelector()
        {
            KitButton row = null;
            page.AddElementToScrollView(
                (sv) =>
                {
                    var label = "";
                    void Open()
                    {
                        LanguagePickerPage.Open(ModConfig.UiLanguage.Value, picked =>
                        {
                            // Picking the language already in use does nothing, so the panel is
                            // not rebuilt for nothing.
                            if (picked == ModConfig.UiLanguage.Value) return;
                            ModConfig.UiLanguage.Value = picked;
                            // Every caption is a Loc.T string fixed at build time, so a new
                            // language needs a full rebuild.
                            ModPanel.Rebuild(3, openPage: false);
                        });
                    }
                    row = MenuKit.CreateREPOButton(label, Open, sv);
                    row.labelTMP.richText = true;
                    row.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(row, new Vector2(250f, 24f));
                    row.labelTMP.text = Loc.T("Language") + "  <color=#e6eaee>"
                        + LocTable.NativeName(ModConfig.UiLanguage.Value) + "</color>";
                    return row.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            // row is set inside the factory; Track ignores null if the factory did not run.
            Track(row);
        }

        /// <summary>A section heading, with an optional small muted badge after the title.</summary>
        private static string HeadingText(string title, string badge = null)
        {
            if (badge != null)
                return "<size=115%>" + title + "</size>  <size=75%><color=#8a94a0>" + badge + "</color></size>";
            return "<size=115%>" + title + "</size>";
        }

        /// <summary>
        /// Row caption markup for a value shown after a plain label: the value in the row text color.
        /// </summary>
        private static string ValueCaption(string name, string value) =>
            name + "  <color=#e6eaee>" + value + "</color>";

        /// <summary>Adds a caption row showing a fixed value.</summary>
        private void AddValue(string name, string value) =>
            AddLabel("<color=#8a94a0>" + name + "</color>  <color=#e6eaee>" + value + "</color>");

        /// <summary>Adds a caption row showing a fixed color as a legible swatch.</summary>
        private void AddColorValue(string name, Color color)
        {
            var hex = NameColors.ToHex(color);
            // The value is written as stored, but drawn in the lightened color, so a dark color
            // stays readable.
            var shown = NameColors.ToHex(NameColors.Legible(color));
            AddLabel("<color=#8a94a0>" + name + "</color>  <color=#" + shown + ">#" + hex + "</color>");
        }

        /// <summary>"On"/"Off", for the display rows.</summary>
        private static string OnOff(bool on) => on ? Loc.T("On") : Loc.T("Off");

        /// <summary>Name color pickers: one row per rank (host first, moderator under it), each
        /// opening the color picker. "Reset to default" returns a row to its stock color.</summary>
        private void BuildNameColorsSection()
        {
            AddLabel(HeadingText(Loc.T("Name colors"), Loc.T("Room-wide")));
            AddColorRow(
                Loc.T("Host"), Loc.T("Host name color"),
                Loc.T("Color for the host's name."),
                () => NameColors.HostColor, NameColors.SetHostColor, NameColors.DefaultHostColor);
            AddColorRow(
                Loc.T("Moderator"), Loc.T("Moderator name color"),
                Loc.T("Color for moderators' names."),
                () => NameColors.ModeratorColor, NameColors.SetModeratorColor, NameColors.DefaultModeratorColor);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Changes name colors for everyone running the mod: the lobby list, the name above the head and the escape menu. Very dark colors are lightened. Set one player's color from the Members tab.") + "</color></size>");
        }

        /// <summary>
        /// One color row: a button whose label shows the current color as a colored "#rrggbb" tag,
        /// opening the color picker for that value. A pick is saved through <paramref name="write"/>
        /// and broadcast; "Reset to default" writes <paramref name="defaultColor"/>.
        /// </summary>
        private void AddColorRow(
            string caption, string pickerTitle, string description,
            Func<Color> read, Action<Color> write, Color defaultColor)
        {
            KitButton row = null;
            void Open()
            {
                ColorPickerPage.Open(pickerTitle, description, read(), picked =>
                    {
                        // Written first, then broadcast, then the label reads the stored value
                        // back, so it shows what was actually saved.
                        write(picked);
                        NameColorSync.Broadcast();
                        Relabel(row, caption, read());
                    },
                    Loc.T("Reset to default"), () =>
                    {
                        write(defaultColor);
                        NameColorSync.Broadcast();
                        Relabel(row, caption, read());
                    });
            }
            page.AddElementToScrollView(
                (sv) =>
                {
                    // The label is filled in below (Relabel), which needs the button made first.
                    row = MenuKit.CreateREPOButton("", Open, sv);
                    row.labelTMP.richText = true;
                    row.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(row, new Vector2(250f, 24f));
                    Relabel(row, caption, read());
                    return row.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(row);
        }

        /// <summary>
        /// Sets a color row's caption ("Host  #ff80cc") in the hex the value is stored as, the color
        /// itself shown legibly: a very dark value is shown as the lightened color.
        /// </summary>
        private static void Relabel(KitButton row, string caption, Color color)
        {
            if (row == null) return;
            var hex = NameColors.ToHex(color);
            var legible = NameColors.ToHex(NameColors.Legible(color));
            row.labelTMP.text = caption + "  <color=#" + legible + ">#" + hex + "</color>";
        }

        /// <summary>
        /// The lobby list name color row: opens the color picker for this lobby's
        /// <see cref="ModConfig.ServerListNameColor" />. A color too dark for the list is shown
        /// lightened, under a small muted line saying so.
        /// </summary>
        private void AddLobbyNameColorRow()
        {
            KitButton row = null;
            KitLabel tooDark = null;
            KitScrollRow tooDarkElem = null;

            void Refresh()
            {
                var set = LobbyAdvertHost.ConfiguredColorHex();
                // The note shows only when the lift changed the color.
                var legible = LobbyAdvertCore.TryParseColorHex(set, out var setRgb)
                    ? LobbyAdvertCore.ToColorHex(LobbyAdvertCore.LiftForDarkRow(setRgb)) : set;
                if (row != null)
                    row.labelTMP.text = Loc.T("Lobby name color") + "  <color=#" + legible + ">#" + set + "</color>";
                if (tooDark == null) return;
                bool shifted = legible != set;
                var caption = shifted
                    ? "<size=75%><color=#6f7d88>" + Loc.T(
                        "Too dark for the list - shown as #{0}", legible) + "</color></size>"
                    : "";
                tooDark.labelTMP.text = caption;
                MenuUiHelpers.SizeWrappedLabel(tooDark, caption, 250f);
                if (tooDarkElem == null) return;
                // The padding collapses when there is no note, so the empty label takes no height.
                tooDarkElem.topPadding = shifted ? 0f : -4f;
                tooDarkElem.bottomPadding = shifted ? 6f : 0f;
            }

            void Open()
            {
                // Ignored while building.
                if (initializing) return;
                // Start from the configured color, or the moderator role color when it does not parse.
                var start = NameColors.TryParseHex(
                    LobbyAdvertHost.ConfiguredColorHex(), out var parsed) ? parsed : ModStyle.RoleModerator;
                ColorPickerPage.Open(
                    Loc.T("Lobby name color"),
                    Loc.T("The color players running the mod see your lobby's name in on the server list. Very dark colors are lightened there so the name stays readable."),
                    start,
                    picked =>
                    {
                        ModConfig.ServerListNameColor.Value = NameColors.ToHex(picked);
                        Refresh();
                    },
                    Loc.T("Reset to default"), () =>
                    {
                        // This hex is the reset value written for the lobby name color.
                        ModConfig.ServerListNameColor.Value = "66b2ff";
                        Refresh();
                    });
            }

            page.AddElementToScrollView(
                (sv) =>
                {
                    row = MenuKit.CreateREPOButton("", Open, sv);
                    row.labelTMP.richText = true;
                    row.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(row, new Vector2(250f, 24f));
                    return row.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(row);
            page.AddElementToScrollView(
                (sv) =>
                {
                    tooDark = MenuKit.CreateREPOLabel("", sv);
                    tooDark.labelTMP.richText = true;
                    tooDark.labelTMP.fontSize = 14f;
                    return tooDark.rectTransform;
                },
                heightWithoutItem: 0f, padding: 6f);
            tooDarkElem = Track(tooDark);
            // Called after both rows exist, so Refresh fills in the label and the note.
            Refresh();
        }

        /// <summary>
        /// Lobby head pickers: one row per rank (host first), each a button that opens the head list.
        /// </summary>
        private void BuildLobbyHeadsSection()
        {
            AddLabel(HeadingText(Loc.T("Lobby heads"), Loc.T("Room-wide")));
            AddHeadRow(
                Loc.T("Host"), Loc.T("Host lobby head"),
                Loc.T("Head for the host in the lobby list."),
                () => HeadStyles.HostHead, HeadStyles.SetHostHead);
            AddHeadRow(
                Loc.T("Moderator"), Loc.T("Moderator lobby head"),
                Loc.T("Head for moderators in the lobby list."),
                () => HeadStyles.ModeratorHead, HeadStyles.SetModeratorHead);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Applies for everyone running the mod: the lobby player list and the list of dead players while spectating. Set a head for one player from the Members tab.") + "</color></size>");
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Moderators can pick their own head on their Settings tab, and it replaces the moderator head above for them. A head you set for one of them on the Members tab still wins over their pick.") + "</color></size>");
            AddToggle(
                Loc.T("Players may build their own heads"),
                ModConfig.PlayersBuildHeads.Value,
                v => { if (!initializing) ModConfig.PlayersBuildHeads.Value = v; },
                out _);
        }

        /// <summary>
        /// One head row: a button that opens <see cref="HeadPickerPage" /> for that rank, its label
        /// carrying the current head's name.
        /// </summary>
        private void AddHeadRow(string caption, string pickerTitle, string description,
            Func<string> read, Action<string> write)
        {
            KitButton row = null;
            page.AddElementToScrollView(
                (sv) =>
                {
                    row = MenuKit.CreateREPOButton("", () =>
                    {
                        HeadPickerPage.Open(pickerTitle, description, read(),
                            picked =>
                            {
                                write(picked);
                                HeadStyleSync.Broadcast();
                                RelabelHead(row, caption, read());
                            });
                    }, sv);
                    row.labelTMP.richText = true;
                    row.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(row, new Vector2(250f, 24f));
                    RelabelHead(row, caption, read());
                    return row.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(row);
        }

        /// <summary>Sets a head row's caption ("Host  Tiny Hat") in the stored head's name.</summary>
        private static void RelabelHead(KitButton row, string caption, string id)
        {
            if (row == null) return;
            row.labelTMP.text = caption + "  <color=#e6eaee>" + HeadPickerPage.DisplayName(id) + "</color>";
        }

        /// <summary>
        /// The moderator's own lobby head row: opens the head list over their current pick, saved on
        /// this computer. Notes follow when the host set a head for them or cannot apply the pick.
        /// </summary>
        private void AddOwnHeadRow()
        {
            KitButton row = null;
            void Open()
            {
                if (initializing) return;
                var saved = OwnHeadPick();
                // "Use the host's choice" is offered only when a pick is saved.
                bool has = saved.Length > 0;
                var description = Loc.T("Your head in the lobby list while you are a moderator. Saved on this computer and used in every lobby you moderate; a head the host sets for you wins over it.");
                if (!AvatarSlotsCore.ParseConfig(ModConfig.MyAvatar.Value).IsStock)
                    description = description + " " + Loc.T("A head you build on the My head page is shown instead wherever the host shows built heads.");
                HeadPickerPage.Open(Loc.T("Your lobby head"), description, saved,
                    picked =>
                    {
                        ModConfig.MyModeratorHead.Value = picked;
                        RelabelOwnHead(row);
                    },
                    has ? Loc.T("Use the host's choice") : null,
                    has ? new Action(() =>
                    {
                        // An empty string stores "no pick", and OwnHeadPick then returns "".
                        ModConfig.MyModeratorHead.Value = "";
                        RelabelOwnHead(row);
                    }) : null);
            }
            page.AddElementToScrollView(
                (sv) =>
                {
                    row = MenuKit.CreateREPOButton("", Open, sv);
                    row.labelTMP.richText = true;
                    row.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(row, new Vector2(250f, 24f));
                    RelabelOwnHead(row);
                    return row.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(row);
            // A host override is read only when the host advertises heads.
            var hostPick = HeadStyles.Advertised ? HeadStyles.GetOverride(ModerationActions.LocalSteamId) : null;
            if (hostPick != null)
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("The host set a head for you, and it is shown instead: {0}",
                    HeadPickerPage.DisplayName(hostPick)) + "</color></size>");
            if (!HostCapabilities.OwnHead)
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("This host's version of the mod can't apply it yet.") + "</color></size>");
        }

        /// <summary>Sets the own-head row's button text: the saved pick, or "Host's choice" when none.</summary>
        private static void RelabelOwnHead(KitButton row)
        {
            if (row == null) return;
            var saved = OwnHeadPick();
            var label = saved.Length == 0 ? Loc.T("Host's choice")
                : HeadPickerPage.DisplayName(saved);
            row.labelTMP.text = Loc.T("Your head") + "  <color=#e6eaee>" + label + "</color>";
        }

        private static bool HasSignatureHead =>
            HeadStylesCore.SignatureFor(ModerationActions.LocalSteamId) != null;

        /// <summary>Sets the own name-color row's caption and the look-alike note under it.</summary>
        private void RelabelOwnColor(KitButton row, KitLabel lookAlike, KitScrollRow lookAlikeElem)
        {
            var saved = OwnColorHex();
            // has guards every use of color; without a parse, color stays default and the row
            // shows "Host's choice".
            var color = default(Color);
            bool has = saved != null && NameColors.TryParseHex(saved, out color);
            if (row != null)
            {
                var legible = "<color=#" + NameColors.ToHex(NameColors.Legible(color)) + ">#" + saved + "</color>";
                var label = has ? legible : "<color=#e6eaee>" + Loc.T("Host's choice") + "</color>";
                row.labelTMP.text = Loc.T("Your name color") + "  " + label;
            }
            // The look-alike note needs a parsed color and advertised host colors.
            bool lookAlikeNow = has && NameColors.Advertised && NameColors.IsOwnLookAlike(color);
            if (lookAlike == null) return;
            var caption = lookAlikeNow ? "<size=75%><color=#6f7d88>"
                + Loc.T("Too close to the host's color, so the moderator color is shown.") + "</color></size>" : "";
            lookAlike.labelTMP.text = caption;
            MenuUiHelpers.SizeWrappedLabel(lookAlike, caption, 250f);
            if (lookAlikeElem == null) return;
            // Collapse the padding with the row, so the hidden note takes no height.
            lookAlikeElem.topPadding = lookAlikeNow ? 0f : -4f;
            lookAlikeElem.bottomPadding = lookAlikeNow ? 6f : 0f;
        }

        /// <summary>Own name-color row: opens the color picker on the moderator's stored color;
        /// "Use the host's choice" clears it. A hidden note names an own color too close to the
        /// host's, and further notes say when the host set a color or cannot apply the pick.</summary>
        private void AddOwnColorRow()
        {
            KitButton row = null;
            KitLabel lookAlike = null;
            KitScrollRow lookAlikeElem = null;
            void Open()
            {
                if (initializing) return;
                var saved = OwnColorHex();
                // Starts from the moderator color when nothing is saved or the saved hex does not
                // parse.
                var start = saved != null && NameColors.TryParseHex(saved, out var rgb)
                    ? rgb : NameColors.ModeratorColor;
                ColorPickerPage.Open(
                    Loc.T("Your name color"),
                    Loc.T("Your name's color while you are a moderator. Saved on this computer and used in every lobby you moderate; a color the host sets for you wins over it."),
                    start,
                    picked =>
                    {
                        ModConfig.MyModeratorColor.Value = NameColors.ToHex(picked);
                        RelabelOwnColor(row, lookAlike, lookAlikeElem);
                    },
                    saved != null ? Loc.T("Use the host's choice") : null,
                    saved != null ? new System.Action(() =>
                    {
                        // "" clears the stored color, and the row goes back to the host's choice.
                        ModConfig.MyModeratorColor.Value = "";
                        RelabelOwnColor(row, lookAlike, lookAlikeElem);
                    }) : null);
            }
            page.AddElementToScrollView(
                (sv) =>
                {
                    row = MenuKit.CreateREPOButton("", Open, sv);
                    row.labelTMP.richText = true;
                    row.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(row, new Vector2(250f, 24f));
                    return row.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(row);
            page.AddElementToScrollView(
                (sv) =>
                {
                    lookAlike = MenuKit.CreateREPOLabel("", sv);
                    lookAlike.labelTMP.richText = true;
                    lookAlike.labelTMP.fontSize = 14f;
                    return lookAlike.rectTransform;
                },
                heightWithoutItem: 0f, padding: 6f);
            lookAlikeElem = Track(lookAlike);
            RelabelOwnColor(row, lookAlike, lookAlikeElem);
            if (NameColors.Advertised && NameColors.GetOverride(ModerationActions.LocalSteamId).HasValue)
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("The host set a color for you, and it is shown instead.") + "</color></size>");
            if (!HostCapabilities.OwnColor)
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("This host's version of the mod can't apply it yet.") + "</color></size>");
        }

        /// <summary>The My head row: opens the head builder, with a thumbnail of the built head, and
        /// notes on how this host shows it.</summary>
        private void AddMyHeadRow(bool hostChoiceNamedBelow = false)
        {
            KitButton made = null;
            page.AddElementToScrollView(
                (sv) =>
                {
                    var b = MenuKit.CreateREPOButton(Loc.T("My head"), () =>
                    {
                        if (initializing) return;
                        MyHeadPage.Open();
                    }, sv);
                    b.labelTMP.richText = true;
                    b.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(b, new Vector2(250f, 24f));
                    // The thumbnail component sits on the button and rebuilds itself each frame
                    // from the stored head.
                    b.gameObject.AddComponent<MyHeadThumb>().row = b.rectTransform;
                    made = b;
                    return b.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(made);
            // A signature head gets only its own line; the other notes are skipped.
            if (HasSignatureHead)
            {
                AddLabel(MyHeadPage.SignatureLine);
                return;
            }
            // A host that does not show built heads gets a note rather than a head that goes nowhere.
            if (kind != PanelKind.Host && !HostCapabilities.Avatar)
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("This host does not show built heads") + "</color></size>");
            if (!hostChoiceNamedBelow && (kind == PanelKind.Host || HeadStyles.Advertised)
                && HeadStyles.GetOverride(ModerationActions.LocalSteamId) != null)
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("The host chose your head here") + "</color></size>");
        }

        /// <summary>Interface toggles that affect only this device.</summary>
        private void BuildInterfaceSection(bool includeTeamRows)
        {
            AddLabel(HeadingText(Loc.T("Interface")));
            AddToggle(Loc.T("Head markers"),
                ModConfig.ShowHeadMarkers.Value, (v) => { if (!initializing) ModConfig.ShowHeadMarkers.Value = v; },
                out _);
            AddToggle(Loc.T("Show name colors"),
                ModConfig.ShowModeratorNameColor.Value, (v) => { if (!initializing) ModConfig.ShowModeratorNameColor.Value = v; },
                out _);
            var lobbyHeads = AddToggle(Loc.T("Show lobby heads"),
                ModConfig.ShowLobbyHeads.Value, ParentSwitch(ModConfig.ShowLobbyHeads), out _);
            HiddenWhileOff(lobbyHeads, delegate
            {
                AddToggle(Loc.T("Animate lobby heads"),
                    ModConfig.AnimateLobbyHeads.Value, (v) => { if (!initializing) ModConfig.AnimateLobbyHeads.Value = v; },
                    out _);
            });
            AddToggle(Loc.T("Heads in the escape menu"),
                ModConfig.ShowEscMenuHeads.Value, (v) => { if (!initializing) ModConfig.ShowEscMenuHeads.Value = v; },
                out _);
            if (includeTeamRows)
                AddToggle(Loc.T("Members talk dot"),
                    ModConfig.ShowTalkDots.Value, (v) => { if (!initializing) ModConfig.ShowTalkDots.Value = v; },
                    out _);
            AddToggle(Loc.T("Mod sounds"),
                ModConfig.ModSounds.Value, (v) => { if (!initializing) ModConfig.ModSounds.Value = v; },
                out _);
            AddToggle(Loc.T("Highlight mod lobbies"),
                ModConfig.ServerListHighlight.Value, (v) => { if (!initializing) ModConfig.ServerListHighlight.Value = v; },
                out _);
        }

        /// <summary>Private-channel HUD rows and the call keys. The corner cycler shows only while
        /// the HUD toggle is on.</summary>
        private void BuildDuringCallSection()
        {
            AddLabel(HeadingText(Loc.T("During a call")));
            var hud = AddToggle(Loc.T("Private channel HUD"),
                ModConfig.ShowPrivateChannelHud.Value, ParentSwitch(ModConfig.ShowPrivateChannelHud), out _);
            HiddenWhileOff(hud, AddCornerCycle);
            AddCallKeyRows();
        }

        /// <summary>History rows: persistence and the forensic log for the host and moderators,
        /// remembering recent players for everyone.</summary>
        private void BuildHistorySection(PanelKind kind)
        {
            AddLabel(HeadingText(Loc.T("History")));
            bool team = kind == PanelKind.Host || kind == PanelKind.Moderator;
            if (team)
            {
                var persist = AddToggle(Loc.T("Keep history across sessions"),
                    ModConfig.PersistHistory.Value, ParentSwitch(ModConfig.PersistHistory), out _);
                HiddenWhileOff(persist, delegate
                {
                    AddSlider(Loc.T("Past events to load"), "", HistoryCountMin, HistoryCountMax,
                        ModConfig.PersistedHistoryCount.Value, "", OnHistoryCountChanged, HistoryCountStep);
                    AddLabel("<size=75%><color=#6f7d88>" + Loc.T("How many saved History events load when the game starts.") + "</color></size>");
                });
                if (kind == PanelKind.Host)
                    AddButton("<color=#ef5350>" + Loc.T("Clear history") + "</color>", ConfirmClearHistory);
                AddToggle(Loc.T("Write forensic log"),
                    ModConfig.WriteForensicLog.Value, (v) => { if (!initializing) ModConfig.WriteForensicLog.Value = v; },
                    out _);
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("The forensic log is a plain-text trail on disk, kept when you clear history. Turning it off stops new lines; the existing file is left alone.") + "</color></size>");
            }
            AddToggle(Loc.T("Remember who I play with"),
                ModConfig.RememberRecentPlayers.Value, (v) => { if (!initializing) ModConfig.RememberRecentPlayers.Value = v; },
                out _);
        }

        /// <summary>Shows or hides the whole tab's rows.</summary>
        internal void SetTabVisible(bool visible)
        {
            tabVisible = visible;
            ApplyVisibility();
        }

        /// <summary>A row shows when its group is chosen and its parent toggle, if any, is on.</summary>
        private void ApplyVisibility()
        {
            // The parent's state is read live, so toggling a parent needs only this pass plus a
            // scroll view relayout, with no rebuild.
            foreach (var (elem, group, parent) in elems)
            {
                if (elem == null) continue;
                elem.visibility = SettingsGroups.RowVisible(tabVisible, group, chosen)
                    && (parent == null || parent.state);
            }
        }

        /// <summary>Builds rows that show only while <paramref name="parent"/> is on.</summary>
        private void HiddenWhileOff(KitToggle parent, Action build)
        {
            // The previous parent is restored in finally, so nested calls work and an exception in
            // build cannot leave later rows tied to this parent.
            var previous = currentParent;
            currentParent = parent;
            try
            {
                build();
            }
            finally
            {
                currentParent = previous;
            }
        }

        /// <summary>The setter of a parent toggle: writes the entry, then shows or hides its rows.</summary>
        private Action<bool> ParentSwitch(ConfigEntry<bool> entry)
        {
            return v =>
            {
                // Writes are skipped during the build, because the toggle may report its starting
                // value.
                if (initializing) return;
                entry.Value = v;
                ApplyDependents();
            };
        }

        private void ApplyDependents()
        {
            ApplyVisibility();
            // Hidden rows still take up layout until the scroll view recomputes its elements.
            page.scrollView.UpdateElements();
        }

        /// <summary>The group chips at the top of the tab.</summary>
        private void AddGroupChips()
        {
            page.AddElementToScrollView(
                (sv) =>
                {
                    groupChips = ChipGrid.Create(sv, 250f, ChipColumns, ChipCellHeight, ChipFont,
                        SettingsGroups.Order.Length, PickGroup);
                    return groupChips.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            // The grid is made inside the factory; if the factory did not run, there is no chip
            // row to track.
            if (groupChips != null)
                Track(groupChips.rectTransform.GetComponent<KitScrollRow>());
        }

        /// <summary>Picks the group to show, remembered per panel kind, once every row is built.</summary>
        private void FinishGroups()
        {
            // A missing entry leaves remembered as the default value, and Choose then falls back.
            rememberedByKind.TryGetValue(kind, out var remembered);
            bool team = kind == PanelKind.Host || kind == PanelKind.Moderator;
            var fallback = SettingsGroups.DefaultFor(team, kind != PanelKind.PlayerSettings);
            // Chosen only from the groups that really have rows, so a group this panel kind lacks
            // is never selected.
            chosen = SettingsGroups.Choose(remembered, fallback, SettingsGroups.ChipsFor(RowGroups()));
            // Set to None after the build, so a row tracked after this point belongs to no chosen
            // group.
            currentGroup = SettingsGroup.None;
            RefreshGroupChips();
            ApplyVisibility();
        }

        private List<SettingsGroup> RowGroups()
        {
            var groups = new List<SettingsGroup>();
            foreach (var row in elems)
                groups.Add(row.Group);
            return groups;
        }

        private void RefreshGroupChips()
        {
            if (groupChips == null) return;
            var groups = RowGroups();
            for (int i = 0; i < SettingsGroups.Order.Length; i++)
            {
                var group = SettingsGroups.Order[i];
                // A chip is enabled only when some row was built under its group.
                groupChips.SetChip(i, GroupCaption(group), groups.Contains(group), group == chosen, null);
            }
            groupChips.Relayout();
        }

        private void PickGroup(int index)
        {
            // Chip clicks are ignored while building, so the remembered group is not overwritten.
            if (initializing) return;
            var group = SettingsGroups.Order[index];
            if (group == chosen) return;
            chosen = group;
            // Kept in a static map per panel kind, so a rebuilt panel opens on the last group
            // picked.
            rememberedByKind[kind] = group;
            RefreshGroupChips();
            ApplyVisibility();
            // A listening key row in a group that is now hidden is ended, so it never catches a
            // key out of sight.
            if (capture != null && !IsShown(capture.Button)) EndCapture(capture);
            // Back to the top, since the new group's rows start there.
            page.scrollView.SetScrollPosition(0f);
        }

        private static bool IsShown(KitElement element)
        {
            var row = element != null ? element.GetComponent<KitScrollRow>() : null;
            return row != null && row.visibility;
        }

        private static string GroupCaption(SettingsGroup group) => group switch
        {
            SettingsGroup.Room => Loc.T("Room"),
            SettingsGroup.Protection => Loc.T("Protection"),
            SettingsGroup.Calls => Loc.T("Calls"),
            SettingsGroup.Looks => Loc.T("Looks"),
            SettingsGroup.Alerts => Loc.T("Alerts"),
            SettingsGroup.General => Loc.T("General"),
            _ => "",
        };

        private void OnMasterToggled(bool on)
        {
            if (initializing) return;
            // The mode comes from both toggles: off, then LogOnly if log-only is on, else Full.
            // logOnlyToggle is read here even while its row is hidden.
            ModConfig.Mode.Value = !on ? FloodMode.Off
                : logOnlyToggle != null && logOnlyToggle.state ? FloodMode.LogOnly : FloodMode.Full;
            // The log-only and rate rows are built under this toggle, so they are shown or hidden
            // again here.
            ApplyDependents();
        }

        private void OnLogOnlyToggled(bool logOnly)
        {
            if (initializing) return;
            // Log-only changes nothing while the master is off; the mode stays Off until the
            // master is switched on again.
            if (masterToggle == null || !masterToggle.state) return;
            ModConfig.Mode.Value = logOnly ? FloodMode.LogOnly : FloodMode.Full;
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

        /// <summary>A byte limit in whole kilobytes, rounded up.</summary>
        private static int SizeKbShown(int bytes) => (bytes + BytesPerKb - 1) / BytesPerKb;

        private void OnSizeChanged(int kilobytes)
        {
            if (initializing) return;
            // The slider writes whole kilobytes, so moving it rounds the stored limit to a
            // multiple of 1024. For example, 2 KB is stored as 2048.
            ModConfig.RpcMaxBytes.Value = kilobytes * BytesPerKb;
        }

        private void OnHistoryCountChanged(int value)
        {
            if (initializing) return;
            ModConfig.PersistedHistoryCount.Value = value;
        }

        private void OnCountdownSecondsChanged(int value)
        {
            if (initializing) return;
            ModConfig.StartCountdownSeconds.Value = value;
        }

        /// <summary>The Admin Menu grant: a toggle for the host, the granted state for everyone else.</summary>
        private void BuildAdminMenuSection(bool hostBuild)
        {
            AddLabel(HeadingText(Loc.T("Admin Menu"), hostBuild ? Loc.T("Room-wide") : null));
            if (hostBuild)
            {
                AddToggle(Loc.T("Grant to moderators"),
                    ModConfig.GrantAdminMenu.Value, (v) => { if (!initializing) ModConfig.GrantAdminMenu.Value = v; },
                    out _);
                AddLabel(AdminMenuBridge.IsAvailable
                    ? "<size=75%><color=#6f7d88>" + Loc.T("Lets your moderators open the R.E.P.O. Admin Menu. They need it installed too - it is a local menu. Turning this off re-locks it for everyone immediately.") + "</color></size>"
                    : "<size=75%><color=#6f7d88>" + Loc.T("The R.E.P.O. Admin Menu is not installed on this device, so nothing is granted. Install it to use this.") + "</color></size>");
                return;
            }
            bool hostGrants = HostCapabilities.AdminMenu;
            // Granted only when the host grants it and the local player holds the cap.
            bool granted = hostGrants && ModerationActions.LocalMay(ModeratorCaps.AdminMenu);
            AddValue(Loc.T("Granted by host"), OnOff(granted));
            var text = granted
                ? Loc.T("You may open the R.E.P.O. Admin Menu in-game if you have it installed.")
                : hostGrants
                    ? Loc.T("The host has not given you the Admin Menu permission.")
                    : Loc.T("The host either does not run the R.E.P.O. Admin Menu or does not grant it.");
            AddLabel("<size=75%><color=#6f7d88>" + text + "</color></size>");
        }

        /// <summary>1-on-1 call settings: controls for the host, the host's values for everyone else.</summary>
        private void BuildVoice1on1Section(PanelKind kind)
        {
            string badge = kind == PanelKind.Host ? Loc.T("Room-wide")
                : kind == PanelKind.Moderator ? Loc.T("Host's setting") : null;
            AddLabel(HeadingText(Loc.T("1-on-1 calls"), badge));
            if (kind == PanelKind.Host)
            {
                AddToggle(Loc.T("Players may call the team"),
                    ModConfig.Voice1on1PlayersMayCall.Value, (v) => { if (!initializing) ModConfig.Voice1on1PlayersMayCall.Value = v; },
                    out _);
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Players running the mod may call you or a moderator. Off stops new calls from players; a call already running goes on, and you and your moderators can still call any player.") + "</color></size>");
                AddSlider(Loc.T("Max call length"), "", CallMinutesMin, CallMinutesMax,
                    ModConfig.Voice1on1MaxMinutes.Value, Loc.T("{0} min"), OnCallMaxMinutesChanged, 1,
                    CallMinutesMin == 0 ? Loc.T("No limit") : null);
                AddSlider(Loc.T("Wait between calls"), "", WaitMinutesMin, WaitMinutesMax,
                    ModConfig.Voice1on1CooldownMinutes.Value, Loc.T("{0} min"), OnCallWaitMinutesChanged, 1,
                    WaitMinutesMin == 0 ? Loc.T("Off") : null);
                AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Applies to calls moderators and players start; your own calls are never limited.") + "</color></size>");
                return;
            }
            if (HostCapabilities.PlayerCalls)
                AddValue(Loc.T("Players may call the team"), OnOff(HostCapabilities.PlayersMayCall));
            // HostLimitText returns null only when both limits are 0 or less.
            var limits = HostLimitText() ?? Loc.T("The host set no limits.");
            AddLabel("<size=75%><color=#6f7d88>" + limits + "</color></size>");
            if (kind == PanelKind.PlayerCalls)
            {
                // The three extra level rows are built by another controller, but tracked here so
                // group and parent hiding applies to them.
                var (first, second, third) = ExtrasPanelController.AddLevelRows(page);
                Track(first);
                Track(second);
                Track(third);
            }
        }

        /// <summary>The host's call limits as one line, or null when the host set none.</summary>
        internal static string HostLimitText()
        {
            int max = HostCapabilities.Voice1on1MaxMinutes;
            int wait = HostCapabilities.Voice1on1CooldownMinutes;
            // Each limit counts only above 0. For example, max 5 with wait 0 gives "calls up to 5
            // min".
            if (max > 0 && wait > 0)
                return Loc.T("Host limit: calls up to {0} min, {1} min between calls", max, wait);
            if (max > 0)
                return Loc.T("Host limit: calls up to {0} min", max);
            if (wait > 0)
                return Loc.T("Host limit: {0} min between calls", wait);
            return null;
        }

        private void OnCallMaxMinutesChanged(int value)
        {
            if (initializing) return;
            ModConfig.Voice1on1MaxMinutes.Value = value;
        }

        private void OnCallWaitMinutesChanged(int value)
        {
            if (initializing) return;
            ModConfig.Voice1on1CooldownMinutes.Value = value;
        }

        private void BuildLobbyConfirmRow()
        {
            AddToggle(Loc.T("Confirm back to lobby"),
                ModConfig.ConfirmBackToLobby.Value, (v) => { if (!initializing) ModConfig.ConfirmBackToLobby.Value = v; },
                out _);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Asks before sending everyone back to the lobby. Only your own clicks.") + "</color></size>");
        }

        /// <summary>Notification rows; the return alert is for the host and moderators only.</summary>
        private void BuildNotificationsSection(PanelKind kind)
        {
            AddLabel(HeadingText(Loc.T("Notifications")));
            var show = AddToggle(Loc.T("Show notifications"),
                ModConfig.ShowNotifications.Value, ParentSwitch(ModConfig.ShowNotifications), out _);
            bool team = kind == PanelKind.Host || kind == PanelKind.Moderator;
            if (team)
            {
                HiddenWhileOff(show, delegate
                {
                    AddToggle(Loc.T("Warn when a removed player returns"),
                        ModConfig.ShowReturnAlerts.Value, (v) => { if (!initializing) ModConfig.ShowReturnAlerts.Value = v; },
                        out _);
                    AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Counts the kicks and bans in the History on this computer.") + "</color></size>");
                });
            }
            AddSlider(Loc.T("Time on screen"), "", NotifySecondsMin, NotifySecondsMax,
                ModConfig.NotificationSeconds.Value, Loc.T("{0} s"), OnNotifySecondsChanged);
            var about = team
                ? Loc.T("Moderation events, note reminders and your own role changes, shown to you only.")
                : Loc.T("Your own role changes, shown to you only.");
            AddLabel("<size=75%><color=#6f7d88>" + about + "</color></size>");
        }

        /// <summary>The 1-on-1 accept, decline and hang up key rows.</summary>
        private void AddCallKeyRows()
        {
            var accept = ModConfig.Voice1on1AcceptKey;
            var decline = ModConfig.Voice1on1DeclineKey;
            var hangUp = ModConfig.Voice1on1HangUpKey;
            var menu = ModConfig.ModMenuKey;
            var revive = ModConfig.ReviveHealKey;
            // Each key row lists the other four keys as conflicts, so no two of the five can share
            // a key.
            AddKeyRow(accept, new[] { decline, hangUp, menu, revive },
                k => ValueCaption(Loc.T("1-on-1 accept key"), InvitePrompt.KeyName(k)));
            AddKeyRow(decline, new[] { accept, hangUp, menu, revive },
                k => ValueCaption(Loc.T("1-on-1 decline key"), InvitePrompt.KeyName(k)));
            AddKeyRow(hangUp, new[] { accept, decline, menu, revive },
                k => ValueCaption(Loc.T("1-on-1 hang up key"), InvitePrompt.KeyName(k)));
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Answer a 1-on-1 invite with these keys; the hang up key ends the call you're in. While a row waits for a key, Backspace turns that key off.") + "</color></size>");
        }

        /// <summary>The key that opens and closes the mod panel.</summary>
        private void AddModMenuKeyRow()
        {
            AddKeyRow(ModConfig.ModMenuKey,
                new[] { ModConfig.Voice1on1AcceptKey, ModConfig.Voice1on1DeclineKey, ModConfig.Voice1on1HangUpKey, ModConfig.ReviveHealKey },
                k => ValueCaption(Loc.T("Mod menu key"), InvitePrompt.KeyName(k)));
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Opens and closes this panel, in the lobby or during a run. While the row waits for a key, Backspace switches it off.") + "</color></size>");
        }

        /// <summary>The key that revives and heals the held player.</summary>
        private void AddReviveHealKeyRow()
        {
            AddKeyRow(ModConfig.ReviveHealKey,
                new[] { ModConfig.ModMenuKey, ModConfig.Voice1on1AcceptKey, ModConfig.Voice1on1DeclineKey, ModConfig.Voice1on1HangUpKey },
                k => ValueCaption(Loc.T("Revive & heal key"), InvitePrompt.KeyName(k)));
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Hold a dead player's head or a living player with the grabber and press this key to revive them and heal them to full, in a level. While the row waits for a key, Backspace switches it off.") + "</color></size>");
        }

        /// <summary>The row for a key setting: click, then press a key to set it; Backspace turns it
        /// off, Escape cancels. Starting another row's wait first cancels the one in progress.</summary>
        private void AddKeyRow(
            ConfigEntry<KeyCode> entry, ConfigEntry<KeyCode>[] others, Func<KeyCode, string> caption)
        {
            KitButton made = null;
            page.AddElementToScrollView(
                (sv) =>
                {
                    made = MenuKit.CreateREPOButton(caption(entry.Value), () =>
                    {
                        // initializing blocks clicks while the page is built. The null check
                        // covers a click before the factory has assigned the button.
                        if (initializing || made == null) return;
                        // Only one capture at a time: the old one is ended first so its button
                        // gets its caption back.
                        if (capture != null) EndCapture(capture);
                        capture = new KeyCapture(entry, others, made, caption);
                        // Set with the capture so AnyKeyRowListening reports true at once, from
                        // anywhere in the game.
                        listeningPage = page;
                        made.labelTMP.text = Loc.T("Press a key... (Esc cancels)");
                    }, sv);
                    made.labelTMP.richText = true;
                    made.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(made, new Vector2(250f, 24f));
                    return made.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(made);
        }

        /// <summary>Polls a pending key capture once per frame, from <see cref="Tick" />.</summary>
        private void PollKeyCapture()
        {
            // Works on a local copy because EndCapture clears the field; the checks below still
            // use this capture after it ends.
            var capture = this.capture;
            if (capture == null) return;
            var menu = MenuManager.instance;
            // A capture ends when this page is no longer the one the menu shows, so a key pressed
            // on another page never gets written here.
            if (menu == null || menu.currentMenuPage != page.menuPage)
            {
                EndCapture(capture);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // The game's menu may treat Escape as a back action in the same frame.
                keyTakenFrame = Time.frameCount;
                EndCapture(capture);
                return;
            }
            // Nothing was pressed this frame, so there is no reason to scan the key list.
            if (!Input.anyKeyDown) return;
            // Backspace is checked before the key list, so it clears the binding (KeyCode.None)
            // and is never taken as a key.
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                // The frame is marked so AnyKeyRowListening stays true for it, which lets the
                // game's input skip this press as well.
                keyTakenFrame = Time.frameCount;
                capture.Entry.Value = KeyCode.None;
                EndCapture(capture);
                return;
            }
            foreach (var code in KeyboardKeys)
            {
                if (!Input.GetKeyDown(code)) continue;
                // A key held by another row in the set is refused, and the wait goes on. Two rows
                // can never share a key through this path.
                foreach (var other in capture.Others)
                {
                    if (code != other.Value) continue;
                    // Only the label changes; the capture stays open so the next press is read.
                    if (capture.Button != null) capture.Button.labelTMP.text = TakenCaption(other);
                    return;
                }
                // A key the game binds is refused the same way, and the wait goes on.
                if (GameUsesKey(code))
                {
                    if (capture.Button != null)
                        capture.Button.labelTMP.text =
                            Loc.T("The game uses that key - press another");
                    return;
                }
                // Mark the frame before writing: AnyKeyRowListening still reads true in this frame
                // after listeningPage is cleared.
                keyTakenFrame = Time.frameCount;
                capture.Entry.Value = code;
                EndCapture(capture);
                return;
            }
        }

        /// <summary>Puts a button back to its caption with the key it holds now.</summary>
        private void EndCapture(KeyCapture c)
        {
            // Both fields are cleared on every way a capture ends, so the static flag never
            // outlives the capture.
            capture = null;
            listeningPage = null;
            if (c.Button != null) c.Button.labelTMP.text = c.Caption(c.Entry.Value);
        }

        private static string TakenCaption(ConfigEntry<KeyCode> other)
        {
            if (other == ModConfig.ModMenuKey) return Loc.T("Already the mod menu key - press another");
            if (other == ModConfig.Voice1on1AcceptKey) return Loc.T("Already the accept key - press another");
            if (other == ModConfig.Voice1on1DeclineKey) return Loc.T("Already the decline key - press another");
            // Any other entry reads as the hang up key. The revive key is also in the Others sets,
            // so its clash shows this caption.
            return Loc.T("Already the hang up key - press another");
        }

        /// <summary>True when the game's own key bindings use <paramref name="key" />. The reference to
        /// the game's <c>InputManager</c> sits behind a NoInlining method, resolved only when this runs.</summary>
        private static bool GameUsesKey(KeyCode key)
        {
            // Any failure reading the game's bindings counts as "not used", so key capture goes on
            // working. It is logged, never thrown.
            try { return GameUsesKeyRaw(key.ToString()); }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("[SharePermissions] Game key bindings unreadable, key row check skipped: "
                    + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// NoInlining keeps the InputManager and InputKey references inside this method, so a
        /// failure to resolve them is raised at the call and caught by GameUsesKey.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool GameUsesKeyRaw(string keyCodeName)
        {
            var input = InputManager.instance;
            // With no input manager there are no bindings to check, so every key is allowed.
            if (input == null) return false;
            foreach (InputKey k in Enum.GetValues(typeof(InputKey)))
            {
                if (k == InputKey.UNKNOWN) continue;
                // Binding strings are matched against the KeyCode's enum name, for example "Space"
                // for KeyCode.Space.
                if (KeyText.IsBindingFor(input.GetKeyString(k), keyCodeName)) return true;
            }
            foreach (MovementDirection d in Enum.GetValues(typeof(MovementDirection)))
            {
                // A negative index is read as no binding for that direction, and the direction is
                // skipped.
                if (input.GetMovementBindingIndex(d) < 0) continue;
                if (KeyText.IsBindingFor(input.GetMovementKeyString(d), keyCodeName)) return true;
            }
            return false;
        }

        /// <summary>On-screen length of a notification, in seconds.</summary>
        private void OnNotifySecondsChanged(int value)
        {
            if (initializing) return;
            ModConfig.NotificationSeconds.Value = value;
        }

        /// <summary>Confirms before wiping the persisted history, since it cannot be undone.</summary>
        private void ConfirmClearHistory()
        {
            MenuUiHelpers.ShowTwoOptionPopup(
                Loc.T("Clear history"), ClearHeaderColor,
                Loc.T("Delete all persisted moderation history?\nThe forensic sharepermissions.log file is kept."),
                () =>
                {
                    // The live log is cleared only if the stored history was deleted, so the two
                    // never disagree after a failure.
                    var ok = AuditStore.ClearAll();
                    if (ok) AuditLog.Clear();
                    NotificationCenter.EnqueueReply(
                        ok ? Loc.T("History cleared. The forensic log is kept.") : Loc.T("History could not be cleared. See the BepInEx log."),
                        ok ? ModStyle.SevInfo : ModStyle.SevRevoke);
                    // The page is closed after the outcome is queued.
                    MenuUiHelpers.ClosePage(page, null);
                },
                null,
                destructiveCaption: Loc.T("Delete"), cancelCaption: Loc.T("Keep"));
        }

        /// <summary>A rich-text label row, wrapped and fitted to its lines.</summary>
        private void AddLabel(string richText)
        {
            KitLabel made = null;
            page.AddElementToScrollView(
                (sv) =>
                {
                    var label = MenuKit.CreateREPOLabel(richText, sv);
                    label.labelTMP.richText = true;
                    label.labelTMP.fontSize = 14f;
                    MenuUiHelpers.SizeWrappedLabel(label, richText, 250f);
                    made = label;
                    return label.rectTransform;
                },
                heightWithoutItem: 0f, padding: 6f);
            Track(made);
        }

        /// <summary>Labeled on/off row; <paramref name="elem"/> is its scroll row.</summary>
        private KitToggle AddToggle(
            string text, bool defaultOn, Action<bool> onToggle, out KitScrollRow elem)
        {
            KitToggle made = null;
            page.AddElementToScrollView(
                (sv) =>
                {
                    var toggle = MenuUiHelpers.CreateToggle(text, onToggle, sv, defaultOn);
                    toggle.labelTMP.fontSize = 14f;
                    ModStyle.FitRowCaption(toggle.labelTMP);
                    made = toggle;
                    return toggle.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            // elem is null when the factory did not run; the returned toggle is then null too.
            elem = Track(made);
            return made;
        }

        /// <summary>Labeled whole-number slider with its unit around the value, an optional step and
        /// an optional caption shown at the minimum.</summary>
        private void AddSlider(
            string text, string description, int min, int max, int defaultValue, string unit, Action<int> onChanged,
            int step = 1, string minCaption = null)
        {
            KitSlider made = null;
            var (prefix, postfix) = MenuUiHelpers.SplitUnit(unit);
            page.AddElementToScrollView(
                (sv) =>
                {
                    var slider = MenuKit.CreateREPOSlider(
                        text, description, onChanged, sv, default,
                        min, max, defaultValue, prefix, postfix);
                    slider.labelTMP.fontSize = 14f;
                    ModStyle.FitRowCaption(slider.labelTMP);
                    slider.step = step;
                    // The minimum caption is set only when given, so the slider's own display
                    // stays otherwise.
                    if (minCaption != null) slider.minCaption = minCaption;
                    made = slider;
                    return slider.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(made);
        }

        /// <summary>An ordinary REPO button carrying rich text, pinned to 250x24.</summary>
        private void AddButton(string richText, Action onClick)
        {
            KitButton made = null;
            page.AddElementToScrollView(
                (sv) =>
                {
                    var button = MenuKit.CreateREPOButton(richText, onClick, sv);
                    button.labelTMP.richText = true;
                    button.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(button, new Vector2(250f, 24f));
                    made = button;
                    return button.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(made);
        }

        /// <summary>
        /// The HUD corner row: a button whose label shows the corner the HUD sits in now and
        /// which cycles it clockwise starting top right: TR -> BR -> BL -> TL -> TR. The setter writes
        /// <see cref="ModConfig.PrivateChannelHudCorner" />.
        /// </summary>
        private void AddCornerCycle()
        {
            KitButton made = null;
            page.AddElementToScrollView(
                (sv) =>
                {
                    made = MenuKit.CreateREPOButton(CornerText(), () =>
                    {
                        if (initializing || made == null) return;
                        // The cycle runs clockwise, TR -> BR -> BL -> TL. Any other value goes
                        // back to TopRight.
                        var next = ModConfig.PrivateChannelHudCorner.Value switch
                        {
                            HudCorner.TopRight => HudCorner.BottomRight,
                            HudCorner.BottomRight => HudCorner.BottomLeft,
                            HudCorner.BottomLeft => HudCorner.TopLeft,
                            _ => HudCorner.TopRight,
                        };
                        ModConfig.PrivateChannelHudCorner.Value = next;
                        made.labelTMP.text = CornerText();
                    }, sv);
                    made.labelTMP.richText = true;
                    made.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(made, new Vector2(250f, 24f));
                    return made.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(made);
        }

        /// <summary>
        /// Lobby guard: the mod's own security guards, each local to this player's machine.
        /// </summary>
        private void BuildLobbyGuardSection()
        {
            AddLabel(HeadingText(Loc.T("Lobby guard")));
            AddToggle(Loc.T("Block host takeover"),
                ModConfig.BlockHostHijack.Value, (v) => { if (!initializing) ModConfig.BlockHostHijack.Value = v; },
                out _);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Stay in the lobby when someone makes themselves host while the real host is still here; as the host, take the role back and ban them.") + "</color></size>");
            AddToggle(Loc.T("Voice guard"),
                ModConfig.VoiceGuard.Value, (v) => { if (!initializing) ModConfig.VoiceGuard.Value = v; },
                out _);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Block voices played through another player's character, junk voice data and voice takeovers. A blocked voice is silent on your machine only.") + "</color></size>");
        }

        /// <summary>The host's switch for publishing players' Steam IDs in lobbies they host.</summary>
        private void AddPublishSteamIdsRow()
        {
            AddToggle(Loc.T("Publish Steam IDs"),
                ModConfig.PublishSteamIds.Value, (v) => { if (!initializing) ModConfig.PublishSteamIds.Value = v; },
                out _);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("In lobbies you host, every player sees each other's real Steam ID, so a faked name or ID is caught and recorded in History. Applies to the next lobby you host.") + "</color></size>");
        }

        /// <summary>The opt-in that switches the neighbouring LateJoinPlus mod to its late-join-only
        /// mode. Built only when it is installed.</summary>
        private void BuildLateJoinPlusSection()
        {
            // With LateJoinPlus not installed, no rows are built and no heading appears.
            if (!LateJoinPlusBridge.Installed) return;
            AddLabel(HeadingText("LateJoinPlus"));
            AddToggle(Loc.T("Only late joining from LateJoinPlus"),
                ModConfig.LateJoinPlusJoinOnly.Value, (v) => { if (!initializing) ModConfig.LateJoinPlusJoinOnly.Value = v; },
                out _);
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Turns off LateJoinPlus's own moderation, guard, calls, colors and menus so they don't clash with this mod. Its late joining and bigger lobbies keep working. Takes effect at the next launch.") + "</color></size>");
        }

        /// <summary>The display name of a HUD corner.</summary>
        private static string CornerName(HudCorner corner) => corner switch
        {
            HudCorner.TopRight => Loc.T("Top right"),
            HudCorner.BottomRight => Loc.T("Bottom right"),
            HudCorner.BottomLeft => Loc.T("Bottom left"),
            HudCorner.TopLeft => Loc.T("Top left"),
            _ => Loc.T("Top right"),
        };

        /// <summary>The Diagnostics section: every state line <see cref="Diagnostics"/> gathers, plus
        /// a button that writes them to the log.</summary>
        private void BuildDiagnosticsSection()
        {
            AddLabel(HeadingText(Loc.T("Diagnostics")));
            AddLabel("<size=75%><color=#6f7d88>" + Loc.T("Live state, for working out why something is not behaving. The private channel's room name is never shown or logged - only a short fingerprint of it.") + "</color></size>");
            foreach (var line in Diagnostics.Build())
                AddDiagLine(line);
            page.AddElementToScrollView(
                (sv) =>
                {
                    diagLogButton = MenuKit.CreateREPOButton(
                        Loc.T("Write diagnostics to log"),
                        () =>
                        {
                            Diagnostics.WriteToLog();
                            if (diagLogButton != null)
                                diagLogButton.labelTMP.text = Loc.T("Written to the BepInEx log");
                        }, sv);
                    diagLogButton.labelTMP.richText = true;
                    diagLogButton.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(diagLogButton, new Vector2(250f, 24f));
                    return diagLogButton.rectTransform;
                },
                heightWithoutItem: 0f, padding: 2f);
            Track(diagLogButton);
        }

        /// <summary>
        /// One diagnostic line as a label row, recorded for the timed refresh.
        /// </summary>
        private void AddDiagLine(Diagnostics.Line line)
        {
            var text = FormatDiagLine(line);
            KitLabel made = null;
            page.AddElementToScrollView(
                (sv) =>
                {
                    var label = MenuKit.CreateREPOLabel(text, sv);
                    label.labelTMP.richText = true;
                    label.labelTMP.fontSize = 14f;
                    MenuUiHelpers.SizeWrappedLabel(label, text, 250f);
                    made = label;
                    return label.rectTransform;
                },
                heightWithoutItem: 0f, padding: 6f);
            Track(made);
            // Tick pairs these labels with the lines by index, so they are added in Build's order.
            if (made != null) diagLabels.Add(made);
        }

        private static string FormatDiagLine(Diagnostics.Line line)
        {
            return "<color=#8a94a0>" + line.Label + "</color>  <color=#e6eaee>" + line.Value + "</color>";
        }

        /// <summary>Per-frame work while the panel is open: the key capture and the timed
        /// diagnostics refresh.</summary>
        internal void Tick()
        {
            // A hidden tab ends any key capture and does no further work.
            if (!tabVisible)
            {
                if (capture != null) EndCapture(capture);
                return;
            }
            // A capture whose button is in a hidden group or under a parent toggle that is off is
            // ended, so a press is never written to a row the player cannot see.
            if (capture != null && !IsShown(capture.Button)) EndCapture(capture);
            PollKeyCapture();
            // Only the General group carries the diagnostic labels.
            if (diagLabels.Count == 0 || chosen != SettingsGroup.General) return;
            var now = Time.unscaledTime;
            // At most one rebuild every DiagRefreshSeconds of unscaled time, so it keeps running
            // while the game is paused. For example, at t=10.2 the next read is at 10.7.
            if (now < nextDiagRefreshAt) return;
            nextDiagRefreshAt = now + DiagRefreshSeconds;
            var lines = Diagnostics.Build();
            // Both orders are fixed, so each label pairs with its line by position.
            var n = Mathf.Min(diagLabels.Count, lines.Count);
            for (int i = 0; i < n; i++)
            {
                var label = diagLabels[i];
                if (label == null) continue;
                var text = FormatDiagLine(lines[i]);
                // Only a label whose text actually changed is touched.
                if (label.labelTMP.text == text) continue;
                label.labelTMP.text = text;
                // The label is refitted because new text can wrap to a different number of lines.
                MenuUiHelpers.SizeWrappedLabel(label, text, 250f);
            }
        }

        /// <summary>Records an element's scroll row under the current group and parent toggle.</summary>
        private KitScrollRow Track(KitElement made)
        {
            // Returns null when the factory never assigned made. Rows without a KitScrollRow are
            // never tracked, so they are never hidden.
            if (made == null) return null;
            var row = made.GetComponent<KitScrollRow>();
            if (row != null) elems.Add((row, currentGroup, currentParent));
            return row;
        }

        private void Track(KitScrollRow elem)
        {
            if (elem != null) elems.Add((elem, currentGroup, currentParent));
        }

        private static readonly Color ClearHeaderColor = ModStyle.ConfirmDestructive;

        /// <summary>The group last picked on each panel kind.</summary>
        private static readonly Dictionary<PanelKind, SettingsGroup> rememberedByKind =
            new Dictionary<PanelKind, SettingsGroup>();

        /// <summary>The frame in which a key row last took a key press.</summary>
        private static int keyTakenFrame = -1;

        /// <summary>
        /// Built once per type load. PollKeyCapture scans this array every frame a key goes down.
        /// </summary>
        private static readonly KeyCode[] KeyboardKeys = BuildKeyboardKeys();

        /// <summary>The moderator's own lobby head pick, or "" when none.</summary>
        internal static string OwnHeadPick()
        {
            if (!HeadStylesCore.TryParseOwnPick(ModConfig.MyModeratorHead.Value, out var value)) return "";
            return value ?? "";
        }

        /// <summary>The moderator's own name color, normalized.</summary>
        internal static string OwnColorHex()
        {
            return NameColorsCore.NormalizeHex(ModConfig.MyModeratorColor.Value);
        }

        /// <summary>The HUD corner row's caption.</summary>
        internal static string CornerText() =>
            ValueCaption(Loc.T("HUD corner"), CornerName(ModConfig.PrivateChannelHudCorner.Value));
    }
}
