using System.Runtime.CompilerServices;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

// Start-countdown feedback. While the shared countdown is active, a client that may run
// control shows it on the native start button. That button turns into "Cancel" or "Start now"
// while hovered. Every other client gets a banner that fades in.
internal sealed class StartCountdownDisplay : MonoBehaviour {
    GameObject root;
    CanvasGroup fade;
    TMP_Text label;
    bool richAccent;  // the label supports <color> tags
    GameObject nativeStart;

    // Native-button mode cache (the start button's MenuButton), resolved once.
    Component nativeButton;
    bool nativeBroken;
    bool swapped;
    string savedText = "";
    Color savedColor;
    int lastNativeShown = -2;
    bool lastHover;
    bool lastStartNow;    // the button reads "Start now" exactly while this is true
    string lastNativeText = "";

    internal void Wire(GameObject root, CanvasGroup fade, TMP_Text label, bool richAccent, GameObject nativeStart) {
        this.root = root;
        this.fade = fade;
        this.label = label;
        this.richAccent = richAccent;
        this.nativeStart = nativeStart;
        // -2 never equals a real remaining-second count, so the next shown frame always rewrites
        // the label.
        lastShown = -2;
    }

    void Update() {
        if (root == null || label == null) return;

        bool active = StartCountdown.Active;
        bool native = false;
        // Once a native-button failure sets nativeBroken, this client uses the banner for the rest
        // of the component's life and never retries.
        if (nativeStart != null && !nativeBroken) {
            try { native = DriveNativeButton(active); }
            catch { nativeBroken = true; }  // banner fallback
        }
        // The banner shows only when the countdown is active and the native button did not take
        // over, so the two never appear together.
        bool showBanner = active && !native;

        if (root.activeSelf != showBanner) {
            root.SetActive(showBanner);
            // The banner starts transparent each time it appears, and the Lerp below fades it in.
            if (showBanner && fade != null) fade.alpha = 0f;
            // Resetting the cache makes the label refresh on the next appearance even if the
            // seconds value is unchanged.
            if (!showBanner) lastShown = -2;
        }
        if (!showBanner) return;

        // Approaches full opacity exponentially. At 60 fps each frame closes about a sixth of the
        // remaining gap.
        if (fade != null) fade.alpha = Mathf.Lerp(fade.alpha, 1f, Time.deltaTime * 10f);

        int n = StartCountdown.RemainingSeconds;
        if (n != lastShown) {
            lastShown = n;
            string text = CountdownText(n);
            label.text = richAccent ? "<color=#ff8500>" + text + "</color>" : text;
        }
    }

    // Handles MenuButton by type; kept out of line so a failure lands in the caller's try.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool DriveNativeButton(bool active) {
        var mb = nativeButton as MenuButton;
        if (mb == null) {
            mb = nativeStart.GetComponent<MenuButton>();
            // A missing MenuButton is permanent for this object, so the native path is disabled
            // instead of probed every frame.
            if (mb == null) { nativeBroken = true; return false; }
            nativeButton = mb;
        }
        // With no text component, the native mode cannot run for this frame and the banner shows
        // instead.
        if (mb.buttonText == null) return false;
        bool button = active && ModerationActions.LocalMay(ModeratorCaps.RunControl) && mb.gameObject.activeInHierarchy;
        if (!button) {
            // The game's text and colour are restored only once, on the frame the native mode
            // ends, so the next swap saves fresh values.
            if (swapped) {  // back to the game's own text and color
                mb.buttonText.text = savedText;
                mb.colorNormal = savedColor;
                swapped = false;
            }
            return false;
        }
        // Saving happens on entry only. Saving each frame would capture the countdown text instead
        // of the game's own.
        if (!swapped) {
            savedText = mb.buttonText.text;
            savedColor = mb.colorNormal;
            swapped = true;
            lastNativeShown = -2;
        }
        // Reapplied every frame because the game may reset the colour while the button is swapped.
        mb.colorNormal = ModStyle.NativeAccent;
        int n = StartCountdown.RemainingSeconds;
        bool hover = mb.hovering;
        bool startNow = hover && ModerationActions.HostStartsNow;
        // The last condition catches the game overwriting the button text itself, which is then
        // written back even when nothing else changed.
        if (n != lastNativeShown || hover != lastHover || startNow != lastStartNow || mb.buttonText.text != lastNativeText) {
            lastNativeShown = n;
            lastHover = hover;
            lastStartNow = startNow;
            lastNativeText = startNow ? Loc.T("Start now") : (hover ? Loc.T("Cancel") : CountdownText(n));
            mb.buttonText.text = lastNativeText;
        }
        return true;
    }

    int lastShown = -2;

    /// <summary>
    /// Below 60 s this shows plain seconds, and at zero or below it shows "Starting…". From 60 up
    /// it uses m:ss. For example, 125 gives "2:05".
    /// </summary>
    static string CountdownText(int n) {
        if (n < 60) return n > 0 ? Loc.T("Starts in {0}", n) : Loc.T("Starting…");
        return Loc.T("Starts in {0}:{1}", n / 60, (n % 60).ToString("00"));
    }
}

// Driver: lives across scene loads and ticks the countdown every frame.
internal sealed class StartCountdownDriver : MonoBehaviour {
    static StartCountdownDriver instance;

    /// <summary>
    /// Only one driver exists. Repeated calls are ignored while it lives.
    /// </summary>
    internal static void Init() {
        if (instance != null) return;
        // HideAndDontSave keeps it out of the hierarchy and out of scene saves. DontDestroyOnLoad
        // keeps ticking across scene loads.
        var go = new GameObject("StartCountdownDriver") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        instance = go.AddComponent<StartCountdownDriver>();
    }

    void Update() => StartCountdown.Tick();

    void OnDestroy() {
        // Clearing the reference only when it is this instance lets Init create a new driver after
        // this one is destroyed.
        if (instance == this) instance = null;
    }
}
