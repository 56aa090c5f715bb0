/*
 * Holds the value types for head animation: a seeded xorshift32 random source, the mutable state
 * kept per head, the input given each frame, and the pose given back for each part. AnimRandom
 * moves its uint state through three shift-xor steps and scales the top 24 bits to a float in [0,
 * 1). HeadAnimState holds its generator by value, so each copy of the state draws its own
 * sequence.
 */
using System;

namespace SharePermissions.UI
{
    /// <summary>xorshift32 generator; a zero state is replaced by a fixed seed.</summary>
    internal struct AnimRandom
    {
        private uint state;
        private const uint ZeroSeed = 1831565813u; // 0x6D2B79F5

        internal AnimRandom(uint seed)
        {
            // A zero state would stay zero forever, since every shift and xor of 0 gives 0, so a
            // seed of 0 is swapped for the fixed nonzero one.
            state = seed != 0u ? seed : ZeroSeed;
        }

        internal float Next01()
        {
            // default(AnimRandom) skips the constructor and has state 0, so the same guard is
            // repeated here.
            uint s = state != 0u ? state : ZeroSeed;
            s ^= s << 13;
            s ^= s >> 17;
            s ^= s << 5;
            state = s;
            // Shifting right by 8 keeps 24 bits (0 to 16777215), and a float holds each of them
            // exactly; for s = 0xFFFFFFFF the result is 16777215/16777216, about 0.99999994, so 1
            // is never returned.
            return (s >> 8) * (1f / 16777216f);
        }

        internal float Range(float min, float max)
        {
            // With min < max the result lies in [min, max); for example Range(2, 4) with Next01 =
            // 0.25 gives 2.5.
            return min + (max - min) * Next01();
        }
    }

    internal struct HeadAnimState
    {
        internal float Amp, Quiet;
        internal float Phase01;
        internal AnimRandom Rng;
        internal double NextAt, Start;
        internal bool Active, IsAgain, AgainNext;
        internal double SpinFrames;
        internal float OffX, OffY, VelX, VelY;
        internal float PrevLookX, PrevLookY, PrevVX, PrevVY;
        internal bool Primed;

        /// <summary>
        /// Start, flags, offsets, velocities and previous look values all begin at zero or false,
        /// and Primed is false.
        /// </summary>
        internal HeadAnimState(AnimRandom rng, double nextAt, float amp, float quiet,
                               float phase01, double spinFrames)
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
            OffX = OffY = VelX = VelY = 0f;
            PrevLookX = PrevLookY = 0f;
            PrevVX = PrevVY = 0f;
            Primed = false;
        }
    }

    internal struct AnimInput
    {
        internal double Now;
        internal float Dt;
        internal bool Talking, AnyoneTalking, Frozen, Reprime;
        internal float LookX, LookY;

        internal AnimInput(double now, float dt, bool talking, bool anyoneTalking,
                           bool frozen, bool reprime, float lookX, float lookY)
        {
            Now = now;
            Dt = dt;
            Talking = talking;
            AnyoneTalking = anyoneTalking;
            Frozen = frozen;
            Reprime = reprime;
            LookX = lookX;
            LookY = lookY;
        }
    }

    internal struct PartPose
    {
        internal bool Visible;
        internal float Scale, RotDeg, Alpha, OffX, OffY, SquashX;
        internal int Frame;

        /// <summary>
        /// Frame is the fifth argument but is declared after the floats, so check the argument
        /// order at call sites.
        /// </summary>
        internal PartPose(bool visible, float scale, float rotDeg, float alpha,
                          int frame, float offX, float offY, float squashX)
        {
            Visible = visible;
            Scale = scale;
            RotDeg = rotDeg;
            Alpha = alpha;
            Frame = frame;
            OffX = offX;
            OffY = offY;
            SquashX = squashX;
        }
    }
}
