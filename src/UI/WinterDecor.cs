using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.Core;
using SharePermissions.UI.Kit;
using Object = UnityEngine.Object;
namespace SharePermissions.UI
{
  /// <summary>The winter-season frills (<see cref="ModConfig.WinterLook"/>): drifting snow across a panel, a snowflake ornament in a page title's free space, and a little tune when a snowflake is clicked.</summary>
  internal static class WinterDecor
  {
    private const string SnowName = "SP Winter Snowfall";
    private const string OrnamentName = "SP Winter Ornament";
    private const string TitleName = "SP Winter Title";
    /// <summary>What a removed decoration is renamed to, so a lookup by its own name stops finding it before the deferred destroy runs.</summary>
    private const string GoneName = "SP Winter (removed)";
    /// <summary>The panel inside every popup page.</summary>
    private const string PanelPath = "Page Content/Panel";
    private const float SnowInset = 3f;
    private static bool failureLogged;
    private static uint pagesDecorated;
    private static Texture2D flakeTexture;
    private static bool flakeTextureFailed;

    /// <summary>Whether the look should be on right now.</summary>
    internal static bool Wanted()
    {
      try
      {
        // Any exception from the setting or the season check leaves the look off.
        return WinterSeason.IsActive(ModConfig.WinterLook.Value, DateTime.Now);
      }
      catch (Exception ex)
      {
        LogFailure("the season check", ex);
        return false;
      }
    }

    /// <summary>Called as a popup page's content builds: turns its decorations on or off to match, and builds them the first time a page asks for them.</summary>
    internal static void Attach(KitPopupPage page)
    {
      try
      {
        Apply(page, Wanted());
      }
      catch (Exception ex)
      {
        LogFailure("a page's decoration", ex);
      }
    }

    /// <summary>Settles every currently open page after the setting is flipped, so the look goes the moment it is switched off.</summary>
    internal static void Refresh()
    {
      try
      {
        bool want = Wanted();
        // Recorded here too, so Tick does not run a second refresh for the same state.
        lastRefreshed = want;
        foreach (KitPopupPage page in MenuKit.Pages.Values)
        {
          // Pages that Unity has destroyed but that are still listed compare equal to null and are
          // skipped.
          if (page == null)
            continue;
          // Each page gets its own try, so one failing page does not stop the rest.
          try
          {
            Apply(page, want);
          }
          catch (Exception ex)
          {
            LogFailure("a page's decoration", ex);
          }
        }
      }
      catch (Exception ex)
      {
        LogFailure("the open pages' decoration", ex);
      }
    }

    /// <summary>How often the mod checks whether the season has started or ended while a page happens to be open.</summary>
    private const float SeasonCheckSeconds = 30f;
    /// <summary>The season as of the last check, so <see cref="Refresh"/> runs once when the day rolls over rather than every interval.</summary>
    private static bool? lastRefreshed;
    private static float nextSeasonCheck;

    /// <summary>Re-checks the season on a timer; the check itself only reads the clock, so it is cheap.</summary>
    internal static void Tick()
    {
      float now = Time.unscaledTime;
      // Uses unscaled time, so the check still runs while the game is paused. It runs at most once
      // every 30 seconds.
      if (now < nextSeasonCheck)
        return;
      nextSeasonCheck = now + SeasonCheckSeconds;
      bool want = Wanted();
      if (lastRefreshed == want)
        return;
      // The first tick only records the state: pages are already decorated to match when they
      // build.
      bool first = !lastRefreshed.HasValue;
      lastRefreshed = want;
      if (!first)
        Refresh();
    }

    /// <summary>Logs a decoration failure once; the mod still has everything else to do.</summary>
    internal static void LogFailure(string what, Exception ex)
    {
      // Only the first failure of any decoration is logged; every later one is silent.
      if (failureLogged)
        return;
      failureLogged = true;
      // A failure while logging is swallowed, so it never reaches the caller.
      try
      {
        Plugin.Logger.LogWarning("[SharePermissions] Winter look: " + what + " failed, so that decoration is left off (logged once): " + ex.Message);
      }
      catch
      {
      }
    }

    private static void Apply(KitPopupPage page, bool on)
    {
      RectTransform panel = page.transform.Find(PanelPath) as RectTransform;
      // Snow lives under the panel, while the ornament and title hang directly under the page.
      Transform snow = panel != null ? panel.Find(SnowName) : null;
      Transform ornament = page.transform.Find(OrnamentName);
      Transform title = page.transform.Find(TitleName);
      if (!on)
      {
        Remove(snow);
        Remove(ornament);
        Remove(title);
        return;
      }
      // The title is built only on pages tagged by MarkTitle, and only when it is missing. Each
      // build has its own try, so one failure leaves the other decorations alone.
      if (title == null && page.GetComponent<WinterTitleMark>() != null)
      {
        try
        {
          BuildTitle(page);
        }
        catch (Exception ex)
        {
          LogFailure("building the title's snow and lights", ex);
        }
      }
      if (snow == null && panel != null)
      {
        try
        {
          BuildSnow(page, panel);
        }
        catch (Exception ex)
        {
          LogFailure("building the snowfall", ex);
        }
      }
      if (ornament != null)
        return;
      try
      {
        BuildOrnament(page);
      }
      catch (Exception ex)
      {
        LogFailure("building the title's snowflake", ex);
      }
    }

    private static void Remove(Transform decoration)
    {
      // Null means that decoration was never built. Otherwise it is renamed and hidden at once,
      // because Destroy only takes effect at the end of the frame and Apply may look it up again
      // before then.
      if (decoration == null)
        return;
      decoration.name = GoneName;
      decoration.gameObject.SetActive(false);
      Object.Destroy(decoration.gameObject);
    }

    private static void BuildSnow(KitPopupPage page, RectTransform panel)
    {
      GameObject go = new GameObject(SnowName, new System.Type[1]
      {
        typeof (RectTransform)
      });
      try
      {
        // Takes the panel's layer so the same camera and canvas draw it.
        go.layer = panel.gameObject.layer;
        RectTransform rect = (RectTransform) go.transform;
        rect.SetParent(panel, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        // Insets the snow by SnowInset on every side: a 200 × 100 panel gets a 194 × 94 snow area.
        rect.offsetMin = new Vector2(SnowInset, SnowInset);
        rect.offsetMax = new Vector2(-SnowInset, -SnowInset);
        rect.localScale = Vector3.one;
        // Last sibling, so the snow draws over the panel's contents.
        rect.SetAsLastSibling();
        SnowfallGraphic snowfallGraphic = go.AddComponent<SnowfallGraphic>();
        snowfallGraphic.raycastTarget = false;
        snowfallGraphic.color = ModStyle.WinterSnow;
        // The counter goes up before use, so two pages decorated in the same tick get seeds 40503
        // apart. The uint arithmetic wraps rather than throwing.
        uint seed = (uint) (Environment.TickCount * -1640531535) + (pagesDecorated = pagesDecorated + 1U) * 40503U;
        snowfallGraphic.Bind(page.GetComponent<CanvasGroup>(), seed);
      }
      catch
      {
        // The half-built object is destroyed and the exception rethrown, so Apply logs it and
        // nothing partial stays behind.
        Object.Destroy(go);
        throw;
      }
    }

    /// <summary>Tags a page as having a season title whose free space the ornament and lights may use, so the tag itself survives a "doesn't want the look", and decorates the page now.</summary>
    internal static void MarkTitle(KitPopupPage page)
    {
      try
      {
        if (page.GetComponent<WinterTitleMark>() == null)
          page.gameObject.AddComponent<WinterTitleMark>();
        Apply(page, Wanted());
      }
      catch (Exception ex)
      {
        LogFailure("a title's decoration", ex);
      }
    }

    /// <summary>Records where the page title's lights hang and rebuilds the title's decoration to show them.</summary>
    internal static void HangLights(KitPopupPage page, float y, float left, float right)
    {
      try
      {
        WinterTitleMark winterTitleMark = page.GetComponent<WinterTitleMark>();
        if (winterTitleMark == null)
          return;
        winterTitleMark.HasLights = true;
        winterTitleMark.LightsY = y;
        winterTitleMark.LightsLeft = left;
        winterTitleMark.LightsRight = right;
        // The old title decoration is removed first, and its rename makes Apply's lookup miss it,
        // so Apply builds a fresh one with the new lights.
        Remove(page.transform.Find(TitleName));
        Apply(page, Wanted());
      }
      catch (Exception ex)
      {
        LogFailure("a page's lights", ex);
      }
    }

    /// <summary>Lays the title's snow and lights over the page, on top of what is already there.</summary>
    private static void BuildTitle(KitPopupPage page)
    {
      GameObject gameObject = new GameObject(TitleName, new System.Type[1]
      {
        typeof (RectTransform)
      });
      try
      {
        gameObject.layer = page.gameObject.layer;
        RectTransform rect = (RectTransform) gameObject.transform;
        rect.SetParent(page.transform, false);
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
        rect.localScale = Vector3.one;
        rect.SetAsLastSibling();
        WinterTitleGraphic winterTitleGraphic = gameObject.AddComponent<WinterTitleGraphic>();
        winterTitleGraphic.raycastTarget = false;
        winterTitleGraphic.Bind(page);
      }
      catch
      {
        Object.Destroy(gameObject);
        throw;
      }
    }

    private static void BuildOrnament(KitPopupPage page)
    {
      Texture2D flakeTexture = FlakeTexture();
      // With no texture there is no ornament. Apply asks again on later calls, but FlakeTexture
      // returns null at once after a failure.
      if (flakeTexture == null)
        return;
      GameObject go = new GameObject(OrnamentName, new System.Type[2]
      {
        typeof (RectTransform),
        typeof (RawImage)
      });
      try
      {
        go.layer = page.gameObject.layer;
        RectTransform rect = (RectTransform) go.transform;
        rect.SetParent(page.transform, false);
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.localScale = Vector3.one;
        RawImage image = go.GetComponent<RawImage>();
        image.texture = flakeTexture;
        image.color = ModStyle.WinterOrnament;
        image.raycastTarget = false;
        image.enabled = false;
        // The image stays disabled until WinterOrnament has found a place for it.
        go.AddComponent<WinterOrnament>().Bind(page, image);
      }
      catch
      {
        Object.Destroy(go);
        throw;
      }
    }

    private static Texture2D FlakeTexture()
    {
      if (flakeTexture != null)
        return flakeTexture;
      if (flakeTextureFailed)
        return null;
      Texture2D texture2D = null;
      try
      {
        texture2D = new Texture2D(64, 64, TextureFormat.RGBA32, true);
        // Only level 0 is supplied here. Apply(true, …) below generates the other mip levels,
        // unlike the microphone texture.
        texture2D.SetPixelData<byte>(SnowflakeGlyph.Rgba32(), 0);
        texture2D.name = "SP Snowflake";
        texture2D.filterMode = FilterMode.Trilinear;
        texture2D.wrapMode = TextureWrapMode.Clamp;
        texture2D.mipMapBias = -0.5f;
        texture2D.hideFlags = HideFlags.HideAndDontSave;
        texture2D.Apply(true, true);
        flakeTexture = texture2D;
        return texture2D;
      }
      catch (Exception ex)
      {
        // The failure is remembered, so no page retries the texture.
        flakeTextureFailed = true;
        if (texture2D != null)
          Object.Destroy(texture2D);
        LogFailure("building the snowflake's texture", ex);
        return null;
      }
    }
  }

  /// <summary>Marks a page whose title may carry the winter decoration, and where the title's lights hang.</summary>
  internal sealed class WinterTitleMark : MonoBehaviour
  {
    internal bool HasLights;
    internal float LightsY;
    internal float LightsLeft;
    internal float LightsRight;
  }
}
