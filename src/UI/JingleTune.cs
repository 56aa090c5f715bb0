using System;

namespace SharePermissions.UI;

// The short ascending tune the loading widget plays when someone joins: a bell melody over four low strokes
// and a row of sleigh strokes, put through a small reverb and rendered as interleaved stereo.
internal static class JingleTune
{
    internal const int SampleRate = 44100;

    internal const int Channels = 2;

    // The whole thing lasts this long.
    internal static double Seconds => TotalBeats * BeatSeconds + TailSeconds;

    /// <summary>
    /// 13.5 beats of 0.2 s plus the 1.3 s tail make 4.0 s, so 176400 frames per channel.
    /// </summary>
    internal static int Frames => (int)(Seconds * SampleRate);

    internal static float[] FromPcm16(byte[] pcm)
    {
        // Reads 16-bit little-endian PCM. An odd trailing byte is dropped, and interleaved input
        // stays interleaved.
        var samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            short value = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
            // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
            samples[i] = value / 32768f;
        }
        return samples;
    }

    /// <summary>
    /// These are playback-speed ratios: G is three semitones up (2^(3/12)), C four down and D two
    /// down.
    /// </summary>
    private static readonly double G = Math.Pow(2.0, 0.25);
    private static readonly double C = Math.Pow(2.0, -1.0 / 3.0);
    private static readonly double D = Math.Pow(2.0, -1.0 / 6.0);

    /// <summary>
    /// Pitch and beat arrays are paired by index and must stay the same length.
    /// </summary>
    private static readonly double[] TunePitch = { E, E, E, E, E, E, E, G, C, D, E };
    private static readonly double[] TuneBeat = { 0, 1, 2, 4, 5, 6, 8, 9, 10, 11.5, 12 };
    private static readonly double[] LowPitch = { C, C, C, C };
    private static readonly double[] LowBeat = { 0, 4, 8, 12 };

    /// <summary>
    /// Delays are in samples; 1557 at 44100 Hz is about 35 ms.
    /// </summary>
    private static readonly int[] CombDelay = { 1557, 1617, 1491, 1422 };
    private static readonly int[] AllpassDelay = { 225, 556 };

    private const double BeatSeconds = 0.2;

    // The last stroke needs this much room to ring out before the stream is cut.
    private const double TailSeconds = 1.3;

    private const float Peak = 0.512f;

    /// <summary>
    /// The last note falls on beat 12, so the stream runs 1.5 beats past it before the tail.
    /// </summary>
    private const double TotalBeats = 13.5;

    private const double E = 1.0;

    private const double RoomFeedback = 0.8;
    private const double RoomDamp = 0.3;

    // How loud the room is mixed in under the dry signal.
    private const double RoomMix = 0.16;

    internal static float[] Samples(float[] bell, float[] sleigh)
    {
        int n = Frames;
        double[] l = new double[n], r = new double[n];

        for (int i = 0; i < TunePitch.Length; i++)
        {
            bool last = i == TunePitch.Length - 1;
            // The final bell note is louder than the rest, 1.0 against 0.82.
            Play(l, r, bell, At(TuneBeat[i]), TunePitch[i], last ? 1.0 : 0.82, 0.42);
        }
        for (int i = 0; i < LowPitch.Length; i++)
        {
            // Half speed drops these strokes an octave below C.
            Play(l, r, bell, At(LowBeat[i]), LowPitch[i] * 0.5, 0.5, 0.62);
        }

        // Sleigh strokes every half beat, alternately strong and weak, each slightly detuned.
        int stroke = 0;
        // Gives 25 strokes from beat 0 to beat 12. The bound sits just past 12 so the last one is
        // kept.
        for (double t = 0.0; t <= 12.01; t += 0.5)
        {
            bool lead = stroke % 2 == 0;
            // (stroke*7)%5 cycles 0,2,4,1,3, so speeds run 0.95, 1.0, 1.05, 0.975, 1.025 and
            // repeat.
            double tune = 1 + (((stroke * 7) % 5) - 2) * 0.025;

            Play(l, r, sleigh, At(t), tune, lead ? 0.34 : 0.15, 0.7);
            stroke++;
        }

        Room(l, r);

        double peak = 0.0;
        for (int i = 0; i < n; i++)
        {
            peak = Math.Max(peak, Math.Max(Math.Abs(l[i]), Math.Abs(r[i])));
        }

        var pcm = new float[n * Channels];
        // Silent output, for example from empty sources, is returned as zeros rather than dividing
        // by a zero peak.
        if (peak <= 0)
        {
            return pcm;
        }

        // Normalise to Peak and fade out over the last stretch so the stream does not stop on a click.
        int gap = SampleRate * 100 / 1000; // 100 ms
        for (int i = 0; i < n; i++)
        {
            // Over the last 4410 frames the fade falls linearly and reaches 0 on the final frame.
            double fade = i >= n - gap ? (double)(n - 1 - i) / gap : 1.0;
            double gain = Peak / peak * fade;
            pcm[i * Channels] = (float)(l[i] * gain);
            pcm[i * Channels + 1] = (float)(r[i] * gain);
        }
        return pcm;
    }

    private static int At(double beat)
    {
        // Beat 12 is 12 * 0.2 * 44100 = 105840.
        return (int)(beat * BeatSeconds * SampleRate);
    }

    // source: the sample to play. at: the frame it starts on. speed: how fast through it. gain: how loud, as a straight multiplier.
    // pan: 0 is left, 1 is right.
    private static void Play(double[] left, double[] right, float[] source, int at, double speed, double gain, double pan)
    {
        // Interpolation reads four neighbours, and a non-positive speed would never advance
        // through the source.
        if (source.Length < 4 || speed <= 0)
        {
            return;
        }

        // Equal power — the sum of the two squares is one everywhere, so a note keeps its loudness as it moves.
        double l = gain * Math.Cos(pan * Math.PI * 0.5);
        double ri = gain * Math.Sin(pan * Math.PI * 0.5);
        int last = source.Length - 1;

        // A note that runs past the end of the buffer is cut off.
        for (int n = 0; at + n < left.Length; n++)
        {
            double pos = n * speed;
            int i = (int)pos;

            // Stopping before the last sample keeps source[i + 1] in range.
            if (i >= last)
            {
                break;
            }

            // Catmull-Rom, because it passes through the samples.
            double frac = pos - i;
            double p0 = source[i > 0 ? i - 1 : 0];
            double p1 = source[i];
            double p2 = source[i + 1];
            double p3 = source[i + 2 <= last ? i + 2 : last];
            double v = p1 + 0.5 * frac * (p2 - p0 + frac * (2 * p0 - 5 * p1 + 4 * p2 - p3 + frac * (3 * (p1 - p2) + p3 - p0)));

            left[at + n] += v * l;
            right[at + n] += v * ri;
        }
    }

    private static void Room(double[] left, double[] right)
    {
        // The right channel's delays are offset so the two sides do not ring identically.
        Reverb(left, 0);
        Reverb(right, 23);
    }

    // Damped combs in parallel, then allpasses in series, mixed in under the dry signal.
    private static void Reverb(double[] channel, int offset)
    {
        int n = channel.Length;
        double[] wet = new double[n];

        foreach (int delay in CombDelay)
        {
            // With the right channel's offset of 23 its combs are 1580, 1640, 1514 and 1445
            // samples long.
            int length = delay + offset;
            double[] buffer = new double[length];
            double damped = 0.0;
            int pos = 0;
            for (int i = 0; i < n; i++)
            {
                double output = buffer[pos];
                // One-pole low-pass in the feedback path: each sample moves 70% of the way toward
                // the comb output, so highs die faster.
                damped += (output - damped) * (1 - RoomDamp);
                // Feedback below 1 keeps every comb decaying.
                buffer[pos] = channel[i] + damped * RoomFeedback;
                wet[i] += output;
                if (++pos == length)
                {
                    pos = 0;
                }
            }
        }

        foreach (int delay in AllpassDelay)
        {
            int length = delay + offset;
            double[] buffer = new double[length];
            int pos = 0;
            for (int i = 0; i < n; i++)
            {
                double delayed = buffer[pos];
                double input = wet[i];
                // Allpass with coefficient 0.5: it smears the echoes in time without changing the
                // overall level.
                buffer[pos] = input + delayed * 0.5;
                wet[i] = delayed - input * 0.5;
                if (++pos == length)
                {
                    pos = 0;
                }
            }
        }

        for (int i = 0; i < n; i++)
        {
            // Dividing by the number of combs keeps their summed output from growing as combs are
            // added.
            channel[i] += wet[i] * (RoomMix / CombDelay.Length);
        }
    }
}
