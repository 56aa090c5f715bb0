/*
 * Declares every setting the mod keeps and binds each one to a BepInEx ConfigFile. The settings
 * are exposed as static ConfigEntry properties that the rest of the assembly reads through Value.
 * Init must run once, with the plugin's ConfigFile, before any property or IsOwnHotkey is used:
 * each property starts as null behind a null-forgiving initializer, so an earlier read throws
 * NullReferenceException. Each Bind pairs a section string and a key string with a default and a
 * description, and those two strings, not the property names, are what locate the value in the
 * file. Numeric entries carry AcceptableValueRange limits that BepInEx clamps loaded values into,
 * and IsOwnHotkey compares a key against the shortcut entries bound here.
 */
using BepInEx.Configuration;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Core;

/// <summary>
/// Static, so one set of entries serves the whole assembly. Only this class can assign the
/// properties (private set), and only Init does so. A second Init call would replace every entry
/// with one bound on whatever file it is given.
/// </summary>
internal static class ModConfig
{
    /// <summary>
    /// Enum entry: BepInEx writes the FloodMode member name into the file and parses it back.
    /// Renaming a FloodMode member therefore leaves a saved value that no longer matches any
    /// member.
    /// </summary>
    internal static ConfigEntry<FloodMode> Mode { get; private set; } = null!;
    /// <summary>
    /// The lower of the two flood thresholds, default 50, clamped into 1 to 10000. By its
    /// description, crossing it only drops packets; kicking needs AutoKickRpcPerSecond as well.
    /// </summary>
    internal static ConfigEntry<int> RpcFloodPerSecond { get; private set; } = null!;
    /// <summary>
    /// The range starts at 350, the same number as the default, so BepInEx raises any smaller value
    /// in the file to 350 on load. With the defaults, a player sending 200 RPCs a second is over
    /// the drop threshold of 50 but under this one.
    /// </summary>
    internal static ConfigEntry<int> AutoKickRpcPerSecond { get; private set; } = null!;
    /// <summary>
    /// Bytes allowed in a single incoming RPC. The default is 16384 (16 KiB), clamped into 512 to
    /// 10000000.
    /// </summary>
    internal static ConfigEntry<int> RpcMaxBytes { get; private set; } = null!;
    /// <summary>
    /// Bound only so the old key still has an entry; nothing in this class reads its value beyond
    /// binding it.
    /// </summary>
    internal static ConfigEntry<string> GrantedModerators { get; private set; } = null!;
    // Moderator tokens this host has issued, serialized as a list of
    // "<token>:<steamId>:<base64 name>[:<caps>]" entries. Import only: a value found here is moved
    // into its own file on the next start.
    internal static ConfigEntry<string> PromotedTokens { get; private set; } = null!;
    // Our own moderator tokens for hosts that promoted us. Per-host format is
    // "hostSteamId:token[:base64 host name[:base64 host lobby]]". Import only, like PromotedTokens.
    internal static ConfigEntry<string> MyModeratorTokens { get; private set; } = null!;
    /// <summary>
    /// Host-side switch, default true; its description says it has no effect while this client is
    /// not the host.
    /// </summary>
    internal static ConfigEntry<bool> GrantAdminMenu { get; private set; } = null!;
    /// <summary>
    /// Comma-separated Steam IDs as free text. Bind attaches no acceptable-values rule, so Value
    /// returns the string as stored; nothing in this class counts the entries the description caps
    /// at 64.
    /// </summary>
    internal static ConfigEntry<string> ProtectedPlayers { get; private set; } = null!;
    /// <summary>
    /// Default true, and the first of the display switches bound under the UI section.
    /// </summary>
    internal static ConfigEntry<bool> ShowHeadMarkers { get; private set; } = null!;
    /// <summary>
    /// Decides only whether this client draws the tints. The colors themselves come from
    /// NameColorHost, NameColorModerator and NameColorOverrides, which matter only while this
    /// client hosts.
    /// </summary>
    internal static ConfigEntry<bool> ShowModeratorNameColor { get; private set; } = null!;
    /// <summary>
    /// Six hex digits without '#', default ffd24a. No format rule is attached at bind time, so
    /// whatever text the file holds is what Value returns.
    /// </summary>
    internal static ConfigEntry<string> NameColorHost { get; private set; } = null!;
    /// <summary>
    /// Same form as NameColorHost, default 66b2ff; ServerListNameColor starts from that same value.
    /// </summary>
    internal static ConfigEntry<string> NameColorModerator { get; private set; } = null!;
    /// <summary>
    /// Comma-separated steamid:rrggbb pairs, empty by default. Its description says a pair here
    /// beats both role colors for that player, whatever their role.
    /// </summary>
    internal static ConfigEntry<string> NameColorOverrides { get; private set; } = null!;
    /// <summary>
    /// Local display switch, default true; which head each player gets is decided by the LobbyHeads
    /// entries the host sets.
    /// </summary>
    internal static ConfigEntry<bool> ShowLobbyHeads { get; private set; } = null!;
    /// <summary>
    /// Default true, a local preference like ShowLobbyHeads that changes only this client's screen.
    /// </summary>
    internal static ConfigEntry<bool> AnimateLobbyHeads { get; private set; } = null!;
    /// <summary>
    /// Head id as text, default "halo". Its description lists the valid ids from HeadStylesCore.Ids
    /// as they stand when Init runs, so that list is fixed into the description text for this
    /// launch.
    /// </summary>
    internal static ConfigEntry<string> HeadHost { get; private set; } = null!;
    /// <summary>
    /// Default "horns"; same id set and same host-only rule as HeadHost.
    /// </summary>
    internal static ConfigEntry<string> HeadModerator { get; private set; } = null!;
    /// <summary>
    /// Comma-separated steamid:head pairs, empty by default; the id "default" stands for the stock
    /// head.
    /// </summary>
    internal static ConfigEntry<string> HeadOverrides { get; private set; } = null!;
    /// <summary>
    /// This client's own request for when it moderates someone else's lobby. Empty, the default,
    /// leaves the host's choice in effect.
    /// </summary>
    internal static ConfigEntry<string> MyModeratorHead { get; private set; } = null!;
    /// <summary>
    /// Host-side switch, default true. By its description, a head set for a player in the Members
    /// panel wins whichever way this is set.
    /// </summary>
    internal static ConfigEntry<bool> PlayersBuildHeads { get; private set; } = null!;
    /// <summary>
    /// Comma-separated fields: five head names (hat, face, bottom, nose, mustache), then optionally
    /// five rrggbb colors, then optionally an upper part and its color, which makes up to twelve
    /// fields. An older three-field value, hat,face,bottom, is still accepted.
    /// </summary>
    internal static ConfigEntry<string> MyAvatar { get; private set; } = null!;
    /// <summary>
    /// Five slots separated by '|', each in the MyAvatar form or empty. For example "halo,,,,||||"
    /// holds one look with only a hat in the first slot, and the four separators mark out the four
    /// empty slots after it.
    /// </summary>
    internal static ConfigEntry<string> MySavedLooks { get; private set; } = null!;
    /// <summary>
    /// Six hex digits, empty by default. It is bound in the NameColors section even though it is
    /// declared among the head entries.
    /// </summary>
    internal static ConfigEntry<string> MyModeratorColor { get; private set; } = null!;
    /// <summary>
    /// Default true; a local display preference under the UI section.
    /// </summary>
    internal static ConfigEntry<bool> ShowEscMenuHeads { get; private set; } = null!;
    /// <summary>
    /// Default true. By its description, switching it off stops new recording only, and the list
    /// already kept stays until it is cleared.
    /// </summary>
    internal static ConfigEntry<bool> RememberRecentPlayers { get; private set; } = null!;
    /// <summary>
    /// Default true and local to this machine; its description says players without the mod see the
    /// list unchanged.
    /// </summary>
    internal static ConfigEntry<bool> ServerListHighlight { get; private set; } = null!;
    /// <summary>
    /// The property shares its name with the SharePermissions.UI.WinterLook enum, so inside this
    /// class the bare name WinterLook means this property. That is why Init spells the default out
    /// as SharePermissions.UI.WinterLook.InSeason.
    /// </summary>
    internal static ConfigEntry<WinterLook> WinterLook { get; private set; } = null!;
    internal static ConfigEntry<bool> ModSounds { get; private set; } = null!;
    /// <summary>
    /// PersistHistory and WriteForensicLog each govern their own local file, so switching one off
    /// leaves the other as it is.
    /// </summary>
    internal static ConfigEntry<bool> PersistHistory { get; private set; } = null!;
    /// <summary>
    /// Default true; by its description, events synced to this client as a moderator are never
    /// added to this log.
    /// </summary>
    internal static ConfigEntry<bool> WriteForensicLog { get; private set; } = null!;
    /// <summary>
    /// Independent of ShowGriefAlerts: this entry decides whether a History line is written, and
    /// the other decides whether the alert shows on screen.
    /// </summary>
    internal static ConfigEntry<bool> RecordGriefAlerts { get; private set; } = null!;
    /// <summary>
    /// How many past events the History page loads, clamped into 10 to 500, default 200.
    /// </summary>
    internal static ConfigEntry<int> PersistedHistoryCount { get; private set; } = null!;

    /// <summary>
    /// Seconds, from 0 to StartCountdownMaxSeconds (300); 0 means no countdown at all.
    /// </summary>
    internal static ConfigEntry<int> StartCountdownSeconds { get; private set; } = null!;
    /// <summary>
    /// Host-only rule, default true; off leaves leaving the shop to every player.
    /// </summary>
    internal static ConfigEntry<bool> ShopStartNeedsRunControl { get; private set; } = null!;
    /// <summary>
    /// Default true: after a Make host hand-over this client leaves the lobby. False keeps it there
    /// as a plain player.
    /// </summary>
    internal static ConfigEntry<bool> LeaveAfterHandover { get; private set; } = null!;
    /// <summary>
    /// Default true, so the Back to lobby button asks Yes/No first.
    /// </summary>
    internal static ConfigEntry<bool> ConfirmBackToLobby { get; private set; } = null!;
    /// <summary>
    /// Host-side, default true. Its description says it is applied when the lobby is created and
    /// again whenever it changes while this client hosts.
    /// </summary>
    internal static ConfigEntry<bool> AdvertiseInServerList { get; private set; } = null!;
    /// <summary>
    /// RRGGBB text, default 66b2ff, used only while AdvertiseInServerList is on. Its description
    /// says a value that is not a color falls back to the default blue.
    /// </summary>
    internal static ConfigEntry<string> ServerListNameColor { get; private set; } = null!;
    /// <summary>
    /// Master switch for the on-screen feed. ShowReturnAlerts and ShowGriefAlerts are described as
    /// hidden too while this is off.
    /// </summary>
    internal static ConfigEntry<bool> ShowNotifications { get; private set; } = null!;
    /// <summary>
    /// Default true; its description says it counts only what this computer's History still holds.
    /// </summary>
    internal static ConfigEntry<bool> ShowReturnAlerts { get; private set; } = null!;
    /// <summary>
    /// Default true; a local display preference that does not affect RecordGriefAlerts.
    /// </summary>
    internal static ConfigEntry<bool> ShowGriefAlerts { get; private set; } = null!;
    /// <summary>
    /// Dollars of valuables one player must lose, clamped into 1000 to 50000, default 10000; a 500
    /// in the file loads as 1000.
    /// </summary>
    internal static ConfigEntry<int> GriefAlertValue { get; private set; } = null!;
    /// <summary>
    /// Seconds each notification stays on screen, clamped into 2 to 10, default 4.
    /// </summary>
    internal static ConfigEntry<int> NotificationSeconds { get; private set; } = null!;
    /// <summary>
    /// Default true; the list is shown only to members of the channel.
    /// </summary>
    internal static ConfigEntry<bool> ShowPrivateChannelHud { get; private set; } = null!;
    /// <summary>
    /// One of four HudCorner members, default TopRight, stored by member name like the other enum
    /// entries.
    /// </summary>
    internal static ConfigEntry<HudCorner> PrivateChannelHudCorner { get; private set; } = null!;

    // 1-on-1 calls. KeyCode.None switches a key off.
    internal static ConfigEntry<KeyCode> Voice1on1AcceptKey { get; private set; } = null!;
    /// <summary>
    /// Default N. Like every key entry, KeyCode.None switches it off, and IsOwnHotkey never matches
    /// None.
    /// </summary>
    internal static ConfigEntry<KeyCode> Voice1on1DeclineKey { get; private set; } = null!;
    /// <summary>
    /// Default End, bound in the Notifications section beside the accept and decline keys.
    /// </summary>
    internal static ConfigEntry<KeyCode> Voice1on1HangUpKey { get; private set; } = null!;

    // How loud the private channel plays for this listener, in percent. 100 plays it exactly as the
    // game's own Master Volume delivers it (and above that, amplified past AudioSource's 1.0 cap);
    // below 100 it is wound down. Local only, and applied only to the private channel - ordinary
    // voice chat is never adjusted.
    internal static ConfigEntry<int> PrivateChannelVolume { get; private set; } = null!;

    // How far the private channel's automatic gain control may lift YOUR microphone, in dB. The
    // game's own voice chat stops it at 9 dB. Changes only how the channel transmits; applies
    // immediately, even while the channel is open.
    internal static ConfigEntry<int> PrivateChannelMicGain { get; private set; } = null!;

    // Moderators' own moderation tools.
    internal static ConfigEntry<int> PunishTumbleSeconds { get; private set; } = null!;
    /// <summary>
    /// Percent of the standard knock, clamped into 25 to 300, default 100.
    /// </summary>
    internal static ConfigEntry<int> PunishStrengthPercent { get; private set; } = null!;
    /// <summary>
    /// Seconds between two of a moderator's knock-downs, clamped into 0 to 600, default 10; 0 means
    /// no wait.
    /// </summary>
    internal static ConfigEntry<int> PunishModeratorWaitSeconds { get; private set; } = null!;

    /// <summary>
    /// Minutes, clamped into 0 to 30, default 0 meaning no limit. Its description says the value is
    /// read when a call opens, so a change reaches only the next call.
    /// </summary>
    internal static ConfigEntry<int> Voice1on1MaxMinutes { get; private set; } = null!;

    // How long a moderator or a player must wait between two 1-on-1 calls. 0 leaves starting a new
    // call as soon as the last one ended.
    internal static ConfigEntry<int> Voice1on1CooldownMinutes { get; private set; } = null!;

    // Whether players running the mod who are not moderators may start a 1-on-1 call with you or
    // with one of your moderators. On, any such player may start one and close it; off, players may
    // answer a call you start but not start one of their own, and one of theirs still waiting is
    // withdrawn. Moderators may always start one, and any player may always be called. Host only.
    internal static ConfigEntry<bool> Voice1on1PlayersMayCall { get; private set; } = null!;

    // Chosen language for this mod's own text (mod menu, History, notifications, warnings). Saved
    // here only - the game's text is never touched.
    internal static ConfigEntry<Language> UiLanguage { get; private set; } = null!;
    // Set after the first-run language guess so the guess never repeats once you have moved on.
    internal static ConfigEntry<bool> LanguageAutoDetected { get; private set; } = null!;

    // The newest set of offered languages the one-time language guess has seen. When an update adds
    // languages, a player still on English is guessed at once more, among the new languages only;
    // a language they chose themselves is never overridden.
    internal static ConfigEntry<int> LanguageGuessRevision { get; private set; } = null!;

    // LateJoinPlus switches this mod off when it finds it installed, and from 1.2.2 makes you pick
    // one of the two. On, this mod takes itself off LateJoinPlus's switch-off list while loading,
    // keeps running beside it and adds a 'Keep SharePermissions with LateJoin functionalities'
    // button to the pick-one window. Does nothing without LateJoinPlus installed.
    internal static ConfigEntry<bool> KeepRunningBesideLateJoinPlus { get; private set; } = null!;

    // With LateJoinPlus kept running (above): trim it down to the one thing SharePermissions does
    // not do, joining a run already in progress. Everything SharePermissions covers itself is
    // switched off there, and LateJoinPlus keeps its own settings in its own config file. Takes
    // effect at the next launch. Does nothing without LateJoinPlus installed.
    internal static ConfigEntry<bool> LateJoinPlusJoinOnly { get; private set; } = null!;

    // Set by the green 'Keep SharePermissions with LateJoin functionalities' button in LateJoinPlus's
    // 'Mod conflict' window. On, that window no longer asks and both mods run; off, it asks again at
    // the next launch.
    internal static ConfigEntry<bool> LateJoinPlusKeepBoth { get; private set; } = null!;

    // When the escape menu's player list stands in two columns (a big-lobby list mod's Split layout),
    // put both columns side by side on the right of the screen, first players in the right column,
    // spaced so no row covers another row's buttons or the menu's own. A one-column list is left as
    // it is. Applied live.
    internal static ConfigEntry<bool> EscListRightColumns { get; private set; } = null!;

    // Who is allowed to join what this client hosts. FriendsOnly and InvitesOnly set the Steam lobby
    // friends-only or invite-only, hide it from the server list and kick a player who did not come in
    // through it; Nobody shuts the lobby to new players; Everyone leaves the game's own choice alone.
    // Applied at once and kept while hosting.
    internal static ConfigEntry<JoinPolicy> WhoCanJoin { get; private set; } = null!;

    // Stay in the lobby when a player forcibly makes themselves host while the real host is still in
    // the room. As the host, take the host role back and ban them. Local protection for every player
    // running the mod.
    internal static ConfigEntry<bool> BlockHostHijack { get; private set; } = null!;

    // Block a voice stream that claims another player's character, junk voice data sent instead of a
    // character id, and a voice that takes over a character someone is already speaking through.
    // Silenced on this machine only; the host records it in History.
    internal static ConfigEntry<bool> VoiceGuard { get; private set; } = null!;

    // Lobbies this client hosts publish each player's Steam ID as Photon's Steam login reported it, so
    // each player's identity is bound to it on join. Applies to the next lobby hosted.
    internal static ConfigEntry<bool> PublishSteamIds { get; private set; } = null!;

    // Keyboard shortcuts.
    internal static ConfigEntry<KeyCode> ModMenuKey { get; private set; } = null!;
    /// <summary>
    /// Default H; one of the eight keys IsOwnHotkey compares against.
    /// </summary>
    internal static ConfigEntry<KeyCode> ReviveHealKey { get; private set; } = null!;
    /// <summary>
    /// Default Mouse1, the right mouse button. With the defaults, a right click therefore counts as
    /// one of this mod's hotkeys in IsOwnHotkey.
    /// </summary>
    internal static ConfigEntry<KeyCode> MemberSpectateKey { get; private set; } = null!;
    /// <summary>
    /// Default Mouse2, the middle mouse button; also one of the keys IsOwnHotkey checks.
    /// </summary>
    internal static ConfigEntry<KeyCode> MemberReviveKey { get; private set; } = null!;
    /// <summary>
    /// Default J; the last of the eight keys IsOwnHotkey checks.
    /// </summary>
    internal static ConfigEntry<KeyCode> GriefWatchKey { get; private set; } = null!;

    // While spectating, who receives your voice: the player you watch (true) or everybody near your body, as the game does (false).
    internal static ConfigEntry<bool> SpectateVoiceTargetOnly { get; private set; } = null!;

    /// <summary>Maximum for the start countdown: 5 minutes.</summary>
    internal const int StartCountdownMaxSeconds = 300;

    /// <summary>
    /// Attached as a tag to the descriptions of the two token entries. BepInEx itself only keeps
    /// tags in ConfigDescription.Tags and does not act on them.
    /// </summary>
    private const string HideFromRepoConfigTag = "HideFromREPOConfig";
    /// <summary>
    /// Binds every entry and must be called once, with the plugin's ConfigFile, before anything
    /// reads a property. Bind creates an entry with its default when the file has no such key and
    /// otherwise loads the stored value, so the defaults below apply only to keys not yet in the
    /// file. HeadStylesCore.Ids must be usable by now, because three head descriptions read it.
    /// </summary>
    internal static void Init(ConfigFile config)
    {
        // Plain-string description overload: no value range and no tags.
        GrantedModerators = config.Bind("Moderators", "GrantedModerators", "",
            "Deprecated and unused as of the token-based promotion model; kept only so older config " +
            "files load without error. Runtime moderator grants are now issued as capability tokens " +
            "(see PromotedTokens). Safe to delete.");
        // Uses the full ConfigDescription form only to attach HideFromRepoConfigTag. The null in
        // that call means no acceptable-values rule, so any text is accepted.
        PromotedTokens = config.Bind("Moderators", "PromotedTokens", "",
            new ConfigDescription(
                "Import only - leave empty. The moderator tokens this host has issued are kept in their " +
                "own file outside the BepInEx config folder (%LOCALAPPDATA%\\SharePermissions), so " +
                "exporting or sharing this mod profile never shares them. A value found here (entries " +
                "are a bare token or token:steamId:base64Name[:caps]) is moved into that file on the next start and " +
                "this entry is cleared. Manage grants from the in-game Members and Access tabs.",
                null, HideFromRepoConfigTag));
        // Same shape as PromotedTokens: empty default, no value rule and the same tag.
        MyModeratorTokens = config.Bind("Moderators", "MyModeratorTokens", "",
            new ConfigDescription(
                "Import only - leave empty. The moderator tokens THIS client holds for hosts that " +
                "promoted you are kept in their own file outside the BepInEx config folder " +
                "(%LOCALAPPDATA%\\SharePermissions), so exporting or sharing this mod profile never " +
                "shares them. A value found here (entries are hostSteamId:token[:base64HostName" +
                "[:base64Lobby]]) is moved into that file on the next start and this entry is " +
                "cleared. On join the host asks for proof of the token and this client answers " +
                "with a one-time code computed from it, so the token itself never leaves this " +
                "machine.",
                null, HideFromRepoConfigTag));
        // Default true; a host-side switch bound under the Moderators section.
        GrantAdminMenu = config.Bind("Moderators", "GrantAdminMenu", true,
            "Let your moderators open the R.E.P.O. Admin Menu while you are hosting. Requires the Admin " +
            "Menu mod installed on BOTH machines - it is a local menu, so there is nothing to unlock on a " +
            "moderator who does not have it. Host-authoritative: turning this off re-locks every " +
            "moderator's menu, and the host still ignores any settings they try to push. Has no effect when " +
            "you are not the host.");
        // AcceptableValueRange(1, 10): a stored 0 loads as 1 and a stored 15 as 10.
        PunishTumbleSeconds = config.Bind("Moderators", "PunishTumbleSeconds", 3,
            new ConfigDescription(
                "Applies only when you are the host: how many seconds Punish keeps the player being " +
                "spectated knocked down (key 5 on the spectate strip, for you and for moderators with the " +
                "Punish permission). Punish knocks them into a tumble, like a hit, and takes no health. " +
                "Also on the Settings tab (Punish).",
                new AcceptableValueRange<int>(1, 10)));
        // The range of 25 to 300 around a default of 100 lets the knock drop to a quarter of
        // standard or rise to three times it.
        PunishStrengthPercent = config.Bind("Moderators", "PunishStrengthPercent", 100,
            new ConfigDescription(
                "Applies only when you are the host: how hard Punish knocks the player being spectated, " +
                "in percent of the standard knock - how far they are thrown and how fast they spin. 100 = " +
                "standard. Also on the Settings tab (Punish).",
                new AcceptableValueRange<int>(25, 300)));
        // Range 0 to 600 seconds, so the wait can reach ten minutes.
        PunishModeratorWaitSeconds = config.Bind("Moderators", "PunishModeratorWaitSeconds", 10,
            new ConfigDescription(
                "Applies only when you are the host: how many seconds a moderator waits between two " +
                "Punish knock-downs. 0 = no wait. Your own hits never wait. Also on the Settings tab " +
                "(Punish).",
                new AcceptableValueRange<int>(0, 600)));
        // No acceptable-values rule, so the comma-separated list is kept exactly as typed.
        ProtectedPlayers = config.Bind("Moderators", "ProtectedPlayers", "",
            "Steam IDs (comma-separated) of players your moderators can neither kick nor ban - you " +
            "still can, and your own flood protection still applies to them. Managed from the " +
            "Members tab (click a player > Protect from moderators); safe to edit by hand, up to " +
            "64 entries. Not offered for moderators, who are already immune to each other: an entry " +
            "for a player you later promote stays here and applies again if you demote them. " +
            "Applies only when you are the host.");


        // The section changes here from Moderators to UI. The section string is part of each
        // entry's identity in the file, so moving an entry to another section makes Bind start it
        // from its default.
        ShowHeadMarkers = config.Bind("UI", "ShowHeadMarkers", true,
            "Show the in-world role markers (crown/gem/diamond) above player heads in the lobby and truck.");
        // Default true and local only; the colors it applies come from the NameColors entries
        // bound next.
        ShowModeratorNameColor = config.Bind("UI", "ShowModeratorNameColor", true,
            "Tint host and moderator names with the host's chosen name colors - in the lobby player " +
            "list, on the floating name above their head in-game, and on the escape menu's per-player " +
            "volume rows. Your own display preference: turning it off shows stock names to you and " +
            "nobody else. The colors themselves are set by the host (see the NameColors section).");
        // Hex text without '#'. With no rule attached, a '#' or any other text in the file is kept
        // as typed.
        NameColorHost = config.Bind("NameColors", "NameColorHost", "ffd24a",
            "Color for the HOST's nickname, as 6 hex digits (RRGGBB, no '#'). Applies only when you are " +
            "the host: your choice is sent to everyone running the mod. Managed by the Mod panel's " +
            "Settings tab; safe to edit by hand.");
        // Default 66b2ff; same form and same host-only rule as NameColorHost.
        NameColorModerator = config.Bind("NameColors", "NameColorModerator", "66b2ff",
            "Color for MODERATOR nicknames, as 6 hex digits (RRGGBB, no '#'). Applies only when you are " +
            "the host, and is sent to everyone running the mod. Managed by the Mod panel's Settings " +
            "tab; safe to edit by hand.");
        // Empty default; pairs are separated by commas and each pair by a colon.
        NameColorOverrides = config.Bind("NameColors", "NameColorOverrides", "",
            "Per-player nickname colors, as steamid:rrggbb pairs separated by commas. Overrides the two " +
            "role colors above for those players, whatever their role. Managed by the Members panel; " +
            "safe to edit by hand.");
        // Default true; the heads come from the LobbyHeads section that follows.
        ShowLobbyHeads = config.Bind("UI", "ShowLobbyHeads", true,
            "Show the host's chosen lobby heads - the halos, horns, hats and reshaped faces on the little " +
            "heads in the lobby player list, and on the list of dead players while you spectate. Your own " +
            "display preference: turning it off shows stock heads to you and nobody else. The heads " +
            "themselves are set by the host (see the LobbyHeads section).");
        // The description names each animation in words. It is text only and changes nothing about
        // which heads animate.
        AnimateLobbyHeads = config.Bind("UI", "AnimateLobbyHeads", true,
            "Animate the lobby heads: the halo floats, the propeller spins, confetti bursts from the " +
            "party hat, a butterfly visits the flower crown, a nut bonks the hard hat, a snowflake " +
            "lands on the earmuffs, the antenna, the sprout, the witch hat and the shark fin sway, " +
            "the sombrero dances, rain falls from the rain cloud, the flames flicker, a candle " +
            "flickers in the jack-o'-lantern, the light bulb buzzes, the alert flashes, the " +
            "monster's bolts spark, the music notes rock to a beat, the clown nose honks, the pig " +
            "snorts, the mushroom boings, the beanie's pom-pom bounces, the cowboy hat tips, the " +
            "jester's bells jingle, the traffic cone wobbles, the tassel swings, the nesting bird " +
            "pecks, the arrow quivers, the mohawk bristles, the ushanka flaps, the mustache " +
            "wiggles, the unibrow goes up, the bandage throbs, the blush flushes, a tear drips, the " +
            "cat, bunny and bear ears twitch, the bandit's mask flaps, the 3D glasses glitch, the " +
            "owl, the panda and the reshaped faces blink, the angry eye twitches, a few heads " +
            "twinkle now and then, and the visor, googly, spiral, heart, star, pixel, X, dollar, " +
            "sparkly and target eyes move. Most heads hold still while their player talks (googly " +
            "eyes still wobble), and every head holds still in the list of dead players while you " +
            "spectate. Your own display preference: turning it off shows every head still, to you " +
            "and nobody else.");
        // string.Join(", ", HeadStylesCore.Ids) is evaluated at this call. An id added to that
        // list later in the session will not appear in this description until Init runs again.
        HeadHost = config.Bind("LobbyHeads", "HeadHost", "halo",
            "Lobby head for the HOST, one of: " + string.Join(", ", HeadStylesCore.Ids) + ". " +
            "Applies only when you are the host: your choice is sent to everyone running the mod. " +
            "Managed by the Mod panel's Settings tab; safe to edit by hand.");
        // Second description built from HeadStylesCore.Ids; default "horns".
        HeadModerator = config.Bind("LobbyHeads", "HeadModerator", "horns",
            "Lobby head for MODERATORS, one of: " + string.Join(", ", HeadStylesCore.Ids) + ". " +
            "Applies only when you are the host, and is sent to everyone running the mod. Managed by " +
            "the Mod panel's Settings tab; safe to edit by hand.");
        // No Join here: the description refers to the names listed under HeadHost instead.
        HeadOverrides = config.Bind("LobbyHeads", "HeadOverrides", "",
            "Per-player lobby heads, as steamid:head pairs separated by commas, using the head names " +
            "listed above. Overrides the two role heads for those players, whatever their role; " +
            "'default' gives a player the stock head. Managed by the Members panel; safe to edit by " +
            "hand.");
        // Bool default true in the LobbyHeads section; host-side only.
        PlayersBuildHeads = config.Bind("LobbyHeads", "PlayersBuildHeads", true,
            "Applies only when you are the host: whether the heads players running the mod assemble " +
            "for themselves (a hat, eyes, a nose, a mustache and a bottom) are shown in your lobby. " +
            "Off shows everyone the head you chose for them instead, at once; turning it back on " +
            "brings their own heads back. A head you set for a player in the Members panel wins " +
            "either way.");
        // Third and last description built from HeadStylesCore.Ids; 'default' is named separately
        // as the stock head.
        MyModeratorHead = config.Bind("LobbyHeads", "MyModeratorHead", "",
            "Your OWN lobby head while you are a moderator in someone else's lobby, one of: " +
            string.Join(", ", HeadStylesCore.Ids) + " ('default' is the stock head). Empty uses the " +
            "host's choice. Saved here and used in every lobby you moderate, but only a host running a " +
            "version of the mod that supports it applies it, and a head the host sets for you wins over " +
            "it. Managed from the Mod panel's Settings tab; safe to edit by hand.");
        // Empty default, which its description says hands the choice to the host.
        MyAvatar = config.Bind("LobbyHeads", "MyAvatar", "",
            "Your OWN assembled lobby head, as five fields hat,face,bottom,nose,mustache: " +
            "each a head name whose hat, face (the eyes), bottom, nose or mustache you wear, " +
            "or empty for the stock part, optionally followed by five colors " +
            "hatColor,faceColor,bottomColor,noseColor,mustacheColor (rrggbb hex, empty = the " +
            "piece's own colors; ignored for a piece that takes no color), then optionally " +
            "upper,upperColor: a head name whose upper part (fangs, nose hole, crack) you " +
            "wear over your eyes. Empty (or every piece empty) uses the host's choice. An " +
            "older entry of three fields, hat,face,bottom, still works: a nose or mustache " +
            "named as its face moves to its own slot. Saved here and used in every lobby, " +
            "but only a host running a version of the mod that supports it, with " +
            "PlayersBuildHeads on, shows it, and a head the host sets for you wins over it. " +
            "A name that does not offer that part reads as stock. Safe to edit by hand.");
        // Empty default; its description says the value stays on this computer.
        MySavedLooks = config.Bind("LobbyHeads", "MySavedLooks", "",
            "Your saved looks on the My head page: five slots separated by |, each an assembled " +
            "head in the MyAvatar form (hat,face,bottom,nose,mustache, optionally followed by " +
            "five colors: rrggbb hex, empty = the piece's own colors; ignored for a piece that " +
            "takes no color) or empty. Only on this computer, never sent to anyone. Managed from " +
            "the My head page; safe to edit by hand.");
        // Empty default, meaning the host's choice applies.
        MyModeratorColor = config.Bind("NameColors", "MyModeratorColor", "",
            "Your OWN name color while you are a moderator in someone else's lobby, as six hex digits " +
            "(rrggbb). Empty uses the host's choice. Saved here and used in every lobby you moderate, " +
            "but only a host running a version of the mod that supports it applies it, and a color the " +
            "host sets for you wins over it. Managed from the Mod panel's Settings tab; safe to edit " +
            "by hand.");
        // Default true; a local display preference under the UI section.
        ShowEscMenuHeads = config.Bind("UI", "ShowEscMenuHeads", true,
            "Show each player's lobby head beside their name in the escape menu's player list. Your own " +
            "display preference.");
        // Default true; off stops recording but keeps the list.
        RememberRecentPlayers = config.Bind("UI", "RememberRecentPlayers", true,
            "Remember the players you play with on the Recent tab (kept privately on this computer, " +
            "never shared), and add them to Steam's own Recent players list. Off stops recording; the " +
            "list stays until you clear it.");
        // Default true; local to this machine.
        ServerListHighlight = config.Bind("UI", "ServerListHighlight", true,
            "Local to your machine: in the public server list, mark lobbies hosted with SharePermissions " +
            "with a small blue SP tag and list them first. Players without the mod see the list " +
            "unchanged either way.");
        // The enum default has to be fully qualified because the bare name WinterLook refers to
        // the property being assigned.
        WinterLook = config.Bind("UI", "WinterLook", SharePermissions.UI.WinterLook.InSeason,
            "The winter look of this mod's own menu pages: gentle snowfall behind the text and a " +
            "small snowflake beside the page title. InSeason shows it from 15 December to 7 " +
            "January (by this computer's date, both days included, every year), Always shows it " +
            "all year, Off never. Decoration only: role colors, name colors and button colors are " +
            "unchanged, and nothing outside the mod's menus is touched. Your own display " +
            "preference. Also set from the Mod panel's Settings tab (Looks).");
        // Default true. The file name in the description is text only; this entry stores just the
        // switch.
        PersistHistory = config.Bind("History", "PersistHistory", true,
            "Keep moderation History across sessions in a local file, " +
            "sharepermissions-history.jsonl, in this profile's private folder under " +
            "%LOCALAPPDATA%\\SharePermissions (outside this config folder, so a profile export " +
            "never includes it; Diagnostics names the folder). Events you record and events synced " +
            "to you as a moderator both persist, each under the lobby it belongs to: History shows " +
            "your own lobbies' past while you host, and that host's while you moderate for someone " +
            "else. Turning this off stops writing to that file and hides past sessions. The " +
            "separate forensic sharepermissions.log has its own setting.");
        // Default true; its description limits the lines to one per player a minute.
        RecordGriefAlerts = config.Bind("History", "RecordGriefAlerts", true,
            "Host: write a History line when this computer raises a kill or lost-valuables alert " +
            "(see ShowGriefAlerts), worded as a guess (\"Possible teamkill\", \"Possible loot " +
            "loss\"), naming the player and their Steam ID. It syncs to moderators like every " +
            "History line. At most one line per player a minute; the next one says how many alerts " +
            "were left out. Independent of whether the alerts are shown on screen. Off writes none.");
        // Default true; separate from PersistHistory, so either file can be kept without the
        // other.
        WriteForensicLog = config.Bind("History", "WriteForensicLog", true,
            "Append every moderation event this client records to sharepermissions.log, in this " +
            "profile's private folder under %LOCALAPPDATA%\\SharePermissions (outside this config " +
            "folder, so a profile export never includes it; Diagnostics names the folder). A " +
            "plain-text forensic trail that survives 'Clear history' and is never shown in-game. " +
            "Events synced to you as a moderator are never written here.");
        // A ConfigDescription with a range and no tags: the count is clamped into 10 to 500.
        PersistedHistoryCount = config.Bind("History", "PersistedHistoryCount", 200,
            new ConfigDescription("How many past events the History page loads from the persistent file",
                new AcceptableValueRange<int>(10, 500)));

        // FloodMode.Kick as the default means a fresh config both drops floods and kicks flooders.
        Mode = config.Bind("FloodProtection", "Mode", FloodMode.Kick,
            "RPC-flood handling: Off = disabled; LogOnly = measure and log peaks but never kick; Kick = drop floods " +
            "locally and kick flooders (host kicks directly; moderators request the host). Dropping starts at " +
            "RpcFloodPerSecond; kicking needs the higher AutoKickRpcPerSecond. Moderators' own RPCs are never flood-checked.");
        // Range 1 to 10000, default 50; at 1, anything past one RPC a second from a player would
        // be dropped.
        RpcFloodPerSecond = config.Bind("FloodProtection", "RpcFloodPerSecond", 50,
            new ConfigDescription("Per-player incoming RPC/second above which packets are dropped locally " +
                                  "(survivability). This alone never kicks anyone - see AutoKickRpcPerSecond.",
                                  new AcceptableValueRange<int>(1, 10000)));
        // The minimum equals the default, 350. BepInEx's clamp on load is what makes the floor
        // hold: a smaller number in the file is raised to 350 before any reader sees Value.
        AutoKickRpcPerSecond = config.Bind("FloodProtection", "AutoKickRpcPerSecond", 350,
            new ConfigDescription("Per-player incoming RPC/second required before a flooder is actually kicked (Kick mode). " +
                                  "Deliberately well above RpcFloodPerSecond so a transient burst - e.g. the RPC storm every " +
                                  "client emits when someone joins the lobby - drops packets but never auto-kicks an innocent " +
                                  "player. The 350 floor is a hard minimum, not just a UI limit: a lower value here is raised " +
                                  "back to 350 on load, so no config can arm the auto-kick in join-storm territory. Clamped up " +
                                  "to RpcFloodPerSecond if set lower.",
                                  new AcceptableValueRange<int>(350, 100000)));
        // Default 16384 bytes; the range runs from 512 bytes up to 10000000.
        RpcMaxBytes = config.Bind("FloodProtection", "RpcMaxBytes", 16384,
            new ConfigDescription("Maximum size in bytes of a single incoming RPC before it is treated as a flood",
                                  new AcceptableValueRange<int>(512, 10000000)));

        // The upper bound comes from the StartCountdownMaxSeconds constant, but the description
        // spells out 300 and 5 minutes in its own words. The two have to change together.
        StartCountdownSeconds = config.Bind("Lobby", "StartCountdownSeconds", 5,
            new ConfigDescription("Seconds to count down before a run actually starts, counted from when the " +
                "game's own start prompt is confirmed - up to 300 (5 minutes). " +
                "Players running the mod see the countdown (players " +
                "without it see nothing; the level simply loads when it ends), and the host and moderators " +
                "with Run control can cancel it before it fires. Set to 0 to start as soon as the prompt is " +
                "confirmed, with no countdown. The host can always skip it: holding Shift while clicking " +
                "Start starts the run at once, without the countdown or the game's prompt, and " +
                "Shift-clicking Start while the countdown runs starts the run right then.",
                new AcceptableValueRange<int>(0, StartCountdownMaxSeconds)));
        // Default true, split across lines; a host-only rule.
        ShopStartNeedsRunControl = config.Bind("Lobby", "ShopStartNeedsRunControl",
            true,
            "Applies only when you are the host: in the shop, only you and moderators with Run control can " +
            "hold the truck screen that drives on to the next level. Anyone else who grabs it is let go " +
            "before the message is sent. Off lets every player leave the shop, as in the unmodded game. Also " +
            "on the Settings tab (Only Run control leaves the shop).");
        // Default true; also set from the Make host page, as its description says.
        LeaveAfterHandover = config.Bind("Lobby", "LeaveAfterHandover", true,
            "When you hand the lobby to a moderator (Make host): on, you leave the lobby once the new " +
            "host has taken over; off, you stay in it as a player, without moderator rights unless the " +
            "new host grants them. Also on the Make host page (Leave after the hand-over).");
        // Default true; the confirmation is local to this client.
        ConfirmBackToLobby = config.Bind("Lobby", "ConfirmBackToLobby", true,
            "Ask for a Yes/No confirmation before the 'Back to lobby' button returns everyone to the lobby.");
        // JoinPolicy.Everyone leaves the game's own public/private choice in effect, so a fresh
        // config changes nothing about who can join.
        WhoCanJoin = config.Bind("Lobby", "WhoCanJoin", JoinPolicy.Everyone,
            "Applies only when you are the host, in the lobby: who may join. Everyone leaves the game's own " +
            "public/private choice alone. FriendsOnly and InvitesOnly hide your lobby from the server list " +
            "and from random matchmaking (your Steam lobby is set friends-only, or invite-only) and kick a " +
            "player who did not come in through your Steam lobby; Nobody closes the lobby to new players. " +
            "Also the Who can join switch under the Mod button in the lobby; applied at once and kept " +
            "while you host.");
        // Default true; host-only, and applied again live whenever it changes.
        AdvertiseInServerList = config.Bind("Lobby", "AdvertiseInServerList", true,
            "Applies only when you are the host: your public lobby carries a SharePermissions mark that " +
            "players running the mod see in the server list (a small SP tag, listed first). Players " +
            "without the mod see the list unchanged. Applied when the lobby is created and again, live, " +
            "whenever it changes while you host. Also on the Settings tab (SP tag on my lobby).");
        // Default 66b2ff, the same value as NameColorModerator.
        ServerListNameColor = config.Bind("Lobby", "ServerListNameColor", "66b2ff",
            "Applies only when you are the host and the SP tag is on: the color players running the mod " +
            "see your lobby's NAME in on the server list, as 6 hex digits (RRGGBB, no '#'). A very dark " +
            "color is lightened on their screen so the name stays readable under the list's shading. " +
            "Applied when the lobby is created and again, live, whenever it changes while you host. " +
            "Also on the Settings tab (Lobby name color); safe to edit by hand - a value that is not a " +
            "color falls back to the default blue.");
        // The LobbyGuard section starts here; BlockHostHijack, VoiceGuard and PublishSteamIds each
        // default to true.
        BlockHostHijack = config.Bind("LobbyGuard", "BlockHostHijack", true,
            "Stay in the lobby when a player forcibly makes themselves host while the real host is still in the room " +
            "- the game would send everyone to the main menu. As the host: take the host role back and ban them. Local " +
            "protection: every player running the mod stays; players without it are thrown out as before. Also on the Settings tab (Block host takeover).");
        // Default true; a blocked voice goes silent on this machine only.
        VoiceGuard = config.Bind("LobbyGuard", "VoiceGuard", true,
            "Block a voice stream that claims another player's character, junk voice data sent instead of a character id, and a voice that takes over " +
            "a character someone is already speaking through. A blocked voice is silent on this machine only; the host records it in History. Also on the Settings " +
            "tab (Voice guard).");
        // Default true; its description says it applies to the next lobby hosted, not the current
        // one.
        PublishSteamIds = config.Bind("LobbyGuard", "PublishSteamIds", true,
            "Lobbies you host publish each player's Steam ID as Photon's Steam login reported it: the game logs " +
            "every player into Photon with a Steam ticket, so that id comes from the login rather than from " +
            "anything the player's game announces, unlike the name and the Steam ID a client announces for " +
            "itself. The mod binds each player's identity to it the moment they join and records a player " +
            "whose announced Steam ID differs. Applies to the next lobby you host. Also on the Settings tab " +
            "(Publish Steam IDs).");
        // Default true; its description says History records events whether or not this is on.
        ShowNotifications = config.Bind("Notifications", "ShowNotifications", true,
            "Show short on-screen notifications: moderation events (host and moderators - a live " +
            "mirror of the History feed), the reminder when a player you have notes on joins, the " +
            "alert when a player History has removed before joins again, and your own promote/demote " +
            "notices. Replies to your own actions (a declined or unanswered 1-on-1, a kick, ban, " +
            "promotion or note that did not go through) and the warnings and endings of a 1-on-1 you " +
            "are in or were invited to always show. Local display preference; History records " +
            "everything regardless.");
        // The 500 in the description is History's own size, not a value this entry holds; the
        // entry is only a switch.
        ShowReturnAlerts = config.Bind("Notifications", "ShowReturnAlerts", true,
            "Host and moderators: when a player joins whom the History on this computer has " +
            "kicked or banned before, show how many times and how long ago. Counts what this " +
            "computer's History still holds (its newest 500 events, across every lobby " +
            "it hosted or moderated). Hidden too while ShowNotifications is off. Local display " +
            "preference; also on the Settings tab.");
        // Default true; the dollar threshold is GriefAlertValue.
        ShowGriefAlerts = config.Bind("Notifications", "ShowGriefAlerts", true,
            "Host and moderators: show an alert when a player may have killed a teammate, or when " +
            "valuables worth a lot are lost by one player's doing (see GriefAlertValue), so you can " +
            "spectate them. A best guess from what this computer sees, in a level, the shop and the " +
            "truck, never in the arena. These alerts are part of the notification feed, so they are " +
            "hidden too while ShowNotifications is off. Local display preference.");
        // Range 1000 to 50000 dollars, default 10000.
        GriefAlertValue = config.Bind("Notifications", "GriefAlertValue", 10000,
            new ConfigDescription("Host and moderators: how many dollars of valuables one player has to " +
                "lose, within about a minute, before an alert names them (ShowGriefAlerts). Local display " +
                "preference.", new AcceptableValueRange<int>(1000, 50000)));
        // Range 2 to 10 seconds, default 4.
        NotificationSeconds = config.Bind("Notifications", "NotificationSeconds", 4,
            new ConfigDescription("How long each notification stays on screen, in seconds",
                new AcceptableValueRange<int>(2, 10)));
        // Default true; the corner it sits in is PrivateChannelHudCorner.
        ShowPrivateChannelHud = config.Bind("Notifications", "ShowPrivateChannelHud", true,
            "While a private voice channel you are in is on, show an always-visible on-screen list of " +
            "its members and who is talking. Local display preference; channel members only.");
        // Bound under UI even though it sits among the Notifications entries.
        ModSounds = config.Bind("UI", "ModSounds", true,
            "Play a short sound when someone joins or leaves the private voice channel, and when this " +
            "mod shows a notification. Uses the game's own menu sounds, so the game's volume settings " +
            "apply. Local to your machine.");
        // HudCorner.TopRight default; the description names all four corners.
        PrivateChannelHudCorner = config.Bind("Notifications", "PrivateChannelHudCorner", HudCorner.TopRight,
            "Which screen corner the private-channel member list sits in: TopLeft, TopRight, BottomLeft " +
            "or BottomRight. BottomLeft sits just above the notification toasts and the 1-on-1 invite " +
            "prompt, which keep that corner.");
        // Default Y. BepInEx stores the KeyCode member name, such as Y or F9, and parses it back.
        Voice1on1AcceptKey = config.Bind("Notifications", "Voice1on1AcceptKey", KeyCode.Y,
            "Key that accepts a 1-on-1 voice invite while its prompt is on screen. Any Unity KeyCode " +
            "name (Y, F9, KeypadPlus, ...); None switches the key off. Local to your machine. Also set " +
            "from the Mod panel's Settings tab (1-on-1 calls).");
        // Default N; None switches it off.
        Voice1on1DeclineKey = config.Bind("Notifications", "Voice1on1DeclineKey", KeyCode.N,
            "Key that declines a 1-on-1 voice invite while its prompt is on screen. Any Unity KeyCode " +
            "name; None switches the key off. Local to your machine. Also set from the Mod panel's " +
            "Settings tab (1-on-1 calls).");
        // Default End; None switches it off.
        Voice1on1HangUpKey = config.Bind("Notifications", "Voice1on1HangUpKey", KeyCode.End,
            "Key that ends a 1-on-1 voice call you are in - the same as the Hang up row on the microphone " +
            "tab. Does nothing in the whole-team channel. Any Unity KeyCode name; None switches the key " +
            "off. Local to your machine. Also set from the Mod panel's Settings tab (1-on-1 calls).");
        // The default of 300 is the top of the 0 to 300 range, so a fresh config plays the private
        // channel at full boost; 100 is the untouched level.
        PrivateChannelVolume = config.Bind("Voice", "PrivateChannelVolume", 300,
            new ConfigDescription(
                "How loud the private voice channel plays for YOU, in percent. 100 leaves it exactly as " +
                "the game's own Master Volume and Proximity Voice settings deliver it, below 100 " +
                "quietens it, and above 100 amplifies it past the level a plain AudioSource can reach - " +
                "the default is full boost, wound down from rather than up to. Local to your " +
                "machine, applied only to the private channel - it never touches ordinary voice chat " +
                "and is never sent to anyone. Also on the Mod panel's voice-channel tab (for a player " +
                "who is not a moderator, the Settings tab of the 1-on-1 calls panel).",
                new AcceptableValueRange<int>(0, 300)));
        // The 20 passed to Bind and the "default 20" in the text are separate literals. The text's
        // claim works out: 20 dB is a factor of 10 in amplitude and 9 dB about 2.82, and 10 / 2.82
        // is roughly 3.5, the "three and a half times" it names.
        PrivateChannelMicGain = config.Bind("Voice", "PrivateChannelMicGain",
            20,
            new ConfigDescription(
                "How far the private channel's automatic gain control may lift YOUR microphone before " +
                "sending it to the other members, in dB. The game's own voice chat allows 9, which leaves " +
                "a quiet microphone quiet; the default 20" +
                " lets the same control raise it about three and a half times further, and it still " +
                "turns a loud microphone down. Changes how you sound to the others in the private " +
                "channel and nothing else - ordinary voice chat is untouched. Applies immediately, even " +
                "while the channel is open.",
                new AcceptableValueRange<int>(0, 40)));

        // Range 0 to 30 minutes; 0 means no limit.
        Voice1on1MaxMinutes = config.Bind("Voice", "Voice1on1MaxMinutes", 0,
            new ConfigDescription(
                "Applies only when you are the host: the longest a 1-on-1 voice call that a moderator " +
                "or a player starts (with you or with anyone else) may run, in minutes. You end it for " +
                "everyone at that point. 0 = no limit. Calls you " +
                "start yourself are never limited. Read when a call opens, so a change applies to " +
                "the next call. Also on the Settings tab (1-on-1 calls).",
                new AcceptableValueRange<int>(0, 30)));
        // Range 0 to 30 minutes; 0 means no wait.
        Voice1on1CooldownMinutes = config.Bind("Voice", "Voice1on1CooldownMinutes", 0,
            new ConfigDescription(
                "Applies only when you are the host: after a 1-on-1 voice call that a moderator or a " +
                "player started ends, for any reason, how many minutes that caller waits before " +
                "starting another. 0 = no wait. Calls you start " +
                "yourself never count. Read when a call opens. Also on the Settings tab (1-on-1 calls).",
                new AcceptableValueRange<int>(0, 30)));
        // Default true; host-only.
        Voice1on1PlayersMayCall = config.Bind("Voice", "Voice1on1PlayersMayCall", true,
            "Applies only when you are the host: whether players running the mod who are not moderators " +
            "may start a 1-on-1 voice call with you or one of your moderators. Turning it off stops new " +
            "calls from players at once (an invitation a player sent that is still waiting is withdrawn); " +
            "a call already running goes on, and you and your moderators can still call any player " +
            "running the mod. Also on the Settings tab (1-on-1 calls).");

        // The key is "Language" while the property is UiLanguage. The file uses the key string, so
        // renaming the property keeps saved choices and renaming the key does not.
        UiLanguage = config.Bind("General", "Language", Language.English,
            "Language for this mod's own text: English, Russian, Spanish, Italian, Portuguese (Brazil), Japanese, German or French. " +
            "The game's own text is unaffected. On first run this is guessed from the game's language, " +
            "then your system language; after that it is yours. The only later guess is a one-time " +
            "offer of newly added languages to a player still on English.");
        // Default true; its description says it takes effect at the next launch.
        KeepRunningBesideLateJoinPlus = config.Bind("General", "KeepRunningBesideLateJoinPlus", true,
            "LateJoinPlus (modmaker.repo.latejoinplus) switches SharePermissions off completely when it " +
            "finds it installed, and from 1.2.2 makes you pick one of the two at the main menu. On, SharePermissions takes itself off " +
            "LateJoinPlus's switch-off list while loading and keeps running beside it, adds a green " +
            "'Keep SharePermissions with LateJoin functionalities' button to that pick-one window (see " +
            "LateJoinPlusKeepBoth), and switches on LateJoinPlus's own 'SharePermissions installed' mode, " +
            "in which LateJoinPlus leaves the start countdown, the name colors and the server-list tag to " +
            "SharePermissions. Off lets LateJoinPlus switch SharePermissions off. LateJoinPlus's own " +
            "'Mod conflicts' choice still counts when you set it: KeepLateJoinPlus keeps SharePermissions " +
            "from loading, KeepSharePermissions turns all of LateJoinPlus off; leave it on Ask to run " +
            "both. Does nothing without LateJoinPlus installed; takes effect at the next launch. The " +
            "Diagnostics panel's LateJoinPlus line says what happened.");
        // Default false; set from the pick-one window's button, and it needs
        // KeepRunningBesideLateJoinPlus on.
        LateJoinPlusKeepBoth = config.Bind("General", "LateJoinPlusKeepBoth", false,
            "Set by the green 'Keep SharePermissions with LateJoin functionalities' button in LateJoinPlus's " +
            "'Mod conflict' window (LateJoinPlus 1.2.2 and later). On, that window no longer asks about " +
            "SharePermissions and both mods run, LateJoinPlus trimmed to its late joining " +
            "(LateJoinPlusJoinOnly). Off, the window asks again at the next launch. Needs " +
            "KeepRunningBesideLateJoinPlus on.");
        // Default true; its description says it is applied live.
        EscListRightColumns = config.Bind("General", "EscListRightColumns", true,
            "When the escape menu's player list stands in two columns (MorePlayerList's Split layout, " +
            "for big lobbies), put both columns side by side on the right of the screen, first players " +
            "in the right column, spaced so that no row covers another row's kick or profile button and " +
            "none covers the menu's own buttons. A one-column list is left as it is. Off, the columns " +
            "stay where the list mod puts them. Applied live.");
        // Default true; its description says it takes effect at the next launch.
        LateJoinPlusJoinOnly = config.Bind("General", "LateJoinPlusJoinOnly", true,
            "With LateJoinPlus installed and kept running (above): trim it to the one thing it does " +
            "that SharePermissions does not, joining a run in progress (with its bigger lobbies and its " +
            "map sync for joiners). Its Lobby Guard, moderation, admin panel, calls and phone, name " +
            "colors, start countdown, pause-menu kick buttons and player tags, loading-screen player " +
            "list, overlays, server-list tag and highlight, menu, title buttons and menu key are " +
            "switched off, so nothing runs twice; its own settings are then in its config file. Off, " +
            "LateJoinPlus runs in full beside SharePermissions. Also on the Settings tab (LateJoinPlus). " +
            "Takes effect at the next launch; the Diagnostics panel's LateJoinPlus line says what was " +
            "switched off.");

        // Default F7; the first of the eight keys IsOwnHotkey checks.
        ModMenuKey = config.Bind("General", "ModMenuKey", KeyCode.F7,
            "Key that opens the mod's panel - the same panel as the Mod button on the lobby and Esc " +
            "menus - and closes it again, in the lobby or during a run (with no menu up, it opens " +
            "the panel alone, and closes it straight back to the game). Any Unity KeyCode name; None " +
            "switches the key off. Local to your machine. Also on the Settings tab (Mod menu key).");
        // Default H; the host checks every request this key sends.
        ReviveHealKey = config.Bind("General", "ReviveHealKey", KeyCode.H,
            "Key that revives and heals the player you are holding with the grabber: hold a dead " +
            "player's head and they stand up with full health; hold a living player and their health " +
            "is topped up. In a level only. While you spectate, it acts on the player you watch " +
            "instead, dead or alive. For the host, and for moderators the host gave the Revive & " +
            "heal permission; the host checks every request. Any Unity KeyCode name; None switches the " +
            "key off. Local to your machine. Also on the Settings tab (Revive & heal key).");
        // Multi-line call of the same four-argument form: section, key, default Mouse1,
        // description.
        MemberSpectateKey = config.Bind(
            "General",
            "MemberSpectateKey",
            KeyCode.Mouse1,
            "Key or mouse button that starts spectating the player the pointer is on, on the Members " +
            "tab of the Mod panel: Mouse1 is the right button, Mouse2 the middle one, Mouse3 and " +
            "Mouse4 the 4th and 5th. For the host, and for moderators with the Spectate permission. " +
            "Any Unity KeyCode name; None switches the key off. Local to your machine. Also on " +
            "the Mod panel's Settings tab.");
        // Same form as MemberSpectateKey, default Mouse2.
        MemberReviveKey = config.Bind(
            "General",
            "MemberReviveKey",
            KeyCode.Mouse2,
            "Key or mouse button that revives (if dead) or heals (if hurt) the player the pointer is " +
            "on, on the Members tab of the Mod panel: Mouse2 is the middle button, Mouse1 the right " +
            "one, Mouse3 and Mouse4 the 4th and 5th. In a level only. For the host, and for " +
            "moderators with the Revive & heal permission; the host checks every request. Any " +
            "Unity KeyCode name; None switches the key off. Local to your machine. Also on the Mod " +
            "panel's Settings tab.");
        // Default J; the key acts only while an alert is on screen.
        GriefWatchKey = config.Bind("General", "GriefWatchKey", KeyCode.J,
            "Key that starts spectating the player a kill or lost-valuables alert names, while that " +
            "alert is on screen. For the host, and for moderators with the Spectate permission. Any Unity " +
            "KeyCode name; None switches the key off. Local to your machine.");
        // Default false, which keeps the game's own behaviour of letting everyone near the body
        // hear this player.
        SpectateVoiceTargetOnly = config.Bind("General", "SpectateVoiceTargetOnly",
            false,
            "While you spectate: true sends your voice to the player you " +
            "watch and nobody else; false lets everybody near your body hear you, as the game " +
            "does. Switched with key 4 on the spectate strip, and remembered for the next spectate. " +
            "Works for listeners without the mod too: it is your own game that chooses who receives " +
            "your voice.");
        // Default false. Its description says deleting the line brings the guess back, because
        // Bind then recreates the entry at false.
        LanguageAutoDetected = config.Bind("General", "LanguageAutoDetected", false,
            "Internal. Set once after the first-run language guess, so the guess never overrides a " +
            "choice you made later. Delete this line to be guessed at again.");
        // An int revision counter starting at 0, with no range rule.
        LanguageGuessRevision = config.Bind("General", "LanguageGuessRevision", 0,
            "Internal. The newest set of languages the language guess has offered you. When an " +
            "update adds languages, a player still on English is guessed at once more, among the " +
            "new languages only; a language you picked is never overridden.");
    }

    /// <summary>True when KeyCode is one of this mod's own shortcut keys.</summary>
    internal static bool IsOwnHotkey(KeyCode key)
    {
        // The None check comes first because any shortcut may be switched off and hold
        // KeyCode.None; without it, a None query would match those entries. With the defaults, F7
        // or Mouse1 returns true, KeyCode.None returns false, and KeyCode.Alpha5 returns false
        // because it is none of the eight keys.
        return key != KeyCode.None && (key == ModMenuKey.Value
            || key == Voice1on1AcceptKey.Value || key == Voice1on1DeclineKey.Value || key == Voice1on1HangUpKey.Value
            || key == ReviveHealKey.Value || key == MemberSpectateKey.Value || key == MemberReviveKey.Value
            || key == GriefWatchKey.Value);
    }
}
