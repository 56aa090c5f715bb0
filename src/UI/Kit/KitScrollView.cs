using SharePermissions.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI.Kit;

/// <summary>Custom smooth scroll: knob/wheel/drag target the eased offset, which glides toward it each frame.</summary>
internal sealed class KitScrollView : MonoBehaviour
{
    /// <summary>
    /// Rows within 50 units outside the mask stay active, so rows that are about to scroll in
    /// already exist.
    /// </summary>
    private const float CullMargin = 50f;
    /// <summary>
    /// At 60 fps each frame covers 20/60 ≈ 0.33 of the remaining distance; within 0.1 units the
    /// offset snaps to the target.
    /// </summary>
    private const float SmoothRate = 20f;        // per-second exponential glide toward the target
    private const float EdgeInset = 4f;          // minimum air between a revealed edge and the mask border
    private const float RowAir = 6f;             // spacing left below a row kept clear by an open drawer
    private KitPopupPage page;
    private RectTransform scroller;
    private float spacingValue;
    private float travel;        // max scroll distance (content above the mask)
    private float offset;        // applied scroller offset
    private float targetOffset;  // where scrolling wants to go
    private bool dragging;       // knob drag in progress
    /// <summary>
    /// Layout and culling both change the children. A relayout triggered from inside them, for
    /// example by a row's own change callback, is skipped.
    /// </summary>
    private bool laying;         // re-entrancy guard for the row layouts
    private KitScrollRow pendingRow;  // built while parked: scrolled to on first open, then detached
    private float pendingReserve;
    public float scrollStep = 60f;
    private bool cullDirty = true;

    public float spacing
    {
        get => spacingValue;
        set
        {
            if (Mathf.Approximately(spacingValue, value))
                return;
            spacingValue = value;
            UpdateElements();
        }
    }

    public float scrollOffset => targetOffset;

    /// <summary>
    /// Uses 0.5 units of tolerance, so an offset settling just short of travel still counts as the
    /// end.
    /// </summary>
    public bool atEnd => targetOffset >= travel - 0.5f;

    /// <summary>External instant scroll (slider swipe handoff): stops all glide and slide state.</summary>
    public void ScrollToOffset(float value, bool toEnd)
    {
        UpdateElements();
        // Both the target and the applied offset are set, which stops any glide in progress.
        targetOffset = offset = toEnd ? travel : Mathf.Clamp(value, 0f, travel);
        ApplyOffset();
    }

    /// <summary>Instant push-down/pull-back from an external handler (dropdown list = slider knob); no easing.</summary>
    public void ShiftBy(float delta)
    {
        UpdateElements();
        offset = Mathf.Clamp(offset + delta, 0f, travel);
        // Shifting both values keeps any glide still running toward the same relative distance.
        targetOffset = Mathf.Clamp(targetOffset + delta, 0f, travel);
        ApplyOffset();
    }

    /// <summary>Cancels the eased glide (used by externally driven slide animations).</summary>
    public void StopSlide() => targetOffset = offset;

    internal void Init(KitPopupPage owner, float rowSpacing)
    {
        page = owner;
        scroller = (RectTransform)transform;
        spacingValue = rowSpacing;
        UpdateElements();
    }

    /// <summary>Lays out the content: every visible row stacks downward from the mask top, top gaps included.</summary>
    public void UpdateElements()
    {
        if (page == null || laying)
            return;
        laying = true;
        try
        {
            // Example: a mask 300 units high and a 100-unit row with topPadding 10. The row's
            // bottom edge lands at 190, and the next row starts at 190 - bottomPadding - spacing.
            var cursor = page.maskRectTransform.rect.height;
            var content = cursor;
            var any = false;
            for (var i = 0; i < scroller.childCount; i++)
            {
                var wrapper = scroller.GetChild(i).GetComponent<KitScrollRow>();
                // Rows hidden by their own visibility flag take no space. Rows that are only
                // culled still count, because their activeSelf is not checked.
                if (wrapper == null || !wrapper.visibility)
                    continue;
                var rect = wrapper.rectTransform;
                cursor -= wrapper.topPadding + rect.rect.height;
                rect.localPosition = new Vector3(rect.localPosition.x, cursor - rect.rect.yMin, rect.localPosition.z);
                content = cursor;
                any = true;
                cursor -= wrapper.bottomPadding + spacingValue;
            }

            // The distance the last row's bottom lies below the mask's bottom edge. Example: mask
            // yMin 0 and last bottom at -150 give travel 150.
            travel = any ? Mathf.Max(0f, page.maskRectTransform.rect.yMin - content) : 0f;
            // An overflow under half a unit counts as none, so the scroll bar does not appear for
            // rounding noise.
            if (travel < 0.5f)
                travel = 0f;
            // Content may have shrunk, so both offsets are pulled back into the new range.
            targetOffset = Mathf.Clamp(targetOffset, 0f, travel);
            offset = Mathf.Clamp(offset, 0f, travel);
            ApplyOffset();

            // knob + wheel are inert without overflow (so is the scroll box's own gamepad scroll)
            var barObject = page.scrollBarRectTransform.gameObject;
            if (barObject.activeSelf != (travel > 0f))
                barObject.SetActive(travel > 0f);

            cullDirty = true;
        }
        finally
        {
            laying = false;
        }
    }

    public void SetScrollPosition(float normalizedPosition)
    {
        // a target set while parked is the user's own, not something to reveal on first open
        if (page != null && IsParked)
            pendingRow = null;
        targetOffset = offset = Mathf.Clamp01(normalizedPosition) * travel;
        ApplyOffset();
    }

    // drawer layers call this after an in-place row build so the drawer itself can never end up cut off;
    // while the page is parked the row becomes the pending target (applied in LateUpdate)
    public void ScrollToRow(KitScrollRow row)
    {
        ScrollToRow(row, 0f);
    }

    public void ScrollToRow(KitScrollRow row, float reserveBelow)
    {
        if (page == null || row == null)
            return;
        // A scroll made while parked is replayed once the page is open, because layout sizes may
        // still change before then.
        pendingRow = IsParked ? row : null;
        pendingReserve = reserveBelow;
        ApplyRow(row, reserveBelow);
    }

    /// <summary>
    /// Reveals two rows at once when both fit the mask, gliding only the amount needed; a pair taller than
    /// the mask falls back to scrolling the first row up. <paramref name="ease"/> false for instant reveals.
    /// </summary>
    public void RevealRange(KitScrollRow top, KitScrollRow bottom, bool ease)
    {
        if (page == null || !IsOwnVisible(top) || !IsOwnVisible(bottom))
            return;
        UpdateElements();
        var height = page.maskRectTransform.rect.height;
        var contentBottom = bottom.rectTransform.localPosition.y + bottom.rectTransform.rect.yMin;
        var contentTop = top.rectTransform.localPosition.y + top.rectTransform.rect.yMax;
        // both edges (minus inset) fit: scroll only as much as needed; a pair taller than the mask hits the
        // later branch, which keeps the top edge (max picks it, min would put the bottom edge on top of it)
        var revealed = Mathf.Max(targetOffset, Mathf.Min(EdgeInset - contentBottom, height - EdgeInset - contentTop));
        revealed = Mathf.Clamp(revealed, 0f, travel);
        if (Mathf.Approximately(revealed, targetOffset))
            return;
        targetOffset = revealed;
        if (ease)
            return;
        offset = revealed;
        ApplyOffset();
    }

    private bool IsOwnVisible(KitScrollRow row)
        => row != null && row.visibility && row.transform.parent == transform;

    private bool IsParked => page.menuPage == null || !page.menuPage.enabled;

    private void ApplyRow(KitScrollRow row, float reserveBelow)
    {
        if (!IsOwnVisible(row))
            return;
        UpdateElements();
        var height = page.maskRectTransform.rect.height;
        var rect = row.rectTransform;
        // By default the row's top edge sits one third of the mask height below the mask top.
        var gap = height / 3f;
        if (reserveBelow > 0f)
        {
            // an open drawer sits below this row: sit higher so its content clears the mask border too
            gap = Mathf.Max(EdgeInset, Mathf.Min(gap, height - (rect.rect.height + reserveBelow) - RowAir));
        }
        targetOffset = offset = Mathf.Clamp(height - gap - (rect.localPosition.y + rect.rect.yMax), 0f, travel);
        ApplyOffset();
    }

    private void Update()
    {
        if (page == null || travel <= 0f)
            return;

        var menuPage = page.menuPage;
        // mirrors MenuScrollBox.Gamepad with our own (null) MenuSlider instance
        var interactable = menuPage != null
            && MenuManager.instance != null
            && MenuManager.instance.currentMenuPage == menuPage
            && menuPage.currentPageState != MenuPage.PageState.Closing
            && MenuKit.IsInteractable(menuPage);
        // Drag state is cleared whenever the page loses focus, so a later release elsewhere cannot
        // leave it set.
        if (!interactable || menuPage == null)
        {
            dragging = false;
            return;
        }
        var scrollBox = page.menuScrollBox;
        var bar = scrollBox.scrollBarBackground;

        // knob drag: vanilla drag model (knob follows the mouse once grabbed, release anywhere), easing intact
        if (Input.GetMouseButtonDown(0) && SemiFunc.UIMouseHover(menuPage, bar))
            dragging = true;
        if (!Input.GetMouseButton(0))
            dragging = false;
        if (dragging)
        {
            var half = scrollBox.scrollHandle.sizeDelta.y / 2f;
            var mouseY = SemiFunc.UIMouseGetLocalPositionWithinRectTransform(bar).y;
            // The lerp endpoints are reversed: the mouse at the top of the bar (bar height minus
            // half the knob) gives 0, and at the bottom gives 1.
            var ratio = Mathf.InverseLerp(bar.rect.height - half, half, mouseY);
            targetOffset = offset = ratio * travel; // instant while holding, easing resumes on release
        }

        var delta = SemiFunc.InputScrollY();
        if (delta != 0f)
            targetOffset -= Mathf.Sign(delta) * scrollStep;

        if (SemiFunc.NoTextInputsActive())
        {
            var movement = SemiFunc.InputMovementY();
            if (movement != 0f)
                targetOffset -= movement * scrollStep * 10f * Time.deltaTime;
        }

        targetOffset = Mathf.Clamp(targetOffset, 0f, travel);

        offset = Mathf.Abs(targetOffset - offset) < 0.1f ? targetOffset : Mathf.Lerp(offset, targetOffset, SmoothRate * Time.deltaTime);
        ApplyOffset();
    }

    // deferred: runs after every Update of the frame, so the first visible instance is fully built anyway
    private void LateUpdate()
    {
        if (pendingRow != null && page != null && !IsParked)
        {
            var row = pendingRow;
            pendingRow = null;
            ApplyRow(row, pendingReserve);
        }

        if (cullDirty)
            Cull();
    }

    private void ApplyOffset()
    {
        if (!Mathf.Approximately(scroller.localPosition.y, offset))
        {
            // Culling reruns only when the content actually moved.
            scroller.localPosition = new Vector3(scroller.localPosition.x, offset, scroller.localPosition.z);
            cullDirty = true;
        }

        var scrollBox = page.menuScrollBox;
        if (scrollBox == null || scrollBox.scrollHandle == null || scrollBox.scrollBarBackground == null)
            return;

        // position/amount mirror what MenuScrollBox itself uses, since we never drive its value
        var half = scrollBox.scrollHandle.sizeDelta.y / 2f;
        var barHeight = scrollBox.scrollBarBackground.rect.height;
        var ratio = travel > 0f ? offset / travel : 0f;
        var handle = scrollBox.scrollHandle;
        // The knob's centre travels between half a knob from the top and half a knob from the
        // bottom of the bar.
        handle.localPosition = new Vector3(handle.localPosition.x, Mathf.Lerp(barHeight - half, half, ratio), handle.localPosition.z);
        // scrollAmount runs opposite to the offset: 1 at the top, 0 at the end.
        scrollBox.scrollAmount = 1f - ratio;
    }

    // rows are activated by their overlap with the mask in scroller space; rows fully outside stay inactive
    private void Cull()
    {
        cullDirty = false;
        if (page == null)
            return;
        var viewTop = page.maskRectTransform.rect.height;
        var offsetNow = scroller.localPosition.y;
        // Setting a row active can run its layout, which may call UpdateElements; the guard blocks
        // that relayout during the loop.
        laying = true; // transient only: the row layouts run inside the active getters
        try
        {
            for (var i = 0; i < scroller.childCount; i++)
            {
                var wrapper = scroller.GetChild(i).GetComponent<KitScrollRow>();
                if (wrapper == null || !wrapper.visibility)
                    continue;
                var rect = wrapper.rectTransform;
                var rowBottom = offsetNow + rect.localPosition.y + rect.rect.yMin;
                var rowTop = offsetNow + rect.localPosition.y + rect.rect.yMax;
                // A row is kept when any part of it lies within the mask extended by CullMargin on
                // both sides.
                var keep = rowTop >= -CullMargin && rowBottom <= viewTop + CullMargin;
                if (wrapper.gameObject.activeSelf != keep)
                    wrapper.gameObject.SetActive(keep);
            }
        }
        finally
        {
            laying = false;
        }
    }
}
