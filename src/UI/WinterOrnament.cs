/*
 * Places a clickable snowflake beside a popup page's title, then handles hover, click and spin.
 * LateUpdate waits until the page's CanvasGroup is visible and then runs Place once. If no spot is
 * found, the component disables itself. Place measures the title and gathers the page's visible
 * KitButton children as rectangles in a static Obstacles list shared by all instances. It then
 * looks for a free square to the right or left of the title within the page's band. Once placed,
 * each frame scales the flake up on hover, plays the next tune on a left click and spins it while
 * a tune is playing.
 */
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.Core;
using SharePermissions.UI.Kit;
namespace SharePermissions.UI
{
  /// <summary>Sits a snowflake beside a popup page's title, in free space clear of the page's own buttons; clicking it plays a tune, and it turns while the tune plays.</summary>
  internal sealed class WinterOrnament : MonoBehaviour
  {
    private const float InkShare = 0.62f;
    private const float MinSide = 7f;
    private const float MaxSide = 15f;
    private const float Gap = 5f;
    private const float Clearance = 2f;
    private const int MaxHops = 4;
    /// <summary>
    /// A reused buffer for GetWorldCorners, shared across instances.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static readonly System.Collections.Generic.List<Rect> Obstacles = new System.Collections.Generic.List<Rect>();
    private KitPopupPage page;
    private RawImage image;
    private CanvasGroup pageGroup;
    private bool tried;
    private bool placed;
    private bool failed;

    internal void Bind(KitPopupPage owner, RawImage raw)
    {
      page = owner;
      image = raw;
      pageGroup = owner.GetComponent<CanvasGroup>();
    }

    private void LateUpdate()
    {
      if (page == null || image == null || failed)
      {
        enabled = false;
      }
      else
      {
        // Placement is held back while the page is fully transparent, so tried stays false until
        // the page is shown.
        if (pageGroup != null && (double) pageGroup.alpha <= 0.0)
          return;
        try
        {
          if (!tried)
          {
            tried = true;
            // Runs only once; a failed placement is not retried.
            placed = Place(page, image);
            if (placed)
              image.enabled = true;
          }
          if (!placed)
          {
            enabled = false;
          }
          else
          {
            RectTransform rectTransform = image.rectTransform;
            bool hovered = page.menuPage != null && SemiFunc.UIMouseHover(page.menuPage, rectTransform, null, HoverPad, HoverPad, null, null);
            if (hovered && Input.GetMouseButtonDown(0))
              WinterJingle.Play();
            float scale = hovered ? HoverScale : 1f;
            // The scale is written only when it changes.
            if ((double) rectTransform.localScale.x != (double) scale)
              rectTransform.localScale = new Vector3(scale, scale, 1f);
            // The flake turns clockwise at 140 degrees per second of unscaled time, so it still
            // turns when the game's time scale is zero. It snaps back upright once the tune ends.
            if (WinterJingle.Playing)
              rectTransform.Rotate(0.0f, 0.0f, -TurnPerSecond * Time.unscaledDeltaTime);
            else if (rectTransform.localRotation != Quaternion.identity)
              rectTransform.localRotation = Quaternion.identity;
          }
        }
        catch (System.Exception ex)
        {
          failed = true;
          WinterDecor.LogFailure("the title's snowflake", ex);
        }
      }
    }

    private static bool Place(KitPopupPage page, RawImage image)
    {
      if (!ModPanel.MeasureTitle(page, out float leftReach, out float rightReach, out float titleY, out float _, out float titleHeight))
        return false;
      // Example: a title height of 20 gives side = 12.4 and y = titleY + 3.8, which centres the
      // flake vertically on the title. A title height of 30 gives 18.6, which is clamped to 15.
      float side = Mathf.Clamp(titleHeight * InkShare, MinSide, MaxSide);
      float y = titleY + (titleHeight - side) * 0.5f;
      RectTransform rectTransform = image.rectTransform;
      CollectButtons(page, rectTransform);
      // Each side is tried first right next to the title with no hops, and only then with hops
      // past blocking buttons. This way an adjacent spot on the left beats a spot pushed further
      // out on the right.
      bool found = TrySide(page, 1, rightReach, y, side, 0, out float x) || TrySide(page, -1, leftReach, y, side, 0, out x) || TrySide(page, 1, rightReach, y, side, MaxHops, out x) || TrySide(page, -1, leftReach, y, side, MaxHops, out x);
      // The static list is cleared so it holds no stale rectangles between placements.
      Obstacles.Clear();
      if (!found)
        return false;
      // The square found is the glyph's box. The drawn rectangle is rescaled by the glyph's
      // RectSide to BoxSide ratio, and its centre, the pivot, goes at the box's centre.
      float drawn = side * SnowflakeGlyph.RectSide / SnowflakeGlyph.BoxSide;
      rectTransform.sizeDelta = new Vector2(drawn, drawn);
      rectTransform.localPosition = new Vector3(x + side * 0.5f, y + side * 0.5f, 0.0f);
      return true;
    }

    private static bool TrySide(KitPopupPage page, int direction, float edge, float y, float side, int hops, out float x)
    {
      // The search starts one Gap outside the title edge. With hops 0 only this first spot is
      // tested. Each hop jumps to just past the blocking rectangle, and the search gives up once
      // the square leaves bandLeft to bandRight.
      x = direction > 0 ? edge + Gap : edge - Gap - side;
      for (int index = 0; index <= hops; ++index)
      {
        if ((double) x < page.bandLeft || (double) x + (double) side > page.bandRight)
          return false;
        if (!Blocked(x, y, side, out Rect by))
          return true;
        x = direction > 0 ? by.xMax + Gap : by.xMin - Gap - side;
      }
      return false;
    }

    private static void CollectButtons(KitPopupPage page, RectTransform self)
    {
      Obstacles.Clear();
      Transform transform = page.transform;
      for (int index = 0; index < transform.childCount; ++index)
      {
        Transform child = transform.GetChild(index);
        // Only direct, active KitButton children count as obstacles, and the flake itself is
        // skipped.
        if (child != self && child.gameObject.activeInHierarchy && child.GetComponent<KitButton>() != null)
        {
          RectTransform rectTransform = child as RectTransform;
          if (rectTransform != null)
          {
            rectTransform.GetWorldCorners(Corners);
            // The infinities let the first corner set all four bounds. Taking the minimum and
            // maximum of the corners in page-local space gives an axis-aligned box even for
            // rotated or scaled buttons.
            float minX = float.PositiveInfinity;
            float minY = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxY = float.NegativeInfinity;
            for (int index1 = 0; index1 < 4; ++index1)
            {
              Vector3 local = transform.InverseTransformPoint(Corners[index1]);
              if ((double) local.x < (double) minX)
                minX = local.x;
              if ((double) local.x > (double) maxX)
                maxX = local.x;
              if ((double) local.y < (double) minY)
                minY = local.y;
              if ((double) local.y > (double) maxY)
                maxY = local.y;
            }
            Obstacles.Add(Rect.MinMaxRect(minX, minY, maxX, maxY));
          }
        }
      }
    }

    private static bool Blocked(float x, float y, float side, out Rect by)
    {
      Rect rect;
      foreach (Rect obstacle in Obstacles)
      {
        rect = obstacle;
        // An overlap test padded by Clearance on every side. The first obstacle hit is returned so
        // TrySide can hop past it.
        if ((double) x - Clearance < rect.xMax && (double) x + (double) side + Clearance > rect.xMin && (double) y - Clearance < rect.yMax && (double) y + (double) side + Clearance > rect.yMin)
        {
          by = rect;
          return true;
        }
      }
      by = new Rect();
      return false;
    }

    private const float HoverPad = 2f;
    private const float HoverScale = 1.18f;
    private const float TurnPerSecond = 140f;
  }
}
