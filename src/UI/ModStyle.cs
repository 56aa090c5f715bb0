/*
 * Holds the mod's shared UI styling: hex strings for TextMeshPro rich-text colour tags, Color
 * values for components, font sizes, rich-text scale strings, layout positions and sorting orders.
 * Small helpers map a role to a colour and localized word, map an action kind to a severity Color,
 * build a raised count badge and set TextMeshPro labels to a single clipped line. Nearly
 * everything is const or static readonly, but BandLeft and BandRight are writable statics, so a
 * write to them changes what every later reader sees. Derived positions are computed once, in
 * declaration order, from fields declared above them.
 */
using SharePermissions.Core;
using SharePermissions.Players;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI
{
    /// <summary>The mod's shared colours, sizes and layout constants for every UI
    /// label, button, notice and HUD.</summary>
    internal static class ModStyle
    {
        /// <summary>
        /// These strings go into rich-text color tags, and several repeat a Color field further
        /// down by value (RoleHostHex and RoleHost are both ffd24a), so a colour change has to be
        /// made in both places.
        /// </summary>
        internal const string RoleHostHex = "#ffd24a";
        internal const string RoleModeratorHex = "#66b2ff";
        internal const string RoleModUserHex = "#9bd17a";
        internal const string RoleNoneHex = "#8aa0b0";
        internal const string SevFloodHex = "#ff7043";
        internal const string SevMuteHex = "#b57ae0";
        internal const string SevKickHex = "#ef5350";
        /// <summary>
        /// SevKickHex and SevBanHex hold the same red, so kick and ban text tinted with them looks
        /// identical.
        /// </summary>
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
        /// <summary>
        /// Percentage strings like this one are sizes for rich-text size tags, taken relative to
        /// the label's current font size rather than as absolute points.
        /// </summary>
        internal const string CompactNoteScale = "62%";
        internal const string DetailLabelHex = "#8a94a0";
        internal const string DetailValueHex = "#e6eaee";
        internal const string DetailRawHex = "#69737d";
        internal const string SteamHex = "#66c0f4";
        internal const string DimBodyHex = "#cdd2d8";
        internal const string DimTimeHex = "#9aa4ad";
        internal const string DimFaintHex = "#6f7d88";
        internal const string NoteCountNearHex = "#ffa726";
        internal const string NoteCountOverHex = "#ef5350";
        internal const string WinterTagHex = "#9fd4ff";
        internal const string NativeAccentHex = "#ff8500";
        internal const float FontHeader = 15f;
        internal const float FontRow = 14f;
        internal const float FontBand = 16f;
        internal const float FontDetail = 14f;
        internal const string SubTextScale = "85%";
        internal const string BadgeScale = "75%";
        internal const string KeyHintScale = "60%";
        /// <summary>
        /// Em offsets passed as the lift argument of CountBadge; the header value raises the badge
        /// further than the tab value.
        /// </summary>
        internal const string BadgeLiftTab = "0.12em";
        internal const string BadgeLiftHeader = "0.19em";
        internal const float ContentWidth = 250f;
        internal const float WidePageExtra = 118f;
        internal const float RowFitMargin = 4f;
        internal const float PageSpacing = 4f;
        internal const float RowBottomPadding = 2f;
        internal const float LabelBottomPadding = 6f;
        internal const float ButtonPitch = 30f;
        internal const float ScrollStepUnits = 60f;
        internal const float RowHeight = 24f;
        internal const float MaskBottomY = 56f;
        internal const float TabBandCarve = 42f;
        internal const float TabRowDrop = 34f;
        internal const float FontSubtitle = 11f;
        internal const float SubtitleGap = 2f;
        internal const float SubtitleHeight = 14f;
        internal const float TabHitboxGap = 8f;
        internal const float BandCaptionGap = 6f;
        internal const int BandOrderLeading = 10;
        internal const int BandOrderMiddle = 20;
        internal const int BandOrderTrailing = 30;
        internal const int BandOrderLobby = 40;
        internal const int BandOrderClose = 50;
        internal const float MaskTopFallbackY = 300f;
        internal const float BandY = 20f;
        internal const float TitleAlignOffsetX = 0f;
        internal const float LobbyButtonX = 306f;
        internal const float LobbyButtonBaseY = 90f;
        internal const float EscapeButtonX = 250f;
        internal const float EscapeButtonBaseY = 66f;
        internal const float JoinPolicySwitchFontSize = 12f;
        internal const string JoinPolicyRestrictedHex = "#ef5350";
        internal const float MainMenuLogoInkRight = 0.953125f;
        internal const float MainMenuLogoInkCentreY = 0.49609375f;
        internal const float ToastWidth = 560f;
        internal const float ToastRowHeight = 38f;
        internal const float ToastRowPitch = 46f;
        /// <summary>
        /// The toast block's 3 rows at a 46 pitch give 138, the figure used when InvitePromptPos is
        /// derived below.
        /// </summary>
        internal const int ToastStackMax = 3;
        internal const float ToastCascade = 0.15f;
        internal const float ToastWatchHoldSeconds = 8f;
        internal const int ToastSortingOrder = 100;
        internal const float ToastFontSize = 20f;
        internal const float ToastBarWidth = 6f;
        internal const float ToastBackingAlpha = 0.6f;
        internal const float ToastDimAlpha = 0.65f;
        internal const float InvitePromptWidth = 560f;
        internal const float InvitePromptHeight = 92f;
        internal const float InvitePromptTitleFontSize = 20f;
        internal const float InvitePromptHintFontSize = 17f;
        internal const float InvitePromptBarHeight = 6f;
        internal const float InvitePromptBackingAlpha = 0.75f;
        internal const int InvitePromptSortingOrder = 106;
        internal const int SpectateHintsSortingOrder = 95;
        internal const float RowCaptionFontMin = 11f;
        internal const int PrivateHudSortingOrder = 90;
        internal const float PrivateHudWidth = 264f;
        internal const float PrivateHudTitleHeight = 26f;
        internal const float PrivateHudRowHeight = 28f;
        internal const float PrivateHudRowPitch = 30f;
        internal const float PrivateHudFontSize = 18f;
        internal const float PrivateHudBackingAlpha = 0.6f;
        internal const float PrivateHudCornerRadius = 5f;
        internal const float PrivateHudSelfMarkWidth = 3f;
        internal const float PrivateHudCapHeight = 20f;
        internal const float PrivateHudCapFontSize = 14f;
        internal const float PrivateHudSelfBackingAlpha = 0.8f;
        internal const int PrivateHudMaxRows = 8;
        internal const float PrivateHudMeterWidth = 64f;
        internal const float PrivateHudMeterHeight = 8f;
        internal const float PrivateHudMeterInset = 8f;
        /// <summary>
        /// Alpha values in this file run from 0 to 1, and sorting orders are plain integers, so 106
        /// for the invite prompt is above the toast's 100 and the private HUD's 90.
        /// </summary>
        internal const float PrivateHudMeterFullLevel = 0.18f;
        internal const float PrivateHudMeterReleasePerSecond = 3f;
        internal const float TalkThreshold = 0.005f;
        internal const float TalkHoldSeconds = 0.18f;
        /// <summary>
        /// Begins with two spaces and carries its own colour tag, so it can be appended straight
        /// after a name without breaking the surrounding colour.
        /// </summary>
        internal const string TalkDot = "  <color=#d9e8a8>●</color>";

        /// <summary>A small raised "(N)" count badge in rich text.</summary>
        internal static string CountBadge(int count, string lift)
            => $"<size={BadgeScale}><voffset={lift}>({count})</voffset></size>";

        /// <summary>
        /// Turns off wrapping and truncates with an ellipsis. TextMeshPro margins are (left, top,
        /// right, bottom), so negative top and bottom values grow the text area by one font size
        /// above and below: at fontSize 14 the margin is (0, -14, 0, -14). That leaves room for a
        /// line taller than its rect. The margin is fixed from the size at call time, and a later
        /// font size change does not update it.
        /// </summary>
        internal static void ConfigureSingleLineEllipsis(TextMeshProUGUI label)
        {
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.margin = new Vector4(0f, -label.fontSize, 0f, -label.fontSize);
        }

        /// <summary>
        /// Auto-sizing shrinks from the current size down to 11 or to the current size, whichever
        /// is smaller. A 14-point label may fall to 11; a 9-point label gets min = max = 9 and
        /// never shrinks. The ellipsis setup runs first, so its margin uses the original size, and
        /// the label's fontSize must be set before calling.
        /// </summary>
        internal static void FitRowCaption(TextMeshProUGUI label)
        {
            ConfigureSingleLineEllipsis(label);
            label.fontSizeMax = label.fontSize; label.fontSizeMin = Mathf.Min(RowCaptionFontMin, label.fontSize);
            label.enableAutoSizing = true;
        }

        /// <summary>
        /// Any role other than the three listed, including none, falls through to the grey no-mod
        /// colour; RoleLabel below uses the same fallback.
        /// </summary>
        internal static string RoleHex(ModRole role) => role switch
        {
            ModRole.Host => RoleHostHex,
            ModRole.Moderator => RoleModeratorHex,
            ModRole.ModUser => RoleModUserHex,
            _ => RoleNoneHex
        };

        /// <summary>Localized role word for display.</summary>
        internal static string RoleLabel(ModRole role) => role switch
        {
            ModRole.Host => Loc.T("Host"),
            ModRole.Moderator => Loc.T("Moderator"),
            ModRole.ModUser => Loc.T("Mod user"),
            _ => Loc.T("No mod")
        };

        /// <summary>Severity colour of an action kind.</summary>
        internal static Color KindColor(string kind) => kind switch
        {
            "kick" => SevFlood,
            "ghostkick" => SevFlood,
            "flood" => SevFlood,
            "ban" => SevBan,
            "ghostban" => SevBan,
            "grant" => SevGrant,
            "revoke" => SevRevoke,
            _ => SevInfo
        };

        /// <summary>
        /// Unpacks 0xRRGGBB into 0 to 1 channels, and alpha is always 1. For 0xffd24a: red 255/255
        /// = 1, green 0xd2 = 210/255 ≈ 0.824, blue 0x4a = 74/255 ≈ 0.290. Bits above the low 24 are
        /// ignored.
        /// </summary>
        private static Color Hex(int rgb) => new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f);

        internal static readonly Color RoleHost = Hex(0xffd24a);
        internal static readonly Color RoleModerator = Hex(0x66b2ff);
        internal static readonly Color RoleModUser = Hex(0x9bd17a);
        internal static readonly Color RoleNone = Hex(0x8aa0b0);
        internal static readonly Color BadgeInk = Hex(0x1b2a3b);
        internal static readonly Color SevFlood = Hex(0xff7043);
        internal static readonly Color SevBan = Hex(0xef5350);
        internal static readonly Color SevGrant = Hex(0x66bb6a);
        internal static readonly Color SevRevoke = Hex(0xffa726);
        internal static readonly Color SevInfo = Hex(0x8aa0b0);
        /// <summary>
        /// Given as floats rather than hex, yet it matches ConfirmDangerHex: 0.553 × 255 ≈ 141 =
        /// 0x8d. NativeAccent below likewise gives 0.522 × 255 ≈ 133 = 0x85, matching
        /// NativeAccentHex.
        /// </summary>
        internal static readonly Color ConfirmDanger = new Color(1f, 0.553f, 0f);
        internal static readonly Color ConfirmDestructive = new Color(0.94f, 0.45f, 0.42f);
        internal static readonly Color DangerRest = Hex(0xd0453f);
        internal static readonly Color DangerHover = Hex(0xff7069);
        internal static readonly Color LinkRest = Hex(0x66b2ff);
        internal static readonly Color LinkHover = Hex(0xb8dcff);
        internal static readonly Color DestructiveRest = Hex(0xef5350);
        internal static readonly Color DestructiveHover = Hex(0xff8f8a);
        internal static readonly Color CautionRest = Hex(0xffd24a);
        internal static readonly Color CautionHover = Hex(0xffe892);
        internal static readonly Color SafeRest = Hex(0x66bb6a);
        internal static readonly Color SafeHover = Hex(0xa5dea8);
        internal static readonly Color DisabledControl = new Color(0.32f, 0.35f, 0.39f);
        internal static readonly Color ControlNormal = Color.gray;
        internal static readonly Color ControlHover = Color.white;
        internal static readonly Color DimBody = Hex(0xcdd2d8);
        internal static readonly Color Subtitle = Hex(0x9aa4ad);
        internal static readonly Color WinterSnow = new Color(0.93f, 0.96f, 1f, 1f);
        internal static readonly Color WinterOrnament = new Color(0.8f, 0.9f, 1f, 0.85f);
        internal static readonly Color NativeAccent = new Color(1f, 0.522f, 0f);
        /// <summary>
        /// Unlike the fields around them, BandLeft and BandRight are neither const nor readonly; at
        /// these starting values the band spans 270 units.
        /// </summary>
        internal static float BandLeft = 221f;
        internal static float BandRight = 491f;
        internal static readonly Vector2 ModTitleOffset = new Vector2(14f, 0f);
        internal static readonly Vector2 JoinPolicySwitchOffset = new Vector2(0f, -2f);
        /// <summary>
        /// These fallbacks repeat LobbyButtonX/LobbyButtonBaseY and EscapeButtonX/EscapeButtonBaseY
        /// as literals rather than referencing them, so changing those constants leaves these
        /// vectors unchanged.
        /// </summary>
        internal static readonly Vector2 LobbyModFallback = new Vector2(306f, 120f);
        internal static readonly Vector2 LobbyStartFallback = new Vector2(306f, 90f);
        internal static readonly Vector2 EscapeModFallback = new Vector2(250f, 66f);
        internal static readonly Vector2 MainMenuModPosition = new Vector2(419.3f, 329.3f);
        internal static readonly Vector2 ToastPos = new Vector2(40f, 40f);
        internal static readonly Color ToastText = Hex(0xe6eaee);
        /// <summary>
        /// Stacks above the toasts: y = 40 + 138 + 12 = 190, putting x at 40 and y at 190. Static
        /// readonly initializers run in textual order, so ToastPos must stay declared above this
        /// line or it would read as zero.
        /// </summary>
        internal static readonly Vector2 InvitePromptPos = new Vector2(ToastPos.x, ToastPos.y + 138f + 12f);
        /// <summary>
        /// Sits above the invite prompt: 190 + 92 + 12 = 294. The 92 is a literal equal to
        /// InvitePromptHeight, not a reference to it.
        /// </summary>
        internal static readonly float PrivateHudBottomLeftY = InvitePromptPos.y + 92f + 12f;
        internal static readonly Color PrivateHudMeterFill = Hex(0x4dd07a);
        internal static readonly Color PrivateHudMeterTrack = new Color(1f, 1f, 1f, 0.1f);
        internal static readonly Vector2 PrivateHudMutedIconSize = new Vector2(18f, 18f);
        /// <summary>
        /// Reuses ToastText's RGB at 0.75 alpha, so ToastText must also stay declared above this
        /// field.
        /// </summary>
        internal static readonly Color PrivateHudMutedMic = new Color(ToastText.r, ToastText.g, ToastText.b, 0.75f);
        internal static readonly Vector2 PrivateHudMuteSlashSize = new Vector2(2.5f, 20f);
        /// <summary>
        /// The mute slash uses the same red as MutedHex and the ban colour, written here as its own
        /// Hex call.
        /// </summary>
        internal static readonly Color PrivateHudMuteSlash = Hex(0xef5350);
    }
}
