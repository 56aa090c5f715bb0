using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// Renders <see cref="StartCountdown"/> as a startup panel. While the local
/// player may control the run, the native <c>Start Game</c> button carries
/// the countdown instead. Its label is flipped in place and given the accent
/// colour, and it reads "Start now" or "Cancel" while hovered. The panel stays
/// hidden during that time.
/// <para>
/// If the native path fails once, it is switched off for good. The panel then
/// shows the countdown on its own.
/// </para>
/// </summary>
internal sealed class StartCountdownDisplay : MonoBehaviour
{
    private GameObject root;
    private CanvasGroup fade;
    private TMP_Text label;
    private bool richAccent;

    // The native Start Game button, or null when it could not be found; the
    // panel is then the whole answer.
    private GameObject nativeStart;
    private Component nativeButton;

    // Off the native path for good once it threw once.
    private bool nativeBroken;

    // Whether the native button's label and colour are flipped right now.
    private bool swapped;
    private string savedText = "";
    private Color savedColor;
    private bool lastHover;
    private bool lastStartNow;
    /// <summary>
    /// Seeded with -2 like lastShown, so the first comparison repaints the button.
    /// </summary>
    private int lastNativeShown = -2;
    private string lastNativeText = "";

    private int lastShown = -2;

    internal void Wire(GameObject root, CanvasGroup fade, TMP_Text label,
        bool richAccent, GameObject nativeStart)
    {
        this.root = root;
        this.fade = fade;
        this.label = label;
        this.richAccent = richAccent;
        this.nativeStart = nativeStart;
        // Force a repaint of a remaining time that has not changed.
        lastShown = -2;
    }

    private void Update()
    {
        if (root == null || label == null) return;

        bool active = StartCountdown.Active;
        // The panel stays hidden while the native button shows the countdown.
        bool nativeDrawn = false;
        if (nativeStart != null && !nativeBroken)
        {
            // DriveNativeButton is kept out of line, so a failure to resolve the MenuButton type
            // surfaces at this call and is caught here instead of breaking Update itself. Any
            // exception turns the native path off for the rest of this component's life.
            try { nativeDrawn = DriveNativeButton(active); }
            catch { nativeBroken = true; }
        }
        bool show = active && !nativeDrawn;
        if (root.activeSelf != show)
        {
            root.SetActive(show);
            // A freshly raised panel starts transparent and fades in below.
            if (show && fade != null) fade.alpha = 0f;
            // Force a repaint when next raised: a remaining time that did
            // not change while the panel sat hidden would otherwise leave it
            // showing stale text.
            if (!show) lastShown = -2;
        }
        if (!show) return;

        // This moves a share of the remaining gap each frame. At 60 fps that is about 10/60,
        // roughly a sixth, so the panel is nearly opaque within half a second.
        if (fade != null) fade.alpha = Mathf.Lerp(fade.alpha, 1f, Time.deltaTime * 10f);
        int seconds = StartCountdown.RemainingSeconds;
        if (seconds != lastShown)
        {
            lastShown = seconds;
            string text = CountdownText(seconds);
            // The tag is added only when the label was wired for rich text. Otherwise the plain
            // text is shown with the label's own colour.
            label.text = richAccent ? "<color=#ff8500>" + text + "</color>" : text;
        }
    }

    /// <summary>
    /// Flip the native <c>Start Game</c> button's label and colour to the
    /// countdown while it runs and the local player may control the run,
    /// restoring its own once that no longer holds. True while the flip is
    /// painted.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool DriveNativeButton(bool active)
    {
        // The MenuButton component, cached once found.
        MenuButton menuButton = nativeButton as MenuButton;
        if (menuButton == null)
        {
            menuButton = nativeStart.GetComponent<MenuButton>();
            if (menuButton == null)
            {
                nativeBroken = true;
                return false;
            }
            nativeButton = menuButton;
        }
        // A missing label falls back to the panel without marking the path broken, so the button
        // is tried again next frame.
        if (menuButton.buttonText == null) return false;

        // Restore the button's own label and colour once the flip no longer
        // applies.
        bool usable = active && ModerationActions.LocalMay(ModeratorCaps.RunControl)
            && menuButton.gameObject.activeInHierarchy;
        if (!usable)
        {
            if (swapped)
            {
                menuButton.buttonText.text = savedText;
                menuButton.colorNormal = savedColor;
                swapped = false;
            }
            return false;
        }
        if (!swapped)
        {
            // Captured only on the first flipped frame, so the restore brings back the button's
            // own text and colour rather than the countdown.
            savedText = menuButton.buttonText.text;
            savedColor = menuButton.colorNormal;
            swapped = true;
            // A new flip must repaint even if the remaining time matches the last flip.
            lastNativeShown = -2;
        }
        menuButton.colorNormal = ModStyle.NativeAccent;

        // Hovering offers starting now where the host allows it, cancelling
        // otherwise.
        bool hovering = menuButton.hovering;
        bool startNow = hovering && ModerationActions.HostStartsNow;

        int seconds = StartCountdown.RemainingSeconds;
        // Comparing against the text last written also catches any other writer that changed the
        // label, and the countdown is written back.
        if (seconds != lastNativeShown || hovering != lastHover
            || startNow != lastStartNow || menuButton.buttonText.text != lastNativeText)
        {
            lastNativeShown = seconds;
            lastHover = hovering;
            lastStartNow = startNow;
            lastNativeText = startNow ? Loc.T("Start now")
                : hovering ? Loc.T("Cancel") : CountdownText(seconds);
            menuButton.buttonText.text = lastNativeText;
        }
        return true;
    }

    private static string CountdownText(int n)
    {
        // Under a minute the seconds are shown plain, and zero or less reads as starting. For
        // example, 45 gives "Starts in 45".
        if (n < 60)
            return n <= 0 ? Loc.T("Starting…") : Loc.T("Starts in {0}", n);
        // Minutes and zero-padded seconds. For example, 125 gives "Starts in 2:05".
        return Loc.T("Starts in {0}:{1}", n / 60, (n % 60).ToString("00"));
    }
}
