/*
 * Data types for head animations. A HeadAnim is an id plus tracks, and each Track carries curves,
 * sprite specs, pupil limits, spring parameters and frame steps, with its Kind deciding which
 * apply. Timing for random events is stored in EventSpec. Per-head runtime state, including an
 * xorshift32 generator, lives in HeadAnimState, and the per-tick inputs are bundled in AnimInput.
 * Results are written into HeadPose and its PartPose array before being applied to sprites.
 */
using System;
using System.Linq;
using MonoMod.Utils;
using SharePermissions.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

/// <summary>
/// Immutable; the constructor stores each argument as given, with no range checks.
/// </summary>
internal readonly struct EventSpec(float length, float firstMin, float firstMax, float gapMin, float gapMax, float againChance, float againGap)
{
    internal readonly float Length = length;
    internal readonly float FirstMin = firstMin;
    internal readonly float FirstMax = firstMax;
    internal readonly float GapMin = gapMin;
    internal readonly float GapMax = gapMax;
    internal readonly float AgainChance = againChance;
    internal readonly float AgainGap = againGap;
}

/// <summary>
/// One value curve. Which fields apply depends on Shape.
/// </summary>
internal readonly struct Curve(AnimShape shape, float amplitude, float window0, float window1, float split, float[] keys)
{
    internal readonly AnimShape Shape = shape;
    internal readonly float Amplitude = amplitude;
    internal readonly float Window0 = window0;
    internal readonly float Window1 = window1;
    internal readonly float Split = split;
    internal readonly float[] Keys = keys;

    /// <summary>
    /// default has Shape set to AnimShape's zero value, every number 0 and Keys null.
    /// </summary>
    internal static Curve None => default;

    /// <summary>
    /// Each factory fixes the fields its shape does not use: a window of 0 to 1, split 0, and no
    /// key array except for KeyCurve and LineCurve. Amplitude is 1 for everything but Sine and
    /// RaisedCosine.
    /// </summary>
    internal static Curve Sine(float amplitude) => new(AnimShape.Sine, amplitude, 0f, 1f, 0f, null);

    internal static Curve RaisedCosine(float amplitude) => new(AnimShape.RaisedCosine, amplitude, 0f, 1f, 0f, null);

    internal static Curve KeyCurve(params float[] keys) => new(AnimShape.Keys, 1f, 0f, 1f, 0f, keys);

    internal static Curve LineCurve(params float[] keys) => new(AnimShape.Polyline, 1f, 0f, 1f, 0f, keys);

    internal static Curve SinBump(float window0, float window1) => new(AnimShape.SinBump, 1f, window0, window1, 0f, null);

    internal static Curve AttackDecay(float split) => new(AnimShape.AttackDecay, 1f, 0f, 1f, split, null);
}

internal sealed class SpriteSpec
{
    internal Curve Scale;
    internal Curve Alpha;
    internal Curve DriftX;
    internal Curve DriftY;
    internal Curve SquashX;
    internal float TurnDeg;
    internal string Part = "";
}

internal readonly struct FrameStep(float from, float to, int frame)
{
    internal readonly float From = from;
    internal readonly float To = to;
    internal readonly int Frame = frame;
}

internal readonly struct SpringSpec(float hz, float zeta, float gain, float rimPx, float clampPx, float maxStep)
{
    internal readonly float Hz = hz;
    internal readonly float Zeta = zeta;
    internal readonly float Gain = gain;
    internal readonly float RimPx = rimPx;
    internal readonly float ClampPx = clampPx;
    internal readonly float MaxStep = maxStep;
}

/// <summary>
/// One track of a HeadAnim. Which fields apply depends on Kind.
/// </summary>
internal sealed class Track
{
    internal AnimKind Kind;
    internal AnimGate Gate;
    internal float Period;
    internal EventSpec Event;

    internal Curve Rot;
    internal Curve OffsetY;
    internal Curve ScaleX;
    internal Curve ScaleY;
    internal Curve Tint;
    /// <summary>
    /// Sprites starts empty, while Order and Steps start null until assigned.
    /// </summary>
    internal SpriteSpec[] Sprites = [];

    internal float PupilAmplitudePx;
    internal float PupilLimitPx;

    internal SpringSpec Spring;

    internal FrameTarget Target;

    internal int[] Order;
    internal float StepSeconds;
    internal FrameStep[] Steps;
    internal float TurnSeconds;

    internal int FrameCount;
}

/// <summary>
/// An animation - its id, plus the tracks it overlays.
/// </summary>
internal sealed class HeadAnim
{
    internal string Id = "";
    internal Track[] Tracks = [];
}

/// <summary>
/// A 32-bit xorshift generator with shifts 13, 17 and 5. Each call replaces state with the new
/// value.
/// </summary>
internal struct AnimRandom
{
    /// <summary>
    /// xorshift32 cannot leave a zero state, so a zero seed is replaced by
    /// this constant.
    /// </summary>
    private const uint ZeroSeed = 1831565813u;

    private uint state;

    internal AnimRandom(uint seed) => state = seed != 0 ? seed : ZeroSeed;

    internal float Next01()
    {
        // The guard also covers default(AnimRandom), whose state is 0 because no constructor has
        // run.
        uint raw = state != 0 ? state : ZeroSeed;
        raw ^= raw << 13;
        raw ^= raw >> 17;
        raw ^= raw << 5;
        state = raw;
        // Keeps the top 24 bits and divides by 2^24, giving [0,1) in steps of 1/16777216. For
        // example, raw 0xFFFFFFFF gives 16777215/16777216, just under 1.
        return (raw >> 8) / 16777216f;
    }

    /// <summary>
    /// Returns min at 0 and stays just below max. If min exceeds max it still interpolates,
    /// counting down from min.
    /// </summary>
    internal float Range(float min, float max) => min + ((max - min) * Next01());
}

internal struct HeadAnimState
{
    internal float Amp, Quiet, Phase01;
    internal AnimRandom Rng;
    internal double NextAt, Start;
    internal bool Active, IsAgain, AgainNext;
    internal double SpinFrames;
    internal float OffX, OffY, VelX, VelY;
    internal float PrevLookX, PrevLookY, PrevVX, PrevVY;
    internal bool Primed;

    /// <summary>
    /// Zeroes all motion and spring fields and clears every flag. Only the generator, the next
    /// event time, amp, quiet, phase and spin frames come from the caller.
    /// </summary>
    internal HeadAnimState(AnimRandom rng, double nextAt, float amp, float quiet, float phase01, double spinFrames)
    {
        Amp = amp;
        Quiet = quiet;
        Phase01 = phase01;
        Rng = rng;
        NextAt = nextAt;
        Start = 0;
        Active = false;
        IsAgain = false;
        AgainNext = false;
        SpinFrames = spinFrames;
        OffX = 0;
        OffY = 0;
        VelX = 0;
        VelY = 0;
        PrevLookX = 0;
        PrevLookY = 0;
        PrevVX = 0;
        PrevVY = 0;
        Primed = false;
    }
}

/// <summary>Per-tick inputs the animation primitives read.</summary>
internal struct AnimInput(double now, float dt, bool talking, bool anyoneTalking, bool frozen, bool reprime, float lookX, float lookY)
{
    internal double Now = now;
    internal float Dt = dt;
    internal bool Talking = talking;
    /// <summary>True when any head is talking, not just this one.</summary>
    internal bool AnyoneTalking = anyoneTalking;
    internal bool Frozen = frozen;
    internal float LookX = lookX;
    internal float LookY = lookY;
    internal bool Reprime = reprime;
}

/// <summary>
/// One rendered part's pose for a head.
/// </summary>
internal struct PartPose(bool visible, float scale, float rotDeg, float alpha, int frame,
    float offX, float offY, float squashX)
{
    internal bool Visible = visible;
    internal float Scale = scale;
    internal float RotDeg = rotDeg;
    internal float Alpha = alpha;
    internal int Frame = frame;
    internal float OffX = offX;
    internal float OffY = offY;
    internal float SquashX = squashX;
}

/// <summary>
/// Everything one head's tracks report before it is applied to the sprites.
/// </summary>
internal sealed class HeadPose
{
    /// <summary>
    /// Scales and tint default to 1, every other value to 0, and Parts to an empty array.
    /// </summary>
    internal float TopperScaleX = 1f, TopperScaleY = 1f, TopperRotDeg, TopperOffsetY, TopperTint = 1f;
    internal int TopperFrame, EyesFrame, DomeFrame;
    internal float PupilX, PupilY;
    internal PartPose[] Parts = [];
}
