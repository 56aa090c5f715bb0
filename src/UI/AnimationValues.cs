/*
 * Describes animation data as plain values: Curve is an immutable set of parameters whose
 * factories fill in only the fields each AnimShape uses. SpriteSpec and Track gather these curves
 * with spring, frame-step and timing settings.
 */
using System;

namespace SharePermissions.UI
{
    internal readonly struct Curve
    {
        internal readonly AnimShape Shape;
        internal readonly float Amplitude;
        internal readonly float Window0;
        internal readonly float Window1;
        internal readonly float Split;
        internal readonly float[] Keys;

        internal Curve(AnimShape shape, float amplitude, float window0, float window1,
                       float split, float[] keys)
        {
            Shape = shape;
            Amplitude = amplitude;
            Window0 = window0;
            Window1 = window1;
            Split = split;
            Keys = keys;
        }

        /// <summary>
        /// Every field is zero or null here, so Keys is null and Shape is the enum's zero value.
        /// </summary>
        internal static Curve None => default;

        /// <summary>
        /// The amplitude factories fix the window to 0..1, Split to 0 and Keys to null.
        /// </summary>
        internal static Curve Sine(float amplitude) => new Curve(AnimShape.Sine, amplitude, 0f, 1f, 0f, null);
        internal static Curve RaisedCosine(float amplitude) => new Curve(AnimShape.RaisedCosine, amplitude, 0f, 1f, 0f, null);
        /// <summary>
        /// The array is stored by reference, so changing a passed array later also changes this
        /// readonly curve's keys; Amplitude is fixed at 1.
        /// </summary>
        internal static Curve KeyCurve(params float[] keys) => new Curve(AnimShape.Keys, 1f, 0f, 1f, 0f, keys);
        internal static Curve LineCurve(params float[] keys) => new Curve(AnimShape.Polyline, 1f, 0f, 1f, 0f, keys);
        /// <summary>
        /// SinBump stores only its window bounds and AttackDecay only its split, both with
        /// amplitude 1.
        /// </summary>
        internal static Curve SinBump(float window0, float window1) => new Curve(AnimShape.SinBump, 1f, window0, window1, 0f, null);
        internal static Curve AttackDecay(float split) => new Curve(AnimShape.AttackDecay, 1f, 0f, 1f, split, null);
    }

    internal sealed class SpriteSpec
    {
        /// <summary>
        /// Part starts as an empty string rather than null.
        /// </summary>
        internal string Part = "";
        internal Curve Scale, Alpha, DriftX, DriftY, SquashX;
        internal float TurnDeg;
    }

    internal sealed class Track
    {
        internal AnimKind Kind;
        internal AnimGate Gate;
        internal float Period;
        internal EventSpec Event;

        internal Curve Rot, OffsetY;
        internal Curve ScaleX, ScaleY, Tint;
        internal float PupilAmplitudePx, PupilLimitPx;
        /// <summary>
        /// Sprites starts as an empty array, while Order and Steps have no initializer and start
        /// null.
        /// </summary>
        internal SpriteSpec[] Sprites = Array.Empty<SpriteSpec>();

        internal SpringSpec Spring;

        internal FrameTarget Target;
        internal int[] Order;
        internal float StepSeconds;
        internal FrameStep[] Steps;

        internal float TurnSeconds;
        internal int FrameCount;
    }
}
