using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.Core;

namespace SharePermissions.Patches
{
    // ESC player list columns.
    //
    // Every roster row holds its own player sliders, so a roster taller than
    // the screen walks straight off its bottom edge. This lays the rows out as
    // two columns against the right edge of the screen instead of one: the
    // right column holds the first half in join order, the left column the
    // rest, and the cards are scaled down (never below MinScale) when two of
    // them do not fit between the menu's own buttons and the edge.
    //
    // Rows are keyed by their slider instance, never by index, and keep the
    // order in which they were first seen. Rows move by REPOSITIONING only,
    // never by reparenting. The postfix runs after the native layout.
    //
    // MorePlayerList's row mover (arrow keys, reset key) would pull every row
    // back to its own spot, so it is patched once to stand aside while
    // laidOut holds.
    [HarmonyPatch(typeof(MenuPageEsc), "Update")]
    internal static class EscListColumnsPatch
    {
        /// <summary>
        /// Spread check example: rows at native x 0 and 200 give a spread of 200, so the list
        /// counts as two columns; all rows at one x give 0, and the list is left alone.
        /// </summary>
        private const float ColumnSplit = 60f;   // x spread below which the native list is still one column
        private const float ColumnGap = 6f;      // clear space between the two columns
        private const float EdgeMargin = 6f;     // clear space between a card and the screen edge
        private const float MenuMargin = 6f;     // clear space beyond the menu's own buttons
        private const float RowGap = 1f;         // vertical clear space between neighbouring cards
        private const float NativeTop = 21f;     // the first row's y
        private const float NativeStep = 25f;    // the largest spacing between rows
        private const float MinScale = 0.55f;    // below this a card is unreadable
        private const float MeasureEvery = 0.5f; // no per-frame walk of every row's graphics

        private const string MorePlayerListRowMover = "MorePlayerList.EscPlayerList_Update";
        private const string HeadName = "SP Esc Head";

        /// <summary>
        /// Reads the page's private slider map by field name. There is one entry per player, and
        /// nothing here relies on its enumeration order.
        /// </summary>
        private static readonly AccessTools.FieldRef<MenuPageEsc, Dictionary<Player, MenuSliderPlayerMicGain>> Sliders =
            AccessTools.FieldRefAccess<MenuPageEsc, Dictionary<Player, MenuSliderPlayerMicGain>>("playerMicGainSliders");

        // Row key (instance ID) -> its native x and its order, assigned once per
        // card instance. Newcomers take orders past the pre-existing cards so
        // original order survives however the dictionary enumerates.
        private static readonly Dictionary<int, (float x, int order)> seen = new Dictionary<int, (float x, int order)>();
        /// <summary>
        /// Reused every frame so the postfix allocates no new list.
        /// </summary>
        private static readonly List<MenuSliderPlayerMicGain> rows = new List<MenuSliderPlayerMicGain>();
        private static readonly List<int> stale = new List<int>();
        /// <summary>
        /// Shared four-corner buffer for MeasureRows, MeasureMenu and RightEdge. They run one after
        /// another on the same thread, so they never overlap.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Only ever grows, so an order stays unique even after its row has been pruned.
        /// </summary>
        private static int nextOrder;

        // The card's painted bounds in card-local units, measured from its
        // drawing graphics. The player head only counts towards the width.
        private static float spanLeft, spanRight, spanLow, spanHigh;
        /// <summary>
        /// NaN means no menu text shares the rows' height band.
        /// </summary>
        private static float menuRight = float.NaN;
        /// <summary>
        /// Negative means nothing has been measured yet, which forces the first measurement.
        /// </summary>
        private static float measuredAt = -1f;
        private static bool failedOnce;

        // True while this mod is holding the cards; tells the parked mover to
        // stand aside. Cleared at the start of every run and set only once a
        // layout is about to be applied.
        private static bool laidOut;
        /// <summary>
        /// Set before the attempt, so a missing plugin or a failed patch is not retried every
        /// frame.
        /// </summary>
        private static bool morePlayerListHooked;

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MenuPageEsc __instance)
        {
            try
            {
                // Cleared first, so any early return or exception leaves the parked mover free to
                // run.
                laidOut = false;
                // Attempted even while the feature is off; it does real work only once.
                HookMorePlayerList();

                if (!ModConfig.EscListRightColumns.Value)
                {
                    return;
                }

                var byRow = Sliders(__instance);
                // With fewer than two rows there is nothing to split.
                if (byRow == null || byRow.Count < 2)
                {
                    return;
                }

                rows.Clear();
                foreach (MenuSliderPlayerMicGain slider in byRow.Values)
                {
                    // Destroyed sliders compare equal to null in Unity and are skipped.
                    if (slider != null)
                    {
                        rows.Add(slider);
                    }
                }
                // Pruned before ordering, so cards that have left no longer hold ids in seen.
                Prune();

                float lowest = float.MaxValue;
                float highest = float.MinValue;
                foreach (MenuSliderPlayerMicGain row in rows)
                {
                    int id = row.GetInstanceID();
                    // The native x is recorded only at first sight, before this patch moves the
                    // card. Later frames read the stored x, because the card's current x is our
                    // own.
                    if (!seen.TryGetValue(id, out (float x, int order) known))
                    {
                        known = (row.transform.localPosition.x, nextOrder++);
                        seen[id] = known;
                    }
                    if (known.x < lowest) lowest = known.x;
                    if (known.x > highest) highest = known.x;
                }
                // Because the stored x is native, this check gives the same answer after the rows
                // have been moved.
                if (highest - lowest < ColumnSplit)
                {
                    return;
                }

                Transform page = __instance.transform;
                // Unscaled time keeps measuring running while the game is paused. The graphics
                // walk happens at most every 0.5 s.
                if (Time.unscaledTime - measuredAt > MeasureEvery || measuredAt < 0f)
                {
                    // measuredAt is left untouched on failure, so the next frame tries again.
                    if (!MeasureRows(page))
                    {
                        return;
                    }
                    menuRight = MeasureMenu(page);
                    measuredAt = Time.unscaledTime;
                }
                if (!RightEdge(page, out float screenRight))
                {
                    return;
                }

                float cardWidth = spanRight - spanLeft;

                // Between the menu's right-hand buttons and the window edge.
                float menuClear = screenRight - EdgeMargin - (float.IsNaN(menuRight) ? float.NegativeInfinity : menuRight + MenuMargin);
                // Example: menuClear 300 and cardWidth 200 give (300 - 6) / 400 = 0.735. With
                // cardWidth 300, 294 / 600 = 0.49 is clamped up to 0.55.
                float scale = Mathf.Clamp((menuClear - ColumnGap) / (2f * cardWidth), MinScale, 1f);

                // Sorts by first-seen order, so the dictionary's enumeration order cannot
                // reshuffle the cards.
                rows.Sort(delegate(MenuSliderPlayerMicGain a, MenuSliderPlayerMicGain b)
                {
                    return seen[a.GetInstanceID()].order.CompareTo(seen[b.GetInstanceID()].order);
                });

                // Rounds up, so the right column holds the extra row: 5 rows become 3 on the right
                // and 2 on the left.
                int perColumn = (rows.Count + 1) / 2;
                // Example: card height 40 at scale 0.55 gives 22 + 1 = 23. The step is capped at
                // the native 25 so cards never spread wider than stock.
                float step = Mathf.Min((spanHigh - spanLow) * scale + RowGap, NativeStep);
                // spanRight * scale is the distance from the card's origin to its painted right
                // edge, so that edge lands EdgeMargin in from the screen.
                float rightX = screenRight - EdgeMargin - (spanRight * scale);
                float leftX = rightX - (cardWidth * scale) - ColumnGap;
                var scaleVector = new Vector3(scale, scale, 1f);
                // Set only now, so the mover stands aside only on frames where this layout is
                // really written.
                laidOut = true;
                for (int i = 0; i < rows.Count; i++)
                {
                    float x = i < perColumn ? rightX : leftX;
                    // Both columns start at NativeTop. Example: with perColumn 3, i = 4 is the
                    // second card of the left column.
                    float y = NativeTop + step * (i % perColumn);

                    Transform rowTransform = rows[i].transform;
                    Vector3 at = rowTransform.localPosition;
                    // Writes only on a real change, so an unchanged layout is not written again
                    // each frame.
                    if (Mathf.Abs(at.x - x) > 0.01f || Mathf.Abs(at.y - y) > 0.01f)
                    {
                        rowTransform.localPosition = new Vector3(x, y, at.z);
                    }

                    if (Mathf.Abs(rowTransform.localScale.x - scale) > 0.001f)
                    {
                        rowTransform.localScale = scaleVector;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a failure that repeats every frame does not
                // flood the log.
                if (failedOnce)
                {
                    return;
                }
                failedOnce = true;
                Plugin.Logger.LogWarning("ESC player list columns: layout failed (" + e.GetType().Name + ": " + e.Message + "); the list keeps its own layout.");
            }
        }

        // Forgets rows that have left the roster.
        private static void Prune()
        {
            // Stale ids are searched for only when seen holds more ids than there are rows. The
            // scan costs seen × rows.
            if (seen.Count <= rows.Count)
            {
                return;
            }
            // Ids are gathered first and removed afterwards, because removing from a dictionary
            // while enumerating its keys throws.
            stale.Clear();
            foreach (int id in seen.Keys)
            {
                bool present = false;
                foreach (MenuSliderPlayerMicGain row in rows)
                {
                    if (row.GetInstanceID() == id)
                    {
                        present = true;
                        break;
                    }
                }
                if (!present)
                {
                    stale.Add(id);
                }
            }
            foreach (int id in stale)
            {
                seen.Remove(id);
            }
        }

        /// <summary>
        /// Takes the union of painted bounds over all rows, in unscaled card-local units relative
        /// to each row's origin. Starting from zero keeps the origin inside the span.
        /// </summary>
        private static bool MeasureRows(Transform page)
        {
            float left = 0f;
            float right = 0f;
            float low = 0f;
            float high = 0f;
            bool any = false;
            foreach (MenuSliderPlayerMicGain row in rows)
            {
                Vector3 origin = row.transform.localPosition;
                float rowScale = Mathf.Abs(row.transform.localScale.x);
                // Near-zero scales are skipped, since dividing by them would blow up the bounds.
                if (rowScale < 0.01f)
                {
                    continue;
                }
                foreach (Graphic graphic in row.GetComponentsInChildren<Graphic>(false))
                {
                    if (!Draws(graphic))
                    {
                        continue;
                    }
                    bool head = InHead(graphic.transform, row.transform);
                    graphic.rectTransform.GetWorldCorners(corners);
                    for (int c = 0; c < 4; c++)
                    {
                        // Converts to page space, subtracts the row origin and divides out the
                        // row's scale, so the spans do not shrink after this patch scales the
                        // cards.
                        Vector3 point = (page.InverseTransformPoint(corners[c]) - origin) / rowScale;
                        if (point.x < left) left = point.x;
                        if (point.x > right) right = point.x;
                        // The head is left out of the height so it does not widen the row step.
                        if (!head)
                        {
                            if (point.y < low) low = point.y;
                            if (point.y > high) high = point.y;
                        }
                    }
                    any = true;
                }
            }
            // On failure the previous spans stay in force.
            if (!any || right - left <= 0f || high - low <= 0f)
            {
                return false;
            }
            spanLeft = left;
            spanRight = right;
            spanLow = low;
            spanHigh = high;
            return true;
        }

        // The right edge of the menu's own button texts that share the rows'
        // height band, or NaN when none does.
        private static float MeasureMenu(Transform page)
        {
            float bandLow = float.MaxValue;
            float bandHigh = float.MinValue;
            foreach (MenuSliderPlayerMicGain row in rows)
            {
                float y = row.transform.localPosition.y;
                // Uses the rows' current y, which after the first layout is this patch's own
                // positions.
                bandLow = Mathf.Min(bandLow, y + spanLow);
                bandHigh = Mathf.Max(bandHigh, y + spanHigh);
            }

            float result = float.NaN;
            foreach (MenuButton button in page.GetComponentsInChildren<MenuButton>(false))
            {
                // Controls inside the player cards and inside sliders are not menu buttons.
                if (button.GetComponentInParent<MenuSliderPlayerMicGain>() != null || button.GetComponentInParent<MenuSlider>() != null)
                {
                    continue;
                }
                foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(false))
                {
                    if (!text.enabled || text.color.a <= 0f || string.IsNullOrEmpty(text.text))
                    {
                        continue;
                    }
                    Bounds bounds = text.textBounds;
                    if (bounds.size.x <= 0f)
                    {
                        continue;
                    }
                    Transform textTransform = text.transform;
                    // textBounds is local to the text transform. All four corners are transformed
                    // so a rotated or scaled parent still gives the right extent.
                    corners[0] = textTransform.TransformPoint(new Vector3(bounds.min.x, bounds.min.y, 0f));
                    corners[1] = textTransform.TransformPoint(new Vector3(bounds.min.x, bounds.max.y, 0f));
                    corners[2] = textTransform.TransformPoint(new Vector3(bounds.max.x, bounds.max.y, 0f));
                    corners[3] = textTransform.TransformPoint(new Vector3(bounds.max.x, bounds.min.y, 0f));
                    float bottom = float.MaxValue;
                    float top = float.MinValue;
                    float textRight = float.MinValue;
                    for (int c = 0; c < 4; c++)
                    {
                        Vector3 point = page.InverseTransformPoint(corners[c]);
                        bottom = Mathf.Min(bottom, point.y);
                        top = Mathf.Max(top, point.y);
                        textRight = Mathf.Max(textRight, point.x);
                    }
                    // Skips texts lying wholly above or below the rows' band.
                    if (top < bandLow || bottom > bandHigh)
                    {
                        continue;
                    }
                    if (float.IsNaN(result) || textRight > result)
                    {
                        result = textRight;
                    }
                }
            }
            return result;
        }

        private static bool InHead(Transform start, Transform row)
        {
            // Stops at the row, so an ancestor outside the card never counts as the head.
            for (Transform current = start; current != null && current != row; current = current.parent)
            {
                if (current.name == HeadName)
                {
                    return true;
                }
            }
            return false;
        }

        private static void HookMorePlayerList()
        {
            if (morePlayerListHooked)
            {
                return;
            }
            morePlayerListHooked = true;
            try
            {
                // An absent plugin returns quietly, with no warning.
                if (!Chainloader.PluginInfos.TryGetValue("modauthor.MorePlayerList", out PluginInfo info) || info?.Instance == null)
                {
                    return;
                }
                // Passing false makes a missing type return null instead of throwing.
                Type moverType = info.Instance.GetType().Assembly.GetType(MorePlayerListRowMover, false);
                MethodInfo mover = moverType == null ? null : AccessTools.Method(moverType, "Postfix");
                if (mover == null)
                {
                    Plugin.Logger.LogWarning("ESC player list columns: MorePlayerList's row mover was not found (its code changed); its arrow keys still slide the rows.");
                    return;
                }
                // Patched at run time, because the target exists only when that plugin is loaded.
                new Harmony("devname.SharePermissions").Patch(mover,
                    prefix: new HarmonyMethod(typeof(EscListColumnsPatch), nameof(MorePlayerListMover_Prefix)));
                Plugin.Logger.LogInfo("ESC player list columns: MorePlayerList's row mover (arrow keys, reset key) stands aside while the two columns are laid out by SharePermissions.");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("ESC player list columns: could not patch MorePlayerList (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        private static bool MorePlayerListMover_Prefix()
        {
            // Returning false skips the mover's postfix for this frame.
            return !laidOut;
        }

        private static bool Draws(Graphic graphic)
        {
            // Hidden, transparent or zero-size graphics do not count towards the card's bounds.
            return graphic.enabled && graphic.color.a > 0f
                && graphic.rectTransform.rect.width > 0f
                && graphic.rectTransform.rect.height > 0f;
        }

        // The root canvas's right edge in the page's local space.
        private static bool RightEdge(Transform page, out float edge)
        {
            edge = 0f;
            Canvas canvas = page.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return false;
            }
            RectTransform root = canvas.rootCanvas.transform as RectTransform;
            if (root == null)
            {
                return false;
            }
            root.GetWorldCorners(corners);
            // GetWorldCorners lists bottom-left, top-left, top-right, bottom-right, so index 2 is
            // top-right, of which only x is used.
            edge = page.InverseTransformPoint(corners[2]).x;
            return true;
        }
    }
}
