using System;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

// Hangs a microphone image onto the "Voice" button of the Mod panel and colours it to match the tab's state.
internal sealed class VoiceTabIcon : MonoBehaviour
{
	private const string TextureName = "SP Voice Tab Mic";

	internal const float MinButtonHeight = 18f;

	private static Texture2D micTexture;
	private static bool micTextureFailed;

	private RawImage image;
	private TextMeshProUGUI caption;
	/// <summary>
	/// Negative components, so the first LateUpdate writes a colour instead of matching this one.
	/// </summary>
	private Color applied = new Color(-1f, -1f, -1f, -1f);

	internal bool Active { get; set; }

	internal static VoiceTabIcon Attach(KitButton button)
	{
		var host = button.gameObject.AddComponent<VoiceTabIcon>();
		host.caption = button.labelTMP;

		// Keep the button's own size instead of letting the menu button resize it.
		if (button.menuButton != null)
		{
			button.menuButton.resizeButton = false;
			button.menuButton.buttonTextString = "BUTTON";
		}

		Texture2D texture = MicTexture();
		// Without a texture the component stays attached but image stays null, so Layout and
		// LateUpdate do nothing.
		if (texture == null) return host;

		// Parented to the button's own rect, beside the label rather than inside it.
		var go = new GameObject("VoiceTabMic", typeof(RectTransform), typeof(RawImage));
		var iconRect = (RectTransform)go.transform;
		iconRect.SetParent(button.rectTransform, false);
		iconRect.anchorMin = iconRect.anchorMax = Vector2.zero;
		iconRect.pivot = new Vector2(0.5f, 0.5f);
		iconRect.localScale = Vector3.one;

		var raw = go.GetComponent<RawImage>();
		raw.texture = texture;

		// The icon is not a raycast target, so clicks on it reach the button.
		raw.raycastTarget = false;
		host.image = raw;

		return host;
	}

	// Sizes the icon to 16 x 16 times the scale, centres it in the given frame and sharpens the mip selection when
	// drawn below full size.
	internal void Layout(float width, float height, float scale)
	{
		if (image == null) return;

		RectTransform rect = image.rectTransform;
		rect.sizeDelta = new Vector2(16, 16) * scale;

		rect.anchoredPosition = new Vector2(width / 2f, height / 2f);

		// The texture is static and shared, so this bias applies to every icon using it. For
		// example, scale 0.5 gives -0.5 + log2(0.5) = -1.5, one level sharper. A scale of 1 or
		// more, or of 0 or less, keeps -0.5.
		if (image.texture != null) image.texture.mipMapBias = scale > 0f && scale < 1f ? -0.5f + Mathf.Log(scale, 2f) : -0.5f;
	}

	// One 64 x 64 RGBA image with a full mip chain, built once per session; a failure is remembered and not retried.
	internal static Texture2D MicTexture()
	{
		if (micTexture != null) return micTexture;
		if (micTextureFailed) return null;

		Texture2D texture = null;
		try
		{
			byte[][] mips = MicGlyph.MipChain(64, 64);

			texture = new Texture2D(64, 64, TextureFormat.RGBA32, true);
			// A 64 x 64 texture with mips gets 7 levels (64 down to 1), and the glyph chain must
			// supply exactly that many for SetPixelData to fill each level.
			if (texture.mipmapCount != mips.Length)
				throw new InvalidOperationException($"Unity allocated {texture.mipmapCount} mip levels, the glyph has {mips.Length}");

			for (int level = 0; level < mips.Length; level++)
				texture.SetPixelData(mips[level], level);

			texture.name = TextureName;
			texture.filterMode = FilterMode.Trilinear;
			texture.wrapMode = TextureWrapMode.Clamp;
			texture.mipMapBias = -0.5f;
			texture.hideFlags = HideFlags.HideAndDontSave;

			// Uploads the levels written above as they are and drops the CPU copy.
			texture.Apply(false, true);

			micTexture = texture;
			return texture;
		}
		catch (Exception e)
		{
			micTextureFailed = true;
			// Any partly built texture is destroyed, and micTextureFailed stops later calls from
			// retrying.
			if (texture != null) UnityEngine.Object.Destroy(texture);
			Plugin.Logger.LogError($"Voice tab: could not build the microphone icon, so the tab shows none: {e.Message}");
			return null;
		}
	}

	// Re-read every frame: the moderator colour while active, the private line's colour while a private line is on and
	// the caption has its normal colour, otherwise the caption's own colour.
	private void LateUpdate()
	{
		if (image == null)
			return;

		Color text = caption != null ? caption.color : ModStyle.ControlNormal;
		// The master client also counts a private line that is active but not local.
		bool private_line = PrivateVoiceChannel.LocalActive || (PrivateVoiceChannel.Active && SemiFunc.IsMasterClient());
		// The private colour replaces only the caption's normal colour, so hover and selected
		// colours still show through.
		Color colour = Active ? ModStyle.RoleModerator : (private_line && text == ModStyle.ControlNormal ? ModStyle.PrivateHudMeterFill : text);
		// image.color is written only when the colour changes, not every frame.
		if (colour == applied)
			return;

		applied = colour;
		image.color = colour;
	}
}
