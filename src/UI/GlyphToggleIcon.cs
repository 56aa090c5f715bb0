using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.Core;
using SharePermissions.UI.Kit;

namespace SharePermissions.UI;

/// <summary>
/// A two-state toggle drawn as a texture, outline while off and filled while on, tinted from the
/// kit caption's colour so hover still reads. If the textures cannot be built, the chip falls back
/// to a word.
/// </summary>
internal sealed class GlyphToggleIcon : MonoBehaviour
{
    /// <summary>
    /// One outline+filled pair's drawing and words, gathered into a record so that the star and
    /// the shield are two instances rather than two forks.
    /// </summary>
    internal sealed class Glyph
    {
        internal readonly string Name;
        /// <summary>
        /// Rgba32 must return at least TextureSize × TextureSize × 4 bytes for mip level 0. At 64
        /// that is 16,384 bytes.
        /// </summary>
        internal readonly int TextureSize;
        internal readonly float DrawnScale;
        internal readonly Func<bool, byte[]> Rgba32;
        internal readonly Color OnRest, OnHover;
        internal readonly Func<string> WordOn, WordOff;

        /// <summary>
        /// Static per glyph, so every chip of this glyph shares one pair. They are built on first
        /// use and never rebuilt.
        /// </summary>
        internal Texture2D? Filled;
        internal Texture2D? Outline;

        /// <summary>Build throws once, then the fallback is permanent: never a hitch every frame.</summary>
        internal bool Failed;

        internal Glyph(string name, int textureSize, float drawnScale, Func<bool, byte[]> rgba32,
            Color onRest, Color onHover, Func<string> wordOn, Func<string> wordOff)
        {
            Name = name;
            TextureSize = textureSize;
            DrawnScale = drawnScale;
            Rgba32 = rgba32;
            OnRest = onRest;
            OnHover = onHover;
            WordOn = wordOn;
            WordOff = wordOff;
        }
    }

    internal static readonly Glyph Star = new(
        "Star", 64, 1.1666666f, StarGlyph.Rgba32,
        ModStyle.RoleHost, ModStyle.CautionHover,
        () => Loc.T("Unstar"), () => Loc.T("Star"));

    internal static readonly Glyph Shield = new(
        "Shield", 128, 1.1666666f, ShieldGlyph.Rgba32,
        ModStyle.SafeRest, ModStyle.SafeHover,
        () => Loc.T("Unprotect"), () => Loc.T("Protect"));

    private Glyph glyph = Star;
    private Func<bool> isOn = () => false;
    private TextMeshProUGUI? caption;        // MenuKit's own; its colour drives the tint
    private RawImage? image;                 // the star or shield; null on the word fallback
    private Color applied = new Color(-1f, -1f, -1f, -1f); // last colour put on image; impossible start
    private bool shownOn;

    private static bool Textures(Glyph glyph)
    {
        // Both textures must exist, and a pair with only one built counts as unbuilt.
        if (glyph.Filled != null && glyph.Outline != null) return true;
        if (glyph.Failed) return false;
        try
        {
            glyph.Filled = Build(glyph, true);
            glyph.Outline = Build(glyph, false);
            return true;
        }
        catch (Exception e)
        {
            glyph.Failed = true;
            // A pair where only the first texture was built is released so neither leaks. Failed
            // stops any retry.
            if (glyph.Filled != null) UnityEngine.Object.Destroy(glyph.Filled);
            if (glyph.Outline != null) UnityEngine.Object.Destroy(glyph.Outline);
            glyph.Filled = glyph.Outline = null;
            Plugin.Logger.LogError(
                "Member page: could not build the " + glyph.Name.ToLowerInvariant()
                + " icon, so it shows as a word: " + e.Message);
            return false;
        }
    }

    private static Texture2D Build(Glyph glyph, bool filled)
    {
        // Mipmaps are on because the trilinear filter below blends between them.
        var tex = new Texture2D(glyph.TextureSize, glyph.TextureSize, TextureFormat.RGBA32, true);
        tex.SetPixelData(glyph.Rgba32(filled), 0, 0);
        tex.name = filled ? "SP " + glyph.Name : "SP " + glyph.Name + " Outline";
        tex.filterMode = FilterMode.Trilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        // A negative bias favours the sharper mip level, so the small icon stays crisp.
        tex.mipMapBias = -0.5f;
        // HideAndDontSave keeps the textures across scene loads. Nothing destroys them unless the
        // destroy call above is reached.
        tex.hideFlags = HideFlags.HideAndDontSave;
        // After this the pixels live only on the GPU and can no longer be read or rewritten from
        // script.
        tex.Apply(true, true); // updateMipmaps, makeNoLongerReadable
        return tex;
    }

    /// <summary>
    /// <paramref name="side"/> is the chip's height, and its width too while the texture shows.
    /// </summary>
    internal static GlyphToggleIcon Create(
        Glyph glyph, Transform parent, Vector2 origin, float side,
        Func<bool> on, Action toggle)
    {
        bool textures = Textures(glyph);

        // The caption is empty while the texture shows, and holds the word when the texture
        // could not be built.
        string wordOff = glyph.WordOff();
        var kit = MenuKit.CreateREPOButton(textures ? "" : wordOff, toggle, parent, origin);
        var word = kit.labelTMP;
        word.enableAutoSizing = false;
        word.richText = false;   // a word that looked like a tag would be swallowed
        word.fontSize = 14f;
        word.enableWordWrapping = false;
        word.margin = Vector4.zero;

        // Sized to the wider of the two words, so the chip does not change width when the word does.
        float widest = Mathf.Max(word.GetPreferredValues(wordOff).x, word.GetPreferredValues(glyph.WordOn()).x);
        // Word fallback width example: words 40 and 52 wide give a chip 56 wide.
        var d = textures ? new Vector2(side, side) : new Vector2(widest + 4f, side);
        MenuUiHelpers.PinButtonSize(kit, d);

        var labelRect = word.rectTransform;
        labelRect.anchorMin = labelRect.anchorMax = Vector2.zero;
        labelRect.pivot = Vector2.zero;
        labelRect.sizeDelta = d;
        labelRect.localPosition = Vector3.zero;
        word.alignment = TextAlignmentOptions.Midline;
        kit.rectTransform.localPosition = new Vector3(origin.x, origin.y, 0f);

        var icon = kit.gameObject.AddComponent<GlyphToggleIcon>();
        icon.glyph = glyph;
        icon.caption = word;
        icon.isOn = on;

        if (!textures) return icon;

        // The glyph: a child centred on the chip, scaled from its side.
        var go = new GameObject(glyph.Name,
            typeof(RectTransform), typeof(RawImage));
        var rect = (RectTransform)go.transform;
        rect.SetParent(kit.rectTransform, false);
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.localScale = Vector3.one;
        // The glyph is drawn larger than the chip, for example a side of 24 draws 28 and overhangs
        // by 2 on each side.
        float drawn = side * glyph.DrawnScale;
        rect.sizeDelta = new Vector2(drawn, drawn);
        // Half the side, with the centre pivot, puts the glyph's centre on the chip's centre.
        rect.anchoredPosition = new Vector2(side * 0.5f, side * 0.5f);
        var image = go.GetComponent<RawImage>();
        image.raycastTarget = false; // the hit test is the button's
        icon.image = image;
        // Starts opposite to the current state, so the first LateUpdate sets the texture.
        icon.shownOn = !on();
        return icon;
    }

    internal float Width => ((RectTransform)transform).sizeDelta.x;

    private void LateUpdate()
    {
        if (caption == null) return;
        bool value;
        // A throwing state callback shows as off rather than breaking the frame. This repeats
        // every frame while it throws.
        try { value = isOn(); } catch { value = false; }

        if (image == null)
        {
            string word = value ? glyph.WordOn() : glyph.WordOff();
            // Assigning only on change avoids a TMP relayout every frame.
            if (caption.text != word) caption.text = word;
            return;
        }

        if (value != shownOn)
        {
            shownOn = value;
            image.texture = value ? glyph.Filled : glyph.Outline;
            // A tint already applied was for the other texture; force it to be set again.
            applied = new Color(-1f, -1f, -1f, -1f);
        }

        // While on, a bright (hovered) caption gives the hover tint; while off, the caption's own.
        Color c = caption.color;
        Color wanted = value
            ? (c.grayscale > 0.75f ? glyph.OnHover : glyph.OnRest)
            : c;
        // Setting the colour only on change keeps the Graphic from being dirtied every frame.
        if (wanted == applied) return;
        applied = wanted;
        image.color = wanted;
    }
}
