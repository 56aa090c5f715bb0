/*
 * Shows a host-handover offer from HostHandover.PromptRequested as a bottom-corner strip: the
 * offering host's name, the offered mode, an accept key and a decline key in capstones, and a
 * countdown bar that drains. Init builds one hidden overlay canvas and subscribes OnOffer. OnOffer
 * only records the offer and its expiry time. Update does the rest each frame: it applies new
 * fonts, drops stale offers, declines expired ones, shows the strip when the invite prompt is
 * inactive, runs the appear and depart animations, rewrites text when the language or a key
 * binding changes, and polls the keys. A non-empty offerId means an offer is pending, and Forget
 * clears it so that Update starts the departure.
 */
using SharePermissions.Core;
using SharePermissions.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

/// <summary>
/// Master-offered host handover, the recipient's side: a non-blocking strip
/// of the same family as InvitePrompt, built from a rounded tray and framed
/// key capstones. Accept/Decline are always readable, and the countdown runs
/// for the offer window from the moment the offer arrives. A dropped offer
/// vanishes and does not reappear on this side.
/// </summary>
internal sealed class HandoverPrompt : MonoBehaviour
{
    // Seconds a sent offer waits for an answer.
    private const float WindowSeconds = 30f;
    // Seconds left at which the bar turns to the urgency colour.
    private const float UrgentSeconds = 5f;
    /// <summary>
    /// Strip height in canvas units. The width is fixed at 560 in Build, and titleWidth is derived
    /// from that width.
    /// </summary>
    private const float Height = 116f;

    /// <summary>
    /// Duration of the slide-and-fade in TickShown. The fade reaches full opacity at half this
    /// time.
    /// </summary>
    private const float AppearSeconds = 0.35f;
    /// <summary>
    /// Duration of TickDepart's fade-out, after which the strip is deactivated.
    /// </summary>
    private const float DepartSeconds = 0.25f;
    /// <summary>
    /// How far left of ModStyle.InvitePromptPos the strip starts in Show before easing into place.
    /// </summary>
    private const float SlideInPx = 32f;

    private const float CapHeight = 24f;
    private const float CapFontSize = 15f;
    private const float CapGap = 7f;     // cap ↔ its label
    private const float ItemGap = 20f;   // label ↔ the next cap
    /// <summary>
    /// Gap between the strip's bottom edge and the countdown track, which is 6 units tall, so the
    /// track spans y 6 to 12.
    /// </summary>
    private const float BarBottom = 6f; // the strip's floor

    /// <summary>
    /// Init returns early while this is set, so only one canvas and one subscription are ever
    /// created.
    /// </summary>
    private static HandoverPrompt? instance;

    private RectTransform? rect;
    private CanvasGroup? group;
    private TextMeshProUGUI? title;
    private TextMeshProUGUI? modeLine;
    private RectTransform? keyRow;
    private OverlayKeyCap? acceptCap;
    private OverlayKeyCap? declineCap;
    private TextMeshProUGUI? acceptLabel;
    private TextMeshProUGUI? declineLabel;
    private RectTransform? fill;
    private Graphic? fillImage;

    // The facts of the pending offer.
    private string offerId = "";
    private string fromName = "";
    private float titleWidth;
    private int fromActor;
    private HandoverMode mode;
    private float expiresAt;

    /// <summary>
    /// shown means visible or appearing. departElapsed is -1 when no fade-out is running and counts
    /// up from 0 during one.
    /// </summary>
    private bool shown;
    private float elapsed;
    private float departElapsed = -1f;
    /// <summary>
    /// Starts at -1 so that the first Update applies whatever overlay font is already published, as
    /// long as Generation differs from -1.
    /// </summary>
    private int fontGeneration = -1;
    /// <summary>
    /// Snapshot of what WriteAll last rendered. Update compares these each visible frame and
    /// rewrites the text if the language or either key binding has changed.
    /// </summary>
    private Language writtenLanguage;
    private KeyCode writtenAccept;
    private KeyCode writtenDecline;

    /// <summary>
    /// True while visible and also during the fade-out, so the strip counts as occupying its corner
    /// until it is fully gone.
    /// </summary>
    internal static bool Active => instance != null && (instance.shown || instance.departElapsed >= 0f);

    internal static void Init()
    {
        if (instance != null)
        {
            return;
        }

        // HideAndDontSave and DontDestroyOnLoad keep the overlay out of the hierarchy and alive
        // across scene loads.
        var go = new GameObject("SharePermissionsHandoverPrompt") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(go);
        OverlayFont.RegisterOwnRoot(go.transform);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 106;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A match of 1 scales by height only, so at 2160 pixels tall every unit becomes 2 pixels,
        // whatever the width.
        scaler.matchWidthOrHeight = 1f;
        instance = go.AddComponent<HandoverPrompt>();
        instance.Build(go.transform);
        HostHandover.PromptRequested += instance.OnOffer;
    }

    /// <summary>
    /// A newer offer overwrites the pending one. If the strip is visible it is departed, and the
    /// next Update re-shows it with fresh text and a restarted slide-in, because Show resets
    /// departElapsed.
    /// </summary>
    private void OnOffer(string id, int hostActor, string hostName, HandoverMode offeredMode)
    {
        offerId = id;
        fromActor = hostActor;
        fromName = hostName;
        mode = offeredMode;
        // The countdown starts when the offer arrives, not when it is shown, so time spent waiting
        // for the invite prompt to close counts against the 30 seconds. Realtime is used so that
        // pausing or timeScale does not stretch the window.
        expiresAt = Time.realtimeSinceStartup + WindowSeconds;
        if (shown)
        {
            Depart();
        }
    }

    /// <summary>
    /// With the anchors and pivot at zero, InvitePromptPos is the offset of the strip's lower-left
    /// corner from the canvas's lower-left corner. Child rows are laid out in bands measured from
    /// the bottom of the 116-unit strip.
    /// </summary>
    private void Build(Transform parent)
    {
        var root = new GameObject("Prompt", typeof(RectTransform), typeof(CanvasGroup));
        rect = (RectTransform)root.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.zero;
        rect.pivot = Vector2.zero;
        rect.sizeDelta = new Vector2(560f, Height);
        rect.anchoredPosition = ModStyle.InvitePromptPos;
        group = root.GetComponent<CanvasGroup>();

        var backing = NewImage(rect, "Backing");
        Stretch(backing.rectTransform, Vector2.zero, Vector2.zero);
        backing.color = new Color(0f, 0f, 0f, 0.75f);

        var bar = NewImage(rect, "Bar");
        bar.rectTransform.anchorMin = new Vector2(0f, 0f);
        bar.rectTransform.anchorMax = new Vector2(0f, 1f);
        bar.rectTransform.pivot = new Vector2(0f, 0.5f);
        // A 6-unit accent bar down the left edge, at full height.
        bar.rectTransform.sizeDelta = new Vector2(6f, 0f);
        bar.rectTransform.anchoredPosition = Vector2.zero;
        bar.color = ModStyle.RoleModerator;

        const float inset = 18f;

        title = NewLabel(rect, "Title", ItemGap);
        // The title band covers y 80 up to 110, which is 6 below the 116 top.
        Stretch(title.rectTransform, new Vector2(inset, 80f), new Vector2(-10f, -6f));
        // 560 minus the 18 left inset, the 10 right inset and 4 units of margin gives 528, the
        // width the name fitting must stay within.
        titleWidth = 560f - inset - 10f - 4f;

        modeLine = NewLabel(rect, "Mode", 17f);
        // The mode line covers y 48 to 78.
        Stretch(modeLine.rectTransform, new Vector2(inset, 48f), new Vector2(-10f, -38f));

        // One full-width row for the keys; each cap and its label are
        // placed along it.
        var keyRowObject = new GameObject("Keys", typeof(RectTransform));
        keyRow = (RectTransform)keyRowObject.transform;
        keyRow.SetParent(rect, false);
        // The key row covers y 16 to 46.
        Stretch(keyRow, new Vector2(inset, 16f), new Vector2(-10f, -70f));

        acceptCap = OverlayKeyCap.Build(keyRow, CapHeight, CapFontSize, 7f, 5f);
        acceptCap.SetFace(ModStyle.RoleModerator);
        acceptLabel = NewLabel(keyRow, "Accept", 17f);
        // PinLeft puts the anchor at the row's left middle, so WriteItem's anchoredPosition.x is
        // the distance from the row's left edge.
        PinLeft(acceptLabel.rectTransform);

        declineCap = OverlayKeyCap.Build(keyRow, CapHeight, CapFontSize, 7f, 5f);
        declineLabel = NewLabel(keyRow, "Decline", 17f);
        PinLeft(declineLabel.rectTransform);

        var track = NewBox(rect, "Track", 3f);
        track.rectTransform.anchorMin = new Vector2(0f, 0f);
        track.rectTransform.anchorMax = new Vector2(1f, 0f);
        track.rectTransform.pivot = new Vector2(0f, 0f);
        track.rectTransform.offsetMin = new Vector2(inset, BarBottom);
        track.rectTransform.offsetMax = new Vector2(-10f, BarBottom + 6f);
        track.color = ModStyle.PrivateHudMeterTrack;

        fillImage = NewBox(track.rectTransform, "Fill", 3f);
        fill = fillImage.rectTransform;
        fill.anchorMin = Vector2.zero;
        // The fill starts stretched over the whole track. TickShown shrinks anchorMax.x to the
        // fraction of time left.
        fill.anchorMax = new Vector2(1f, 1f);
        fill.offsetMin = Vector2.zero;
        fill.offsetMax = Vector2.zero;
        fillImage.color = ModStyle.RoleModerator;

        // The root stays inactive until Show, so nothing renders before the first offer.
        root.SetActive(false);
    }

    private static Image NewImage(RectTransform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        // Every graphic is built with raycastTarget off, so the strip never intercepts mouse
        // clicks; answers come only from the keys.
        image.raycastTarget = false;
        return image;
    }

    private static RoundedBoxGraphic NewBox(RectTransform parent, string name, float radius)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(RoundedBoxGraphic));
        go.transform.SetParent(parent, false);
        var box = go.GetComponent<RoundedBoxGraphic>();
        box.Radius = radius;
        box.raycastTarget = false;
        return box;
    }

    private static void PinLeft(RectTransform label)
    {
        label.anchorMin = new Vector2(0f, 0.5f);
        label.anchorMax = new Vector2(0f, 0.5f);
        label.pivot = new Vector2(0f, 0.5f);
    }

    private static TextMeshProUGUI NewLabel(RectTransform parent, string name, float fontSize)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.fontSize = fontSize;
        tmp.color = ModStyle.ToastText;
        tmp.alignment = TextAlignmentOptions.MidlineLeft;
        tmp.richText = true;
        ModStyle.ConfigureSingleLineEllipsis(tmp);
        tmp.raycastTarget = false;
        return tmp;
    }

    private static void Stretch(RectTransform r, Vector2 offsetMin, Vector2 offsetMax)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = offsetMin;
        r.offsetMax = offsetMax;
    }

    private static void ApplyFont(TextMeshProUGUI label, TMP_FontAsset font)
    {
        label.font = font;
        // Rebuilds the mesh at once so the new font shows this frame.
        label.ForceMeshUpdate(true, true);
    }

    private void Update()
    {
        OverlayFont.Pump();

        // A newly published overlay font is applied to every face, and the
        // visible texts are rewritten with it.
        if (OverlayFont.Generation != fontGeneration)
        {
            fontGeneration = OverlayFont.Generation;
            var published = OverlayFont.Font;
            if (published != null)
            {
                ApplyFont(title!, published);
                ApplyFont(modeLine!, published);
                ApplyFont(acceptLabel!, published);
                ApplyFont(declineLabel!, published);
                acceptCap!.ApplyFont(published);
                declineCap!.ApplyFont(published);
                if (shown)
                {
                    WriteAll(Loc.Current);
                }
            }
        }

        // Answered elsewhere, or superseded by a freshly minted id: the dead
        // offer neither lingers nor reappears later on this client.
        if (offerId.Length > 0 && HostHandover.PendingOfferId != offerId)
        {
            Forget();
        }

        // Expiry: answer once with a decline and close.
        if (offerId.Length > 0 && Time.realtimeSinceStartup >= expiresAt)
        {
            // Sends exactly one decline on timeout. Forget then empties offerId, so later frames
            // skip both checks.
            HostHandover.AnswerOffer(offerId, false);
            Forget();
        }

        // Yield to an incoming invite in the same corner so the two prompts
        // never stack.
        if (offerId.Length > 0 && !shown && !InvitePrompt.Active)
        {
            Show();
        }
        else if (offerId.Length == 0 && shown)
        {
            Depart();
        }

        if (shown)
        {
            TickShown();
            // Language or bindings can change while the prompt is open, for example from settings,
            // and the text and capstones follow without reopening.
            if (Loc.Current != writtenLanguage
                || ModConfig.Voice1on1AcceptKey.Value != writtenAccept
                || ModConfig.Voice1on1DeclineKey.Value != writtenDecline)
            {
                WriteAll(Loc.Current);
            }

            PollKeys();
        }
        else if (departElapsed >= 0f)
        {
            TickDepart();
        }
    }

    /// <summary>
    /// Only clears the id. The departure starts in Update's show/depart branch, in the same frame
    /// if called above it, and otherwise on the next frame.
    /// </summary>
    private void Forget()
    {
        offerId = "";
    }

    /// <summary>
    /// Resets the countdown bar to full and normal colour, places the strip 32 units left at zero
    /// alpha for TickShown to animate, writes the text, then plays the notification sound.
    /// </summary>
    private void Show()
    {
        shown = true;
        elapsed = 0f;
        departElapsed = -1f;
        fill!.anchorMax = new Vector2(1f, 1f);
        fillImage!.color = ModStyle.RoleModerator;
        group!.alpha = 0f;
        rect!.anchoredPosition = new Vector2(ModStyle.InvitePromptPos.x - SlideInPx, ModStyle.InvitePromptPos.y);
        rect.gameObject.SetActive(true);
        WriteAll(Loc.Current);
        ModSfx.Notify();
    }

    private void WriteAll(Language lang)
    {
        // The snapshot is taken before writing so that Update's change check compares against
        // exactly what is rendered.
        writtenLanguage = lang;
        writtenAccept = ModConfig.Voice1on1AcceptKey.Value;
        writtenDecline = ModConfig.Voice1on1DeclineKey.Value;

        var callerHex = ModerationActions.CallerHex(fromActor);
        // Only the name is wrapped in the offering actor's colour. The template, the name and
        // titleWidth go to FitNameToRow to fit the line.
        title!.text = MenuUiHelpers.FitNameToRow(title, n => Loc.T("{0} wants to make you the host",
                $"<color={callerHex}>{n}</color>"), fromName, titleWidth);
        modeLine!.text = "<color=#9aa4ad>" + HandoverButton.Caption(mode) + "</color>";

        // The key is not in the string: it is shown in its own capstone.
        float x = 0f;
        x = WriteItem(acceptCap!, acceptLabel!,
            writtenAccept, Loc.T("Accept"), x);
        WriteItem(declineCap!, declineLabel!,
            writtenDecline, Loc.T("Decline"), x);
    }

    /// <summary>
    /// One item on the key row: capstone at x, then its caption beside it;
    /// returns where the next item starts. An unbound key hides both and
    /// takes no room.
    /// </summary>
    private static float WriteItem(
        OverlayKeyCap cap, TextMeshProUGUI label, KeyCode key, string caption, float x)
    {
        // An unbound key hides its cap and its label and returns x unchanged, so the other item
        // moves to the start of the row.
        bool bound = key != KeyCode.None;
        cap.SetActive(bound);
        if (label.gameObject.activeSelf != bound)
        {
            label.gameObject.SetActive(bound);
        }

        if (!bound)
        {
            return x;
        }

        float capWidth = cap.Write(InvitePrompt.KeyName(key));
        cap.Place(x, 0f);
        x += capWidth + CapGap;

        label.text = caption;
        // Gives the label box two units of slack over its measured preferred width.
        float labelWidth = label.GetPreferredValues(caption).x + 2f;
        label.rectTransform.sizeDelta = new Vector2(labelWidth, 28f);
        label.rectTransform.anchoredPosition = new Vector2(x, 0f);
        return x + labelWidth + ItemGap;
    }

    /// <summary>
    /// The GameObject stays active until TickDepart finishes the fade.
    /// </summary>
    private void Depart()
    {
        shown = false;
        departElapsed = 0f;
    }

    private void TickShown()
    {
        // Unscaled time keeps the animation running at normal speed when timeScale changes.
        elapsed += Time.unscaledDeltaTime;
        if (elapsed < AppearSeconds)
        {
            // Ease-out slide-and-fade with a slight overshoot.
            float u = Mathf.Clamp01(elapsed / AppearSeconds) - 1f;
            float eased = 1f + 2.70158f * u * u * u
                            + 1.70158f * u * u;
            rect!.anchoredPosition = new Vector2(
                ModStyle.InvitePromptPos.x - SlideInPx * (1f - eased), ModStyle.InvitePromptPos.y);
            // Alpha reaches 1 at 0.175 seconds, before the slide ends.
            group!.alpha = Mathf.Clamp01(elapsed / (AppearSeconds * 0.5f));
        }
        else
        {
            rect!.anchoredPosition = ModStyle.InvitePromptPos;
            group!.alpha = 1f;
        }

        // For example, 15 seconds left gives a half-width fill. At 5 seconds or less the colour
        // switches to SevRevoke. A negative value clamps to an empty bar.
        float left = expiresAt - Time.realtimeSinceStartup;
        fill!.anchorMax = new Vector2(Mathf.Clamp01(left / WindowSeconds), 1f);
        fillImage!.color = left <= UrgentSeconds ? ModStyle.SevRevoke : ModStyle.RoleModerator;
    }

    private void TickDepart()
    {
        departElapsed += Time.unscaledDeltaTime;
        // Fades over 0.25 seconds while drifting 10 units left. When it finishes, departElapsed
        // goes back to -1 so Active turns false.
        float u = Mathf.Clamp01(departElapsed / DepartSeconds);
        group!.alpha = 1f - u;
        rect!.anchoredPosition = new Vector2(ModStyle.InvitePromptPos.x - 10f * u, ModStyle.InvitePromptPos.y);
        if (u >= 1f)
        {
            departElapsed = -1f;
            rect.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The two single-key bindings, polled with GetKeyDown. Suppressed while a
    /// settings rebind row listens (one keystroke must not both rebind and
    /// answer) or an invite filter field has focus.
    /// </summary>
    private void PollKeys()
    {
        if (InvitePrompt.IsTyping() || SettingsPanelController.AnyKeyRowListening)
        {
            return;
        }

        // Accept is read first, so if both keys go down in the same frame the offer is accepted.
        bool accept = Input.GetKeyDown(ModConfig.Voice1on1AcceptKey.Value);
        if (!accept && !Input.GetKeyDown(ModConfig.Voice1on1DeclineKey.Value))
        {
            return;
        }

        // When accept is false, this branch was reached through the decline key, so false is sent
        // as the decline.
        HostHandover.AnswerOffer(offerId, accept);
        Forget();
    }
}
