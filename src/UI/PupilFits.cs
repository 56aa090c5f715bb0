using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// Where each look's pupil sits by default, and how far it slides as the head turns: a rest offset
/// and a scale on each axis of the look.
/// </summary>
internal readonly struct PupilFit
{
    internal readonly float RestDownPx;
    internal readonly float ScaleX;
    internal readonly float ScaleY;

    internal PupilFit(float restDownPx, float scaleX, float scaleY)
    {
        RestDownPx = restDownPx;
        ScaleX = scaleX;
        ScaleY = scaleY;
    }
}

internal static class PupilFits
{
    // The deflection at which a native pupil sits flush against its socket (sclera 256 minus its
    // 128 pupil over the 1.5x default look scale, the same at both resolutions).
    internal const float LookReachPx = 51.2f;

    /// <summary>
    /// Each scale is a fraction of the look. Angry moves 230/256 ≈ 0.90 of it across and 90/256 ≈
    /// 0.35 down, from a rest 34 px low.
    /// </summary>
    private static readonly PupilFit Angry = new PupilFit(34f, 230f / 256, 90f / 256);

    private static readonly PupilFit Sleepy = new PupilFit(39f, 205f / 256, 70f / 256);

    /// <summary>
    /// Hockey has no rest offset: 80/128 = 0.625 across and 270/512 ≈ 0.53 down.
    /// </summary>
    private static readonly PupilFit Hockey = new PupilFit(0f, 80f / 128, 270f / 512);

    internal static bool TryGet(string face, out PupilFit fit)
    {
        // The match is exact and case-sensitive. Any other face gets a default fit and false.
        switch (face)
        {
            case "angry":
                fit = Angry;
                return true;

            case "sleepy":
                fit = Sleepy;
                return true;

            case "hockey":
                fit = Hockey;
                return true;

            default:
                fit = default;
                return false;
        }
    }

    /// <summary>The pupil's position for a look, from the sclera's centre.</summary>
    internal static void Place(in PupilFit fit, float lookX, float lookY, out float x, out float y)
    {
        x = lookX * fit.ScaleX;
        y = fit.RestDownPx + lookY * fit.ScaleY;
    }

    /// <summary>What the fit adds on top of the game's own movement of the pupil: where the fit
    /// puts it, less the look itself.</summary>
    internal static void Correction(in PupilFit fit, float lookX, float lookY, out float x, out float y)
    {
        Place(in fit, lookX, lookY, out float fitX, out float fitY);

        // Angry with look (10, 20) places the pupil at (8.98, 41.03), so the correction is (-1.02,
        // 21.03).
        x = fitX - lookX;
        y = fitY - lookY;
    }
}
