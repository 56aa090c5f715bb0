/*
 * Holds the mod's shared UI styling: Color values for Unity graphics, hex strings for TextMeshPro
 * colour tags, font sizes, layout metrics and screen positions for the panel, toasts, invite
 * prompt and private-call HUD. Small helpers build count badges, set up single-line labels and map
 * roles and event kinds to colours and captions. Some positions are computed from others in static
 * initialisers, so changing toast or prompt metrics shifts the prompt and HUD that follow them.
 */
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI
{
    internal static class ModStyle
    {
        /// <summary>
        /// Color fields feed Unity graphics; several share their value with a hex string below,
        /// such as RoleHost and RoleHostHex, so changing one colour means editing both forms.
        /// </summary>
        internal static readonly Color RoleHost = Hex(0xFFD24A);
        internal static readonly Color RoleModerator = Hex(0x66B2FF);
        internal static readonly Color RoleModUser = Hex(0x9BD17A);
        internal static readonly Color RoleNone = Hex(0x8AA0B0);
        internal static readonly Color BadgeInk = Hex(0x1B2A3B);
        internal static readonly Color SevFlood = Hex(0xFF7043);
        internal static readonly Color SevBan = Hex(0xEF5350);
        internal static readonly Color SevGrant = Hex(0x66BB6A);
        internal static readonly Color SevRevoke = Hex(0xFFA726);
        internal static readonly Color SevInfo = Hex(0x8AA0B0);
        /// <summary>
        /// Hex strings for TextMeshPro color tags; SevKickHex, SevBanHex, PrivateFailHex, MutedHex
        /// and NoteCountOverHex are all the same value.
        /// </summary>
        internal const string RoleHostHex = "#ffd24a";
        internal const string RoleModeratorHex = "#66b2ff";
        internal const string RoleModUserHex = "#9bd17a";
        internal const string RoleNoneHex = "#8aa0b0";
        internal const string SevFloodHex = "#ff7043";
        internal const string SevMuteHex = "#b57ae0";
        internal const string SevKickHex = "#ef5350";
        internal const string SevBanHex = "#ef5350";
        internal const string SevGrantHex = "#66bb6a";
        internal const string SevRevokeHex = "#ffa726";
        internal const string SevInfoHex = "#8aa0b0";
        internal const string SevAnnounceHex = "#4dd0e1";
        internal const string PrivateLiveHex = "#4dd07a";
        internal const string PrivateWaitHex = "#e0b84d";
        internal const string PrivateFailHex = "#ef5350";
        internal const string MutedHex = "#ef5350";
        internal const string OfflineHex = "#8a8a8a";
        internal const string LoadingHex = "#8aa0b0";
        internal const string GhostHex = "#ffaa00";
        internal const string ConfirmDangerHex = "#ff8d00";
        internal const string DetailLabelHex = "#8a94a0";
        internal const string DetailValueHex = "#e6eaee";
        internal const string DetailRawHex = "#69737d";
        internal const string SteamHex = "#66c0f4";
        internal const string DimBodyHex = "#cdd2d8";
        internal const string DimTimeHex = "#9aa4ad";
        internal const string DimFaintHex = "#6f7d88";
        internal const string NoteCountNearHex = "#ffa726";
        internal const string NoteCountOverHex = "#ef5350";
        internal const string NativeAccentHex = "#ff8500";
        internal static readonly Color ConfirmDanger = new Color(1.00f, 0.553f, 0.00f);
        internal static readonly Color ConfirmDestructive = new Color(0.94f, 0.45f, 0.42f);
        internal static readonly Color DisabledControl = new Color(0.32f, 0.35f, 0.39f);
        internal static readonly Color ControlNormal = Color.gray;
        internal static readonly Color ControlHover = Color.white;
        internal static readonly Color DimBody = Hex(0xCDD2D8);
        internal static readonly Color NativeAccent = new Color(1.00f, 0.522f, 0.00f);
        /// <summary>
        /// Font sizes in points; ModPanel uses FontHeader for tab labels and may scale it down to
        /// fit the band.
        /// </summary>
        internal const float FontHeader = 15f;
        internal const float FontRow = 14f;
        internal const float FontBand = 16f;
        internal const float FontDetail = 14f;
        /// <summary>
        /// Percentage strings for TextMeshPro size tags inside rich text.
        /// </summary>
        internal const string SubTextScale = "85%";
        internal const string BadgeScale = "75%";
        internal const string KeyHintScale = "60%";

        /// <summary>
        /// Example: CountBadge(3, BadgeLiftTab) gives
        /// &lt;size=75%&gt;&lt;voffset=0.12em&gt;(3)&lt;/voffset&gt;&lt;/size&gt;, a smaller,
        /// raised count.
        /// </summary>
        internal static string CountBadge(int count, string lift)
            => $"<size={BadgeScale}><voffset={lift}>({count})</voffset></size>";

        /// <summary>
        /// Vertical lifts for the badge: tab captions use the smaller offset, headers the larger
        /// one.
        /// </summary>
        internal const string BadgeLiftTab = "0.12em";
        internal const string BadgeLiftHeader = "0.19em";

        internal const float ContentWidth = 250f;

        // Readable-label guard for caption/player rows: single line with ellipsis; before truncation,
        // shrink toward this floor so long captions first drop to a smaller font instead of clipping.
        internal const float RowCaptionFontMin = 11f;
        internal const float RowFitMargin = 4f;

        internal const float PageSpacing = 4f;
        internal const float RowBottomPadding = 2f;
        internal const float LabelBottomPadding = 6f;
        internal const float ButtonPitch = 30f;
        internal const float ScrollStepUnits = 60f;

        /// <summary>
        /// TabBandCarve and TabRowDrop place the tab row, and TabHitboxGap is the space left
        /// between tab buttons when fitting and placing them.
        /// </summary>
        internal const float RowHeight = 24f;
        internal const float MaskBottomY = 56f;
        internal const float TabBandCarve = 42f;
        internal const float TabRowDrop = 34f;
        internal const float TabHitboxGap = 8f;
        internal const float BandCaptionGap = 6f;

        internal const float MaskTopFallbackY = 300f;
        internal const float BandY = 20f;
        /// <summary>
        /// BandLeft and BandRight are static fields, unlike their const neighbours; ModPanel fits
        /// tabs into the 270 units between them.
        /// </summary>
        internal static float BandLeft = 15f;
        internal static float BandRight = 285f;
        /// <summary>
        /// Order values are spaced ten apart; the lobby button uses 40, between trailing items and
        /// the close button.
        /// </summary>
        internal const int BandOrderLeading = 10;
        internal const int BandOrderMiddle = 20;
        internal const int BandOrderTrailing = 30;
        internal const int BandOrderLobby = 40;
        internal const int BandOrderClose = 50;

        internal const float TitleAlignOffsetX = 0f;
        /// <summary>
        /// The fallback vectors hold the same numbers as the X and BaseY constants below, such as
        /// LobbyStartFallback and LobbyButtonX with LobbyButtonBaseY.
        /// </summary>
        internal static readonly Vector2 ModTitleOffset = new Vector2(14f, 0f);
        internal static readonly Vector2 JoinPolicySwitchOffset = new Vector2(0f, -2f);
        internal static readonly Vector2 LobbyModFallback = new Vector2(306f, 120f);
        internal static readonly Vector2 LobbyStartFallback = new Vector2(306f, 90f);
        internal static readonly Vector2 EscapeModFallback = new Vector2(250f, 66f);
        internal const float LobbyButtonX = 306f;
        internal const float LobbyButtonBaseY = 90f;
        internal const float EscapeButtonX = 250f;
        internal const float EscapeButtonBaseY = 66f;

        internal const float JoinPolicySwitchFontSize = 12f;
        internal const string JoinPolicyRestrictedHex = "#ef5350";

        /// <summary>
        /// Toasts stack upward from ToastPos, at most three, one every 46 units; rows 38 tall leave
        /// an 8-unit gap between them.
        /// </summary>
        internal static readonly Vector2 ToastPos = new Vector2(40f, 40f);
        internal const float ToastWidth = 560f;
        internal const float ToastRowHeight = 38f;
        internal const float ToastRowPitch = 46f;
        internal const int ToastStackMax = 3;
        internal const float ToastCascade = 0.15f;
        internal const int ToastSortingOrder = 100;
        internal const float ToastFontSize = 20f;
        internal const float ToastBarWidth = 6f;
        internal const float ToastBackingAlpha = 0.6f;
        internal const float ToastDimAlpha = 0.65f;
        internal static readonly Color ToastText = Hex(0xE6EAEE);
        internal const float InvitePromptWidth = 560f;
        internal const float InvitePromptHeight = 92f;
        /// <summary>
        /// Placed above the full toast stack: 40 plus 46 times 3 plus 12 gives (40, 190).
        /// </summary>
        internal static readonly Vector2 InvitePromptPos = new Vector2(ToastPos.x, ToastPos.y + (ToastRowPitch * ToastStackMax) + 12f);
        internal const float InvitePromptTitleFontSize = 20f;
        internal const float InvitePromptHintFontSize = 17f;
        internal const float InvitePromptBarHeight = 6f;
        internal const float InvitePromptBackingAlpha = 0.75f;
        /// <summary>
        /// Sorting orders stack the HUD at 90 under toasts at 100 and the invite prompt at 106; a
        /// higher order draws on top.
        /// </summary>
        internal const int InvitePromptSortingOrder = 106;
        internal const int PrivateHudSortingOrder = 90;
        internal const float PrivateHudWidth = 264f;
        internal const float PrivateHudTitleHeight = 26f;
        internal const float PrivateHudRowHeight = 28f;
        internal const float PrivateHudRowPitch = 30f;
        internal const float PrivateHudFontSize = 18f;
        internal const float PrivateHudBackingAlpha = 0.55f;
        internal const float PrivateHudSelfBackingAlpha = 0.8f;
        internal const int PrivateHudMaxRows = 8;
        internal const float PrivateHudMeterWidth = 64f;
        internal const float PrivateHudMeterHeight = 8f;
        internal const float PrivateHudMeterInset = 8f;
        internal const float PrivateHudMeterFullLevel = 0.18f;
        internal const float PrivateHudMeterReleasePerSecond = 3.0f;
        internal const float TalkThreshold = 0.005f;
        internal const float TalkHoldSeconds = 0.18f;
        /// <summary>
        /// Sits 12 units above the invite prompt: 190 plus 92 plus 12 gives 294.
        /// </summary>
        internal static readonly float PrivateHudBottomLeftY =
            InvitePromptPos.y + InvitePromptHeight + 12f;
        internal static readonly Vector2 PrivateHudMutedIconSize = new Vector2(18f, 18f);
        /// <summary>
        /// Same RGB as ToastText, at 0.75 alpha.
        /// </summary>
        internal static readonly Color PrivateHudMutedMic = new Color(ToastText.r, ToastText.g, ToastText.b, 0.75f);
        internal static readonly Vector2 PrivateHudMuteSlashSize = new Vector2(2.5f, 20f);
        internal static readonly Color PrivateHudMuteSlash = Hex(0xEF5350); // same as SevBan
        internal static readonly Color PrivateHudMeterFill = Hex(0x4dd07a);
        internal static readonly Color PrivateHudMeterTrack = new Color(1f, 1f, 1f, 0.10f);
        /// <summary>
        /// Rich-text suffix with two leading spaces, appended after a name.
        /// </summary>
        internal const string TalkDot = "  <color=#d9e8a8>●</color>";

        internal static void ConfigureSingleLineEllipsis(TMPro.TextMeshProUGUI label)
        {
            // Single-line truncation.
            label.enableWordWrapping = false;
            label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            // Negative top and bottom margins of one font size, 14 for FontRow, enlarge the text
            // area vertically so the single line is not cut off by height.
            label.margin = new Vector4(0f, -label.fontSize, 0f, -label.fontSize);
        }

        internal static void FitRowCaption(TMPro.TextMeshProUGUI label)
        {
            // The margin is set from the font size before auto-sizing starts, so it uses the
            // label's starting size.
            ConfigureSingleLineEllipsis(label);
            label.fontSizeMax = label.fontSize;
            // Auto-size range: a 14-point label may shrink to 11 and never grows; a 9-point label
            // has min and max both 9, so it keeps its size.
            label.fontSizeMin = Mathf.Min(RowCaptionFontMin, label.fontSize);
            label.enableAutoSizing = true;
        }

        /// <summary>
        /// Any role other than the three listed, ModRole.None included, gets the grey no-mod
        /// colour.
        /// </summary>
        internal static string RoleHex(ModRole role) => role switch
        {
            ModRole.Host => RoleHostHex,
            ModRole.Moderator => RoleModeratorHex,
            ModRole.ModUser => RoleModUserHex,
            _ => RoleNoneHex,
        };

        /// <summary>
        /// Captions go through Loc.T, so they follow the active language; unlisted roles read No
        /// mod.
        /// </summary>
        internal static string RoleLabel(ModRole role) => role switch
        {
            ModRole.Host => Loc.T("Host"),
            ModRole.Moderator => Loc.T("Moderator"),
            ModRole.ModUser => Loc.T("Mod user"),
            _ => Loc.T("No mod"),
        };

        /// <summary>
        /// Matching is exact and case-sensitive: kick, ghostkick and flood share one colour, both
        /// bans another, and anything else, null included, falls to SevInfo.
        /// </summary>
        internal static Color KindColor(string kind) => kind switch
        {
            "kick" or "ghostkick" or "flood" => SevFlood,
            "ban" or "ghostban" => SevBan,
            "grant" => SevGrant,
            "revoke" => SevRevoke,
            _ => SevInfo,
        };

        /// <summary>
        /// Splits a 0xRRGGBB int into three bytes scaled to 0..1 with alpha 1; 0x8000FF gives about
        /// (0.502, 0, 1).
        /// </summary>
        private static Color Hex(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
    }
}
