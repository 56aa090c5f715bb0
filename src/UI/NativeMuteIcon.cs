/*
 * Builds a mute icon on a player head by borrowing the game's own lobby mute icon. It reuses that
 * icon's sprite, image settings, material and animation curves, and places it at the icon's
 * position and size as carried onto a head. TryTemplate finds and caches that template, trying at
 * most once every RetryInterval seconds, and Build returns null until it succeeds. Tint recolours
 * an icon that is already built, and IsMuted reads a player's voice mute flag, turning any failure
 * into false.
 */
using System;
using System.Runtime.CompilerServices;
using SharePermissions.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

/// <summary>The game's own lobby mute icon, borrowed.
/// The geometry is copied off the game's own head so it lands where theirs would, and the
/// sprite is shared, never cloned. Until the template is found, lookups are retried every
/// few seconds and no icon is shown.</summary>
internal static class NativeMuteIcon
{
    internal const string IconName = "SP Head Mute Icon";
    private const float RetryInterval = 5f;

    /// <summary>
    /// Doubles as the found flag for TryTemplate. ReadTemplate assigns it last, so a throw partway
    /// through leaves it null and the lookup is retried.
    /// </summary>
    private static Sprite sprite;
    private static Image.Type imageType;
    private static bool preserveAspect;
    private static Material material;
    private static Vector2 centre;
    private static Vector2 size;
    private static AnimationCurve intro;
    private static AnimationCurve outro;
    /// <summary>
    /// Unscaled time before which no new lookup is tried. Each flag below makes its warning log
    /// only once.
    /// </summary>
    private static float retryAt;
    private static bool missingLogged;
    private static bool failedLogged;
    private static bool readFailedLogged;

    internal static AnimationCurve Intro => intro;
    internal static AnimationCurve Outro => outro;

    internal static RectTransform Build(RectTransform head, Color top)
    {
        if (!TryTemplate()) return null;

        var icon = HeadPreview.NewRect(IconName, head);
        icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
        icon.pivot = new Vector2(0.5f, 0.5f);
        icon.sizeDelta = size;
        icon.anchoredPosition = centre;
        // Starts at zero scale, so the icon stays invisible until something scales it up.
        icon.localScale = Vector3.zero;
        icon.SetAsLastSibling();

        var image = icon.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.type = imageType;
        image.preserveAspect = preserveAspect;
        // A null material here means the template used the default, so the Image keeps its own.
        if (material != null) image.material = material;
        image.color = TintFor(top, false);
        image.raycastTarget = false;
        return icon;
    }

    internal static void Tint(RectTransform icon, Color top, bool held)
    {
        var image = icon.GetComponent<Image>();
        if (image == null) return;
        var wanted = TintFor(top, held);
        // Only assigns when the colour differs, so repeated calls with the same state leave the
        // Image untouched.
        if (image.color != wanted) image.color = wanted;
    }

    /// <summary>
    /// Held shows the ban colour. Otherwise the head's top colour is mixed halfway to white, so red
    /// (1,0,0) becomes (1,0.5,0.5).
    /// </summary>
    private static Color TintFor(Color top, bool held) =>
        held ? ModStyle.SevBan : Color.Lerp(top, Color.white, 0.5f);

    internal static bool IsMuted(PlayerAvatar avatar)
    {
        try
        {
            return IsMutedRaw(avatar);
        }
        catch (Exception e)
        {
            if (!readFailedLogged)
            {
                readFailedLogged = true;
                Plugin.Logger.LogWarning("Head mute icons: mute state unreadable, no icon shown: " + e.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Kept apart and not inlined so that an error in reaching these game members is raised at the
    /// call inside IsMuted's try and caught there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsMutedRaw(PlayerAvatar avatar)
    {
        return avatar.voiceChatFetched && avatar.voiceChat != null && avatar.voiceChat.toggleMute;
    }

    private static bool TryTemplate()
    {
        if (sprite != null) return true;
        if (Time.unscaledTime < retryAt) return false;
        retryAt = Time.unscaledTime + RetryInterval;

        try
        {
            if (ReadTemplate()) return true;
            if (!missingLogged)
            {
                missingLogged = true;
                Plugin.Logger.LogWarning("Head mute icons: the game's lobby mute icon was not found, no icon shown for now.");
            }
        }
        catch (Exception e)
        {
            if (!failedLogged)
            {
                failedLogged = true;
                Plugin.Logger.LogWarning("Head mute icons: the game's lobby mute icon is unreadable, no icon shown: " + e.Message);
            }
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ReadTemplate()
    {
        MenuPlayerHead host = null;
        foreach (var head in Resources.FindObjectsOfTypeAll<MenuPlayerHead>())
        {
            if (head == null || head.muteIcon == null || head.muteIconTransform == null || head.muteIcon.sprite == null)
                continue;
            host = head;
            // The loop stops at the first usable ordinary head. If only winner heads qualify, the
            // last one seen is kept.
            if (!head.isWinnerHead) break;  // an ordinary head is preferred over the winner's
        }
        if (host == null) return false;

        var headRect = (RectTransform)host.transform;
        var iconRect = host.muteIconTransform;
        var iconParent = iconRect.parent;
        if (iconParent == null) return false;

        // Its centre exactly as the game placed it, carried from its own sibling space onto this
        // head. Read before any of it is written.
        var cornerNative = iconRect.localPosition + (Vector3)iconRect.rect.center;
        var corner = (Vector2)headRect.InverseTransformPoint(iconParent.TransformPoint(cornerNative));
        // Length of each parent unit axis once mapped into head space, which is how much the
        // icon's parent is scaled relative to the head on that axis. A zero or NaN scale rejects
        // the template.
        var scaleX = headRect.InverseTransformVector(iconParent.TransformVector(Vector3.right)).magnitude;
        var scaleY = headRect.InverseTransformVector(iconParent.TransformVector(Vector3.up)).magnitude;
        if (scaleX <= 0f || scaleY <= 0f || float.IsNaN(scaleX) || float.IsNaN(scaleY)) return false;

        // Offset from the head's rect centre, which matches the middle anchors Build uses, so the
        // icon lands the same way on any head.
        centre = corner - headRect.rect.center;
        size = new Vector2(iconRect.rect.width * scaleX, iconRect.rect.height * scaleY);
        imageType = host.muteIcon.type;
        preserveAspect = host.muteIcon.preserveAspect;
        material = host.muteIcon.material != null && host.muteIcon.material != Graphic.defaultGraphicMaterial
            ? host.muteIcon.material : null;
        intro = host.muteIntroCurve;
        outro = host.muteOutroCurve;
        sprite = host.muteIcon.sprite;

        Plugin.Logger.LogInfo($"Head mute icons: using the game's lobby mute icon ({size.x:0.#}x{size.y:0.#} at {centre.x:0.#},{centre.y:0.#} on the head).");
        return true;
    }
}
