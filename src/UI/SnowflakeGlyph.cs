namespace SharePermissions.UI;

using System;

/// <summary>
/// A six-armed snowflake as a signed distance: a stroke along each arm with two twigs off it,
/// rasterised into a white RGBA32 glyph.
/// </summary>
internal static class SnowflakeGlyph {
    /// <summary>Side of the square a symbol is laid out in.</summary>
    internal const float BoxSide = 12f;

    /// <summary>Margin around the box.</summary>
    internal const float Padding = 1f;

    /// <summary>The glyph bitmap is this many texels on a side, and the square it is drawn to.</summary>
    internal const int TextureSize = 64;
    internal const float RectSide = 14f;
    internal const float TexelsPerUnit = TextureSize / RectSide;

    private const float Margin = 0.3f;
    private const float HalfStroke = 0.36f;

    /// <summary>
    /// Length of an arm from the centre, so that its stroke stays inside the box's margin.
    /// </summary>
    private static readonly float Arm = (BoxSide - 2 * Margin) / 2 - HalfStroke;

    /// <summary>Where the outer twig leaves the arm, as a fraction of the arm.</summary>
    private const float OuterTwigAt = 0.76f;

    private const float InnerTwigAt = 0.50f;
    private const float InnerTwig = 0.27f;
    private const float OuterTwig = 0.15f;
    private const float Sector = MathF.PI / 3f;
    private const float HalfPi = MathF.PI / 2f;
    private const float Cos60 = 0.5f;
    private const float Sin60 = 0.86602540f;

    /// <summary>
    /// Signed distance to the flake: negative inside, about zero on its border.
    /// </summary>
    internal static float Distance(float x, float y) {
        float dx = x - BoxSide / 2f;
        float dy = y - BoxSide / 2f;
        float radius = MathF.Sqrt(dx * dx + dy * dy);
        // Subtracting π/2 makes the angle zero along an arm pointing straight up.
        float angle = MathF.Atan2(dy, dx) - HalfPi;
        // The angle folds into [-π/6, π/6] and the absolute value folds it again into [0, π/6].
        // One arm and one side's twigs thus draw all six arms, with twigs mirrored on both sides.
        angle -= Sector * MathF.Round(angle / Sector);
        angle = MathF.Abs(angle);

        // u runs along the arm and v runs across it.
        float u = radius * MathF.Cos(angle);
        float v = radius * MathF.Sin(angle);

        float distance = Segment(u, v, 0f, 0f, Arm, 0f);
        distance = MathF.Min(distance, Twig(u, v, InnerTwigAt, InnerTwig));
        distance = MathF.Min(distance, Twig(u, v, OuterTwigAt, OuterTwig));
        return distance - HalfStroke;
    }

    private static float Twig(float u, float v, float at, float length) {
        float ox = Arm * at;
        float len = Arm * length;
        // Twigs leave the arm at 60°.
        return Segment(u, v, ox, 0f, ox + len * Cos60, len * Sin60);
    }

    private static float Segment(float px, float py, float ax, float ay, float bx, float by) {
        float dx = bx - ax;
        float dy = by - ay;
        float lengthSquared = dx * dx + dy * dy;
        // Every segment here has nonzero length, so lengthSquared is never zero. Clamping the dot
        // product first keeps t within 0 to 1.
        float t = Math.Clamp((px - ax) * dx + (py - ay) * dy, 0f, lengthSquared) / lengthSquared;
        float ox = px - ax - t * dx;
        float oy = py - ay - t * dy;
        return MathF.Sqrt(ox * ox + oy * oy);
    }

    /// <summary>The drawable: white, with the contour in alpha.</summary>
    internal static byte[] Rgba32() {
        byte[] rgba = new byte[TextureSize * TextureSize * 4];
        float center = TextureSize / 2f;
        int at = 0;
        for (int y = 0; y < TextureSize; y++) {
            // The same mapping as the shield, with 64 texels over 14 units, about 4.57 texels per
            // unit.
            float py = (y + 0.5f - center) / TexelsPerUnit + BoxSide / 2f;
            for (int x = 0; x < TextureSize; x++) {
                float px = (x + 0.5f - center) / TexelsPerUnit + BoxSide / 2f;
                float coverage = Math.Clamp(0.5f - Distance(px, py) * TexelsPerUnit, 0f, 1f);
                rgba[at++] = 255;
                rgba[at++] = 255;
                rgba[at++] = 255;
                rgba[at++] = (byte)(coverage * 255f + 0.5f);
            }
        }
        return rgba;
    }
}

/// <summary>
/// Layout arithmetic for the spectate hint's row of key chips: each chip is a key cap followed by
/// its caption. Pure; nothing here measures or paints.
/// </summary>
internal static class SpectateHintLayout {
    /// <summary>The keys the hint's chips show.</summary>
    internal const string SpeakKey = "1";
    internal const string KickKey = "2";
    internal const string BanKey = "3";
    internal const string VoiceKey = "4";
    internal const string PunishKey = "5";
    internal const string BanishKey = "6";

    /// <summary>The key that stops spectating.</summary>
    internal const string StopKey = "Esc";

    /// <summary>
    /// A cap at least as wide as it is tall, and at least the padded key text.
    /// </summary>
    internal static float CapWidth(float keyTextWidth, float capHeight, float padding) {
        // Key text 10 wide with padding 4 gives 18, but a cap height of 20 makes the cap 20.
        return Math.Max(capHeight, keyTextWidth + 2 * padding);
    }

    /// <summary>
    /// The width left for a name beside a cap within a side column, never negative.
    /// </summary>
    internal static float SideNameWidth(float capWidth, float capGap, float nameWidth, float sideWidth) {
        return Math.Max(0f, Math.Min(nameWidth, sideWidth - capWidth - capGap));
    }

    /// <summary>
    /// Cap-then-caption pairs in a row, centred on zero. The return is the row's width.
    /// </summary>
    internal static float Place(
        float[] capWidths, float[] captionWidths, int count, float capGap, float chipGap, float[] capLeft, float[] captionLeft) {
        float width = 0f;
        for (int i = 0; i < count; i++) {
            width += capWidths[i] + capGap + captionWidths[i];
        }
        if (count > 1) {
            // Gaps only go between chips. The chipGap added after the last chip below falls
            // outside the returned width.
            width += chipGap * (count - 1);
        }
        float left = -width / 2f;
        for (int i = 0; i < count; i++) {
            capLeft[i] = left;
            left += capWidths[i] + capGap;
            captionLeft[i] = left;
            left += captionWidths[i] + chipGap;
        }
        return width;
    }

    /// <summary>
    /// The same pairs wrapped onto lines when the row is too wide to be one: each line holds chips
    /// until the next one would take it past <paramref name="maxLine"/>, and a chip always takes a
    /// line of its own if its pair alone is wider. Centred per line; y is left to the caller.
    /// <paramref name="lineOf"/> takes each chip's line's index, and the number of lines comes back.
    /// </summary>
    internal static int PlaceLines(
        float[] capWidths,
        float[] captionWidths,
        int count,
        float capGap,
        float chipGap,
        float maxLine,
        float[] capLeft,
        float[] captionLeft,
        int[] lineOf,
        float[] lineWidths) {
        // Breaking and measuring are one walk, so a line's width is recorded as its chips land.
        int lines = 0;
        float width = 0f;
        for (int i = 0; i < count; i++) {
            float chip = capWidths[i] + capGap + captionWidths[i];
            // Chips of 60, 30 and 50 with a gap of 10 and maxLine 100: 60 + 10 + 30 = 100 stays on
            // the first line, but 50 breaks onto a second. The width > 0 test keeps zero-width
            // chips from opening lines of their own.
            bool newLine = lines == 0 || (width > 0f && width + chipGap + chip > maxLine);
            if (newLine) {
                if (lines > 0) {
                    // The finished line's width is stored before the next one starts. lineWidths
                    // needs room for up to count lines.
                    lineWidths[lines - 1] = width;
                }
                lines++;
                width = chip;
            } else {
                width += chipGap + chip;
            }
            lineOf[i] = lines - 1;
        }
        if (lines > 0) {
            lineWidths[lines - 1] = width;
        }

        int current = -1;
        float left = 0f;
        for (int i = 0; i < count; i++) {
            // lineOf never decreases, so left resets once at the start of each line.
            if (lineOf[i] != current) {
                current = lineOf[i];
                left = -lineWidths[current] / 2f;
            }
            capLeft[i] = left;
            left += capWidths[i] + capGap;
            captionLeft[i] = left;
            left += captionWidths[i] + chipGap;
        }
        return lines;
    }

    /// <summary>
    /// The card's width: wide enough for the watched block with the wider flank on both sides, and
    /// for the keys and the information, plus padding on each side, clamped to
    /// <paramref name="min"/> and <paramref name="max"/>.
    /// </summary>
    internal static float CardWidth(
        float watchedWidth,
        float leftSide,
        float rightSide,
        float sideGap,
        float keysWidth,
        float infoWidth,
        float padding,
        float min,
        float max) {
        float flank = Math.Max(leftSide, rightSide);
        // With watched 100, flanks of 30 and 20 and a gap of 8, the plan is 100 + 2 × (30 + 8) =
        // 176.
        float planned = watchedWidth + (flank > 0f ? 2 * (flank + sideGap) : 0f);
        float full = Math.Max(planned, Math.Max(keysWidth, infoWidth)) + 2 * padding;
        // Where min exceeds max, max wins.
        return Math.Min(max, Math.Max(min, full));
    }
}
