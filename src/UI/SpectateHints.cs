using SharePermissions.Core;
using SharePermissions.Players;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

/// <summary>
/// The card shown while watching through <see cref="ModSpectate"/>. The watched player's name sits
/// between the two switch keys, with their health under it. The keys on offer follow, and the
/// watched player's stats come last.
/// </summary>
internal sealed class SpectateHints : MonoBehaviour
{
    private const float CardTop = 56f;
    private const float CardMinWidth = 520f;
    private const float CardMaxWidth = 1300f;
    private const float CardPadding = 22f;
    private const float CardRadius = 12f;
    private const float BackingAlpha = 0.72f;
    private const float NamesRowY = -30f;
    private const float HealthRowY = -60f;
    private const float FirstKeyLineY = -95f;
    private const float KeyLineStep = 36f;
    private const float InfoGap = 33f;
    private const float BottomPadding = 22f;
    private const float MaxKeyLine = 760f;
    private const float MaxWatched = 440f;
    private const float MaxSide = 260f;
    private const float SideGap = 28f;
    private const float NamesRowHeight = 34f;
    private const float WatchedFontSize = 26f;
    private const float BarWidth = 200f;
    private const float BarHeight = 7f;
    private const float BarTextGap = 10f;
    private const float HealthFontSize = 17f;
    private const float CapHeight = 26f;
    private const float CapPadding = 8f;
    private const float CapRadius = 5f;
    private const float CapGap = 8f;
    private const float ChipGap = 24f;
    private const float KeyFontSize = 17f;
    private const float CaptionFontSize = 19f;
    private const float InfoFontSize = 17f;
    /// <summary>
    /// At most eight keys can show at once: speak, kick, ban, voice scope, revive or heal, punish,
    /// banish and stop watching. Write indexes the chip arrays directly, so a ninth key would run
    /// past them.
    /// </summary>
    private const int MaxChips = 8;

    /// <summary>The health bar's track, faint white behind the fill.</summary>
    private static readonly Color BarTrack = new(1f, 1f, 1f, 0.14f);
    private static readonly Color CardFill = new(0.02f, 0.03f, 0.04f, 0.72f);
    private static readonly Color CapFill = new(0.9f, 0.92f, 0.93f, 1f);
    private static readonly Color CapInk = new(0.07f, 0.08f, 0.09f, 1f);

    private static SpectateHints? instance;

    private GameObject root = null!;
    private RectTransform card = null!;
    private TextMeshProUGUI info = null!;
    private Chip previousSide = null!;
    private Chip nextSide = null!;
    private TextMeshProUGUI watchedName = null!;
    private RoundedBoxGraphic barTrack = null!;
    private RoundedBoxGraphic barFill = null!;
    private TextMeshProUGUI healthText = null!;

    private bool shown;
    private bool keysBuilt;
    private bool infoBuilt;
    private bool namesBuilt;

    private readonly Chip[] chips = new Chip[MaxChips];
    /// <summary>
    /// Starts at -1 so the first Update sees a change and applies the overlay font if one is ready.
    /// </summary>
    private int fontGeneration = -1;

    private string builtNamesTarget = "";
    private string builtPrevious = "";
    private string builtNext = "";
    /// <summary>
    /// Only read once namesBuilt is true, and namesBuilt starts false, so the first SyncNames
    /// always writes the rows.
    /// </summary>
    private int builtHealth = int.MinValue;
    private int builtHealthMax;
    private bool builtHealthDead;
    private Language builtNamesLanguage;

    private bool builtKick;
    private bool builtBan;
    private bool builtSpeaking;
    private bool builtDeadChat;
    private bool builtRevive;
    private bool builtPunish;
    private bool builtSelfDead;
    private bool builtBanish;
    private bool builtBanished;
    private KeyCode builtReviveKey;
    private bool builtTargetOnly;
    private int builtConfirm;
    private Language builtLanguage;
    private string builtName = "";

    private int builtActor;
    private int builtStatsRevision = -1;

    private float namesWatchedWidth;
    private float namesLeftWidth;
    private float namesRightWidth;
    private float keysWidth;
    private float infoWidth;
    private int keyLines;
    /// <summary>
    /// True at the start so the first frame the card shows is laid out.
    /// </summary>
    private bool layoutDirty = true;

    private readonly float[] capWidths = new float[MaxChips];
    private readonly float[] captionWidths = new float[MaxChips];
    private readonly float[] capLeft = new float[MaxChips];
    private readonly float[] captionLeft = new float[MaxChips];
    private readonly int[] lineOf = new int[MaxChips];
    private readonly float[] lineWidths = new float[MaxChips];

    internal static void Init() {
        // Init can be called more than once; only the first call builds the overlay.
        if (instance != null) return;

        var go = new GameObject("SharePermissionsSpectateHints") { hideFlags = HideFlags.HideAndDontSave };
        // Kept across scene loads, so the card and its chips are built only once.
        DontDestroyOnLoad(go);
        OverlayFont.RegisterOwnRoot(go.transform);

        // One overlay canvas for the whole card.
        Canvas canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A higher sorting order draws this canvas over overlay canvases with lower orders.
        canvas.sortingOrder = 95;
        CanvasScaler scaler = go.AddComponent<CanvasScaler>();
        // Scaled against a 1920x1080 reference and matched fully to height, so every position here
        // is in units of a 1080-high screen. A 2160-high screen scales the card by 2.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 1f;

        instance = go.AddComponent<SpectateHints>();
        instance.Build(go.transform);
    }

    private void Build(Transform parent) {
        // The card hangs from the top centre of the screen.
        root = new GameObject("Card", typeof(RectTransform));
        card = (RectTransform)root.transform;
        card.SetParent(parent, false);
        card.anchorMin = new Vector2(0.5f, 1f);
        card.anchorMax = new Vector2(0.5f, 1f);
        card.pivot = new Vector2(0.5f, 1f);
        // The height is only a placeholder until Relayout sizes the card.
        card.sizeDelta = new Vector2(CardMinWidth, 160f);
        card.anchoredPosition = new Vector2(0f, -CardTop);

        RoundedBoxGraphic backdrop = root.AddComponent<RoundedBoxGraphic>();
        backdrop.Radius = CardRadius;
        backdrop.Feather = 1f;
        backdrop.color = CardFill;
        backdrop.raycastTarget = false;

        // A fixed pool of chips, reused each rebuild and shown or hidden as needed.
        for (int i = 0; i < MaxChips; i++) {
            chips[i] = NewChip(card, ModStyle.ToastText, TextAlignmentOptions.MidlineLeft);
        }

        // The names row: a switch key and its player's name either side of the watched player's name.
        previousSide = NewChip(card, ModStyle.DimBody, TextAlignmentOptions.MidlineRight);
        nextSide = NewChip(card, ModStyle.DimBody, TextAlignmentOptions.MidlineLeft);

        watchedName = NewLabel(card, "Watched", WatchedFontSize, ModStyle.ToastText, TextAlignmentOptions.Midline);
        watchedName.fontStyle = FontStyles.Bold;
        RectTransform watchedRect = watchedName.rectTransform;
        watchedRect.anchorMin = new Vector2(0.5f, 1f);
        watchedRect.anchorMax = new Vector2(0.5f, 1f);
        watchedRect.pivot = new Vector2(0.5f, 0.5f);
        watchedRect.sizeDelta = new Vector2(MaxWatched, NamesRowHeight);
        watchedRect.anchoredPosition = new Vector2(0f, NamesRowY);

        // The health row under the name: a rounded track with a fill whose width and colour follow
        // the health against its max, and the health text beside it.
        barTrack = NewBox(card, "HealthTrack", BarTrack, 3.5f);
        Pin(barTrack.rectTransform);
        barTrack.rectTransform.sizeDelta = new Vector2(BarWidth, BarHeight);

        barFill = NewBox(barTrack.rectTransform, "HealthFill", Color.white, 3.5f);
        RectTransform barFillRect = barFill.rectTransform;
        // The fill hangs from the track's left edge and spans its full height. Its x size is then
        // its width and a y size of 0 matches the track.
        barFillRect.anchorMin = new Vector2(0f, 0f);
        barFillRect.anchorMax = new Vector2(0f, 1f);
        barFillRect.pivot = new Vector2(0f, 0.5f);
        barFillRect.anchoredPosition = Vector2.zero;

        healthText = NewLabel(card, "Health", HealthFontSize, ModStyle.ToastText,
            TextAlignmentOptions.MidlineLeft);
        healthText.richText = true;
        Pin(healthText.rectTransform);

        // The watched player's stats, centred across the card under the keys.
        info = NewLabel(card, "Info", InfoFontSize, ModStyle.DimBody, TextAlignmentOptions.Midline);
        info.richText = true;
        RectTransform infoRect = info.rectTransform;
        infoRect.anchorMin = new Vector2(0f, 1f);
        infoRect.anchorMax = new Vector2(1f, 1f);
        infoRect.pivot = new Vector2(0.5f, 0.5f);
        // With stretched anchors, -2 × CardPadding insets the stats 22 from each side of the card.
        infoRect.sizeDelta = new Vector2(-CardPadding * 2f, ChipGap);

        root.SetActive(false);
    }

    /// <summary>A rounded box that ignores raycasts.</summary>
    private static RoundedBoxGraphic NewBox(RectTransform parent, string name, Color color, float radius) {
        var go = new GameObject(name, typeof(RectTransform), typeof(RoundedBoxGraphic));
        go.transform.SetParent(parent, false);
        var box = go.GetComponent<RoundedBoxGraphic>();
        box.raycastTarget = false;
        box.Radius = radius;
        box.color = color;
        return box;
    }

    /// <summary>
    /// A light rounded cap holding a key name, with that key's caption as a separate label on the
    /// card so the two can be placed independently.
    /// </summary>
    private static Chip NewChip(RectTransform card, Color captionColor, TextAlignmentOptions captionAlignment) {
        var chip = new Chip();

        chip.face = NewBox(card, "Cap", CapFill, CapRadius);
        chip.cap = chip.face.rectTransform;
        Pin(chip.cap);
        chip.key = NewLabel(chip.cap, "Key", KeyFontSize, CapInk, TextAlignmentOptions.Midline);
        chip.key.fontStyle = FontStyles.Bold;
        RectTransform keyRect = chip.key.rectTransform;
        keyRect.anchorMin = Vector2.zero;
        keyRect.anchorMax = Vector2.one;
        keyRect.offsetMin = Vector2.zero;
        keyRect.offsetMax = Vector2.zero;

        chip.caption = NewLabel(card, "Caption", CaptionFontSize, captionColor, captionAlignment);
        Pin(chip.caption.rectTransform);

        return chip;
    }

    /// <summary>Anchored at the top centre, pivoted at the left middle, so x positions are left edges.</summary>
    private static void Pin(RectTransform rect) {
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0f, 0.5f);
    }

    private static TextMeshProUGUI NewLabel(
        RectTransform parent, string name, float fontSize, Color color, TextAlignmentOptions alignment) {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.color = color;
        text.richText = false;
        ModStyle.ConfigureSingleLineEllipsis(text);
        text.alignment = alignment;
        text.raycastTarget = false;
        return text;
    }

    private void Update() {
        OverlayFont.Pump();

        // Text measured with an old font gives wrong widths, so a font change resets all three
        // built flags. The generation is recorded even when no font is ready yet.
        if (OverlayFont.Generation != fontGeneration) {
            fontGeneration = OverlayFont.Generation;
            var fa = OverlayFont.Font;
            if (fa != null) {
                foreach (Chip ch in chips) {
                    ch.key.font = fa;
                    ch.caption.font = fa;
                }
                previousSide.key.font = fa;
                previousSide.caption.font = fa;
                nextSide.key.font = fa;
                nextSide.caption.font = fa;
                watchedName.font = fa;
                healthText.font = fa;
                info.font = fa;
                keysBuilt = infoBuilt = namesBuilt = false;
            }
        }

        bool active = ModSpectate.Active;
        if (active != shown) {
            shown = active;
            root.SetActive(active);
            // Force a rebuild, so the hints are right the moment they appear rather than a frame late.
            keysBuilt = infoBuilt = namesBuilt = false;
        }
        // Nothing is synced while hidden; the built flags are reset when the card reappears.
        if (!shown) return;

        Language lang = Loc.Current;
        string name = ModSpectate.TargetName;

        // The order matters. SyncKeys clears infoBuilt, so SyncInfo must follow it, and Relayout
        // reads widths from all three.
        SyncNames(lang, name);
        SyncKeys(lang, name);
        SyncInfo();

        if (layoutDirty) Relayout();
    }

    /// <summary>
    /// Size the card to the widest band, and hang the stats under the last key line (or under the
    /// health row when there are no keys).
    /// </summary>
    private void Relayout() {
        layoutDirty = false;

        float cardWidth = SpectateHintLayout.CardWidth(
            namesWatchedWidth, namesLeftWidth, namesRightWidth, SideGap,
            keysWidth, infoWidth, CardPadding, CardMinWidth, CardMaxWidth);

        // This is the y of the last key line. With three lines it is -95 - 2 × 36 = -167, so the
        // stats sit at -200 and the card is 222 high. With no keys the stats sit at -60 - 33 =
        // -93.
        float lastKeyY = FirstKeyLineY - Mathf.Max(0, keyLines - 1) * KeyLineStep;
        float infoY = (keyLines > 0 ? lastKeyY : HealthRowY) - InfoGap;

        info.rectTransform.anchoredPosition = new Vector2(0f, infoY);
        // The card grows downward from its top pivot, so its height is the stats' depth plus the
        // padding.
        card.sizeDelta = new Vector2(cardWidth, -infoY + CardPadding);
    }

    /// <summary>
    /// The names row and the health row: the watched player's name, framed by the switch keys with the
    /// previous and next players' names when switching is on, and their health beneath.
    /// </summary>
    private void SyncNames(Language lang, string name) {
        bool keys = ModSpectate.SwitchKeysOn;
        string previous = keys ? ModSpectate.PreviousName : "";
        string next = keys ? ModSpectate.NextName : "";
        int health = WatchedHealth(out int healthMax);
        bool dead = ModSpectate.DeadChat;

        // Health is compared apart from the names, so a health change redraws the bar without
        // remeasuring the names.
        bool same = namesBuilt && lang == builtNamesLanguage && name == builtNamesTarget
                    && previous == builtPrevious && next == builtNext;
        if (same && health == builtHealth && healthMax == builtHealthMax && dead == builtHealthDead) return;

        namesBuilt = true;
        builtNamesLanguage = lang;
        builtNamesTarget = name;
        builtPrevious = previous;
        builtNext = next;
        builtHealth = health;
        builtHealthMax = healthMax;
        builtHealthDead = dead;

        // The health row follows every change; the names only when they changed.
        WriteHealth(health, healthMax, dead);
        if (same) return;

        // The watched player's name, cut to fit on one line.
        string title = name.Length == 0
            ? ""
            : CaptionWidth.Fit("", name, MaxWatched,
                n => watchedName.GetPreferredValues(n).x);
        watchedName.text = title;
        // The 2 units of slack keep text that measures exactly to width from being cut with an
        // ellipsis.
        namesWatchedWidth = title.Length == 0
            ? 0f
            : Mathf.Min(MaxWatched, watchedName.GetPreferredValues(title).x + 2f);
        watchedName.rectTransform.sizeDelta = new Vector2(namesWatchedWidth, NamesRowHeight);

        // Each side starts a fixed gap clear of the watched name, so the row stays symmetrical about it.
        float clearOfName = namesWatchedWidth / 2f + SideGap;
        namesLeftWidth = WriteSide(previousSide, Loc.T("LMB"), previous, atLeft: true, fromCentre: clearOfName);
        namesRightWidth = WriteSide(nextSide, Loc.T("RMB"), next, atLeft: false, fromCentre: clearOfName);
        layoutDirty = true;
    }

    /// <summary>
    /// The watched player's health as a bar and text, centred on the health row. The bar is hidden
    /// in dead chat or when there is no health to show; the text then takes the middle alone.
    /// </summary>
    private void WriteHealth(int health, int healthMax, bool dead) {
        // WatchedHealth returns -1 when there is no health to show.
        bool hasBar = !dead && health >= 0;
        if (barTrack.gameObject.activeSelf != hasBar) barTrack.gameObject.SetActive(hasBar);

        // Dead chat is shown in green instead of the health; both texts are measured so the bar and
        // the text can sit side by side.
        string text = dead
            ? "<color=#9bd17a>" + Loc.T("Dead chat") + "</color>"
            : health >= 0 ? HealthText.OfMax(health, healthMax) : "";
        healthText.text = text;

        float textWidth = text.Length == 0
            ? 0f
            : healthText.GetPreferredValues(text).x + 2f;
        // The row height reuses ChipGap (24).
        healthText.rectTransform.sizeDelta = new Vector2(textWidth, ChipGap);

        if (!hasBar) {
            // No bar to centre the band around, so the text takes the middle instead.
            healthText.rectTransform.anchoredPosition = new Vector2(-textWidth / 2f, HealthRowY);
            return;
        }

        // The bar and the text are centred as one band. With text 60 wide the band is 270 wide:
        // the bar runs from -135 to 65 and the text starts at 75.
        float total = BarWidth + BarTextGap + textWidth;
        float left = -total / 2f;
        barTrack.rectTransform.anchoredPosition = new Vector2(left, HealthRowY);

        // A max of zero or less falls back to 100, so the division never uses zero.
        int max = healthMax > 0 ? healthMax : 100;
        // Health over the max fills the bar fully.
        float fill = Mathf.Clamp01(health / (float)max);
        barFill.rectTransform.sizeDelta = new Vector2(BarWidth * fill, 0f);
        // An empty fill is hidden rather than drawn at zero width.
        if (barFill.gameObject.activeSelf != fill > 0f) barFill.gameObject.SetActive(fill > 0f);
        // If the colour string does not parse, the fill is white.
        barFill.color = ColorUtility.TryParseHtmlString(HealthText.Hex(health, healthMax), out Color col)
            ? col
            : Color.white;

        healthText.rectTransform.anchoredPosition = new Vector2(left + BarWidth + BarTextGap, HealthRowY);
    }

    /// <summary>
    /// The watched player's health now, with its max, or -1 where there isn't one: no target, a dead
    /// player, or a player with no health component.
    /// </summary>
    private static int WatchedHealth(out int max) {
        max = 0;
        PlayerAvatar target = ModSpectate.Target;
        if (target == null || target.deadSet || target.playerHealth == null) return -1;
        max = target.playerHealth.maxHealth;
        return target.playerHealth.health;
    }

    /// <summary>
    /// One side of the names row: a key's cap and a player's name, with the name just left (or
    /// right) of the cap so the two pairs frame the watched player's name in the middle.
    /// </summary>
    /// <returns>Its width, gap included, or zero when there is no name to show.</returns>
    private static float WriteSide(Chip side, string key, string playerName, bool atLeft, float fromCentre) {
        bool offered = playerName.Length > 0;
        // With no name on this side, the cap and the name are both hidden. The side then returns
        // zero, so the card reserves no room for it.
        if (side.cap.gameObject.activeSelf != offered) side.cap.gameObject.SetActive(offered);
        if (side.caption.gameObject.activeSelf != offered) side.caption.gameObject.SetActive(offered);
        if (!offered) return 0f;

        side.key.text = key;
        side.caption.text = playerName;

        float capWidth = SpectateHintLayout.CapWidth(
            side.key.GetPreferredValues(key).x, CapHeight, CapPadding);
        // The name is capped to a side width, measured rather than left to the card width.
        float captionWidth = SpectateHintLayout.SideNameWidth(capWidth, CapPadding,
            side.caption.GetPreferredValues(playerName).x + 2f, MaxSide);

        // The cap is always left of the name. On the left side the name ends at the gap with its
        // cap beyond it; on the right side the cap starts at the gap. For example, with the gap at
        // 128, a 40-wide cap and a 100-wide name, the left name spans -228 to -128 and its cap
        // -276 to -236.
        float captionX = atLeft ? -fromCentre - captionWidth : fromCentre + capWidth + CapPadding;
        float capX = atLeft ? captionX - CapPadding - capWidth : fromCentre;

        side.cap.sizeDelta = new Vector2(capWidth, CapHeight);
        side.cap.anchoredPosition = new Vector2(capX, NamesRowY);
        side.caption.rectTransform.sizeDelta = new Vector2(captionWidth, CapHeight);
        side.caption.rectTransform.anchoredPosition = new Vector2(captionX, NamesRowY);

        // The distance from the centre is not included; SideGap is passed to CardWidth on its own.
        return capWidth + CapPadding + captionWidth;
    }

    // The keys, caps and captions, laid out in lines: keys are added to a line up to a maximum width,
    // then wrapped onto the next line.

    /// <summary>
    /// The keys on offer for the player being watched, each with its caption beside it. While a kick
    /// waits for confirmation only the confirm and cancel keys show; otherwise speak, kick, ban, voice
    /// scope, revive or heal, punish and banish appear as they apply, followed by stop watching. The
    /// row shrinks as a whole if its widest line passes the safe width.
    /// </summary>
    private void SyncKeys(Language lang, string name) {
        bool kickOffered = ModSpectate.KickOffered;
        bool banOffered = ModSpectate.BanOffered;
        bool speaking = ModSpectate.Speaking;
        bool chat = ModSpectate.DeadChat;
        bool selfDead = ModSpectate.SelfDead;
        int confirm = ModSpectate.PendingRemoval;

        bool reviveOffered = ModSpectate.ReviveOffered;
        bool punishOffered = ModSpectate.PunishOffered;
        bool banishOffered = ModSpectate.BanishOffered;
        bool banished = BanishedActors.Contains(ModSpectate.TargetActor);
        KeyCode healKey = ModConfig.ReviveHealKey.Value;
        bool voiceTargetOnly = ModConfig.SpectateVoiceTargetOnly.Value;

        // Any change in what is offered, or in the language or target name, rebuilds every chip.
        if (keysBuilt && kickOffered == builtKick && banOffered == builtBan && speaking == builtSpeaking
            && chat == builtDeadChat && confirm == builtConfirm && lang == builtLanguage && name == builtName
            && reviveOffered == builtRevive && healKey == builtReviveKey && voiceTargetOnly == builtTargetOnly
            && punishOffered == builtPunish && banishOffered == builtBanish && banished == builtBanished
            && selfDead == builtSelfDead) return;
        keysBuilt = true;
        builtKick = kickOffered;
        builtBan = banOffered;
        builtSpeaking = speaking;
        builtDeadChat = chat;
        builtConfirm = confirm;
        builtSelfDead = selfDead;
        builtRevive = reviveOffered;
        builtReviveKey = healKey;
        builtTargetOnly = voiceTargetOnly;
        builtPunish = punishOffered;
        builtBanish = banishOffered;
        builtBanished = banished;
        builtLanguage = lang;
        builtName = name;
        infoBuilt = false;  // the keys move the stats, so re-place those too

        int count = 0;
        // While a kick waits for confirmation, only confirm and cancel are shown.
        if (confirm == 1) {
            Write(count++, SpectateHintLayout.KickKey, Loc.T("Press again to kick {0}", name), ModStyle.DangerHover, danger: true);
            Write(count++, "Esc", Loc.T("Cancel"), ModStyle.ToastText);
        } else {
            // No Speak in dead chat or while we are dead ourselves.
            if (!chat && !selfDead) Write(count++, SpectateHintLayout.SpeakKey, speaking ? Loc.T("Speaking") : Loc.T("Speak"),
                speaking ? ModStyle.RoleModUser : ModStyle.ToastText);
            if (kickOffered) Write(count++, SpectateHintLayout.KickKey, Loc.T("Kick"), ModStyle.DangerHover, danger: true);
            if (banOffered) Write(count++, SpectateHintLayout.BanKey, Loc.T("Ban"), ModStyle.DangerHover, danger: true);
            // Voice scope, whenever we are alive.
            if (!selfDead) Write(count++, SpectateHintLayout.VoiceKey,
                voiceTargetOnly ? Loc.T("Only they hear you") : Loc.T("Everyone hears you"),
                voiceTargetOnly ? ModStyle.RoleModUser : ModStyle.ToastText);

            // Revive while the player is in dead chat, Heal otherwise.
            if (reviveOffered && healKey != KeyCode.None) Write(count++, InvitePrompt.KeyName(healKey),
                chat ? Loc.T("Revive") : Loc.T("Heal"),
                ModStyle.RoleModUser);
            if (punishOffered && !chat) Write(count++, SpectateHintLayout.PunishKey, Loc.T("Punish"), ModStyle.SevFlood);
            if (banishOffered && !chat) Write(count++, SpectateHintLayout.BanishKey,
                banished ? Loc.T("Unbanish") : Loc.T("Banish"),
                ModStyle.DangerHover, danger: true);
            // Stop watching last.
            Write(count++, SpectateHintLayout.StopKey, Loc.T("Stop watching"), ModStyle.ToastText);
        }

        // Hide the unused chips, then split the used ones into lines.
        for (int i = 0; i < MaxChips; i++) {
            bool used = i < count;
            if (chips[i].cap.gameObject.activeSelf != used)
                chips[i].cap.gameObject.SetActive(used);
            if (chips[i].caption.gameObject.activeSelf != used)
                chips[i].caption.gameObject.SetActive(used);
        }
        // The placed positions, each chip's line and each line's width come back in the arrays
        // passed in. At most one line per chip fits in MaxChips.
        keyLines = SpectateHintLayout.PlaceLines(capWidths, captionWidths, count, CapPadding,
            ChipGap, MaxKeyLine, capLeft, captionLeft, lineOf, lineWidths);

        // Widest line, scaled to the safe width, so the caps and their captions shrink together.
        float widestLine = 0f;
        for (int i = 0; i < keyLines; i++) widestLine = Mathf.Max(widestLine, lineWidths[i]);
        // This is CardMaxWidth less CardPadding on both sides: 1300 - 2 × 22.
        const float SafeWidth = 1256f;
        // A widest line of 1570 gives a scale of 0.8. Lines within the safe width keep a scale of
        // 1.
        float scale = widestLine > SafeWidth ? SafeWidth / widestLine : 1f;

        // The keys band's measured width, for the card's width, scale included.
        keysWidth = widestLine * scale;
        var scaleVector = new Vector3(scale, scale, 1f);

        for (int i = 0; i < count; i++) {
            Chip ch = chips[i];
            float lineY = FirstKeyLineY - lineOf[i] * KeyLineStep;
            ch.cap.sizeDelta = new Vector2(capWidths[i], CapHeight);
            // localScale shrinks each box about its left pivot, so the left positions are scaled
            // too. This keeps the gaps in proportion. The sizes stay unscaled because localScale
            // already applies to them.
            ch.cap.anchoredPosition = new Vector2(capLeft[i] * scale, lineY);
            ch.cap.localScale = scaleVector;
            ch.caption.rectTransform.sizeDelta = new Vector2(captionWidths[i], CapHeight);
            ch.caption.rectTransform.anchoredPosition = new Vector2(captionLeft[i] * scale, lineY);
            ch.caption.rectTransform.localScale = scaleVector;
        }

        layoutDirty = true;
    }

    /// <summary>Show one key chip with its key, caption and caption colour, recording both widths.</summary>
    private void Write(int index, string key, string caption, Color captionColor, bool danger = false) {
        Chip ch = chips[index];
        ch.cap.gameObject.SetActive(true);
        ch.caption.gameObject.SetActive(true);
        // Danger keys get a red cap; all others get the light cap.
        ch.face.color = danger ? ModStyle.DangerHover : CapFill;
        ch.key.text = key;
        ch.caption.text = caption;
        ch.caption.color = captionColor;
        capWidths[index] = SpectateHintLayout.CapWidth(ch.key.GetPreferredValues(key).x, CapHeight, CapPadding);
        // The same 2 units of slack as the names, against a needless ellipsis.
        captionWidths[index] = ch.caption.GetPreferredValues(caption).x + 2f;
    }

    private void SyncInfo() {
        int id = ModSpectate.TargetActor;
        int revision = PlayerStatsCore.Revision;
        // The stats are rebuilt when the target changes or the stats revision moves on.
        if (infoBuilt && revision == builtStatsRevision && id == builtActor) return;
        infoBuilt = true;
        builtStatsRevision = revision;
        builtActor = id;
        // The watched player's tallies.
        info.text = GriefAlerts.TallyLine(PlayerStatsCore.Get(id));
        info.ForceMeshUpdate(true, true);
        infoWidth = info.GetPreferredValues(info.text).x + 2f;
        layoutDirty = true;
    }

    /// <summary>
    /// The cap holds the face and the key text. The caption is a sibling on the card, so each can
    /// be placed on its own.
    /// </summary>
    private sealed class Chip {
        internal RectTransform cap = null!;
        internal RoundedBoxGraphic face = null!;
        internal TextMeshProUGUI key = null!;
        internal TextMeshProUGUI caption = null!;
    }
}
