namespace SharePermissions.UI;

// Fitted pupil placement for a face: a resting downward offset plus per-axis
// scales applied to the look direction.
internal readonly struct PupilFit(float restDownPx, float scaleX, float scaleY)
{
    internal readonly float RestDownPx = restDownPx;
    internal readonly float ScaleX = scaleX;
    internal readonly float ScaleY = scaleY;
}

internal static class PupilFits
{
    // Look reach in pixels.
    internal const float LookReachPx = 51.2f;

    /// <summary>
    /// Resting 34 px below centre; look X is scaled by about 0.9 and look Y by about 0.35.
    /// </summary>
    private static readonly PupilFit Angry = new PupilFit(34f, 0.8984375f, 0.3515625f);

    internal static bool TryGet(string face, out PupilFit fit)
    {
        // Only "angry" has a fit; any other face gives false and a default fit.
        if (face == "angry")
        {
            fit = Angry;
            return true;
        }

        fit = default;
        return false;
    }

    internal static void Place(in PupilFit fit, float lookX, float lookY, out float x, out float y)
    {
        x = lookX * fit.ScaleX;
        // Example, angry fit: look (10, 20) places the pupil at (8.98, 34 + 7.03 = 41.03).
        y = fit.RestDownPx + (lookY * fit.ScaleY);
    }

    // Difference between the fitted placement and the raw look offset.
    internal static void Correction(in PupilFit fit, float lookX, float lookY, out float x, out float y)
    {
        Place(in fit, lookX, lookY, out var placedX, out var placedY);
        // Same look (10, 20) gives a correction of (-1.02, 21.03).
        x = placedX - lookX;
        y = placedY - lookY;
    }
}
