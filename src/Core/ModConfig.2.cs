/*
 * Declares the mod's user settings as BepInEx config entries and binds them all in one pass. Every
 * property starts as a null placeholder, and Init fills it by calling ConfigFile.Bind with a
 * section, a key, a default and a description that BepInEx writes into the config file above the
 * value. Some entries carry an AcceptableValueRange, and BepInEx clamps both loaded and assigned
 * values into that range. Init must run before any entry's Value or IsOwnHotkey is read, because
 * until then every property is null. IsOwnHotkey compares a key with the five KeyCode entries and
 * returns false for None, so F7 matches the default ModMenuKey, while several keys switched off to
 * None never count as taken.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SharePermissions.Core;

/// <summary>
/// BepInEx config entries. Bound to the plugin's standard config file.
/// </summary>
internal static class ModConfig
{
    /// <summary>
    /// The biggest value StartCountdownSeconds can hold.
    /// </summary>
    internal const int StartCountdownMaxSeconds = 300;

    /// <summary>
    /// Tag on the ConfigDescription of entries that auto-generated config UIs
    /// (R.E.P.O. Config) should skip, such as the moderator tokens below.
    /// </summary>
    private const string HideFromRepoConfigTag = "HideFromREPOConfig";

    /// <summary>
    /// The default! initializer only quiets the nullable warning; the property really is null until
    /// Init assigns it, so reading .Value earlier throws a NullReferenceException. The private
    /// setter means only this class replaces an entry object, while other code changes the setting
    /// itself through the entry's Value. The same pattern holds for every property below.
    /// </summary>
    internal static ConfigEntry<FloodMode> Mode { get; private set; } = default!;
    /// <summary>
    /// Per-player incoming RPC rate at which dropping begins; Init binds it with a default of 50
    /// and a range of 1 to 10000, so a stored 0 loads as 1.
    /// </summary>
    internal static ConfigEntry<int> RpcFloodPerSecond { get; private set; } = default!;
    /// <summary>
    /// Rate needed before a kick, bound separately from the drop rate with a range whose floor is
    /// 350, so BepInEx raises a stored 200 to 350 on load. Init does not tie this entry to
    /// RpcFloodPerSecond; each is clamped only to its own range.
    /// </summary>
    internal static ConfigEntry<int> AutoKickRpcPerSecond { get; private set; } = default!;
    /// <summary>
    /// Size cap for a single incoming RPC in bytes, default 16384 (16 KiB), clamped to 512 through
    /// 10,000,000.
    /// </summary>
    internal static ConfigEntry<int> RpcMaxBytes { get; private set; } = default!;
    /// <summary>Vestigial and unused, kept only so existing config files still load. Moderator grants are now capability tokens (PromotedTokens).</summary>
    internal static ConfigEntry<string> GrantedModerators { get; private set; } = default!;
    /// <summary>Import only, leave empty. The tokens this host issued are kept in their own file; a value found here (a comma-joined list of entries, each a bare token or "token:steamId:base64Name[:caps]") is moved there on the next start and this entry is cleared.</summary>
    internal static ConfigEntry<string> PromotedTokens { get; private set; } = default!;
    /// <summary>Import only, leave empty. Tokens this client holds for hosts that promoted it, as "hostSteamId:token[:base64HostName[:base64Lobby]]" entries; moved to their own file on the next start.</summary>
    internal static ConfigEntry<string> MyModeratorTokens { get; private set; } = default!;
    /// <summary>
    /// Host-side switch, default true; a plain bool with no range, so BepInEx accepts only true or
    /// false for it.
    /// </summary>
    internal static ConfigEntry<bool> GrantAdminMenu { get; private set; } = default!;
    /// <summary>
    /// Held as one raw comma-separated string of Steam IDs; Init neither parses nor counts the
    /// entries, so any limit on the list is applied wherever it is read.
    /// </summary>
    internal static ConfigEntry<string> ProtectedPlayers { get; private set; } = default!;
    /// <summary>
    /// The UI display toggles from here on are plain bools defaulting to true, and they only store
    /// the preference.
    /// </summary>
    internal static ConfigEntry<bool> ShowHeadMarkers { get; private set; } = default!;
    internal static ConfigEntry<bool> ShowModeratorNameColor { get; private set; } = default!;
    /// <summary>
    /// The two role colors are kept as free text. Nothing at bind time checks that they are six hex
    /// digits, so a bad value reaches the code that reads them unchanged.
    /// </summary>
    internal static ConfigEntry<string> NameColorHost { get; private set; } = default!;
    internal static ConfigEntry<string> NameColorModerator { get; private set; } = default!;
    /// <summary>
    /// One string of steamid:rrggbb pairs separated by commas, default empty; splitting and
    /// validating the pairs is left to the code that reads it.
    /// </summary>
    internal static ConfigEntry<string> NameColorOverrides { get; private set; } = default!;
    internal static ConfigEntry<bool> ShowLobbyHeads { get; private set; } = default!;
    internal static ConfigEntry<bool> AnimateLobbyHeads { get; private set; } = default!;
    /// <summary>
    /// Stored as a head name string. The allowed names appear only in the description text, so
    /// BepInEx does not reject a name that is not among them.
    /// </summary>
    internal static ConfigEntry<string> HeadHost { get; private set; } = default!;
    internal static ConfigEntry<string> HeadModerator { get; private set; } = default!;
    /// <summary>
    /// Same steamid:value pair format as NameColorOverrides, but the value is a head name, and the
    /// word default stands for the stock head.
    /// </summary>
    internal static ConfigEntry<string> HeadOverrides { get; private set; } = default!;
    /// <summary>
    /// Personal preference used in other hosts' lobbies; an empty string means the host's choice
    /// applies.
    /// </summary>
    internal static ConfigEntry<string> MyModeratorHead { get; private set; } = default!;
    internal static ConfigEntry<bool> PlayersBuildHeads { get; private set; } = default!;
    /// <summary>
    /// Packed text holding five comma-separated part fields, optionally followed by five colors and
    /// an upper part. The older three-field form is also described as accepted, so any parser must
    /// handle both lengths.
    /// </summary>
    internal static ConfigEntry<string> MyAvatar { get; private set; } = default!;
    /// <summary>
    /// Five looks separated by the pipe character, each in the MyAvatar form or empty; the value
    /// stays on this machine.
    /// </summary>
    internal static ConfigEntry<string> MySavedLooks { get; private set; } = default!;
    /// <summary>
    /// Personal name color for lobbies where this player moderates; empty defers to the host.
    /// </summary>
    internal static ConfigEntry<string> MyModeratorColor { get; private set; } = default!;
    internal static ConfigEntry<bool> ShowEscMenuHeads { get; private set; } = default!;
    internal static ConfigEntry<bool> ShowTalkDots { get; private set; } = default!;
    internal static ConfigEntry<bool> RememberRecentPlayers { get; private set; } = default!;
    internal static ConfigEntry<bool> ServerListHighlight { get; private set; } = default!;
    internal static ConfigEntry<bool> ModSounds { get; private set; } = default!;
    /// <summary>
    /// History persistence switch. The forensic log has its own separate bool, so the two files can
    /// be turned on or off independently.
    /// </summary>
    internal static ConfigEntry<bool> PersistHistory { get; private set; } = default!;
    internal static ConfigEntry<bool> WriteForensicLog { get; private set; } = default!;
    /// <summary>
    /// Number of past events the History page loads, clamped to 10 through 500.
    /// </summary>
    internal static ConfigEntry<int> PersistedHistoryCount { get; private set; } = default!;
    /// <summary>
    /// Countdown length in seconds. Its upper bound comes from StartCountdownMaxSeconds, so
    /// changing that constant moves both the range and the figure quoted in the description.
    /// </summary>
    internal static ConfigEntry<int> StartCountdownSeconds { get; private set; } = default!;
    internal static ConfigEntry<bool> ConfirmBackToLobby { get; private set; } = default!;
    /// <summary>
    /// Host-side flag for marking the public lobby; ServerListNameColor only matters while this is
    /// on.
    /// </summary>
    internal static ConfigEntry<bool> AdvertiseInServerList { get; private set; } = default!;
    /// <summary>The color the host's lobby NAME is drawn in on the server list for players running the mod, as six hex digits (RRGGBB, no '#'). It travels with the lobby's SP tag (AdvertiseInServerList).</summary>
    internal static ConfigEntry<string> ServerListNameColor { get; private set; } = default!;
    /// <summary>
    /// Notification toggles and timing; NotificationSeconds is the only one of them with a range.
    /// </summary>
    internal static ConfigEntry<bool> ShowNotifications { get; private set; } = default!;
    internal static ConfigEntry<bool> ShowReturnAlerts { get; private set; } = default!;
    internal static ConfigEntry<int> NotificationSeconds { get; private set; } = default!;
    internal static ConfigEntry<bool> ShowPrivateChannelHud { get; private set; } = default!;
    /// <summary>
    /// Stored as the name of a UI.HudCorner value; TopRight is the default.
    /// </summary>
    internal static ConfigEntry<UI.HudCorner> PrivateChannelHudCorner { get; private set; } = default!;
    /// <summary>
    /// The three 1-on-1 call keys, with ModMenuKey and ReviveHealKey, are the five entries
    /// IsOwnHotkey checks. A sixth hotkey entry must be added to that check, or a rebinding field
    /// would let it collide with the others.
    /// </summary>
    internal static ConfigEntry<KeyCode> Voice1on1AcceptKey { get; private set; } = default!;
    internal static ConfigEntry<KeyCode> Voice1on1DeclineKey { get; private set; } = default!;
    internal static ConfigEntry<KeyCode> Voice1on1HangUpKey { get; private set; } = default!;
    /// <summary>
    /// Volume percent clamped to 0 through 300, with its default at the top of that range.
    /// </summary>
    internal static ConfigEntry<int> PrivateChannelVolume { get; private set; } = default!;
    /// <summary>
    /// Gain limit in dB, clamped to 0 through 40.
    /// </summary>
    internal static ConfigEntry<int> PrivateChannelMicGain { get; private set; } = default!;
    /// <summary>
    /// Host-side call limits in minutes, each clamped to 0 through 30, where 0 switches the limit
    /// off.
    /// </summary>
    internal static ConfigEntry<int> Voice1on1MaxMinutes { get; private set; } = default!;
    internal static ConfigEntry<int> Voice1on1CooldownMinutes { get; private set; } = default!;
    internal static ConfigEntry<bool> Voice1on1PlayersMayCall { get; private set; } = default!;
    /// <summary>
    /// The property is named UiLanguage, but its key in the file is Language under General. A
    /// rename of either the key or the section makes BepInEx treat it as a new setting, so an
    /// existing saved choice would not be read.
    /// </summary>
    internal static ConfigEntry<Language> UiLanguage { get; private set; } = default!;
    /// <summary>
    /// Bookkeeping for the language guess rather than a user choice: a one-shot flag and a counter,
    /// both written by code that performs the guess.
    /// </summary>
    internal static ConfigEntry<bool> LanguageAutoDetected { get; private set; } = default!;
    internal static ConfigEntry<int> LanguageGuessRevision { get; private set; } = default!;
    /// <summary>
    /// LateJoinPlus coexistence switches; their descriptions state that they take effect only at
    /// the next launch.
    /// </summary>
    internal static ConfigEntry<bool> KeepRunningBesideLateJoinPlus { get; private set; } = default!;
    internal static ConfigEntry<bool> LateJoinPlusJoinOnly { get; private set; } = default!;
    /// <summary>
    /// Stored as the name of a JoinPolicy value; the default, Everyone, leaves the game's own
    /// public or private choice in place.
    /// </summary>
    internal static ConfigEntry<JoinPolicy> WhoCanJoin { get; private set; } = default!;
    /// <summary>
    /// Lobby guard switches, all defaulting to true.
    /// </summary>
    internal static ConfigEntry<bool> BlockHostHijack { get; private set; } = default!;
    internal static ConfigEntry<bool> VoiceGuard { get; private set; } = default!;
    internal static ConfigEntry<bool> PublishSteamIds { get; private set; } = default!;
    /// <summary>
    /// Panel key, default F7; the Revive and heal key below defaults to H.
    /// </summary>
    internal static ConfigEntry<KeyCode> ModMenuKey { get; private set; } = default!;
    internal static ConfigEntry<KeyCode> ReviveHealKey { get; private set; } = default!;

    /// <summary>Binds every entry to <paramref name="config"/>'s config file.</summary>
    internal static void Init(ConfigFile config)
    {
        // Bound only so that an existing value under this key is still recognised; the string
        // overload gives the entry no range and no tags.
        GrantedModerators = config.Bind("Moderators", "GrantedModerators", "",
            "Deprecated and unused as of the token-based promotion model; kept only so older config files load without error. Runtime moderator grants are now issued as capability tokens (see PromotedTokens). Safe to delete.");

        // Passing null as the acceptable-values argument allows any string. The single tag goes
        // into ConfigDescription's tags, where a config UI that reads tags can find it and skip
        // the entry.
        PromotedTokens = config.Bind("Moderators", "PromotedTokens", "",
            new ConfigDescription(
                "Import only - leave empty. The moderator tokens this host has issued are kept in their own file outside the BepInEx config folder (%LOCALAPPDATA%\\SharePermissions), so exporting or sharing this mod profile never shares them. A value found here (entries are a bare token or token:steamId:base64Name[:caps]) is moved into that file on the next start and this entry is cleared. Manage grants from the in-game Members and Access tabs.",
                null, HideFromRepoConfigTag));

        // Same hidden, import-only pattern as PromotedTokens, with entries keyed by host Steam ID
        // instead of by token.
        MyModeratorTokens = config.Bind("Moderators", "MyModeratorTokens", "",
            new ConfigDescription(
                "Import only - leave empty. The moderator tokens THIS client holds for hosts that promoted you are kept in their own file outside the BepInEx config folder (%LOCALAPPDATA%\\SharePermissions), so exporting or sharing this mod profile never shares them. A value found here (entries are hostSteamId:token[:base64HostName[:base64Lobby]]) is moved into that file on the next start and this entry is cleared. On join the host asks for proof of the token and this client answers with a one-time code computed from it, so the token itself never leaves this machine.",
                null, HideFromRepoConfigTag));

        // Defaults to true, so moderators get the menu unless the host turns it off.
        GrantAdminMenu = config.Bind("Moderators", "GrantAdminMenu", true,
            "Let your moderators open the R.E.P.O. Admin Menu while you are hosting. Requires the Admin Menu mod installed on BOTH machines - it is a local menu, so there is nothing to unlock on a moderator who does not have it. Host-authoritative: turning this off re-locks every moderator's menu, and the host still ignores any settings they try to push. Has no effect when you are not the host.");
        // Free-text list with an empty default. The 64-entry cap is only stated in the
        // description, since Bind applies no limit to strings.
        ProtectedPlayers = config.Bind("Moderators", "ProtectedPlayers", "",
            "Steam IDs (comma-separated) of players your moderators can neither kick nor ban - you still can, and your own flood protection still applies to them. Managed from the Members tab (click a player > Protect from moderators); safe to edit by hand, up to 64 entries. Not offered for moderators, who are already immune to each other: an entry for a player you later promote stays here and applies again if you demote them. Applies only when you are the host.");

        // The entries in the UI section that follow only record a local display preference; the
        // drawing code reads them.
        ShowHeadMarkers = config.Bind("UI", "ShowHeadMarkers", true,
            "Show the in-world role markers (crown/gem/diamond) above player heads in the lobby and truck.");
        // Controls only whether this client applies the colors; the color values themselves live
        // in the NameColors entries.
        ShowModeratorNameColor = config.Bind("UI", "ShowModeratorNameColor", true,
            "Tint host and moderator names with the host's chosen name colors - in the lobby player list, on the floating name above their head in-game, and on the escape menu's per-player volume rows. Your own display preference: turning it off shows stock names to you and nobody else. The colors themselves are set by the host (see the NameColors section).");
        // Default color as six lowercase hex digits with no '#', the same form the description
        // asks users to write.
        NameColorHost = config.Bind("NameColors", "NameColorHost", "ffd24a",
            "Color for the HOST's nickname, as 6 hex digits (RRGGBB, no '#'). Applies only when you are the host: your choice is sent to everyone running the mod. Managed by the Mod panel's Settings tab; safe to edit by hand.");
        // Moderator color default, in the same six-digit form as the host color.
        NameColorModerator = config.Bind("NameColors", "NameColorModerator", "66b2ff",
            "Color for MODERATOR nicknames, as 6 hex digits (RRGGBB, no '#'). Applies only when you are the host, and is sent to everyone running the mod. Managed by the Mod panel's Settings tab; safe to edit by hand.");
        // Empty by default, which means no per-player overrides exist.
        NameColorOverrides = config.Bind("NameColors", "NameColorOverrides", "",
            "Per-player nickname colors, as steamid:rrggbb pairs separated by commas. Overrides the two role colors above for those players, whatever their role. Managed by the Members panel; safe to edit by hand.");
        // Display toggle for the heads; the head choices themselves are bound in the LobbyHeads
        // section.
        ShowLobbyHeads = config.Bind("UI", "ShowLobbyHeads", true,
            "Show the host's chosen lobby heads - the halos, horns, hats and reshaped faces on the little heads in the lobby player list, and on the list of dead players while you spectate. Your own display preference: turning it off shows stock heads to you and nobody else. The heads themselves are set by the host (see the LobbyHeads section).");
        // Bool only; turning it off is described as freezing every head for this viewer alone.
        AnimateLobbyHeads = config.Bind("UI", "AnimateLobbyHeads", true,
            "Animate the lobby heads: the halo floats, the propeller spins, confetti bursts from the party hat, a butterfly visits the flower crown, a nut bonks the hard hat, a snowflake lands on the earmuffs, the antenna, the sprout, the witch hat and the shark fin sway, the sombrero dances, rain falls from the rain cloud, the flames flicker, a candle flickers in the jack-o'-lantern, the light bulb buzzes, the alert flashes, the monster's bolts spark, the music notes rock to a beat, the clown nose honks, the pig snorts, the mushroom boings, the beanie's pom-pom bounces, the cowboy hat tips, the jester's bells jingle, the traffic cone wobbles, the tassel swings, the nesting bird pecks, the arrow quivers, the mohawk bristles, the ushanka flaps, the mustache wiggles, the unibrow goes up, the bandage throbs, the blush flushes, a tear drips, the cat, bunny and bear ears twitch, the bandit's mask flaps, the 3D glasses glitch, the owl, the panda and the reshaped faces blink, the angry eye twitches, a few heads twinkle now and then, and the visor, googly, spiral, heart, star, pixel, X, dollar, sparkly and target eyes move. Most heads hold still while their player talks (googly eyes still wobble), and every head holds still in the list of dead players while you spectate. Your own display preference: turning it off shows every head still, to you and nobody else.");

        // The interpolated description is built when Init runs, so the file lists whatever
        // Players.HeadStylesCore.Ids holds at that moment, joined with commas. Ids must therefore
        // be readable before Init is called.
        HeadHost = config.Bind("LobbyHeads", "HeadHost", "halo",
            $"Lobby head for the HOST, one of: {string.Join(", ", Players.HeadStylesCore.Ids)}. Applies only when you are the host: your choice is sent to everyone running the mod. Managed by the Mod panel's Settings tab; safe to edit by hand.");
        // Moderator head default, described with the same id list as HeadHost.
        HeadModerator = config.Bind("LobbyHeads", "HeadModerator", "horns",
            $"Lobby head for MODERATORS, one of: {string.Join(", ", Players.HeadStylesCore.Ids)}. Applies only when you are the host, and is sent to everyone running the mod. Managed by the Mod panel's Settings tab; safe to edit by hand.");
        // Empty by default; each pair maps a Steam ID to one of the head names listed above.
        HeadOverrides = config.Bind("LobbyHeads", "HeadOverrides", "",
            "Per-player lobby heads, as steamid:head pairs separated by commas, using the head names listed above. Overrides the two role heads for those players, whatever their role; 'default' gives a player the stock head. Managed by the Members panel; safe to edit by hand.");
        // Host-side switch, default true, deciding whether players' self-built heads appear in
        // that host's lobby.
        PlayersBuildHeads = config.Bind("LobbyHeads", "PlayersBuildHeads", true,
            "Applies only when you are the host: whether the heads players running the mod assemble for themselves (a hat, eyes, a nose, a mustache and a bottom) are shown in your lobby. Off shows everyone the head you chose for them instead, at once; turning it back on brings their own heads back. A head you set for a player in the Members panel wins either way.");

        // Empty default means no personal head is requested and the host's choice applies.
        MyModeratorHead = config.Bind("LobbyHeads", "MyModeratorHead", "",
            $"Your OWN lobby head while you are a moderator in someone else's lobby, one of: {string.Join(", ", Players.HeadStylesCore.Ids)} ('default' is the stock head). Empty uses the host's choice. Saved here and used in every lobby you moderate, but only a host running a version of the mod that supports it applies it, and a head the host sets for you wins over it. Managed from the Mod panel's Settings tab; safe to edit by hand.");
        // Empty default; the packed field order is hat, face, bottom, nose, mustache, followed by
        // optional colors and an upper part.
        MyAvatar = config.Bind("LobbyHeads", "MyAvatar", "",
            "Your OWN assembled lobby head, as five fields hat,face,bottom,nose,mustache: each a head name whose hat, face (the eyes), bottom, nose or mustache you wear, or empty for the stock part, optionally followed by five colors hatColor,faceColor,bottomColor,noseColor,mustacheColor (rrggbb hex, empty = the piece's own colors; ignored for a piece that takes no color), then optionally upper,upperColor: a head name whose upper part (fangs, nose hole, crack) you wear over your eyes. Empty (or every piece empty) uses the host's choice. An older entry of three fields, hat,face,bottom, still works: a nose or mustache named as its face moves to its own slot. Saved here and used in every lobby, but only a host running a version of the mod that supports it, with PlayersBuildHeads on, shows it, and a head the host sets for you wins over it. A name that does not offer that part reads as stock. Safe to edit by hand.");
        // Empty default means all five saved slots are empty.
        MySavedLooks = config.Bind("LobbyHeads", "MySavedLooks", "",
            "Your saved looks on the My head page: five slots separated by |, each an assembled head in the MyAvatar form (hat,face,bottom,nose,mustache, optionally followed by five colors: rrggbb hex, empty = the piece's own colors; ignored for a piece that takes no color) or empty. Only on this computer, never sent to anyone. Managed from the My head page; safe to edit by hand.");
        // Empty default defers to the host's moderator color.
        MyModeratorColor = config.Bind("NameColors", "MyModeratorColor", "",
            "Your OWN name color while you are a moderator in someone else's lobby, as six hex digits (rrggbb). Empty uses the host's choice. Saved here and used in every lobby you moderate, but only a host running a version of the mod that supports it applies it, and a color the host sets for you wins over it. Managed from the Mod panel's Settings tab; safe to edit by hand.");

        // Escape-menu head display, a local bool.
        ShowEscMenuHeads = config.Bind("UI", "ShowEscMenuHeads", true,
            "Show each player's lobby head beside their name in the escape menu's player list. Your own display preference.");
        // Talk indicator display in the Members panel, a local bool.
        ShowTalkDots = config.Bind("UI", "ShowTalkDots", true,
            "Show the talk dot next to players in the Members panel while they are speaking.");
        // Recording switch for the Recent tab; turning it off is described as keeping the list
        // already recorded.
        RememberRecentPlayers = config.Bind("UI", "RememberRecentPlayers", true,
            "Remember the players you play with on the Recent tab (kept privately on this computer, never shared), and add them to Steam's own Recent players list. Off stops recording; the list stays until you clear it.");
        // Local marking of modded lobbies in the server list; it has no effect on the host side.
        ServerListHighlight = config.Bind("UI", "ServerListHighlight", true,
            "Local to your machine: in the public server list, mark lobbies hosted with SharePermissions with a small blue SP tag and list them first. Players without the mod see the list unchanged either way.");

        // The entries in the History section decide whether events go to local files and how many
        // are loaded back.
        PersistHistory = config.Bind("History", "PersistHistory", true,
            "Keep moderation History across sessions in a local file, sharepermissions-history.jsonl, in this profile's private folder under %LOCALAPPDATA%\\SharePermissions (outside this config folder, so a profile export never includes it; Diagnostics names the folder). Events you record and events synced to you as a moderator both persist; turning this off stops writing to that file and hides past sessions. The separate forensic sharepermissions.log has its own setting.");
        // A separate switch from PersistHistory, so the forensic log can be kept while persistent
        // history is off, or the other way round.
        WriteForensicLog = config.Bind("History", "WriteForensicLog", true,
            "Append every moderation event this client records to sharepermissions.log, in this profile's private folder under %LOCALAPPDATA%\\SharePermissions (outside this config folder, so a profile export never includes it; Diagnostics names the folder). A plain-text forensic trail that survives 'Clear history' and is never shown in-game. Events synced to you as a moderator are never written here.");
        // Default 200. A hand-edited 1000 is clamped to 500 when loaded, and a 5 becomes 10.
        PersistedHistoryCount = config.Bind("History", "PersistedHistoryCount", 200,
            new ConfigDescription("How many past events the History page loads from the persistent file",
                new AcceptableValueRange<int>(10, 500)));

        // Enum stored by name, default Kick. The description names three modes and ties dropping
        // and kicking to the two rate entries below.
        Mode = config.Bind("FloodProtection", "Mode", FloodMode.Kick,
            "RPC-flood handling: Off = disabled; LogOnly = measure and log peaks but never kick; Kick = drop floods locally and kick flooders (host kicks directly; moderators request the host). Dropping starts at RpcFloodPerSecond; kicking needs the higher AutoKickRpcPerSecond. Moderators' own RPCs are never flood-checked.");
        // Default 50 with a range of 1 to 10000; a value of 0 loads as 1, so dropping can never be
        // disabled through this entry.
        RpcFloodPerSecond = config.Bind("FloodProtection", "RpcFloodPerSecond", 50,
            new ConfigDescription(
                "Per-player incoming RPC/second above which packets are dropped locally (survivability). This alone never kicks anyone - see AutoKickRpcPerSecond.",
                new AcceptableValueRange<int>(1, 10000)));
        // The range floor of 350 is what enforces the minimum: BepInEx clamps on load, so a file
        // value of 100 becomes 350. The default of 350 sits exactly at that floor.
        AutoKickRpcPerSecond = config.Bind("FloodProtection", "AutoKickRpcPerSecond", 350,
            new ConfigDescription(
                "Per-player incoming RPC/second required before a flooder is actually kicked (Kick mode). Deliberately well above RpcFloodPerSecond so a transient burst - e.g. the RPC storm every client emits when someone joins the lobby - drops packets but never auto-kicks an innocent player. The 350 floor is a hard minimum, not just a UI limit: a lower value here is raised back to 350 on load, so no config can arm the auto-kick in join-storm territory. Clamped up to RpcFloodPerSecond if set lower.",
                new AcceptableValueRange<int>(350, 100000)));
        // Default 16384 bytes; a stored 100 rises to 512, and values above 10,000,000 are cut down
        // to it.
        RpcMaxBytes = config.Bind("FloodProtection", "RpcMaxBytes", 16384,
            new ConfigDescription(
                "Maximum size in bytes of a single incoming RPC before it is treated as a flood",
                new AcceptableValueRange<int>(512, 10000000)));

        // Default 5 with 0 allowed, meaning no countdown. A stored 600 is clamped to
        // StartCountdownMaxSeconds, which is 300.
        StartCountdownSeconds = config.Bind("Lobby", "StartCountdownSeconds", 5,
            new ConfigDescription(
                $"Seconds to count down before a run actually starts, counted from when the game's own start prompt is confirmed - up to {StartCountdownMaxSeconds} (5 minutes). Players running the mod see the countdown (players without it see nothing; the level simply loads when it ends), and the host and moderators with Run control can cancel it before it fires. Set to 0 to start as soon as the prompt is confirmed, with no countdown. The host can always skip it: holding Shift while clicking Start starts the run at once, without the countdown or the game's prompt, and Shift-clicking Start while the countdown runs starts the run right then.",
                new AcceptableValueRange<int>(0, StartCountdownMaxSeconds)));

        // Plain bool, default true, for the Back to lobby confirmation.
        ConfirmBackToLobby = config.Bind("Lobby", "ConfirmBackToLobby", true,
            "Ask for a Yes/No confirmation before the 'Back to lobby' button returns everyone to the lobby.");

        // Enum stored by name, default Everyone.
        WhoCanJoin = config.Bind("Lobby", "WhoCanJoin", JoinPolicy.Everyone,
            "Applies only when you are the host, in the lobby: who may join. Everyone leaves the game's own public/private choice alone. FriendsOnly and InvitesOnly hide your lobby from the server list and from random matchmaking (your Steam lobby is set friends-only, or invite-only) and kick a player who did not come in through your Steam lobby; Nobody closes the lobby to new players. Also the Who can join switch under the Mod button in the lobby; applied at once and kept while you host.");
        // Host-side bool, default true.
        AdvertiseInServerList = config.Bind("Lobby", "AdvertiseInServerList", true,
            "Applies only when you are the host: your public lobby carries a SharePermissions mark that players running the mod see in the server list (a small SP tag, listed first). Players without the mod see the list unchanged. Applied when the lobby is created and again, live, whenever it changes while you host. Also on the Settings tab (SP tag on my lobby).");
        // Stored as text with no range. The description says a value that is not a color falls
        // back to the default blue, and that check happens where the value is read.
        ServerListNameColor = config.Bind("Lobby", "ServerListNameColor", "66b2ff",
            "Applies only when you are the host and the SP tag is on: the color players running the mod see your lobby's NAME in on the server list, as 6 hex digits (RRGGBB, no '#'). A very dark color is lightened on their screen so the name stays readable under the list's shading. Applied when the lobby is created and again, live, whenever it changes while you host. Also on the Settings tab (Lobby name color); safe to edit by hand - a value that is not a color falls back to the default blue.");

        // Lobby guard switches, each defaulting to true and each also exposed on the Settings tab.
        BlockHostHijack = config.Bind("LobbyGuard", "BlockHostHijack", true,
            "Stay in the lobby when a player forcibly makes themselves host while the real host is still in the room - the game would send everyone to the main menu. As the host: take the host role back and ban them. Local protection: every player running the mod stays; players without it are thrown out as before. Also on the Settings tab (Block host takeover).");
        // Voice guard, a local blocking switch.
        VoiceGuard = config.Bind("LobbyGuard", "VoiceGuard", true,
            "Block a voice stream that claims another player's character, junk voice data sent instead of a character id, and a voice that takes over a character someone is already speaking through. A blocked voice is silent on this machine only; the host records it in History. Also on the Settings tab (Voice guard).");
        // Described as taking effect only for the next lobby hosted, so changing it mid-lobby does
        // not affect the current one.
        PublishSteamIds = config.Bind("LobbyGuard", "PublishSteamIds", true,
            "Lobbies you host publish each player's Steam ID as Photon's Steam login reported it: the game logs every player into Photon with a Steam ticket, so that id comes from the login rather than from anything the player's game announces, unlike the name and the Steam ID a client announces for itself. The mod binds each player's identity to it the moment they join and records a player whose announced Steam ID differs. Applies to the next lobby you host. Also on the Settings tab (Publish Steam IDs).");

        // Master switch for notifications; the description lists kinds of message that always show
        // regardless.
        ShowNotifications = config.Bind("Notifications", "ShowNotifications", true,
            "Show short on-screen notifications: moderation events (host and moderators - a live mirror of the History feed), the reminder when a player you have notes on joins, the alert when a player History has removed before joins again, and your own promote/demote notices. Replies to your own actions (a declined or unanswered 1-on-1, a kick, ban, promotion or note that did not go through) and the warnings and endings of a 1-on-1 you are in or were invited to always show. Local display preference; History records everything regardless.");
        // Described as also hidden while ShowNotifications is off, so the code that reads it
        // should check both entries.
        ShowReturnAlerts = config.Bind("Notifications", "ShowReturnAlerts", true,
            "Host and moderators: when a player joins whom the History on this computer has kicked or banned before, show how many times and how long ago. Counts what this computer's History still holds (its newest 500 events, across every lobby it hosted or moderated). Hidden too while ShowNotifications is off. Local display preference; also on the Settings tab.");
        // Default 4 seconds, clamped to 2 through 10, so a stored 1 becomes 2.
        NotificationSeconds = config.Bind("Notifications", "NotificationSeconds", 4,
            new ConfigDescription(
                "How long each notification stays on screen, in seconds", new AcceptableValueRange<int>(2, 10)));

        // Bound in the Notifications section, next to its corner setting.
        ShowPrivateChannelHud = config.Bind("Notifications", "ShowPrivateChannelHud", true,
            "While a private voice channel you are in is on, show an always-visible on-screen list of its members and who is talking. Local display preference; channel members only.");

        // Its section string is UI even though it is bound here, among notification entries. The
        // section argument alone decides where the entry sits in the file, and where the Bind call
        // is placed in Init does not.
        ModSounds = config.Bind("UI", "ModSounds", true,
            "Play a short sound when someone joins or leaves the private voice channel, and when this mod shows a notification. Uses the game's own menu sounds, so the game's volume settings apply. Local to your machine.");
        // Enum default TopRight; the description lists four corners.
        PrivateChannelHudCorner = config.Bind("Notifications", "PrivateChannelHudCorner", UI.HudCorner.TopRight,
            "Which screen corner the private-channel member list sits in: TopLeft, TopRight, BottomLeft or BottomRight. BottomLeft sits just above the notification toasts and the 1-on-1 invite prompt, which keep that corner.");
        // Key defaults are Y for accept and N for decline; None switches a key off, and
        // IsOwnHotkey ignores None.
        Voice1on1AcceptKey = config.Bind("Notifications", "Voice1on1AcceptKey", KeyCode.Y,
            "Key that accepts a 1-on-1 voice invite while its prompt is on screen. Any Unity KeyCode name (Y, F9, KeypadPlus, ...); None switches the key off. Local to your machine. Also set from the Mod panel's Settings tab (1-on-1 calls).");
        Voice1on1DeclineKey = config.Bind("Notifications", "Voice1on1DeclineKey", KeyCode.N,
            "Key that declines a 1-on-1 voice invite while its prompt is on screen. Any Unity KeyCode name; None switches the key off. Local to your machine. Also set from the Mod panel's Settings tab (1-on-1 calls).");
        // Hang-up key, default End, the fifth key IsOwnHotkey checks.
        Voice1on1HangUpKey = config.Bind("Notifications", "Voice1on1HangUpKey", KeyCode.End,
            "Key that ends a 1-on-1 voice call you are in - the same as the Hang up row on the microphone tab. Does nothing in the whole-team channel. Any Unity KeyCode name; None switches the key off. Local to your machine. Also set from the Mod panel's Settings tab (1-on-1 calls).");
        // Default 300, the top of its 0 to 300 range. A value of 100 is described as the game's
        // unchanged level.
        PrivateChannelVolume = config.Bind("Voice", "PrivateChannelVolume", 300,
            new ConfigDescription(
                "How loud the private voice channel plays for YOU, in percent. 100 leaves it exactly as the game's own Master Volume and Proximity Voice settings deliver it, below 100 quietens it, and above 100 amplifies it past the level a plain AudioSource can reach - the default is full boost, wound down from rather than up to. Local to your machine, applied only to the private channel - it never touches ordinary voice chat and is never sent to anyone. Also on the Mod panel's voice-channel tab (for a player who is not a moderator, the Settings tab of the 1-on-1 calls panel).",
                new AcceptableValueRange<int>(0, 300)));
        // Default 20 dB within 0 to 40; the description contrasts this with the game's own limit
        // of 9.
        PrivateChannelMicGain = config.Bind("Voice", "PrivateChannelMicGain", 20,
            new ConfigDescription(
                "How far the private channel's automatic gain control may lift YOUR microphone before sending it to the other members, in dB. The game's own voice chat allows 9, which leaves a quiet microphone quiet; the default 20 lets the same control raise it about three and a half times further, and it still turns a loud microphone down. Changes how you sound to the others in the private channel and nothing else - ordinary voice chat is untouched. Applies immediately, even while the channel is open.",
                new AcceptableValueRange<int>(0, 40)));

        // Default 0, which means no limit; range 0 to 30 minutes. It is described as read when a
        // call opens, so a change applies only to later calls.
        Voice1on1MaxMinutes = config.Bind("Voice", "Voice1on1MaxMinutes", 0,
            new ConfigDescription(
                "Applies only when you are the host: the longest a 1-on-1 voice call that a moderator or a player starts (with you or with anyone else) may run, in minutes. You end it for everyone at that point. 0 = no limit. Calls you start yourself are never limited. Read when a call opens, so a change applies to the next call. Also on the Settings tab (1-on-1 calls).",
                new AcceptableValueRange<int>(0, 30)));
        // Default 0, which means no cooldown, with the same 0 to 30 range and the same
        // read-at-open timing.
        Voice1on1CooldownMinutes = config.Bind("Voice", "Voice1on1CooldownMinutes", 0,
            new ConfigDescription(
                "Applies only when you are the host: after a 1-on-1 voice call that a moderator or a player started ends, for any reason, how many minutes that caller waits before starting another. 0 = no wait. Calls you start yourself never count. Read when a call opens. Also on the Settings tab (1-on-1 calls).",
                new AcceptableValueRange<int>(0, 30)));
        // Host-side bool, default true, controlling whether non-moderator players may start calls.
        Voice1on1PlayersMayCall = config.Bind("Voice", "Voice1on1PlayersMayCall", true,
            "Applies only when you are the host: whether players running the mod who are not moderators may start a 1-on-1 voice call with you or one of your moderators. Turning it off stops new calls from players at once (an invitation a player sent that is still waiting is withdrawn); a call already running goes on, and you and your moderators can still call any player running the mod. Also on the Settings tab (1-on-1 calls).");

        // Enum default English, stored under the key Language; first-run guessing is handled
        // elsewhere through the two bookkeeping entries bound at the end of Init.
        UiLanguage = config.Bind("General", "Language", Language.English,
            "Language for this mod's own text: English, Russian, Spanish, Italian, Portuguese (Brazil), Japanese, German or French. The game's own text is unaffected. On first run this is guessed from the game's language, then your system language; after that it is yours. The only later guess is a one-time offer of newly added languages to a player still on English.");

        // Default true. Its effect needs a restart, because the description ties it to loading.
        KeepRunningBesideLateJoinPlus = config.Bind("General", "KeepRunningBesideLateJoinPlus", true,
            "LateJoinPlus (ricketywrecked.repo.latejoinplus) switches SharePermissions off completely when it finds it installed, and has no setting of its own that stops that. On, SharePermissions takes itself off LateJoinPlus's switch-off list while loading and keeps running beside it, and switches on LateJoinPlus's own 'SharePermissions installed' mode, in which LateJoinPlus leaves the start countdown, the name colors and the server-list tag to SharePermissions. Off lets LateJoinPlus switch SharePermissions off. Does nothing without LateJoinPlus installed; takes effect at the next launch. The Diagnostics panel's LateJoinPlus line says what happened.");
        // Default true; only meaningful while the entry above keeps the mod running beside
        // LateJoinPlus.
        LateJoinPlusJoinOnly = config.Bind("General", "LateJoinPlusJoinOnly", true,
            "With LateJoinPlus installed and kept running (above): trim it to the one thing it does that SharePermissions does not, joining a run in progress (with its bigger lobbies and its map sync for joiners). Its Lobby Guard, moderation, calls, name colors, start countdown, pause-menu kick buttons and player tags, loading-screen player list, overlays, server-list tag and highlight, menu, title buttons and menu key are switched off, so nothing runs twice; its own settings are then in its config file. Off, LateJoinPlus runs in full beside SharePermissions. Also on the Settings tab (LateJoinPlus). Takes effect at the next launch; the Diagnostics panel's LateJoinPlus line says what was switched off.");

        // Default F7; it is one of the five keys IsOwnHotkey compares against.
        ModMenuKey = config.Bind("General", "ModMenuKey", KeyCode.F7,
            "Key that opens the mod's panel - the same panel as the Mod button on the lobby and Esc menus - and closes it again, in the lobby or during a run (with no menu up, it opens the panel alone, and closes it straight back to the game). Any Unity KeyCode name; None switches the key off. Local to your machine. Also on the Settings tab (Mod menu key).");
        // Default H; the fifth key in IsOwnHotkey's set.
        ReviveHealKey = config.Bind("General", "ReviveHealKey", KeyCode.H,
            "Key that revives and heals the player you are holding with the grabber: hold a dead player's head and they stand up with full health; hold a living player and their health is topped up. In a level only. For the host, and for moderators the host gave the Revive & heal permission; the host checks every request. Any Unity KeyCode name; None switches the key off. Local to your machine. Also on the Settings tab (Revive & heal key).");

        // Default false; once set, it stops the first-run language guess from overriding the
        // user's later choice.
        LanguageAutoDetected = config.Bind("General", "LanguageAutoDetected", false,
            "Internal. Set once after the first-run language guess, so the guess never overrides a choice you made later. Delete this line to be guessed at again.");
        // Default 0; it records the newest set of languages already offered, so an update only
        // guesses again among languages added after that.
        LanguageGuessRevision = config.Bind("General", "LanguageGuessRevision", 0,
            "Internal. The newest set of languages the language guess has offered you. When an update adds languages, a player still on English is guessed at once more, among the new languages only; a language you picked is never overridden.");
    }

    /// <summary>
    /// True when <paramref name="key"/> is one of this mod's own hotkeys, so a
    /// rebinding field can refuse to take it. None never is one - the key being
    /// switched off holds nothing.
    /// </summary>
    internal static bool IsOwnHotkey(KeyCode key)
        => key != KeyCode.None && (key == ModMenuKey.Value
            || key == Voice1on1AcceptKey.Value || key == Voice1on1DeclineKey.Value
            || key == Voice1on1HangUpKey.Value || key == ReviveHealKey.Value);
}
