namespace SharePermissions.UI;

using System;

/// <summary>
/// The snowfall's simulation, free of every Unity type: a few discs drifting down one page and
/// settling into a pile along its bottom, which slumps and melts over time.
/// </summary>
internal sealed class SnowfallCore {
    /// <summary>How many discs may live on a page at once, whatever its size.</summary>
    internal const int MaxFlakes = 48;

    private const int MinFlakes = 10;
    private const float AreaPerFlake = 2600f;
    private const float MinSide = 24f;

    internal const float MinRadius = 0.9f;
    internal const float MaxRadius = 2.2f;
    private const float MinSpeed = 7f;
    private const float MaxSpeed = 19f;
    private const float MinSway = 1.5f;
    private const float MaxSway = 6f;
    private const float MinSwayRate = 0.4f;
    private const float MaxSwayRate = 1.1f;
    internal const float MinAlpha = 0.09f;
    internal const float MaxAlpha = 0.24f;

    /// <summary>
    /// How far a disc falls from the top of the page before it is fully shown.
    /// </summary>
    private const float FadeBand = 12f;

    internal const int PileColumns = 64;

    /// <summary>
    /// The highest the pile may build in any column.
    /// </summary>
    internal const float MaxPile = 11f;

    private const float DepositPerRadius = 3.4f;

    /// <summary>
    /// Melt in proportion to depth, plus a steady floor, so the drift empties out rather than
    /// decaying forever.
    /// </summary>
    private const float MeltRate = 0.03f;
    private const float MeltFloor = 0.012f;

    private const float SlumpRate = 0.5f;
    private const float StartLow = 1.5f;
    private const float StartHigh = 6f;

    /// <summary>
    /// The most one <see cref="Step"/> advances by, however long a frame stalled.
    /// </summary>
    internal const float MaxStep = 0.1f;
    private const float TwoPi = 6.2831855f;

    internal readonly float[] Y = new float[MaxFlakes];
    internal readonly float[] Radius = new float[MaxFlakes];
    internal readonly float[] Pile = new float[PileColumns];

    internal int Count { get; private set; }
    internal float Width { get; private set; }
    internal float Height { get; private set; }

    /// <summary>Flakes for a page this size, or none where there is no snow to have.</summary>
    internal static int CountFor(float width, float height) {
        if (!(width >= MinSide) || !(height >= MinSide)) {
            // NaN sizes reject here too; comparisons against them are all false.
            return 0;
        }
        if (float.IsInfinity(width) || float.IsInfinity(height)) {
            return 0;
        }
        // A 400 × 300 page wants 46.15, so it gets 46 flakes. A 200 × 100 page wants 7.7, so it is
        // raised to 10.
        float wanted = width * height / AreaPerFlake;
        if (wanted < MinFlakes) {
            return MinFlakes;
        }
        if (wanted > MaxFlakes) {
            return MaxFlakes;
        }
        return (int)wanted;
    }

    private readonly float[] baseX = new float[MaxFlakes];
    private readonly float[] speed = new float[MaxFlakes];
    private readonly float[] sway = new float[MaxFlakes];
    private readonly float[] swayRate = new float[MaxFlakes];
    private readonly float[] phase = new float[MaxFlakes];
    private readonly float[] alpha = new float[MaxFlakes];

    // xorshift32, seeded, so a page's snowfall does not depend on Unity's RNG
    private uint state = 1;

    /// <summary>Lays a fresh snowfall out, scattered down through the page rather than rained in over it.</summary>
    internal void Reset(uint seed, float width, float height) {
        // xorshift from a state of zero stays zero forever, so a zero seed is replaced.
        state = seed == 0 ? 0x9E3779B9u : seed;
        Count = CountFor(width, height);
        // A zero width keeps PileAt at 0 and DrawX from scattering discs when there are none.
        Width = Count > 0 ? width : 0f;
        Height = Count > 0 ? height : 0f;
        for (int i = 0; i < Count; i++) {
            // One draw decides size, opacity and most of the speed, so bigger discs are also
            // brighter and faster.
            float size = Next01();
            Radius[i] = Lerp(MinRadius, MaxRadius, size);
            alpha[i] = Lerp(MinAlpha, MaxAlpha, size);
            speed[i] = Lerp(MinSpeed, MaxSpeed, size * 0.7f + Next01() * 0.3f);
            sway[i] = Lerp(MinSway, MaxSway, Next01());
            swayRate[i] = Lerp(MinSwayRate, MaxSwayRate, Next01());
            phase[i] = Next01() * TwoPi;
            baseX[i] = Next01() * Width;
            // Anywhere in the page, so the first moments are already mid-fall rather than a blank
            // sheet that fills in from the top.
            Y[i] = Lerp(Radius[i] + MaxPile, Height - Radius[i], Next01());
        }
        // A pile starts as if it had been snowing a while.
        for (int c = 0; c < PileColumns; c++) {
            Pile[c] = Count > 0 ? Lerp(StartLow, StartHigh, Next01()) : 0f;
        }
        // A few passes to even out the starting pile.
        for (int i = 0; i < 6; i++) {
            Slump(0.25f);
        }
    }

    /// <summary>The pile's height under page-space x, the two columns it lies between read along.</summary>
    internal float PileAt(float x) {
        if (!(Width > 0f)) {
            return 0f;
        }
        // Each column's value sits at its centre, (c + 0.5) / 64 of the width. With Width 640, x =
        // 25 gives a fraction of 2.0, which reads Pile[2].
        float fraction = x / Width * PileColumns - 0.5f;
        if (!(fraction > 0f)) {
            return Pile[0];
        }
        if (fraction >= PileColumns - 1f) {
            return Pile[PileColumns - 1];
        }
        int left = (int)fraction;
        float t = fraction - left;
        return Pile[left] + (Pile[left + 1] - Pile[left]) * t;
    }

    /// <summary>
    /// One diffusion sweep, each column drawn towards the mean of its two neighbours.
    /// </summary>
    private void Slump(float share) {
        // previous holds the column's value from before this sweep, because Pile[c - 1] has
        // already been overwritten.
        float previous = Pile[0];
        for (int c = 0; c < PileColumns; c++) {
            float here = Pile[c];
            // The end columns stand in for their missing neighbour, so nothing drains out at the
            // sides.
            float left = c > 0 ? previous : here;
            float right = c < PileColumns - 1 ? Pile[c + 1] : here;
            previous = here;
            Pile[c] = here + (left + right - 2f * here) * share;
        }
    }

    /// <summary>A landed disc adds a bump to the pile, spread across five columns.</summary>
    private void Deposit(float x, float amount) {
        // The weights sum to 1.0. Only the parts that fall past either end are lost. A radius of
        // 2.2 deposits 7.48 in total, 2.69 of it in the centre column.
        int column = (int)(x / Width * PileColumns);
        Add(column - 2, amount * 0.10f);
        Add(column - 1, amount * 0.22f);
        Add(column, amount * 0.36f);
        Add(column + 1, amount * 0.22f);
        Add(column + 2, amount * 0.10f);
    }

    private void Add(int column, float depth) {
        if (column < 0 || column >= PileColumns) {
            return;
        }
        float next = Pile[column] + depth;
        Pile[column] = next > MaxPile ? MaxPile : next;
    }

    /// <summary>One beat, however long the frame that ran it took, never past <see cref="MaxStep"/>.</summary>
    internal void Step(float seconds) {
        if (!(seconds > 0f)) {
            return;
        }
        if (seconds > MaxStep) {
            seconds = MaxStep;
        }
        for (int i = 0; i < Count; i++) {
            float nextY = Y[i] - speed[i] * seconds;
            float nextPhase = phase[i] + swayRate[i] * seconds;
            // One step adds at most 1.1 × 0.1 to the phase, so a single subtraction keeps it
            // within [0, 2π).
            if (nextPhase >= TwoPi) {
                nextPhase -= TwoPi;
            }
            phase[i] = nextPhase;
            // The landing test uses the pile height under the disc's drawn x, including its sway.
            if (nextY < Radius[i] + PileAt(DrawX(i))) {
                // Landed on the pile: it grows there, and the disc starts again from the top.
                Deposit(DrawX(i), Radius[i] * DepositPerRadius);
                // Restarting at the top, the disc has a DrawAlpha of 0 there, so it fades back in
                // rather than popping up.
                nextY = Height - Radius[i];
                baseX[i] = Next01() * Width;
            }
            Y[i] = nextY;
        }
        if (Count == 0) {
            return;
        }
        // Let the drift even out, then melt it a little.
        Slump(0.5f * seconds);
        for (int c = 0; c < PileColumns; c++) {
            float value = Pile[c];
            // A column 10 deep loses (0.3 + 0.012) × 0.1 = 0.0312 in a full 0.1 s step.
            value -= (value * MeltRate + MeltFloor) * seconds;
            Pile[c] = value > 0f ? value : 0f;
        }
    }

    /// <summary>Linear interpolation from a to b.</summary>
    private static float Lerp(float a, float b, float t) {
        return a + (b - a) * t;
    }

    /// <summary>A disc's x this frame: where it is drifting, and how far the sway has it right now.</summary>
    internal float DrawX(int i) {
        float x = baseX[i] + MathF.Sin(phase[i]) * sway[i];
        float margin = Radius[i];
        float max = Width - Radius[i];
        if (x < margin) {
            return margin;
        }
        if (x > max) {
            return max;
        }
        return x;
    }

    /// <summary>
    /// A disc's opacity: 0 at the top of the page, easing in over the first <see cref="FadeBand"/>
    /// of its fall.
    /// </summary>
    internal float DrawAlpha(int i) {
        float fall = Height - Radius[i] - Y[i];
        float t = fall / FadeBand;
        if (!(t > 0f)) {
            return 0f;
        }
        t = t > 1f ? 1f : t;
        return alpha[i] * t;
    }

    /// <summary>A uniform draw in [0, 1).</summary>
    private float Next01() {
        uint x = state;
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        state = x;
        // The top 24 bits over 2^24 give a value that can reach 1 - 2^-24 but never 1.
        return (x >> 8) * (1f / 16777216f);
    }
}
