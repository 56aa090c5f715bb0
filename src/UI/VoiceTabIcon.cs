/*
 * Puts a microphone picture on a menu button and keeps its colour in step with the button's state.
 * Attach adds the component to a KitButton, takes the button's TMP label as its caption and adds a
 * RawImage child that uses a single texture built once for all icons from the MicGlyph mip chain.
 * Layout sizes and centres that child, and LateUpdate recolours it each frame. If the texture
 * cannot be built, the button gets no image and both Layout and LateUpdate return at once.
 */
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.Players;
using SharePermissions.Core;
using SharePermissions.UI.Kit;
namespace SharePermissions.UI
{
  internal sealed class VoiceTabIcon : MonoBehaviour
  {
    private const string TextureName = "SP Voice Tab Mic";
    private static Texture2D micTexture;
    private static bool micTextureFailed;
    private RawImage image;
    private TextMeshProUGUI caption;
    /// <summary>
    /// Starts as a colour no real colour can equal, so the first LateUpdate always assigns one.
    /// </summary>
    private Color applied = new Color(-1f, -1f, -1f, -1f);

    internal bool Active
    {
      get;
      set;
    }

    internal static VoiceTabIcon Attach(KitButton button)
    {
      VoiceTabIcon voiceTabIcon = button.gameObject.AddComponent<VoiceTabIcon>();
      voiceTabIcon.caption = button.labelTMP;
      if (button.menuButton != null)
      {
        button.menuButton.resizeButton = false;
        button.menuButton.buttonTextString = "BUTTON";
      }
      Texture2D texture2D = MicTexture();
      if (texture2D == null)
        return voiceTabIcon;
      GameObject gameObject = new GameObject("VoiceTabMic", new System.Type[2] {
        typeof (RectTransform),
        typeof (RawImage)
      });
      RectTransform micRect = (RectTransform) gameObject.transform;
      micRect.SetParent(button.rectTransform, false);
      // Both anchors sit at the button's lower-left corner, so Layout's anchoredPosition of half
      // the width and half the height puts the icon in the centre.
      micRect.anchorMin = micRect.anchorMax = Vector2.zero;
      micRect.pivot = new Vector2(0.5f, 0.5f);
      micRect.localScale = Vector3.one;
      RawImage micImage = gameObject.GetComponent<RawImage>();
      micImage.texture = texture2D;
      micImage.raycastTarget = false;
      voiceTabIcon.image = micImage;
      return voiceTabIcon;
    }

    internal void Layout(float width, float height, float scale)
    {
      if (image == null)
        return;
      RectTransform rect = image.rectTransform;
      rect.sizeDelta = new Vector2(16f, 16f) * scale;
      rect.anchoredPosition = new Vector2(width / 2f, height / 2f);
      // The texture is shared, so this bias applies to every icon using it. At scale 0.5 the bias
      // is -0.5 + log2(0.5) = -1.5, which picks a sharper mip. At scale 1 or more, or at 0 or
      // less, it stays at -0.5.
      if (image.texture != null)
        image.texture.mipMapBias = (double) scale > 0.0 && (double) scale < 1.0 ? -0.5f + Mathf.Log(scale, 2f) : -0.5f;
    }

    internal static Texture2D MicTexture()
    {
      if (micTexture != null)
        return micTexture;
      // After one failure no further attempts are made, and every later call returns null.
      if (micTextureFailed)
        return null;
      Texture2D texture2D = null;
      try
      {
        byte[][] mips = MicGlyph.MipChain(64, 64);
        texture2D = new Texture2D(64, 64, TextureFormat.RGBA32, true);
        // The check makes sure each uploaded mip level matches a level Unity allocated before
        // SetPixelData writes them one by one.
        if (texture2D.mipmapCount != mips.Length)
          throw new System.InvalidOperationException($"Unity allocated {texture2D.mipmapCount} mip levels, the glyph has {mips.Length}");
        for (int mipLevel = 0; mipLevel < mips.Length; ++mipLevel)
          texture2D.SetPixelData<byte>(mips[mipLevel], mipLevel);
        texture2D.name = TextureName;
        texture2D.filterMode = FilterMode.Trilinear;
        texture2D.wrapMode = TextureWrapMode.Clamp;
        texture2D.mipMapBias = -0.5f;
        texture2D.hideFlags = HideFlags.HideAndDontSave;
        // Passing false keeps the uploaded mip levels instead of regenerating them, and true drops
        // the CPU-side pixel copy.
        texture2D.Apply(false, true);
        micTexture = texture2D;
        return texture2D;
      }
      catch (System.Exception ex)
      {
        micTextureFailed = true;
        if (texture2D != null)
          Object.Destroy(texture2D);
        Plugin.Logger.LogError("Voice tab: could not build the microphone icon, so the tab shows none: " + ex.Message);
        return null;
      }
    }

    private void LateUpdate()
    {
      if (image == null)
        return;
      Color captionColor = caption != null ? caption.color : ModStyle.ControlNormal;
      bool privateVoiceOn = PrivateVoiceChannel.LocalActive || PrivateVoiceChannel.Active && SemiFunc.IsMasterClient();
      // Active always wins. Otherwise the private-voice colour replaces the caption colour only
      // while the caption is in its normal state, so a hovered or highlighted caption colour still
      // shows through.
      Color colour = Active ? ModStyle.RoleModerator : privateVoiceOn && captionColor == ModStyle.ControlNormal ? ModStyle.PrivateHudMeterFill : captionColor;
      if (colour == applied)
        return;
      applied = colour;
      image.color = colour;
    }
  }
}
