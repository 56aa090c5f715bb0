/*
 * Holds a static table that maps head ids to motion tracks, checks that table against the head art
 * geometry, and works out each head's pose every frame. Table is filled once, during type
 * initialisation, by helpers that build curves and event schedules; Validate walks every row
 * against HeadArtAnim.Heads and joins every problem into one string. At runtime Start creates one
 * HeadAnimState per head, holding its phase, its private random generator and its first event
 * deadline. Evaluate then takes that state by ref each frame with a HeadPose it overwrites: it
 * eases amplitude and stillness, advances the head's single event schedule and writes each track's
 * effect. The envelope functions sample the same curves to find the highest point a topper can
 * reach, which Validate uses for tall toppers and EnvelopeTopUnits exposes.
 */
namespace SharePermissions.UI;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SharePermissions.Players;

/// The per-head motion table, its validation against the head art geometry, and the evaluator that turns a running head into a pose.
internal static class HeadAnimCore
{
    /// The id → motion lookup, built once.
    internal static readonly IReadOnlyDictionary<string, HeadAnim> Table = BuildTable();

    /// <summary>
    /// Runs once, from Table's static initialiser. Rows are keyed with an ordinal comparer, so ids
    /// must match character for character, case included. Dictionary.Add throws on a repeated id,
    /// which would surface as a failed type initialisation rather than a silent overwrite. Every
    /// track below must also satisfy Validate: event Steps end exactly at the event Length, an
    /// Order's step count times StepSeconds equals its Period, and FrameCount is the art's frame
    /// files plus one.
    /// </summary>
    private static Dictionary<string, HeadAnim> BuildTable()
    {
        Dictionary<string, HeadAnim> table = new Dictionary<string, HeadAnim>(StringComparer.Ordinal);
        // Each HeadAnim is stamped with the same id it is keyed under, which ValidateRow compares.
        // The params array becomes Tracks in the order given, and that order matters: HeadGate
        // reads the first track's gate, and EventTrackIndex picks the first event-timed track.
        void Add(string id, params Track[] tracks) => table.Add(id, new HeadAnim { Id = id, Tracks = tracks });

        // Two tracks. The first is a 5 s loop that rocks the topper by a sine of ±2 degrees and
        // dips it by a raised cosine running from 0 to -2.227 units; the second is the shared
        // twinkle event. The offset is negative because ValidateRow rejects any OffsetY whose
        // sampled maximum is above 0, and here MaxOver finds exactly 0.
        Add("halo",
            new Track { Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk, Period = 5f, Rot = Curve.Sine(2f), OffsetY = Curve.RaisedCosine(-2.227f) },
            Twinkle());
        // A row built from Twinkle() gets its own Track instance and carries only a sprite event:
        // no loop, transform or flipbook.
        Add("captain", Twinkle());
        // A looped flipbook of four frames at 0.125 s each. The Order therefore lasts 4 × 0.125 =
        // 0.5 s, which CheckOrder requires to equal Period. Each index must be below FrameCount 4,
        // and neighbours must differ, including the wrap from 3 back to 0.
        Add("propeller", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Period = 0.5f, StepSeconds = 0.125f, Order = new[] { 0, 1, 2, 3 }, FrameCount = 4
        });
        // As BlinkEvent's use shows, EventSpec arguments run Length, FirstMin, FirstMax, GapMin,
        // GapMax, AgainChance, AgainGap. Here the event lasts 0.34 s, first fires 1 to 6 s after
        // Start, recurs 5 to 10 s after each end and never repeats. The Steps are in seconds and
        // tile 0 to 0.34 exactly, so StepFrameAt shows frames 1, 2, 1 and falls back to frame 0
        // when the event ends.
        Add("mohawk", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.34f, 1f, 6f, 5f, 10f, 0f, 0f),
            Steps = new[] { new FrameStep(0f, 0.05f, 1), new FrameStep(0.05f, 0.26f, 2), new FrameStep(0.26f, 0.34f, 1) },
            FrameCount = 3
        });
        // A plain loop: a ±4 degree sine rock every 2.6 s, scaled by the amplitude and offset by
        // the head's phase.
        Add("antenna", new Track { Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk, Period = 2.6f, Rot = Curve.Sine(4f) });
        // AgainChance 0.25 with AgainGap 0.6 means a one-in-four draw, after each event ends, for
        // a second event 0.6 s later. Evaluate never chains a third, because a repeat cannot
        // itself repeat. FrameCount 2 allows frames 0 and 1, so the middle step returns to the
        // shipped frame 0.
        Add("cat", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.24f, 1f, 6f, 5f, 10f, 0.25f, 0.6f),
            Steps = new[] { new FrameStep(0f, 0.07f, 1), new FrameStep(0.07f, 0.14f, 0), new FrameStep(0.14f, 0.24f, 1) },
            FrameCount = 2
        });
        // Two flipbooks, on the dome texture and on the eyes texture. They claim different slots,
        // so ValidateRow accepts them. Both carry equal BlinkEvent schedules because SameEvent
        // compares schedules field by field. At runtime only the first event track's schedule
        // runs, and both tracks read the same firing state and elapsed time, so they change frames
        // in step.
        Add("cyclops",
            new Track
            {
                Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Dome,
                Event = BlinkEvent(0.2f, 3f, 7f, 0.2f),
                Steps = new[] { new FrameStep(0f, 0.05f, 1), new FrameStep(0.05f, 0.15f, 2), new FrameStep(0.15f, 0.2f, 1) },
                FrameCount = 3
            },
            new Track
            {
                Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
                Event = BlinkEvent(0.2f, 3f, 7f, 0.2f),
                Steps = new[] { new FrameStep(0f, 0.05f, 0), new FrameStep(0.05f, 0.15f, 1), new FrameStep(0.15f, 0.2f, 0) },
                FrameCount = 2
            });
        // The pupils sway ±44 px on a 4 s loop, inside the 70 px limit Evaluate clamps to. This
        // kind ignores the amplitude and is stilled by Quiet instead. Its LobbyQuiet gate makes
        // AmpTarget depend only on Frozen, since only OwnTalk reads Talking.
        Add("visor", new Track { Kind = AnimKind.PupilOffset, Gate = AnimGate.LobbyQuiet, Period = 4f, PupilAmplitudePx = 44f, PupilLimitPx = 70f });
        // A slow blink: frame 2 holds for 0.26 of the 0.5 s event, between short steps on frame 1.
        Add("sleepy", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Dome,
            Event = new EventSpec(0.5f, 1f, 6f, 5f, 10f, 0f, 0f),
            Steps = new[] { new FrameStep(0f, 0.12f, 1), new FrameStep(0.12f, 0.38f, 2), new FrameStep(0.38f, 0.5f, 1) },
            FrameCount = 3
        });
        // Seven steps go 1, 2, 1, back to frame 0 from 0.14 to 0.2 s, then 1, 2, 1 again: two
        // pulses inside one 0.34 s event.
        Add("angry", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Dome,
            Event = new EventSpec(0.34f, 1f, 6f, 5f, 10f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.04f, 1), new FrameStep(0.04f, 0.1f, 2), new FrameStep(0.1f, 0.14f, 1), new FrameStep(0.14f, 0.2f, 0),
                new FrameStep(0.2f, 0.24f, 1), new FrameStep(0.24f, 0.3f, 2), new FrameStep(0.3f, 0.34f, 1)
            },
            FrameCount = 3
        });
        // Gaps of only 4 to 8 s, and a 0.3 chance of a repeat 0.12 s after the 0.16 s event ends.
        Add("boxy", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Dome,
            Event = new EventSpec(0.16f, 1f, 5f, 4f, 8f, 0.3f, 0.12f),
            Steps = new[] { new FrameStep(0f, 0.04f, 1), new FrameStep(0.04f, 0.12f, 2), new FrameStep(0.12f, 0.16f, 1) },
            FrameCount = 3
        });
        // Six confetti sprites share one 1.6 s sprite event. Confetti takes the sideways distance,
        // the rise and the fall in art pixels, then the total turn in degrees. For the red piece,
        // -120 px becomes 23.4 units to the left, and the piece ends 250 px (48.8 units) below
        // where it started.
        Add("partyhat", new Track
        {
            Kind = AnimKind.SpriteEvent, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(1.6f, 1f, 6f, 8f, 14f, 0f, 0f),
            Sprites = new[]
            {
                Confetti("confetti_red", -120f, 8f, 250f, 540f),
                Confetti("confetti_yellow", 115f, 7f, 240f, -600f),
                Confetti("confetti_blue", -65f, 5f, 290f, 0f),
                Confetti("confetti_green", 62f, 6f, 280f, 480f),
                Confetti("confetti_pink", -185f, 4f, 215f, -420f),
                Confetti("confetti_cyan", 180f, 5f, 225f, 500f)
            }
        });
        // The sprite track and the transform track share BonkEvent, a 0.9 s event, so the nut's
        // flight and the topper's reaction run on one clock. At p 0.31, just after the nut lands
        // at BonkLand 0.28, the transform keys dip the topper 1.6 units and squash it to 1.05 wide
        // by 0.92 tall, settling by 0.5. The second sprite pops a twinkle over p 0.26 to 0.46,
        // turning toward -45 degrees as it does.
        Add("hardhat",
            new Track
            {
                Kind = AnimKind.SpriteEvent, Gate = AnimGate.OwnTalk,
                Event = BonkEvent,
                Sprites = new[]
                {
                    new SpriteSpec
                    {
                        // The nut fades in by p 0.04, stays opaque until 0.5 and is gone at 0.62,
                        // which matches BonkGone. Its path comes from BonkX and BonkY sampled into
                        // 51-point polylines. The y path is negated because BonkY is written with
                        // downward-positive y.
                        Part = "nut",
                        TurnDeg = 400f,
                        Scale = Curve.None,
                        Alpha = Curve.LineCurve(new[] { 0f, 0f, 0.04f, 1f, 0.5f, 1f, 0.62f, 0f, 1f, 0f }),
                        DriftX = Flight(50, BonkX, false),
                        DriftY = Flight(50, BonkY, true),
                        SquashX = Curve.None
                    },
                    new SpriteSpec { Part = "twinkle", Scale = Curve.SinBump(0.26f, 0.46f), Alpha = Curve.None, TurnDeg = -45f, DriftX = Curve.None, DriftY = Curve.None, SquashX = Curve.None }
                }
            },
            new Track
            {
                Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
                Event = BonkEvent,
                OffsetY = Curve.KeyCurve(new[] { 0f, 0f, 0.27f, 0f, 0.31f, -1.6f, 0.4f, -0.3f, 0.5f, 0f, 1f, 0f }),
                ScaleX = Curve.KeyCurve(new[] { 0f, 1f, 0.27f, 1f, 0.31f, 1.05f, 0.4f, 0.99f, 0.5f, 1f, 1f, 1f }),
                ScaleY = Curve.KeyCurve(new[] { 0f, 1f, 0.27f, 1f, 0.31f, 0.92f, 0.4f, 1.02f, 0.5f, 1f, 1f, 1f })
            });
        // Keys ease the topper to -8 degrees and 1 unit down by a quarter of the 1.1 s event, hold
        // there until 0.7 and ease back. Both channels are scaled by the amplitude in Evaluate.
        Add("cowboy", new Track
        {
            Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(1.1f, 2f, 8f, 7f, 12f, 0f, 0f),
            Rot = Curve.KeyCurve(new[] { 0f, 0f, 0.25f, -8f, 0.7f, -8f, 1f, 0f }),
            OffsetY = Curve.KeyCurve(new[] { 0f, 0f, 0.25f, -1f, 0.7f, -1f, 1f, 0f })
        });
        Add("viking", Twinkle());
        // A ±2.5 degree sine rock on a 3.4 s loop.
        Add("witch", new Track { Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk, Period = 3.4f, Rot = Curve.Sine(2.5f) });
        Add("sprout", new Track { Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk, Period = 3f, Rot = Curve.Sine(7f) });
        // The first event comes 2 to 7 s in, later than most rows, and frame 2 holds for most of
        // the 0.46 s event.
        Add("bunny", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.46f, 2f, 7f, 6f, 11f, 0f, 0f),
            Steps = new[] { new FrameStep(0f, 0.05f, 1), new FrameStep(0.05f, 0.4f, 2), new FrameStep(0.4f, 0.46f, 1) },
            FrameCount = 3
        });
        Add("shades", Twinkle());
        Add("glasses", Twinkle());
        // A damped wiggle: keyed rotation of +7, -6, +4 and -2 degrees settling to 0 over a 0.5 s
        // event, with a 0.2 chance of a repeat 0.3 s after it ends.
        Add("mustache", new Track
        {
            Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.5f, 1f, 6f, 6f, 10f, 0.2f, 0.3f),
            Rot = Curve.KeyCurve(new[] { 0f, 0f, 0.15f, 7f, 0.35f, -6f, 0.55f, 4f, 0.75f, -2f, 1f, 0f })
        });
        // Two pulses of eye frames 1, 2, 1, separated by frame 0 from 0.16 to 0.24 s.
        Add("hearts", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
            Event = new EventSpec(0.42f, 1f, 5f, 4f, 8f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.04f, 1), new FrameStep(0.04f, 0.12f, 2), new FrameStep(0.12f, 0.16f, 1), new FrameStep(0.16f, 0.24f, 0),
                new FrameStep(0.24f, 0.28f, 1), new FrameStep(0.28f, 0.36f, 2), new FrameStep(0.36f, 0.42f, 1)
            },
            FrameCount = 3
        });
        // Steps climb through frames 1, 2 and 3, and the end of the event hands back frame 0.
        // FrameCount 4 means the art must list three generated eye frames.
        Add("stars", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
            Event = new EventSpec(0.26f, 1f, 5f, 4f, 8f, 0f, 0f),
            Steps = new[] { new FrameStep(0f, 0.08f, 1), new FrameStep(0.08f, 0.18f, 2), new FrameStep(0.18f, 0.26f, 3) },
            FrameCount = 4
        });
        // Cycles eye frames 1, 2, 3, 0 and then 1, 2, 3 within a 0.35 s event.
        Add("xeyes", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
            Event = new EventSpec(0.35f, 1f, 6f, 5f, 9f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.05f, 1), new FrameStep(0.05f, 0.1f, 2), new FrameStep(0.1f, 0.15f, 3), new FrameStep(0.15f, 0.2f, 0),
                new FrameStep(0.2f, 0.25f, 1), new FrameStep(0.25f, 0.3f, 2), new FrameStep(0.3f, 0.35f, 3)
            },
            FrameCount = 4
        });
        // Six steps, ending on frame 0 from 0.31 s, so the beanie is back at its shipped frame
        // before the event even closes.
        Add("beanie", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.36f, 1f, 6f, 5f, 10f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.06f, 1), new FrameStep(0.06f, 0.16f, 2), new FrameStep(0.16f, 0.21f, 1),
                new FrameStep(0.21f, 0.26f, 0), new FrameStep(0.26f, 0.31f, 2), new FrameStep(0.31f, 0.36f, 0)
            },
            FrameCount = 3
        });
        Add("gradcap", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.44f, 1f, 6f, 5f, 10f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.1f, 1), new FrameStep(0.1f, 0.18f, 0), new FrameStep(0.18f, 0.28f, 2),
                new FrameStep(0.28f, 0.36f, 0), new FrameStep(0.36f, 0.44f, 1)
            },
            FrameCount = 3
        });
        Add("ushanka", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.46f, 1f, 6f, 6f, 11f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.06f, 1), new FrameStep(0.06f, 0.14f, 2), new FrameStep(0.14f, 0.2f, 1), new FrameStep(0.2f, 0.26f, 0),
                new FrameStep(0.26f, 0.32f, 1), new FrameStep(0.32f, 0.4f, 2), new FrameStep(0.4f, 0.46f, 1)
            },
            FrameCount = 3
        });
        Add("astronaut", Twinkle());
        // ScaleY falls to 0.86 while ScaleX rises to 1.08 at p 0.2, then each overshoots the other
        // way before settling. ValidateRow rejects this only if the mushroom's topper counts as
        // tall, because ScaleX grows past 1.
        Add("mushroom", new Track
        {
            Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.5f, 1f, 6f, 6f, 11f, 0f, 0f),
            ScaleX = Curve.KeyCurve(new[] { 0f, 1f, 0.2f, 1.08f, 0.45f, 0.95f, 0.7f, 1.02f, 1f, 1f }),
            ScaleY = Curve.KeyCurve(new[] { 0f, 1f, 0.2f, 0.86f, 0.45f, 1.07f, 0.7f, 0.98f, 1f, 1f })
        });
        Add("unicorn", Twinkle());
        Add("bear", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.4f, 1f, 6f, 5f, 10f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.07f, 1), new FrameStep(0.07f, 0.11f, 0), new FrameStep(0.11f, 0.18f, 1), new FrameStep(0.18f, 0.22f, 0),
                new FrameStep(0.22f, 0.29f, 2), new FrameStep(0.29f, 0.33f, 0), new FrameStep(0.33f, 0.4f, 2)
            },
            FrameCount = 3
        });
        // A single butterfly sprite. Its drift and squash curves are precomputed by Butterfly()
        // when the table is built, so Evaluate only reads polylines.
        Add("flowercrown", new Track
        {
            Kind = AnimKind.SpriteEvent, Gate = AnimGate.OwnTalk,
            Event = ButterflyEvent,
            Sprites = new[] { Butterfly() }
        });
        // Four frames of 0.14 s each give 0.56 s, matching Period.
        Add("raincloud", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Period = 0.56f, StepSeconds = 0.14f, Order = new[] { 0, 1, 2, 3 }, FrameCount = 4
        });
        Add("sharkfin", new Track { Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk, Period = 3.2f, Rot = Curve.Sine(3f) });
        // An overlay flipbook names its overlay part as its one Sprites entry. FrameCount 3 means
        // the art lists two frames of "fluster", stepped 1, 2, 1; frame 0 leaves the overlay
        // hidden.
        Add("blush", new Track
        {
            Kind = AnimKind.OverlayFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.5f, 1f, 6f, 5f, 10f, 0f, 0f),
            Sprites = new[] { new SpriteSpec { Part = "fluster", Scale = Curve.None, Alpha = Curve.None, TurnDeg = 0f } },
            Steps = new[] { new FrameStep(0f, 0.06f, 1), new FrameStep(0.06f, 0.44f, 2), new FrameStep(0.44f, 0.5f, 1) },
            FrameCount = 3
        });
        // A squash to 0.78 tall and 1.14 wide at p 0.35 of a 0.25 s event. The first event comes 1
        // to 4 s in, gaps are 6 to 9 s, and a quarter of events repeat 0.12 s later.
        Add("clown", new Track
        {
            Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.25f, 1f, 4f, 6f, 9f, 0.25f, 0.12f),
            ScaleX = Curve.KeyCurve(new[] { 0f, 1f, 0.35f, 1.14f, 0.75f, 0.97f, 1f, 1f }),
            ScaleY = Curve.KeyCurve(new[] { 0f, 1f, 0.35f, 0.78f, 0.75f, 1.04f, 1f, 1f })
        });
        Add("bandit", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.3f, 1f, 6f, 5f, 10f, 0.3f, 0.2f),
            Steps = new[]
            {
                new FrameStep(0f, 0.06f, 1), new FrameStep(0.06f, 0.12f, 2), new FrameStep(0.12f, 0.18f, 1),
                new FrameStep(0.18f, 0.24f, 2), new FrameStep(0.24f, 0.3f, 1)
            },
            FrameCount = 3
        });
        // BlinkEvent with againChance 0 yields AgainGap 0. The dome and eyes tracks pass identical
        // arguments, so SameEvent sees one schedule.
        Add("wink",
            new Track
            {
                Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Dome,
                Event = BlinkEvent(0.2f, 4f, 8f, 0f),
                Steps = new[] { new FrameStep(0f, 0.05f, 1), new FrameStep(0.05f, 0.16f, 2), new FrameStep(0.16f, 0.2f, 1) },
                FrameCount = 3
            },
            new Track
            {
                Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
                Event = BlinkEvent(0.2f, 4f, 8f, 0f),
                Steps = new[] { new FrameStep(0f, 0.05f, 0), new FrameStep(0.05f, 0.16f, 1), new FrameStep(0.16f, 0.2f, 0) },
                FrameCount = 2
            });
        // With no Order and no Steps, only TurnSeconds, this is a spin flipbook. AdvanceSpin moves
        // 12 frames per 1.3 s at full amplitude, about 9.23 frames a second, so each frame at 60
        // frames a second adds about 0.154. It is not event-timed, and SpinFrameCount finds it for
        // Start's phase offset.
        Add("spiral", new Track { Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes, TurnSeconds = 1.3f, FrameCount = 12 });
        Add("dollar", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
            Event = new EventSpec(0.28f, 1f, 6f, 5f, 9f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.04f, 1), new FrameStep(0.04f, 0.08f, 2), new FrameStep(0.08f, 0.12f, 1), new FrameStep(0.12f, 0.16f, 0),
                new FrameStep(0.16f, 0.2f, 1), new FrameStep(0.2f, 0.24f, 2), new FrameStep(0.24f, 0.28f, 1)
            },
            FrameCount = 3
        });
        // Dome and eyes step through frames 1, 2, 3 together under equal BlinkEvent schedules;
        // FrameCount 4 on both.
        Add("triclops",
            new Track
            {
                Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Dome,
                Event = BlinkEvent(0.24f, 4f, 8f, 0f),
                Steps = new[] { new FrameStep(0f, 0.08f, 1), new FrameStep(0.08f, 0.16f, 2), new FrameStep(0.16f, 0.24f, 3) },
                FrameCount = 4
            },
            new Track
            {
                Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
                Event = BlinkEvent(0.24f, 4f, 8f, 0f),
                Steps = new[] { new FrameStep(0f, 0.08f, 1), new FrameStep(0.08f, 0.16f, 2), new FrameStep(0.16f, 0.24f, 3) },
                FrameCount = 4
            });
        // The reactive pupil row. Gate None makes AmpTarget ignore talking, so only freezing
        // zeroes the amplitude. Period 0 is what ValidateRow demands of a spring. StepSpring reads
        // this SpringSpec's Hz, Zeta, Gain, RimPx, ClampPx and MaxStep on every frame.
        Add("googly", new Track { Kind = AnimKind.PupilSpring, Gate = AnimGate.None, Spring = new SpringSpec(2f, 0.3f, 0.6f, 69f, 30f, 0.008333334f) });
        // Frame 3 appears only once, from 0.2 to 0.3 s, so FrameCount must be 4.
        Add("pumpkin", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.5f, 1f, 6f, 4f, 9f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.06f, 1), new FrameStep(0.06f, 0.16f, 2), new FrameStep(0.16f, 0.2f, 1),
                new FrameStep(0.2f, 0.3f, 3), new FrameStep(0.3f, 0.4f, 2), new FrameStep(0.4f, 0.5f, 1)
            },
            FrameCount = 4
        });
        // Frames 1 to 4 follow each other with no return, and frame 0 comes back only when the
        // 0.46 s event ends. FrameCount 5 means four generated frames.
        Add("tears", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.46f, 1f, 6f, 5f, 9f, 0f, 0f),
            Steps = new[] { new FrameStep(0f, 0.12f, 1), new FrameStep(0.12f, 0.2f, 2), new FrameStep(0.2f, 0.32f, 3), new FrameStep(0.32f, 0.46f, 4) },
            FrameCount = 5
        });
        // ScaleX and ScaleY share their keys, so the topper pulses uniformly to 1.14, 0.98, 1.1
        // and back to 1 by p 0.7.
        Add("bandage", new Track
        {
            Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.7f, 1f, 6f, 5f, 10f, 0f, 0f),
            ScaleX = Curve.KeyCurve(new[] { 0f, 1f, 0.18f, 1.14f, 0.36f, 0.98f, 0.52f, 1.1f, 0.7f, 1f, 1f, 1f }),
            ScaleY = Curve.KeyCurve(new[] { 0f, 1f, 0.18f, 1.14f, 0.36f, 0.98f, 0.52f, 1.1f, 0.7f, 1f, 1f, 1f })
        });
        // A decaying rock of +4, -3.2, +2.1, -1.2 and +0.5 degrees over a 0.9 s event.
        Add("jester", new Track
        {
            Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.9f, 1f, 6f, 6f, 11f, 0f, 0f),
            Rot = Curve.KeyCurve(new[] { 0f, 0f, 0.12f, 4f, 0.3f, -3.2f, 0.48f, 2.1f, 0.66f, -1.2f, 0.84f, 0.5f, 1f, 0f })
        });
        // The rotation alternates ±5 degrees every 0.15 of a 1.4 s event. OffsetY bobs 0.6 units
        // down at each extreme and returns to 0 between them, so the hat hops in time with its
        // rocking. Every OffsetY value is 0 or below, as ValidateRow requires.
        Add("sombrero", new Track
        {
            Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(1.4f, 1f, 6f, 7f, 12f, 0f, 0f),
            Rot = Curve.KeyCurve(new[] { 0f, 0f, 0.1f, 5f, 0.25f, -5f, 0.4f, 5f, 0.55f, -5f, 0.7f, 3f, 0.85f, -1.5f, 1f, 0f }),
            OffsetY = Curve.KeyCurve(new[]
            {
                0f, 0f, 0.1f, -0.6f, 0.175f, 0f, 0.25f, -0.6f, 0.325f, 0f, 0.4f, -0.6f, 0.475f, 0f,
                0.55f, -0.6f, 0.625f, 0f, 0.7f, -0.4f, 0.775f, 0f, 1f, 0f
            })
        });
        Add("wizard", Twinkle());
        Add("knight", Twinkle());
        Add("pharaoh", Twinkle());
        // A decaying rock starting at -6 degrees over a 0.8 s event.
        Add("cone", new Track
        {
            Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.8f, 1f, 6f, 6f, 11f, 0f, 0f),
            Rot = Curve.KeyCurve(new[] { 0f, 0f, 0.15f, -6f, 0.35f, 4f, 0.55f, -2.5f, 0.75f, 1.2f, 1f, 0f })
        });
        // Two tracks share SnowEvent, a 2.6 s event, so the falling flake and the topper's shake
        // are timed against each other.
        Add("earmuffs",
            new Track
            {
                Kind = AnimKind.SpriteEvent, Gate = AnimGate.OwnTalk,
                Event = SnowEvent,
                Sprites = new[]
                {
                    new SpriteSpec
                    {
                        // Units(96) is 18.75 units, so the flake starts that far above its anchor
                        // and falls linearly onto it by p 0.55. On the way it weaves sideways on
                        // smooth keys between about 1.95 and 7.4 units. It fades in by 0.06 and,
                        // after 0.8, shrinks to 0.55 and fades out. The transform track shakes the
                        // topper ±1.5 degrees between 0.62 and 0.8, after the flake has landed.
                        Part = "snowflake",
                        TurnDeg = 40f,
                        Scale = Curve.LineCurve(new[] { 0f, 1f, 0.8f, 1f, 1f, 0.55f }),
                        Alpha = Curve.LineCurve(new[] { 0f, 0f, 0.06f, 1f, 0.82f, 1f, 1f, 0f }),
                        DriftX = Curve.KeyCurve(new[] { 0f, Units(38d), 0.12f, Units(14d), 0.24f, Units(34d), 0.36f, Units(10d), 0.46f, Units(24d), 0.55f, 0f, 1f, 0f }),
                        DriftY = Curve.LineCurve(new[] { 0f, Units(96d), 0.55f, 0f, 1f, 0f }),
                        SquashX = Curve.None
                    }
                }
            },
            new Track
            {
                Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
                Event = SnowEvent,
                Rot = Curve.LineCurve(new[]
                {
                    0f, 0f, 0.62f, 0f, 0.635f, 1.5f, 0.65f, -1.5f, 0.665f, 1.5f, 0.68f, -1.5f, 0.695f, 1.4f, 0.71f, -1.3f,
                    0.725f, 1.1f, 0.74f, -0.9f, 0.755f, 0.7f, 0.77f, -0.5f, 0.785f, 0.3f, 0.8f, 0f, 1f, 0f
                })
            });
        // BlinkEvent(0.22, 4, 8, 0.25): first blink 1 to 5 s in, then every 4 to 8 s, and a
        // quarter of blinks repeat 0.25 s after they end.
        Add("panda", new Track
        {
            Kind = AnimKind.OverlayFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = BlinkEvent(0.22f, 4f, 8f, 0.25f),
            Sprites = new[] { new SpriteSpec { Part = "lids", Scale = Curve.None, Alpha = Curve.None, TurnDeg = 0f } },
            Steps = new[] { new FrameStep(0f, 0.05f, 1), new FrameStep(0.05f, 0.17f, 2), new FrameStep(0.17f, 0.22f, 1) },
            FrameCount = 3
        });
        // The "lids" overlay holds frame 2 for most of a 0.38 s event.
        Add("owl", new Track
        {
            Kind = AnimKind.OverlayFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.38f, 1f, 6f, 5f, 10f, 0f, 0f),
            Sprites = new[] { new SpriteSpec { Part = "lids", Scale = Curve.None, Alpha = Curve.None, TurnDeg = 0f } },
            Steps = new[] { new FrameStep(0f, 0.06f, 1), new FrameStep(0.06f, 0.3f, 2), new FrameStep(0.3f, 0.38f, 1) },
            FrameCount = 3
        });
        // A 0.6 chance of a second snort 0.12 s after the first.
        Add("pig", new Track
        {
            Kind = AnimKind.OverlayFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.2f, 1f, 6f, 4f, 9f, 0.6f, 0.12f),
            Sprites = new[] { new SpriteSpec { Part = "snort", Scale = Curve.None, Alpha = Curve.None, TurnDeg = 0f } },
            Steps = new[] { new FrameStep(0f, 0.05f, 1), new FrameStep(0.05f, 0.14f, 2), new FrameStep(0.14f, 0.2f, 1) },
            FrameCount = 3
        });
        Add("alien", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Dome,
            Event = new EventSpec(0.24f, 1f, 6f, 4f, 9f, 0f, 0f),
            Steps = new[] { new FrameStep(0f, 0.06f, 1), new FrameStep(0.06f, 0.18f, 2), new FrameStep(0.18f, 0.24f, 1) },
            FrameCount = 3
        });
        // A slow 0.45 s blink, spaced 5 to 9 s apart. The dome and the eyes switch together
        // because both share one schedule.
        Add("zombie",
            new Track
            {
                Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Dome,
                Event = BlinkEvent(0.45f, 5f, 9f, 0f),
                Steps = new[] { new FrameStep(0f, 0.1f, 1), new FrameStep(0.1f, 0.3f, 2), new FrameStep(0.3f, 0.45f, 1) },
                FrameCount = 3
            },
            new Track
            {
                Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
                Event = BlinkEvent(0.45f, 5f, 9f, 0f),
                Steps = new[] { new FrameStep(0f, 0.1f, 0), new FrameStep(0.1f, 0.3f, 1), new FrameStep(0.3f, 0.45f, 0) },
                FrameCount = 2
            });
        // A single twinkle sprite; no other track.
        Add("vampire", new Track
        {
            Kind = AnimKind.SpriteEvent, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.35f, 1f, 5f, 5f, 9f, 0f, 0f),
            Sprites = new[]
            {
                new SpriteSpec
                {
                    // Keys scale from 0 up to 0.55 at mid-event and back to 0. Near both ends the
                    // scale is below SpriteMinScale 0.02, so Evaluate skips the sprite there.
                    Part = "twinkle",
                    Scale = Curve.KeyCurve(new[] { 0f, 0f, 0.5f, 0.55f, 1f, 0f }),
                    Alpha = Curve.None,
                    TurnDeg = -45f,
                    DriftX = Curve.None,
                    DriftY = Curve.None,
                    SquashX = Curve.None
                }
            }
        });
        // Four lightning sprites. Zap gives each two flashes, and the left and right pairs are
        // staggered so the flashes alternate.
        Add("monster", new Track
        {
            Kind = AnimKind.SpriteEvent, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.6f, 1f, 6f, 5f, 10f, 0f, 0f),
            Sprites = new[]
            {
                Zap("zap_l1", 0.01f, 0.15f, 0.5f, 0.62f),
                Zap("zap_l2", 0.18f, 0.32f, 0.7f, 0.8f),
                Zap("zap_r1", 0.08f, 0.22f, 0.58f, 0.7f),
                Zap("zap_r2", 0.28f, 0.42f, 0.82f, 0.92f)
            }
        });
        Add("sparkle", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
            Event = new EventSpec(0.26f, 1f, 5f, 4f, 8f, 0.3f, 0.2f),
            Steps = new[] { new FrameStep(0f, 0.06f, 1), new FrameStep(0.06f, 0.2f, 2), new FrameStep(0.2f, 0.26f, 1) },
            FrameCount = 3
        });
        Add("target", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
            Event = new EventSpec(0.4f, 1f, 6f, 5f, 10f, 0f, 0f),
            Steps = new[] { new FrameStep(0f, 0.06f, 1), new FrameStep(0.06f, 0.34f, 2), new FrameStep(0.34f, 0.4f, 1) },
            FrameCount = 3
        });
        // Frame 3 is held in the middle, from 0.08 to 0.16 s, with frames 1 and 2 on either side.
        Add("pixel", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
            Event = new EventSpec(0.24f, 1f, 5f, 4f, 8f, 0.3f, 0.18f),
            Steps = new[]
            {
                new FrameStep(0f, 0.04f, 1), new FrameStep(0.04f, 0.08f, 2), new FrameStep(0.08f, 0.16f, 3),
                new FrameStep(0.16f, 0.2f, 2), new FrameStep(0.2f, 0.24f, 1)
            },
            FrameCount = 4
        });
        // Rotates to 6 degrees by p 0.2, holds until 0.75, then returns.
        Add("unibrow", new Track
        {
            Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.9f, 1f, 6f, 6f, 11f, 0f, 0f),
            Rot = Curve.KeyCurve(new[] { 0f, 0f, 0.2f, 6f, 0.75f, 6f, 1f, 0f })
        });
        Add("goggles", Twinkle());
        // Opens on frame 2, not 1, and ends the event on frame 0.
        Add("threed", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.3f, 1f, 6f, 5f, 10f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.04f, 2), new FrameStep(0.04f, 0.12f, 1), new FrameStep(0.12f, 0.16f, 2),
                new FrameStep(0.16f, 0.22f, 0), new FrameStep(0.22f, 0.26f, 2), new FrameStep(0.26f, 0.3f, 0)
            },
            FrameCount = 3
        });
        // Tint runs only during an event. Evaluate draws 1 - (1 - v)·amp, so at full amplitude the
        // tint is the curve value, dipping to 0.45 at p 0.25. At amplitude 0.5 that dip draws as
        // 0.725.
        Add("idea", new Track
        {
            Kind = AnimKind.Tint, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.35f, 1f, 5f, 5f, 8f, 0f, 0f),
            Tint = Curve.KeyCurve(new[] { 0f, 1f, 0.25f, 0.45f, 0.5f, 1f, 0.75f, 0.6f, 1f, 1f })
        });
        // A ±6 degree sine rock on a 2.4 s loop.
        Add("question", new Track { Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk, Period = 2.4f, Rot = Curve.Sine(6f) });
        Add("alert", new Track
        {
            Kind = AnimKind.Tint, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.55f, 1f, 5f, 4f, 8f, 0f, 0f),
            Tint = Curve.KeyCurve(new[] { 0f, 1f, 0.22f, 0.35f, 0.48f, 1f, 0.72f, 0.35f, 1f, 1f })
        });
        // A loop whose Keys curve LoopValue reads as an event curve at the fraction through the
        // 1.2 s period. It holds +5 degrees, eases to -5 between 0.26 and 0.5, holds, then eases
        // back. The first and last values are equal, so the loop wraps without a jump.
        Add("music", new Track
        {
            Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk,
            Period = 1.2f,
            Rot = Curve.KeyCurve(new[] { 0f, 5f, 0.26f, 5f, 0.5f, -5f, 0.76f, -5f, 1f, 5f })
        });
        // Twenty-five steps of 0.16 s give 4.0 s, equal to Period as CheckOrder requires. No two
        // adjacent steps share a frame, including the wrap from the last (1) to the first (0).
        Add("flames", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Period = 4f, StepSeconds = 0.16f,
            Order = new[] { 0, 3, 1, 2, 1, 0, 2, 0, 1, 3, 1, 3, 0, 3, 2, 1, 3, 0, 2, 3, 0, 3, 2, 3, 1 },
            FrameCount = 4
        });
        // Frames 1 to 4 in pairs, so FrameCount 5.
        Add("arrow", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.32f, 1f, 6f, 5f, 10f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.05f, 1), new FrameStep(0.05f, 0.1f, 2), new FrameStep(0.1f, 0.14f, 1), new FrameStep(0.14f, 0.18f, 2),
                new FrameStep(0.18f, 0.22f, 3), new FrameStep(0.22f, 0.26f, 4), new FrameStep(0.26f, 0.29f, 3), new FrameStep(0.29f, 0.32f, 4)
            },
            FrameCount = 5
        });
        Add("nest", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.37f, 1f, 6f, 5f, 10f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.05f, 1), new FrameStep(0.05f, 0.12f, 2), new FrameStep(0.12f, 0.16f, 1), new FrameStep(0.16f, 0.22f, 0),
                new FrameStep(0.22f, 0.26f, 1), new FrameStep(0.26f, 0.33f, 2), new FrameStep(0.33f, 0.37f, 1)
            },
            FrameCount = 3
        });
        Add("dizzy", new Track { Kind = AnimKind.Transform, Gate = AnimGate.OwnTalk, Period = 3f, Rot = Curve.Sine(4f) });
        // The glint's alpha is an AttackDecay split at 0.2: eased up to 1 over the first fifth of
        // the 0.4 s event and eased back to 0 over the rest. The twinkle grows and shrinks as a
        // half sine between p 0.15 and 0.9, turning toward 45 degrees as it does.
        Add("gentleman", new Track
        {
            Kind = AnimKind.SpriteEvent, Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.4f, 1f, 6f, 6f, 10f, 0f, 0f),
            Sprites = new[]
            {
                new SpriteSpec { Part = "glint", Scale = Curve.None, Alpha = Curve.AttackDecay(0.2f), TurnDeg = 0f },
                new SpriteSpec { Part = "twinkle", Scale = Curve.SinBump(0.15f, 0.9f), Alpha = Curve.None, TurnDeg = 45f }
            }
        });
        // Frame 3 appears only in the last step, from 0.42 s, after a return to frame 0.
        Add("imp", new Track
        {
            Kind = AnimKind.FrameFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Eyes,
            Event = new EventSpec(0.5f, 1f, 5f, 5f, 8f, 0f, 0f),
            Steps = new[]
            {
                new FrameStep(0f, 0.04f, 1), new FrameStep(0.04f, 0.32f, 2), new FrameStep(0.32f, 0.38f, 1),
                new FrameStep(0.38f, 0.42f, 0), new FrameStep(0.42f, 0.5f, 3)
            },
            FrameCount = 4
        });
        // FirstMin 0.5 and FirstMax 3, so the first blink can come sooner than on most rows.
        Add("capybara", new Track
        {
            Kind = AnimKind.OverlayFlipbook, Gate = AnimGate.OwnTalk, Target = FrameTarget.Topper,
            Event = new EventSpec(0.26f, 0.5f, 3f, 4f, 8f, 0.3f, 0.12f),
            Sprites = new[] { new SpriteSpec { Part = "lids", Scale = Curve.None, Alpha = Curve.None, TurnDeg = 0f } },
            Steps = new[] { new FrameStep(0f, 0.04f, 1), new FrameStep(0.04f, 0.18f, 2), new FrameStep(0.18f, 0.26f, 1) },
            FrameCount = 3
        });
        return table;
    }

    // ---- Table helpers -----------------------------------------------------------------------

    /// A blink schedule: first event 1 to 5 s in, a repeat 0.25 s later when it may blink again.
    private static EventSpec BlinkEvent(float length, float gapMin, float gapMax, float againChance)
    {
        // AgainGap is 0.25 s only when a repeat can happen, and 0 otherwise, so ValidateEvent's
        // non-negative gap check holds either way. The first event always comes 1 to 5 s after
        // Start.
        return new EventSpec(length, 1f, 5f, gapMin, gapMax, againChance, againChance > 0f ? 0.25f : 0f);
    }

    /// The shared twinkle: a star sprite that grows and shrinks once per event.
    private static Track Twinkle()
    {
        // A new Track is built on every call, so no two rows share an instance. SinBump(0, 1) is
        // sin(πp): scale 0 at both ends and 1 at p 0.5, where the star has turned half of its -45
        // degrees.
        return new Track
        {
            Kind = AnimKind.SpriteEvent,
            Gate = AnimGate.OwnTalk,
            Event = new EventSpec(0.35f, 1f, 5f, 5f, 9f, 0f, 0f),
            Sprites = new[] { new SpriteSpec { Part = "twinkle", Scale = Curve.SinBump(0f, 1f), Alpha = Curve.None, TurnDeg = -45f } }
        };
    }

    /// Art pixels to head units.
    private static float Units(double px)
    {
        // 128 art pixels make 25 head units, a factor of 0.1953125: 96 px gives 18.75 units and
        // -120 px gives -23.4375. The product is computed in double and then narrowed.
        return (float)(px * 25d / 128d);
    }

    /// A path sampled into a polyline of head units, negated for a downward axis.
    private static Curve Flight(int samples, Func<double, double> path, bool down)
    {
        // Two floats per point, (p, value), for samples + 1 points, so the polyline reaches p 1
        // exactly. Twelve samples give 26 floats at p 0, 1/12, …, 1, which meets CheckCurve's rule
        // that the first key is 0 and the last is 1.
        float[] keys = new float[2 * (samples + 1)];
        for (int i = 0; i <= samples; i++)
        {
            double p = (double)i / samples;
            keys[2 * i] = (float)p;
            // Paths are written in art pixels with y growing downward. Negating moves them into
            // the y-up head space the envelope uses, so a path value of -20 px, which is up,
            // becomes +3.9 units.
            keys[2 * i + 1] = down ? -Units(path(p)) : Units(path(p));
        }
        return Curve.LineCurve(keys);
    }

    /// A thrown arc over t in [0, 1]: rises by `rise`, then lands `fall` below its start.
    private static double Throw(double t, double rise, double fall)
    {
        // The arc is f(t) = -up·t + down·t². It is 0 at t 0 and down - up = fall at t 1. Its
        // lowest value, -up²/(4·down), must equal -rise. Substituting down = fall + up and solving
        // up² - 4·rise·up - 4·rise·fall = 0 gives this root. For rise 8 and fall 250, up is 106.86
        // and down 356.86, so the piece peaks 8 px up at t ≈ 0.15 and ends 250 px down.
        double up = 2d * rise + 2d * Math.Sqrt(rise * rise + rise * fall);
        double down = fall + up;
        return -up * t + down * t * t;
    }

    /// A Catmull-Rom path through (p, x, y) waypoints, clamped at both ends.
    private static void Along(float[] w, double p, out double x, out double y)
    {
        // Waypoints are flat triples (p, x, y), so n is the waypoint count, and the p values must
        // rise. Before the first waypoint, or after the last, the path holds that end point.
        int n = w.Length / 3;
        if (p <= w[0])
        {
            x = w[1];
            y = w[2];
            return;
        }
        if (p >= w[3 * (n - 1)])
        {
            x = w[3 * (n - 1) + 1];
            y = w[3 * (n - 1) + 2];
            return;
        }
        int i = 0;
        // Finds the segment i whose end p is at or past p, never going beyond the last segment, n
        // - 2. The early returns have already made p lie strictly inside the waypoints' span.
        while (i + 2 < n && p > w[3 * (i + 1)])
        {
            i++;
        }
        // u is the position within segment i, 0 at its start and 1 at its end; ButterflyIn at p
        // 0.1 falls in the 0.07 to 0.14 segment with u ≈ 0.43. The outer neighbours used for the
        // tangents are clamped to the first and last waypoints. w[3i+4] and w[3i+5] are the x and
        // y of waypoint i + 1.
        double u = (p - w[3 * i]) / (w[3 * (i + 1)] - w[3 * i]);
        int before = Math.Max(i - 1, 0);
        int after = Math.Min(i + 2, n - 1);
        x = CatmullRom(w[3 * before + 1], w[3 * i + 1], w[3 * i + 4], w[3 * after + 1], u);
        y = CatmullRom(w[3 * before + 2], w[3 * i + 2], w[3 * i + 5], w[3 * after + 2], u);
    }

    private static double CatmullRom(double p0, double p1, double p2, double p3, double u)
    {
        // The uniform Catmull-Rom cubic in polynomial form. At u 0 it gives p1 and at u 1 it gives
        // p2, so consecutive segments meet exactly. The tangents come from the neighbours: (p2 -
        // p0)/2 at the start and (p3 - p1)/2 at the end.
        return 0.5 * (2d * p1 + (p2 - p0) * u + (2d * p0 - 5d * p1 + 4d * p2 - p3) * u * u + (3d * (p1 - p2) + p3 - p0) * u * u * u);
    }

    /// A wing beat: `beats` cosine cycles between p0 and p1, dipping to `shut`.
    private static double Beat(double p, double p0, double p1, int beats, double shut)
    {
        // The raised cosine is 1 at p0 and at every whole beat, and reaches 0 halfway between, so
        // the result stays within [shut, 1]. With 2 beats over 0.3 to 0.62, the squash is 1 at
        // 0.3, 0.46 and 0.62 and 0.2 at 0.38 and 0.54. A shut within [0, 1] keeps the result
        // inside the range SquashInRange checks.
        return shut + (1d - shut) * (0.5 + 0.5 * Math.Cos(2d * Math.PI * beats * (p - p0) / (p1 - p0)));
    }

    /// One confetti piece: pops in, flies out sideways on a thrown arc, spins and fades.
    private static SpriteSpec Confetti(string part, float outPx, float risePx, float fallPx, float turnDeg)
    {
        // The sideways drift eases out as outPx·(1 - (1 - t)²): three quarters of the distance by
        // t 0.5, arriving with zero speed. The vertical drift is the Throw arc. The piece scales
        // in over the first 5% of the event, stays opaque until 0.7 and fades to 0 at the end.
        return new SpriteSpec
        {
            Part = part,
            TurnDeg = turnDeg,
            Scale = Curve.LineCurve(new[] { 0f, 0f, 0.05f, 1f, 1f, 1f }),
            Alpha = Curve.LineCurve(new[] { 0f, 1f, 0.7f, 1f, 1f, 0f }),
            DriftX = Flight(12, t => outPx * (1d - (1d - t) * (1d - t)), false),
            DriftY = Flight(12, t => Throw(t, risePx, fallPx), true),
            SquashX = Curve.None
        };
    }

    /// The hard hat's bonk: the nut lands at BonkLand and is thrown off by BonkGone.
    private const double BonkLand = 0.28;

    /// <summary>
    /// From BonkLand to BonkGone the nut is thrown off. After BonkGone its position holds, because
    /// BonkX and BonkY clamp their progress at 1, and its alpha is 0 from then on.
    /// </summary>
    private const double BonkGone = 0.62;

    /// <summary>
    /// A property that builds a new EventSpec on each read. The two hardhat tracks receive equal
    /// values, which SameEvent accepts as one schedule.
    /// </summary>
    private static EventSpec BonkEvent => new EventSpec(0.9f, 1f, 6f, 8f, 14f, 0f, 0f);

    /// <summary>
    /// Before landing, the nut slides in linearly from 70 px right to 0. After landing it moves 55
    /// px left over the throw, then holds. p 0.14 gives 35 px, p 0.45 gives -27.5 px, and any p
    /// past 0.62 gives -55 px.
    /// </summary>
    private static double BonkX(double p)
    {
        if (p < BonkLand)
        {
            return 70d * (1d - p / BonkLand);
        }
        return -55d * Math.Min(1d, (p - BonkLand) / (BonkGone - BonkLand));
    }

    /// <summary>
    /// Before landing, q runs from 0 to 1, and y = -20·(1 - q²) starts 20 px up (negative is up in
    /// art pixels) and speeds up on its way down to 0; at p 0.14, q is 0.5 and y is -15. After
    /// landing the nut is thrown with an 18 px rise, lands 6 px below and holds once progress
    /// passes BonkGone.
    /// </summary>
    private static double BonkY(double p)
    {
        if (p < BonkLand)
        {
            double q = p / BonkLand;
            return -20d * (1d - q * q);
        }
        return Throw(Math.Min(1d, (p - BonkLand) / (BonkGone - BonkLand)), 18d, 6d);
    }

    /// The flower crown's butterfly: flies in, rests between ButterflyLands and ButterflyLeaves, flies off.
    private const double ButterflyLands = 0.3;

    /// <summary>
    /// The end of the rest window. ButterflyOut must start at this same p, or the departure path
    /// would begin somewhere other than the anchor.
    /// </summary>
    private const double ButterflyLeaves = 0.62;

    /// <summary>
    /// The height, in art pixels, of the vertical bob added to the flight path. It is faded out
    /// near landing and leaving, so the rest position stays exactly 0.
    /// </summary>
    private const double ButterflyBobPx = 3d;

    /// <summary>
    /// The event lasts 3.6 s, first comes 2 to 8 s in, then every 10 to 16 s. It is a property, so
    /// each read makes a new EventSpec.
    /// </summary>
    private static EventSpec ButterflyEvent => new EventSpec(3.6f, 2f, 8f, 10f, 16f, 0f, 0f);

    /// <summary>
    /// Arrival waypoints (p, x, y) in art pixels with y downward: from 150 px left and 150 px
    /// below, to the anchor at p 0.3, the value of ButterflyLands. The flight therefore meets the
    /// rest position without a jump.
    /// </summary>
    private static float[] ButterflyIn => new[]
    {
        0f, -150f, 150f, 0.07f, -140f, 105f, 0.14f, -100f, 78f, 0.2f, -70f, 42f, 0.25f, -36f, 16f, 0.3f, 0f, 0f
    };

    /// <summary>
    /// Departure waypoints: from the anchor at p 0.62, which is ButterflyLeaves, to 290 px right
    /// and 44 px below at p 1. Being a property, each read returns a fresh array.
    /// </summary>
    private static float[] ButterflyOut => new[]
    {
        0.62f, 0f, 0f, 0.68f, 30f, 18f, 0.75f, 80f, 34f, 0.82f, 140f, 30f, 0.9f, 210f, 50f, 1f, 290f, 44f
    };

    /// The butterfly's position (art pixels) and wing squash at progress p.
    private static void ButterflyAt(double p, out double x, out double y, out double squash)
    {
        // During the rest window the butterfly sits on its anchor and only flaps, twice, down to
        // 0.2 width. Both ends of the window are inclusive, so p exactly 0.3 or 0.62 counts as
        // resting.
        if (p >= ButterflyLands && p <= ButterflyLeaves)
        {
            x = y = 0d;
            squash = Beat(p, ButterflyLands, ButterflyLeaves, 2, 0.2);
            return;
        }
        // Outside the rest window, p picks one flight: arriving for p below ButterflyLands,
        // leaving for p above ButterflyLeaves. from and to bound that flight for the beat and the
        // bob, with 8 beats on the way in and 10 on the way out.
        bool arriving = p <= ButterflyLands;
        double from = arriving ? 0d : ButterflyLeaves;
        double to = arriving ? ButterflyLands : 1d;
        int beats = arriving ? 8 : 10;
        Along(arriving ? ButterflyIn : ButterflyOut, p, out x, out y);
        squash = Beat(p, from, to, beats, 0.25);
        // fade is 0 at the moment of landing or leaving and reaches 1 once p is 0.04 away from it,
        // so the bob vanishes where the path joins the rest position; arriving at p 0.29 gives
        // fade 0.25. The bob uses the same frequency as the wing beat.
        double fade = Math.Min(1d, (arriving ? to - p : p - from) / 0.04);
        y += ButterflyBobPx * fade * Math.Sin(2d * Math.PI * beats * (p - from) / (to - from));
    }

    private static SpriteSpec Butterfly()
    {
        // 101 samples at p 0, 0.01, …, 1 give 202 floats per curve. The three curves share their p
        // keys, which the chained assignment writes once per sample.
        float[] driftX = new float[202];
        float[] driftY = new float[202];
        float[] squashX = new float[202];
        for (int i = 0; i <= 100; i++)
        {
            double p = i / 100d;
            ButterflyAt(p, out double x, out double y, out double squash);
            driftX[2 * i] = driftY[2 * i] = squashX[2 * i] = (float)p;
            driftX[2 * i + 1] = Units(x);
            // x converts to units as it stands. y is negated because the waypoints use
            // downward-positive art y.
            driftY[2 * i + 1] = -Units(y);
            squashX[2 * i + 1] = (float)squash;
        }
        return new SpriteSpec
        {
            Part = "butterfly",
            TurnDeg = 0f,
            Scale = Curve.LineCurve(new[] { 0f, 0f, 0.02f, 0.45f, 0.22f, 1f, 0.7f, 1f, 0.9f, 0.55f, 1f, 0f }),
            Alpha = Curve.LineCurve(new[] { 0f, 0f, 0.03f, 1f, 0.92f, 1f, 1f, 0f }),
            DriftX = Curve.LineCurve(driftX),
            DriftY = Curve.LineCurve(driftY),
            SquashX = Curve.LineCurve(squashX)
        };
    }

    private static EventSpec SnowEvent => new EventSpec(2.6f, 1f, 6f, 9f, 15f, 0f, 0f);

    /// A lightning sprite that flashes on twice: on0..off0 and on1..off1.
    private static SpriteSpec Zap(string part, float on0, float off0, float on1, float off1)
    {
        // Each flash ramps over 0.01 of the event at both edges, so the keys run 0, on0, on0 +
        // 0.01, off0 - 0.01, off0, on1, …, off1, 1. CheckCurve needs those p values to rise
        // strictly, so on0 must be above 0, each flash must last longer than 0.02, on1 must come
        // after off0, and off1 must be below 1. zap_l1, on from 0.01 to 0.15, yields keys 0, 0.01,
        // 0.02, 0.14, 0.15.
        return new SpriteSpec
        {
            Part = part,
            TurnDeg = 0f,
            Scale = Curve.None,
            Alpha = Curve.LineCurve(new[]
            {
                0f, 0f, on0, 0f, on0 + 0.01f, 1f, off0 - 0.01f, 1f, off0, 0f,
                on1, 0f, on1 + 0.01f, 1f, off1 - 0.01f, 1f, off1, 0f, 1f, 0f
            }),
            DriftX = Curve.None,
            DriftY = Curve.None,
            SquashX = Curve.None
        };
    }

    /// One ease rate for everything that rises and settles (amplitude, talk-off stillness): exp decay with a 0.1 s time constant.
    internal const float EaseRate = 10f;

    /// Talk-off stillness comes back this much slower than it settles (about 0.67 s against EaseRate's 0.1 s).
    internal const float QuietRiseRate = 1.5f;

    /// Easing closes its last unit within this much, so rises and releases end exactly at 0 or 1.
    internal const float AmpSnap = 0.001f;

    /// De-sync mapping: golden-ratio fractional part of the actor number, so phases spread evenly for any player count.
    internal static float Phase01(int actor)
    {
        // Multiplying by the golden-ratio fraction and keeping the fractional part spreads
        // consecutive actors apart: actor 1 gives 0.618, 2 gives 0.236, 3 gives 0.854 and 4 gives
        // 0.472. Math.Floor keeps the result in [0, 1) for negative actors as well.
        double v = actor * 0.6180339887;
        float f = (float)(v - Math.Floor(v));
        // A double fraction just below 1 can round up to 1.0f when narrowed. Mapping that case to
        // 0 keeps the phase below 1; on a loop, 1 and 0 name the same position.
        return f >= 1f ? 0f : f;
    }

    /// The seed of a head's private generator: FNV-1a over the id, mixed with the actor and finalised.
    internal static uint EventSeed(int actor, string id)
    {
        // FNV-1a: start from the offset basis, then for each UTF-16 char xor it in and multiply by
        // the FNV prime, wrapping in uint. A null id leaves h at the basis.
        uint h = 2166136261u;
        if (id != null)
        {
            foreach (char ch in id)
            {
                h ^= ch;
                h *= 16777619u;
            }
        }
        // The actor is folded in through a wrapping multiply, so neighbouring actors differ in
        // many bits. The shift-xor-multiply rounds that follow spread every input bit across the
        // result. The seed depends only on (actor, id), so a given head always starts its
        // generator from the same point.
        h ^= unchecked((uint)(actor * -1640531527));
        h ^= h >> 16;
        h *= 2246822507u;
        h ^= h >> 13;
        h *= 3266489909u;
        h ^= h >> 16;
        return h;
    }

    // ---- Events ------------------------------------------------------------------------------

    /// Event amplitude at or above which an event may fire and a counter may advance.
    internal const float EventMinAmp = 0.5f;

    /// A sprite smaller than this is not drawn.
    internal const float SpriteMinScale = 0.02f;

    /// A sprite fainter than this is not drawn.
    internal const float SpriteMinAlpha = 0.004f;

    /// The most spring sub-steps one frame takes; a longer frame takes longer sub-steps.
    private const int MaxSpringSubsteps = 64;

    /// Whether every track of a row writes the topper alone.
    internal static bool WritesOnlyTopper(HeadAnim anim)
    {
        // True for a row with no tracks. A stepped or spinning flipbook on the eyes or dome, or
        // either pupil kind, makes it false.
        foreach (Track t in anim.Tracks)
        {
            if (!TargetsTopper(t))
            {
                return false;
            }
        }
        return true;
    }

    /// Whether a track's writes live on the given avatar slot: the topper slots own what writes the topper, the face owns the pupils and the eye and dome frames, and the topper's writes too when it carries the topper.
    internal static bool TrackOwnedBy(Track t, AvatarSlot slot, bool faceCarriesTopper)
    {
        // Each track is owned by the four topper-carrying slots or by the face, and also by the
        // face when faceCarriesTopper is set and the track writes the topper. The cyclops dome
        // flipbook belongs only to Face. A halo transform belongs to Hat, Nose, Moustache and
        // Upper, and to Face only with faceCarriesTopper. Any other slot owns nothing.
        bool topper = TargetsTopper(t);
        bool face = t.Kind switch
        {
            AnimKind.PupilOffset or AnimKind.PupilSpring => true,
            AnimKind.FrameFlipbook => t.Target is FrameTarget.Eyes or FrameTarget.Dome,
            _ => false
        };
        return slot switch
        {
            AvatarSlot.Hat or AvatarSlot.Nose or AvatarSlot.Moustache or AvatarSlot.Upper => topper,
            AvatarSlot.Face => face || (topper && faceCarriesTopper),
            _ => false
        };
    }

    /// Whether a track is event-timed: Period 0 on a kind that an event drives; a frame flipbook only when it has Steps.
    private static bool IsEvent(Track t)
    {
        // A positive Period marks a loop, which is never event-timed. Among zero-Period tracks the
        // pupil kinds are excluded, and a frame flipbook counts only when it has Steps, since one
        // with only TurnSeconds spins on its own clock. EventTrackIndex uses this to choose the
        // schedule Evaluate runs.
        return t.Period <= 0f && t.Kind switch
        {
            AnimKind.Transform or AnimKind.Tint or AnimKind.SpriteEvent or AnimKind.OverlayFlipbook => true,
            AnimKind.FrameFlipbook => t.Steps != null,
            _ => false
        };
    }

    /// Whether a track writes the topper.
    private static bool TargetsTopper(Track t)
    {
        // Transform, Tint, SpriteEvent and OverlayFlipbook always count as topper writers; a frame
        // flipbook counts only when it targets the topper; pupil kinds never do.
        return t.Kind switch
        {
            AnimKind.Transform or AnimKind.Tint or AnimKind.SpriteEvent or AnimKind.OverlayFlipbook => true,
            AnimKind.FrameFlipbook => t.Target == FrameTarget.Topper,
            _ => false
        };
    }

    /// Every problem the table has against the geometry: a row with no head to draw, a head no row covers, a track writing a slot another track writes, mixed gates or event schedules, frame counts that disagree with the art, unknown parts, malformed curves, and a tall topper that rises. Null when the table and the geometry agree.
    internal static string Validate() => Validate(Table, HeadArtAnim.Heads);

    /// Validate against explicit tables, so a test can hand a stripped or wrong set and watch it fail.
    internal static string Validate(IReadOnlyDictionary<string, HeadAnim> table, IReadOnlyDictionary<string, HeadArtAnim.Head> geometry)
    {
        // Problems build up in table order and are joined with "; ", so a single call reports
        // every mismatch.
        List<string> problems = new List<string>();
        try
        {
            if (table == null || geometry == null)
            {
                return "Validate: no table or no geometry";
            }
            foreach (KeyValuePair<string, HeadAnim> row in table)
            {
                ValidateRow(row.Key, row.Value, geometry, problems);
            }
            // The reverse check: a geometry head the table has no row for is reported, even though
            // no row mentions it.
            foreach (string id in geometry.Keys)
            {
                if (!table.ContainsKey(id))
                {
                    problems.Add(id + ": HeadArtAnim lists it, and the motion table has no row");
                }
            }
        }
        catch (Exception e)
        {
            // A throw is reported as one more problem.
            problems.Add("Validate threw " + e.GetType().Name + ": " + e.Message);
        }
        // null means no problem was found, so callers test the result against null.
        return problems.Count == 0 ? null : string.Join("; ", problems);
    }

    /// One row checked against its geometry.
    private static void ValidateRow(string id, HeadAnim anim, IReadOnlyDictionary<string, HeadArtAnim.Head> geometry, List<string> problems)
    {
        // Fail prefixes every message with the row id, so messages from different rows stay apart
        // in the joined string.
        void Fail(string what) => problems.Add(id + ": " + what);
        if (anim == null)
        {
            Fail("the row is null");
            return;
        }
        // A wrong Id is reported, and checking goes on, since the key is still usable.
        if (anim.Id != id)
        {
            Fail("the row's Id is \"" + anim.Id + "\"");
        }
        // The id must pass HeadStylesCore.IsRenderable. This check comes before the geometry
        // lookup, so both failures can be reported for one row.
        if (!HeadStylesCore.IsRenderable(id))
        {
            Fail("not a selectable or signature head ID");
        }
        // Without geometry the remaining checks have nothing to compare against, so the row stops
        // here.
        if (!geometry.TryGetValue(id, out HeadArtAnim.Head head) || head == null)
        {
            Fail("HeadArtAnim has no entry for it");
            return;
        }

        // Null Tracks is treated as empty: it is reported as "no tracks", and the loop below runs
        // zero times.
        Track[] tracks = anim.Tracks ?? Array.Empty<Track>();
        if (tracks.Length == 0)
        {
            Fail("the row has no tracks");
        }
        float restTop = RestTopUnits(id);
        // A topper is tall when its rest top reaches TallTopUnits, 74 units. Through RowsTop that
        // means its ink covers at least (74 - 18.75)/150 + 0.5 ≈ 0.868 of the sheet's rows.
        bool tall = head.HasTopper && restTop >= TallTopUnits;
        // State carried across the row's tracks: how many loops there are, the first event
        // schedule seen and the first gate seen. Later tracks are compared against these.
        int loops = 0;
        bool scheduled = false;
        EventSpec schedule = default;
        bool gated = false;
        AnimGate gate = AnimGate.OwnTalk;
        // Each slot a track writes is claimed once, so no two tracks write the same slot.
        HashSet<string> slots = new HashSet<string>(StringComparer.Ordinal);

        for (int i = 0; i < tracks.Length; i++)
        {
            Track t = tracks[i];
            // A null track is reported and skipped, so a row's other tracks are still checked.
            if (t == null)
            {
                Fail("track " + i + " is null");
                continue;
            }
            string at = "track " + i + " (" + t.Kind + ")";

            // A head's amplitude follows one gate, so every track must share it.
            if (!gated)
            {
                // Evaluate takes the amplitude gate from the first track only (HeadGate), so a
                // later track with a different gate would run under a gate it does not name.
                gated = true;
                gate = t.Gate;
            }
            else if (t.Gate != gate)
            {
                Fail(at + " has gate " + t.Gate + " and an earlier track " + gate + ": a head's tracks share one gate");
            }

            if (IsLoop(t))
            {
                loops++;
            }
            // Every event-timed track must carry the same schedule, because Evaluate runs only the
            // first event track's EventSpec and every event track reads its firing state. Each
            // event track's own ranges are checked as well.
            if (IsEvent(t))
            {
                if (scheduled && !SameEvent(schedule, t.Event))
                {
                    Fail(at + " brings a second event schedule: a head has at most one");
                }
                scheduled = true;
                schedule = t.Event;
                ValidateEvent(t.Event, at, Fail);
            }
            // Topper writers need a topper in the art, and may not move a topper marked as facing.
            if (TargetsTopper(t))
            {
                if (!head.HasTopper)
                {
                    Fail(at + " needs a topper, and HeadArtAnim lists none");
                }
                if (head.TopperFacing)
                {
                    Fail(at + " moves a _facing topper, which Head Left mirrors");
                }
            }

            switch (t.Kind)
            {
                case AnimKind.Transform:
                    // Claiming the topper's transform allows only one transform track per head,
                    // which is also the one TopperPoses samples for the envelope.
                    Claim("the topper's transform", ref at, slots, Fail);
                    if (!head.HasPivot)
                    {
                        Fail(at + " needs a pivot, and HeadArtAnim lists none");
                    }
                    CheckCurve(t.Rot, at + " Rot", Fail);
                    CheckCurve(t.OffsetY, at + " OffsetY", Fail);
                    CheckCurve(t.ScaleX, at + " ScaleX", Fail);
                    CheckCurve(t.ScaleY, at + " ScaleY", Fail);
                    // A translation only moves the topper down.
                    float upwards = MaxOver(t, t.OffsetY, false);
                    // MaxOver with factor false reads a missing OffsetY as 0, so a row without an
                    // offset passes. Halo's raised cosine to -2.227 peaks at exactly 0.
                    if (upwards > 0f)
                    {
                        Fail(at + " moves the topper up (OffsetY reaches +" + Num(upwards) + " units): a translation only goes down");
                    }
                    // A tall topper may not grow.
                    float scaled = Math.Max(MaxOver(t, t.ScaleX, true), MaxOver(t, t.ScaleY, true));
                    // With factor true, a missing scale reads as 1, so only a curve that exceeds 1
                    // fails, and only when the topper is tall.
                    if (tall && scaled > 1f)
                    {
                        Fail(at + " scales a tall topper above 1 (to " + Num(scaled) + ")");
                    }
                    break;
                case AnimKind.Tint:
                    // One tint track per head; it must be event-timed and must not tint a body
                    // topper.
                    Claim("the topper's tint", ref at, slots, Fail);
                    // A tint only runs while an event does.
                    if (!IsEvent(t))
                    {
                        Fail(at + " must be event-timed (Period 0)");
                    }
                    // A body topper takes its colour from the dome.
                    if (head.TopperBody)
                    {
                        Fail(at + " tints a body topper, whose colour Drive copies from the dome");
                    }
                    CheckCurve(t.Tint, at + " Tint", Fail);
                    break;
                // Sprite tracks must be event-timed and show at least one sprite. Each sprite must
                // name a listed, non-overlay part, have well-formed curves and keep its squash
                // within [0, 1].
                case AnimKind.SpriteEvent:
                    if (!IsEvent(t))
                    {
                        Fail(at + " must be event-timed (Period 0)");
                    }
                    if (t.Sprites == null || t.Sprites.Length == 0)
                    {
                        Fail(at + " shows no sprite");
                    }
                    foreach (SpriteSpec s in t.Sprites ?? Array.Empty<SpriteSpec>())
                    {
                        // FindPart returns null for a null name, and s?.Part tolerates a null
                        // sprite, so a null entry is reported through the same message and
                        // skipped.
                        HeadArtAnim.Part part = FindPart(head, s?.Part);
                        if (s == null || part == null)
                        {
                            Fail(at + " names part \"" + s?.Part + "\", which HeadArtAnim does not list for this head");
                            continue;
                        }
                        if (part.Overlay)
                        {
                            Fail(at + " shows part \"" + s.Part + "\" as a sprite, and it is an overlay");
                            continue;
                        }
                        // Each sprite part is claimed, so one part cannot be driven by two tracks,
                        // nor twice within one track.
                        Claim("part \"" + s.Part + "\"", ref at, slots, Fail);
                        CheckCurve(s.Scale, at + " sprite \"" + s.Part + "\" Scale", Fail);
                        CheckCurve(s.Alpha, at + " sprite \"" + s.Part + "\" Alpha", Fail);
                        CheckCurve(s.DriftX, at + " sprite \"" + s.Part + "\" DriftX", Fail);
                        CheckCurve(s.DriftY, at + " sprite \"" + s.Part + "\" DriftY", Fail);
                        CheckCurve(s.SquashX, at + " sprite \"" + s.Part + "\" SquashX", Fail);
                        if (!SquashInRange(s.SquashX))
                        {
                            Fail(at + " sprite \"" + s.Part + "\" SquashX leaves [0, 1]: a squash only narrows a sprite");
                        }
                    }
                    break;
                case AnimKind.OverlayFlipbook:
                {
                    if (!IsEvent(t))
                    {
                        Fail(at + " must be event-timed (Period 0)");
                    }
                    // An overlay flipbook takes exactly one Sprites entry; none, or more than one,
                    // leaves overlay null.
                    SpriteSpec overlay = t.Sprites != null && t.Sprites.Length == 1 ? t.Sprites[0] : null;
                    HeadArtAnim.Part part = FindPart(head, overlay?.Part);
                    if (overlay == null)
                    {
                        Fail(at + " must name its overlay as its one Sprites entry");
                        break;
                    }
                    if (part == null)
                    {
                        Fail(at + " names part \"" + overlay.Part + "\", which HeadArtAnim does not list for this head");
                        break;
                    }
                    if (!part.Overlay)
                    {
                        Fail(at + " steps part \"" + overlay.Part + "\" as an overlay, and it is a sprite");
                        break;
                    }
                    Claim("part \"" + overlay.Part + "\"", ref at, slots, Fail);
                    // Frame 0 is the hidden state, so an overlay with two art files needs
                    // FrameCount 3, and its steps may show only frames 1 and 2.
                    int files = part.Files?.Length ?? 0;
                    if (t.FrameCount != files + 1)
                    {
                        Fail(at + " has FrameCount " + t.FrameCount + ", and HeadArtAnim lists " + files + " frames of \"" + overlay.Part + "\" plus the hidden frame 0");
                    }
                    CheckSteps(t, 1, files, at, Fail);
                    break;
                }
                case AnimKind.FrameFlipbook:
                {
                    // The slot name includes the target, so a row may flip the eyes and the dome
                    // at once, as cyclops does, but not the same texture twice.
                    Claim("the " + t.Target + " texture", ref at, slots, Fail);
                    // Any target other than Eyes or Dome reads the topper's frame set.
                    HeadArtAnim.FrameSet set = t.Target switch
                    {
                        FrameTarget.Eyes => head.Eyes,
                        FrameTarget.Dome => head.Dome,
                        _ => head.Topper
                    };
                    int files = set?.Files?.Length ?? 0;
                    if (set == null)
                    {
                        Fail(at + " swaps " + t.Target + " frames, and HeadArtAnim lists none");
                    }
                    else if (t.FrameCount != files + 1)
                    {
                        Fail(at + " has FrameCount " + t.FrameCount + ", and HeadArtAnim lists " + files + " generated " + t.Target + " frames plus the shipped frame 0");
                    }
                    // A flipbook runs exactly one way: a looped Order, event Steps, or a TurnSeconds spin.
                    int schedules = (t.Order != null ? 1 : 0) + (t.Steps != null ? 1 : 0) + (t.TurnSeconds > 0f ? 1 : 0);
                    // A flipbook is driven one way only: by a looped Order, by event Steps, or by
                    // a TurnSeconds spin.
                    if (schedules != 1)
                    {
                        Fail(at + " needs exactly one of Order, Steps and TurnSeconds");
                    }
                    if (t.Order != null)
                    {
                        CheckOrder(t, at, Fail);
                    }
                    if (t.Steps != null)
                    {
                        // Steps run on the event clock, which IsEvent grants only at Period 0.
                        if (t.Period > 0f)
                        {
                            Fail(at + " has Steps, which run on the event clock (Period must be 0)");
                        }
                        // Stepped flipbooks may show frame 0, the shipped frame, so the allowed
                        // range is 0 to FrameCount - 1.
                        CheckSteps(t, 0, t.FrameCount - 1, at, Fail);
                    }
                    else if (t.Order == null && t.Period > 0f)
                    {
                        // A spin runs on TurnSeconds, so it carries no loop Period.
                        Fail(at + " spins on its own clock (Period must be 0)");
                    }
                    break;
                }
                case AnimKind.PupilOffset:
                    // Pupil position is a single slot, so a head cannot have both a PupilOffset
                    // and a PupilSpring.
                    Claim("the pupils' position", ref at, slots, Fail);
                    if (!IsLoop(t))
                    {
                        Fail(at + " needs a loop Period");
                    }
                    // The comparison is written negated so that a NaN amplitude or limit fails as
                    // well.
                    if (!(t.PupilAmplitudePx >= 0f && t.PupilAmplitudePx <= t.PupilLimitPx))
                    {
                        Fail(at + " has PupilAmplitudePx " + Num(t.PupilAmplitudePx) + " beyond its PupilLimitPx " + Num(t.PupilLimitPx));
                    }
                    break;
                case AnimKind.PupilSpring:
                    Claim("the pupils' position", ref at, slots, Fail);
                    if (t.Period > 0f)
                    {
                        Fail(at + " is reactive (Period must be 0)");
                    }
                    // Hz, RimPx, ClampPx and MaxStep must be strictly positive, while Zeta and
                    // Gain may be 0. NaN fails every comparison.
                    SpringSpec s2 = t.Spring;
                    if (!(s2.Hz > 0f && s2.Zeta >= 0f && s2.Gain >= 0f && s2.RimPx > 0f && s2.ClampPx > 0f && s2.MaxStep > 0f))
                    {
                        Fail(at + " has a SpringSpec out of range");
                    }
                    break;
                default:
                    Fail(at + " has an unknown kind");
                    break;
            }
        }

        // A head runs at most one loop clock.
        if (loops > 1)
        {
            // Each loop track carries its own Period, and a head may run only one of them.
            Fail(loops + " loop tracks: a head has at most one loop");
        }
        // A tall topper may only move down, move sideways or shrink: its envelope must stay at its rest top.
        if (tall)
        {
            // Envelope returns rest when nothing reaches above it. Otherwise it returns at least
            // one whole row above it, so any rise beyond the rounding tolerance makes the two
            // differ.
            float rest = restTop;
            float envelopeTop = Envelope(anim, head, rest);
            if (envelopeTop != rest)
            {
                Fail("a tall topper (rest top " + Num(rest) + ") rises to " + Num(envelopeTop) + ": it may only move down, move sideways or shrink");
            }
        }
    }

    /// Whether two event schedules are the one schedule the animator runs.
    private static bool SameEvent(EventSpec a, EventSpec b)
    {
        // Exact float equality. Schedules built from the same literals, or the same helper with
        // the same arguments, compare equal.
        return a.Length == b.Length && a.FirstMin == b.FirstMin && a.FirstMax == b.FirstMax &&
            a.GapMin == b.GapMin && a.GapMax == b.GapMax && a.AgainChance == b.AgainChance && a.AgainGap == b.AgainGap;
    }

    /// The schedule's own ranges must be usable: a positive length, ordered non-negative first and gap ranges, and an again chance within [0, 1].
    private static void ValidateEvent(EventSpec e, string at, Action<string> fail)
    {
        // Each test is a negated comparison, so NaN fails it. FirstMin may be 0, but GapMin must
        // be above 0, so a new event can follow at the very instant of an end only through
        // AgainGap.
        if (!(e.Length > 0f))
        {
            fail(at + " has an event Length of " + Num(e.Length));
        }
        if (!(e.FirstMin >= 0f) || !(e.FirstMin <= e.FirstMax))
        {
            fail(at + " has a first-event range " + Num(e.FirstMin) + ".." + Num(e.FirstMax));
        }
        if (!(e.GapMin > 0f) || !(e.GapMin <= e.GapMax))
        {
            fail(at + " has a gap range " + Num(e.GapMin) + ".." + Num(e.GapMax));
        }
        if (!(e.AgainChance >= 0f) || !(e.AgainChance <= 1f) || !(e.AgainGap >= 0f))
        {
            fail(at + " has an again chance " + Num(e.AgainChance) + " after " + Num(e.AgainGap) + " s");
        }
    }

    /// A track's effects must write slots no other track writes.
    private static void Claim(string slot, ref string at, HashSet<string> slots, Action<string> fail)
    {
        // HashSet.Add returns false for a slot already present, which is how a second writer is
        // caught. Slot names compare ordinally.
        if (!slots.Add(slot))
        {
            fail(at + " writes " + slot + ", which another track already writes");
        }
    }

    /// A Steps row: contiguous, left to right, from 0 up to the schedule's Length, every frame within minFrame..maxFrame.
    private static void CheckSteps(Track t, int minFrame, int maxFrame, string at, Action<string> fail)
    {
        FrameStep[] steps = t.Steps;
        if (steps == null || steps.Length == 0)
        {
            fail(at + " has no Steps");
            return;
        }
        // The first step must start at 0 and the last must end at the event Length, both within
        // 1e-5 s. Mohawk's steps run 0 to 0.05, 0.05 to 0.26 and 0.26 to 0.34, ending at its
        // Length of 0.34.
        bool contiguous = Math.Abs(steps[0].From) <= 1e-5f && Math.Abs(steps[steps.Length - 1].To - t.Event.Length) <= 1e-5f;
        for (int i = 0; i < steps.Length; i++)
        {
            // An empty or reversed step, or a gap or overlap between neighbours, breaks
            // contiguity. Every step is still checked, so all frame-range problems get reported.
            if (!(steps[i].To > steps[i].From))
            {
                contiguous = false;
            }
            if (i > 0 && Math.Abs(steps[i].From - steps[i - 1].To) > 1e-5f)
            {
                contiguous = false;
            }
            if (steps[i].Frame < minFrame || steps[i].Frame > maxFrame)
            {
                fail(at + " step " + i + " shows frame " + steps[i].Frame + ", outside " + minFrame + ".." + maxFrame);
            }
        }
        if (!contiguous)
        {
            fail(at + " Steps are not contiguous from 0 to the event's Length " + Num(t.Event.Length));
        }
    }

    /// A looped palette: at least two steps, a positive step length whose total matches the Period, every frame within FrameCount, and no step repeating the next one (wrapping round).
    private static void CheckOrder(Track t, string at, Action<string> fail)
    {
        // A null Order is read as empty, which fails the two-step rule.
        int[] order = t.Order ?? Array.Empty<int>();
        if (order.Length < 2)
        {
            fail(at + " Order needs at least two steps");
        }
        // StepSeconds must be positive; only then is Period compared with order.Length ×
        // StepSeconds, within 1e-4. Raincloud gives 4 × 0.14 = 0.56.
        if (!(t.StepSeconds > 0f))
        {
            fail(at + " Order needs StepSeconds > 0");
        }
        else if (Math.Abs(t.Period - order.Length * t.StepSeconds) > 1e-4f)
        {
            fail(at + " has Period " + Num(t.Period) + ", and its Order runs " + Num(order.Length * t.StepSeconds) + " s");
        }
        for (int i = 0; i < order.Length; i++)
        {
            if (order[i] < 0 || order[i] >= t.FrameCount)
            {
                fail(at + " Order step " + i + " shows frame " + order[i] + ", outside 0.." + (t.FrameCount - 1));
            }
            // (i + 1) % Length compares the last step with the first, because the order loops. A
            // one-step order skips this check, having already failed the length rule.
            if (order.Length >= 2 && order[i] == order[(i + 1) % order.Length])
            {
                fail(at + " Order repeats frame " + order[i] + " at steps " + i + " and " + ((i + 1) % order.Length));
            }
        }
    }

    /// A curve's own parameters are well formed for its shape.
    private static void CheckCurve(Curve c, string what, Action<string> fail)
    {
        switch (c.Shape)
        {
            case AnimShape.None:
                break;
            case AnimShape.Sine:
            case AnimShape.RaisedCosine:
                if (!float.IsFinite(c.Amplitude))
                {
                    fail(what + " has a non-finite amplitude");
                }
                break;
            case AnimShape.Keys:
            case AnimShape.Polyline:
            {
                float[] k = c.Keys ?? Array.Empty<float>();
                // A keyed curve needs at least two (p, v) pairs, with the first p exactly 0 and
                // the last p exactly 1. The loop then rejects any non-finite number and any p not
                // strictly above the previous p. Keys 0, 0, 0.5, 1, 1, 0 pass; keys 0, 0, 0, 1, 1,
                // 0 fail on the repeated p.
                bool ok = k.Length >= 4 && k.Length % 2 == 0 && k[0] == 0f && k[k.Length - 2] == 1f;
                for (int i = 0; ok && i < k.Length; i++)
                {
                    if (!float.IsFinite(k[i]) || ((i % 2 == 0) && i >= 2 && !(k[i] > k[i - 2])))
                    {
                        ok = false;
                    }
                }
                if (!ok)
                {
                    fail(what + " keys must be p,v pairs with p rising from 0 to 1");
                }
                break;
            }
            case AnimShape.SinBump:
                // The window must be a non-empty part of [0, 1]; EventValue returns 0 for an empty
                // window.
                if (!(c.Window0 >= 0f && c.Window0 < c.Window1 && c.Window1 <= 1f))
                {
                    fail(what + " window must satisfy 0 <= Window0 < Window1 <= 1");
                }
                break;
            case AnimShape.AttackDecay:
                // A split of 0 or 1 would leave one half with no length, so both ends are
                // excluded.
                if (!(c.Split > 0f && c.Split < 1f))
                {
                    fail(what + " split must lie strictly between 0 and 1");
                }
                break;
            default:
                fail(what + " has an unknown shape " + c.Shape);
                break;
        }
    }

    /// Whether a squash curve stays in [0, 1] over its whole run: keyed curves check each authored value, computed ones are sampled at the event's steps.
    private static bool SquashInRange(Curve c)
    {
        switch (c.Shape)
        {
            case AnimShape.None:
                return true;
            case AnimShape.Keys:
            case AnimShape.Polyline:
            {
                float[] k = c.Keys ?? Array.Empty<float>();
                // Only the values, at odd indices, are checked; the p keys are CheckCurve's
                // concern.
                for (int i = 1; i < k.Length; i += 2)
                {
                    if (!(k[i] >= 0f && k[i] <= 1f))
                    {
                        return false;
                    }
                }
                return true;
            }
            default:
                // Computed shapes are sampled at the EventSteps event progresses. The first sample
                // outside [0, 1] fails, and a NaN sample fails too.
                for (int i = 0; i < EventSteps; i++)
                {
                    float v = EventFactor(c, EventProgress(i));
                    if (!(v >= 0f && v <= 1f))
                    {
                        return false;
                    }
                }
                return true;
        }
    }

    /// The largest value a curve reaches over its track's clock, sampled: a loop over LoopSteps, an event over EventSteps.
    private static float MaxOver(Track t, Curve c, bool factor)
    {
        // best starts at negative infinity and only rises. Both loops run at least once, so a
        // finite number comes back for finite curves.
        float best = float.NegativeInfinity;
        if (IsLoop(t))
        {
            // Loop samples use phase 0 across one whole period. The phase only shifts where in the
            // period a value occurs, so the same maximum stands for every head.
            for (int i = 0; i < LoopSteps; i++)
            {
                double now = i * (double)t.Period / LoopSteps;
                best = Math.Max(best, factor
                    ? LoopFactor(c, now, 0f, t.Period)
                    : LoopValue(c, now, 0f, t.Period));
            }
        }
        else
        {
            for (int i = 0; i < EventSteps; i++)
            {
                float p = EventProgress(i);
                best = Math.Max(best, factor ? EventFactor(c, p) : EventValue(c, p));
            }
        }
        return best;
    }

    private static string Num(float v)
    {
        // Invariant culture with up to three decimals, so messages read the same on any locale:
        // 2.227 stays 2.227, and 1.0 prints as 1.
        return v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// Starts a head's run: phase from the actor, the private generator from (actor, id), and the first event's deadline drawn immediately.
    internal static HeadAnimState Start(HeadAnim anim, int actor, int fallbackSeed, in AnimInput first)
    {
        // A negative actor falls back to fallbackSeed for both the phase and the seed.
        int key = actor < 0 ? fallbackSeed : actor;
        HeadAnimState state = new HeadAnimState
        {
            Phase01 = Phase01(key),
            Rng = new AnimRandom(EventSeed(key, anim.Id))
        };
        // Without an event track the deadline stays at double.MaxValue, so Evaluate's deadline
        // check never passes. With one, the first deadline is the first sample's Now plus a draw
        // between FirstMin and FirstMax.
        state.NextAt = double.MaxValue;
        int scheduled = EventTrackIndex(anim);
        if (scheduled >= 0)
        {
            EventSpec e = anim.Tracks[scheduled].Event;
            state.NextAt = first.Now + state.Rng.Range(e.FirstMin, e.FirstMax);
        }
        // The amplitude and stillness start at their targets, so a fresh head opens settled.
        state.Amp = AmpTarget(HeadGate(anim), first);
        // Quiet is 0 while anyone talks or the head is frozen, and 1 otherwise, the same target
        // Evaluate eases it toward. The next line offsets a spin by the phase only at full
        // amplitude: spiral with phase 0.618 opens at 7.42 of 12 frames, shown as frame 7.
        state.Quiet = first.Frozen || first.AnyoneTalking ? 0f : 1f;
        // A running spin starts at the head's own phase, so heads spin out of step.
        state.SpinFrames = state.Amp == 1f ? (double)state.Phase01 * SpinFrameCount(anim) : 0d;
        // Unprimed, StepSpring records the first look as a baseline instead of reading it as a
        // jump.
        state.Primed = false;
        return state;
    }

    /// One frame of a running head: eases the amplitude toward its gate, runs the event schedule and the spring, then writes the pose the amplitude has earned.
    internal static void Evaluate(HeadAnim anim, ref HeadAnimState state, in AnimInput input, HeadPose pose)
    {
        // The amplitude moves by k = EaseRate·dt, clamped to [0, 1]. That is 0.167 of the
        // remaining distance at 60 frames a second, and any frame of 0.1 s or longer lands it on
        // the target at once.
        float dt = input.Dt;
        // The amplitude eases toward its gate's target at EaseRate.
        state.Amp = EaseToward(state.Amp, AmpTarget(HeadGate(anim), input), Math.Clamp(EaseRate * dt, 0f, 1f));
        // Stillness while anyone talks: it settles at EaseRate and comes back at QuietRiseRate.
        float idleTarget = input.Frozen || input.AnyoneTalking ? 0f : 1f;
        // Quiet falls toward 0 at EaseRate and rises back toward 1 at the slower QuietRiseRate.
        // Unlike the amplitude's linear step, this uses 1 - e^(-rate·dt), which stays below 1 for
        // any dt. At 60 frames a second that is 0.154 per frame falling and 0.0247 rising; dt 0
        // leaves Quiet as it is.
        float qk = idleTarget < state.Quiet ? EaseRate : QuietRiseRate;
        state.Quiet = EaseToward(state.Quiet, idleTarget, dt > 0f ? 1f - System.MathF.Exp(-qk * dt) : 0f);

        // The event schedule: retire a finished event, open the next one when the deadline is reached and the amplitude allows it.
        int ev = EventTrackIndex(anim);
        // firing and since are assigned after the schedule has run, so they reflect this frame's
        // retire and open decisions.
        bool firing;
        float since;
        if (ev >= 0)
        {
            EventSpec e = anim.Tracks[ev].Event;
            // An event is retired on the first frame at or past its end. The next deadline counts
            // from the scheduled end, Start + Length, not from Now, so a late frame does not
            // stretch the gap.
            if (state.Active && input.Now >= state.Start + e.Length)
            {
                state.Active = false;
                double end = state.Start + e.Length;
                // A repeat is drawn only after an event that was not itself a repeat, so at most
                // two events run back to back. With AgainChance 0.25, one event in four is
                // followed AgainGap seconds later.
                if (!state.IsAgain && e.AgainChance > 0f && state.Rng.Next01() < e.AgainChance)
                {
                    state.NextAt = end + e.AgainGap;
                    state.AgainNext = true;
                }
                else
                {
                    state.NextAt = end + state.Rng.Range(e.GapMin, e.GapMax);
                }
            }
            // A running event is cancelled at once. Its opening deadline is already past, so the
            // check below, finding the head frozen, draws a fresh gap counted from Now.
            if (input.Frozen)
            {
                state.Active = false;
            }
            // A due deadline either opens an event or, when the amplitude is below EventMinAmp or
            // the head is frozen, is pushed a fresh gap ahead.
            if (!state.Active && input.Now >= state.NextAt)
            {
                if (state.Amp >= EventMinAmp && !input.Frozen)
                {
                    state.Active = true;
                    state.Start = input.Now;
                    state.IsAgain = state.AgainNext;
                }
                else
                {
                    // A settled head never fires and the missed slot never queues: the next deadline is a fresh gap away.
                    state.NextAt = input.Now + state.Rng.Range(e.GapMin, e.GapMax);
                }
                // AgainNext is cleared after every due deadline, so a repeat that could not open
                // is dropped rather than held over to the next event.
                state.AgainNext = false;
            }
        }
        firing = ev >= 0 && state.Active;
        since = firing ? (float)(input.Now - state.Start) : 0f;
        // t01 is event progress, from 0 at Start to just under 1, since an event at or past its
        // end was retired above. With no event running, since and t01 are 0, and event-only tracks
        // skip themselves.
        float t01 = firing ? (float)((input.Now - state.Start) / anim.Tracks[ev].Event.Length) : 0f;

        float amp = state.Amp;
        // Every frame starts from the rest pose, so anything a track does not write this frame is
        // reset rather than left over from the last frame.
        WriteRest(pose);

        foreach (Track t in anim.Tracks)
        {
            switch (t.Kind)
            {
                case AnimKind.Transform:
                {
                    // A looping track runs on its own clock; an event track writes only while its event runs. Both are scaled by the amplitude.
                    bool loop = t.Period > 0f;
                    if (!loop && !firing)
                    {
                        break;
                    }
                    // Rotation and offset scale directly by the amplitude, while the scales scale
                    // only their distance from 1: at amplitude 0.5, mushroom's ScaleY of 0.86
                    // draws as 0.93. Loop tracks read the shared clock offset by the head's phase;
                    // event tracks read t01.
                    pose.TopperRotDeg = ChannelValue(t.Rot, 0f, loop, input.Now, state.Phase01, t.Period, t01) * amp;
                    pose.TopperOffsetY = ChannelValue(t.OffsetY, 0f, loop, input.Now, state.Phase01, t.Period, t01) * amp;
                    pose.TopperScaleX = 1f + (ChannelValue(t.ScaleX, 1f, loop, input.Now, state.Phase01, t.Period, t01) - 1f) * amp;
                    pose.TopperScaleY = 1f + (ChannelValue(t.ScaleY, 1f, loop, input.Now, state.Phase01, t.Period, t01) - 1f) * amp;
                    break;
                }
                case AnimKind.Tint:
                {
                    // A tint draws only during an event; a row whose Tint is None leaves the rest
                    // value 1.
                    if (!firing || t.Tint.Shape == AnimShape.None)
                    {
                        break;
                    }
                    // Toward white by the amplitude, so a part-eased flash is part of its colour rather than all of it.
                    pose.TopperTint = 1f - (1f - EventValue(t.Tint, t01)) * amp;
                    break;
                }
                case AnimKind.SpriteEvent:
                {
                    if (!firing)
                    {
                        break;
                    }
                    // Part indices come from the global HeadArtAnim.Heads and match the pose slots
                    // NewPose sized from the same list.
                    HeadArtAnim.Part[] parts = GeometryParts(anim.Id);
                    for (int s = 0; s < t.Sprites.Length; s++)
                    {
                        SpriteSpec sp = t.Sprites[s];
                        // PartIndex searches only as far as the pose has slots, so a pose built
                        // for fewer parts simply skips the extra sprites.
                        int index = PartIndex(parts, sp.Part, pose.Parts.Length);
                        if (index < 0)
                        {
                            continue;
                        }
                        // Scale and alpha both fade with the amplitude, and a sprite below either
                        // threshold keeps its hidden rest slot.
                        float scale = EventFactor(sp.Scale, t01) * amp;
                        float alpha = EventFactor(sp.Alpha, t01) * amp;
                        if (scale < SpriteMinScale || alpha < SpriteMinAlpha)
                        {
                            continue;
                        }
                        // TurnDeg is reached in proportion to progress through the Scale curve's
                        // window, clamped to [0, 1]. Gentleman's twinkle, windowed 0.15 to 0.9,
                        // has turned half of its 45 degrees at p 0.525.
                        pose.Parts[index] = new PartPose
                        {
                            Visible = true,
                            Scale = scale,
                            RotDeg = sp.TurnDeg * Clamp01(WindowQ(sp.Scale, t01)),
                            Alpha = alpha,
                            Frame = 0,
                            OffX = EventValue(sp.DriftX, t01) * amp,
                            OffY = EventValue(sp.DriftY, t01) * amp,
                            // The squash composes with the amplitude, so it eases in and settles with the rest of the event.
                            SquashX = 1f + (EventFactor(sp.SquashX, t01) - 1f) * amp
                        };
                    }
                    break;
                }
                case AnimKind.OverlayFlipbook:
                {
                    if (!firing || t.Steps == null)
                    {
                        break;
                    }
                    // Overlay steps are read in seconds since the event started. Frame 0, or a
                    // step outside FrameCount, leaves every overlay hidden as WriteRest left it.
                    int frame = StepFrameAt(t.Steps, since, t.FrameCount);
                    if (frame <= 0)
                    {
                        break;
                    }
                    HeadArtAnim.Part[] parts = GeometryParts(anim.Id);
                    int n = Math.Min(parts.Length, pose.Parts.Length);
                    // Every overlay part in the head's geometry, within the pose's length, is
                    // shown with this frame, at full size and opacity whatever the amplitude.
                    for (int i = 0; i < n; i++)
                    {
                        if (parts[i].Overlay)
                        {
                            // Frame 0 hides the overlay; a later frame shows it at full size.
                            pose.Parts[i] = new PartPose { Visible = true, Scale = 1f, RotDeg = 0f, Alpha = 1f, Frame = frame, OffX = 0f, OffY = 0f, SquashX = 1f };
                        }
                    }
                    break;
                }
                case AnimKind.FrameFlipbook:
                {
                    // A stepped flipbook shows frame 0 between events. A looped Order holds frame
                    // 0 while the amplitude is below EventMinAmp. A spin instead advances at a
                    // speed scaled by the amplitude.
                    int frame;
                    if (t.Steps != null)
                    {
                        frame = firing ? StepFrameAt(t.Steps, since, t.FrameCount) : 0;
                    }
                    else if (t.Order is { Length: > 0 })
                    {
                        // A looped palette steps on the shared clock offset by the head's phase, and holds frame 0 while the amplitude is below EventMinAmp.
                        frame = amp >= EventMinAmp
                            ? OrderFrameAt(t.Order, t.StepSeconds, t.FrameCount, input.Now, state.Phase01)
                            : 0;
                    }
                    else
                    {
                        frame = AdvanceSpin(ref state, t, input, amp);
                    }
                    // Any target other than Topper or Dome writes the eyes frame, matching the
                    // frame set Validate checked.
                    switch (t.Target)
                    {
                        case FrameTarget.Topper:
                            pose.TopperFrame = frame;
                            break;
                        case FrameTarget.Dome:
                            pose.DomeFrame = frame;
                            break;
                        default:
                            pose.EyesFrame = frame;
                            break;
                    }
                    break;
                }
                case AnimKind.PupilOffset:
                {
                    // A sideways sway on the loop clock, stilled while anyone talks and clamped to the pupils' limit.
                    float raw = LoopValue(Curve.Sine(t.PupilAmplitudePx), input.Now, state.Phase01, t.Period) * state.Quiet;
                    // A limit of 0 or below turns the clamp off. With visor's 44 px sway and 70 px
                    // limit the clamp never engages, and Quiet scales the sway down to 0 while
                    // anyone talks.
                    float limit = t.PupilLimitPx;
                    if (limit > 0f)
                    {
                        raw = raw > limit ? limit : raw < -limit ? -limit : raw;
                    }
                    pose.PupilX = raw;
                    pose.PupilY = 0f;
                    break;
                }
                case AnimKind.PupilSpring:
                {
                    // The spring keeps its offset and velocity in the head state, so the pupils
                    // carry motion from frame to frame.
                    StepSpring(ref state, t.Spring, input);
                    pose.PupilX = state.OffX;
                    pose.PupilY = state.OffY;
                    break;
                }
            }
        }
    }

    /// Writes a head's settled pose.
    internal static void Rest(HeadAnim anim, HeadPose pose)
    {
        // The same reset Evaluate starts from; the pose's Parts array keeps its length.
        WriteRest(pose);
    }

    /// A fresh rest pose sized to the head's part list, for callers that keep one pose per head.
    internal static HeadPose NewPose(HeadAnim anim)
    {
        // Parts is sized to the head's geometry part list, so Evaluate's part indices line up with
        // it. A head missing from HeadArtAnim.Heads gets no parts.
        int count = GeometryParts(anim.Id).Length;
        HeadPose pose = new HeadPose
        {
            Parts = count == 0 ? Array.Empty<PartPose>() : new PartPose[count]
        };
        WriteRest(pose);
        return pose;
    }

    /// Maps a container-relative offset (y down) to look units (y up).
    internal static void LookFromContainer(float dx, float dy, float lookUnitsPerPx, out float lookX, out float lookY)
    {
        // dx 10 and dy 4 with a divisor of 2 give look (5, -2): a positive dy, further down the
        // container, becomes a negative look y.
        lookX = dx / lookUnitsPerPx;
        lookY = -dy / lookUnitsPerPx;
    }

    /// Places a pupil from its rest position and its offset, with the offset's y axis flipped.
    internal static void PupilAnchored(float restX, float restY, float pupilX, float pupilY, float pupilUnitsPerPx, out float x, out float y)
    {
        // Rest (100, 50) with offset (3, 2) at 1.5 gives (104.5, 47): a positive y offset moves
        // the pupil toward smaller y.
        x = restX + pupilX * pupilUnitsPerPx;
        y = restY - pupilY * pupilUnitsPerPx;
    }

    /// The rest pose: the identity topper transform, no tint, base frames, centred pupils and every part hidden.
    private static void WriteRest(HeadPose pose)
    {
        pose.TopperRotDeg = 0f;
        pose.TopperOffsetY = 0f;
        pose.TopperScaleX = 1f;
        pose.TopperScaleY = 1f;
        // Tint 1 means no tint, because Evaluate blends the tint toward 1 by the amplitude. Frame
        // 0 on each texture is the shipped art.
        pose.TopperTint = 1f;
        pose.TopperFrame = 0;
        pose.EyesFrame = 0;
        pose.DomeFrame = 0;
        pose.PupilX = 0f;
        pose.PupilY = 0f;
        PartPose[] parts = pose.Parts;
        for (int i = 0; i < parts.Length; i++)
        {
            // Every part slot is set to the hidden rest part, so only sprites and overlays written
            // this frame show.
            parts[i] = RestPart;
        }
    }

    /// The gate that governs a head's amplitude: the first track's gate, OwnTalk when the row carries none.
    private static AnimGate HeadGate(HeadAnim anim)
    {
        // An empty row falls back to OwnTalk. ValidateRow requires every track to share the first
        // track's gate, so reading index 0 stands for all of them.
        return anim.Tracks.Length > 0 ? anim.Tracks[0].Gate : AnimGate.OwnTalk;
    }

    /// The amplitude a gate and the talking input demand: gated heads hold still while their player talks, and every head holds still while frozen.
    private static float AmpTarget(AnimGate gate, in AnimInput input)
    {
        // OwnTalk is the only gate that reads Talking; LobbyQuiet and None both give 1 unless the
        // head is frozen.
        return (input.Frozen || (gate == AnimGate.OwnTalk && input.Talking)) ? 0f : 1f;
    }

    /// Exponential settle toward a target with the AmpSnap closure.
    private static float EaseToward(float value, float target, float k)
    {
        float next = value + (target - value) * k;
        // The snap lands the ease exactly on its target once within 0.001. From 0.995 toward 1
        // with k 0.167, the next value is 0.99583, still 0.0042 away, so easing continues. Exact 0
        // and 1 matter because Start and AdvanceSpin compare the amplitude with ==.
        return Math.Abs(target - next) <= AmpSnap ? target : next;
    }

    /// The index of the head's event-timed track, or -1.
    private static int EventTrackIndex(HeadAnim anim)
    {
        // The first event-timed track; its EventSpec is the one schedule the head runs.
        Track[] tracks = anim.Tracks;
        for (int i = 0; i < tracks.Length; i++)
        {
            if (IsEvent(tracks[i]))
            {
                return i;
            }
        }
        return -1;
    }

    /// The frame count of the head's spin, or 0 when the row has none: a FrameFlipbook with neither Steps nor an Order.
    private static int SpinFrameCount(HeadAnim anim)
    {
        foreach (Track t in anim.Tracks)
        {
            // A spin is a frame flipbook with neither Steps nor a non-empty Order.
            if (t.Kind == AnimKind.FrameFlipbook && t.Steps == null && t.Order is not { Length: > 0 })
            {
                return t.FrameCount;
            }
        }
        return 0;
    }

    /// One effect channel: a loop sample on the head's clock, or an event sample. A non-zero `neutral` reads the curve as a factor, so a missing curve yields 1.
    private static float ChannelValue(Curve c, float neutral, bool loop, double now, float phase01, float period, float p)
    {
        // Transform passes neutral 1 for the scales and 0 for rotation and offset, so a missing
        // ScaleX yields 1 and a missing Rot yields 0.
        if (neutral != 0f)
        {
            return loop ? LoopFactor(c, now, phase01, period) : EventFactor(c, p);
        }
        return loop ? LoopValue(c, now, phase01, period) : EventValue(c, p);
    }

    /// Frame of the step covering `since`, or 0 past the end or for an out-of-range frame.
    private static int StepFrameAt(FrameStep[] steps, float since, int frameCount)
    {
        // Steps are half-open [From, To) in seconds: mohawk shows frame 2 at since 0.1, and
        // already at exactly 0.05. At or past the last To, frame 0 shows.
        for (int i = 0; i < steps.Length; i++)
        {
            FrameStep s = steps[i];
            if (since >= s.From && since < s.To)
            {
                return s.Frame < 0 || s.Frame >= frameCount ? 0 : s.Frame;
            }
        }
        return 0;
    }

    /// The Order frame at the shared-clock step: `floor(now/stepSeconds) mod order.Length`, with now offset by `phase01 × order.Length × stepSeconds` so heads de-sync.
    private static int OrderFrameAt(int[] order, float stepSeconds, int frameCount, double now, float phase01)
    {
        if (stepSeconds <= 0f)
        {
            return 0;
        }
        int n = order.Length;
        // The phase offsets the clock by phase01 of one full cycle. Flames, with phase 0.5, 25
        // steps and 0.16 s, shifts by 2.0 s; at now 1.0 that gives t 3.0, step floor(18.75) = 18,
        // and order[18] = frame 2.
        double t = now + (double)phase01 * n * stepSeconds;
        long step = (long)Math.Floor(t / stepSeconds);
        // % returns a negative remainder for a negative step, so n is added back to land in [0,
        // n).
        int mod = (int)(step % n);
        if (mod < 0)
        {
            mod += n;
        }
        int frame = order[mod];
        return frame < 0 || frame >= frameCount ? 0 : frame;
    }

    /// The spin counter: accumulates FrameCount frames per TurnSeconds scaled by the amplitude, wrapped at FrameCount, and reads the integer frame; cleared while frozen at amplitude 0.
    private static int AdvanceSpin(ref HeadAnimState state, Track t, in AnimInput input, float amp)
    {
        int frames = t.FrameCount;
        // A spin with no frames or no turn time shows frame 0 and leaves the counter untouched.
        if (frames <= 0 || t.TurnSeconds <= 0f)
        {
            return 0;
        }
        // While frozen but still easing out, the spin keeps advancing, slowing with the amplitude.
        // It resets only once the amplitude has snapped to exactly 0.
        if (input.Frozen && amp == 0f)
        {
            state.SpinFrames = 0;
        }
        else if (input.Dt > 0f)
        {
            // Spiral at 60 frames a second and amplitude 1 adds 12/1.3/60 ≈ 0.154 frames. The %
            // wraps at 12, and a negative remainder is lifted back into [0, 12).
            double wrapped = (state.SpinFrames + input.Dt * (frames / (double)t.TurnSeconds) * amp) % frames;
            state.SpinFrames = wrapped < 0d ? wrapped + frames : wrapped;
        }
        int frame = (int)Math.Floor(state.SpinFrames);
        // Floor turns the fractional counter into the frame shown: 7.42 shows frame 7.
        return frame < 0 || frame >= frames ? 0 : frame;
    }

    /// The pupil spring: the look's change in velocity kicks the pupils, then a damped spring pulls them back, integrated in sub-steps of at most MaxStep (up to MaxSpringSubsteps) with both confinements applied after every sub-step. Frozen clears it.
    private static void StepSpring(ref HeadAnimState s, in SpringSpec spring, in AnimInput input)
    {
        if (input.Frozen)
        {
            s.OffX = 0f;
            s.OffY = 0f;
            s.VelX = 0f;
            s.VelY = 0f;
            // The next sample may be long after this one: reprime rather than read the gap as a jump in look direction.
            s.Primed = false;
            return;
        }
        float dt = input.Dt;
        // A zero or negative dt returns before the velocity estimate, which divides by dt.
        if (dt <= 0f)
        {
            return;
        }
        float lookX = input.LookX;
        float lookY = input.LookY;

        // Priming records the current look as the baseline with zero velocity, so the first frame
        // after Start, a freeze or a Reprime gives no kick.
        if (!s.Primed || input.Reprime)
        {
            s.PrevLookX = lookX;
            s.PrevLookY = lookY;
            s.PrevVX = 0f;
            s.PrevVY = 0f;
            s.Primed = true;
        }
        else
        {
            // The look's velocity is estimated from the change since the last frame. The kick is
            // Gain times the change in that velocity, subtracted, so the pupils are thrown against
            // the look's acceleration, and a steady look motion gives no kick.
            float vx = (lookX - s.PrevLookX) / dt;
            float vy = (lookY - s.PrevLookY) / dt;
            s.VelX -= spring.Gain * (vx - s.PrevVX);
            s.VelY -= spring.Gain * (vy - s.PrevVY);
            s.PrevVX = vx;
            s.PrevVY = vy;
            s.PrevLookX = lookX;
            s.PrevLookY = lookY;
        }

        // Sub-steps needed to cover dt at MaxStep each, within [1, MaxSpringSubsteps].
        int steps = spring.MaxStep > 0f ? (int)Math.Ceiling((double)dt / spring.MaxStep - 1e-6) : 1;
        // dt 1/60 with a MaxStep of 1/120 gives (1/60)/(1/120) = 2.000…, and the 1e-6 stops float
        // error from rounding that up to 3 sub-steps. A 2 s hitch would need 240 sub-steps and is
        // capped at 64, each 1/32 s long.
        if (steps < 1)
        {
            steps = 1;
        }
        else if (steps > MaxSpringSubsteps)
        {
            steps = MaxSpringSubsteps;
        }
        float h = dt / steps;
        // om is the angular frequency 2π·Hz and damping is 2·Zeta·om, the usual damped-oscillator
        // coefficients: Zeta 1 is critically damped, and below 1 the pupils overshoot.
        float om = (float)(2.0 * Math.PI) * spring.Hz;
        float om2 = om * om;
        float damping = 2f * spring.Zeta * om;
        for (int step = 0; step < steps; step++)
        {
            // Damped spring toward offset 0: velocity += (-k·offset - c·velocity)·h.
            s.VelX += (-om2 * s.OffX - damping * s.VelX) * h;
            // Velocity is updated first, and position then uses the new velocity (semi-implicit
            // Euler), which stays stable while om·h is below 2.
            s.VelY += (-om2 * s.OffY - damping * s.VelY) * h;
            s.OffX += s.VelX * h;
            s.OffY += s.VelY * h;
            // Keep the raw offset within ClampPx and the offset plus look within RimPx.
            Confine(ref s.OffX, ref s.OffY, ref s.VelX, ref s.VelY, 0f, 0f, spring.ClampPx);
            // The first confinement keeps the offset itself within ClampPx. The second uses the
            // look as the base, keeping look plus offset within RimPx of the centre. Applying both
            // on every sub-step stops speed from building up while the pupils press against a
            // limit.
            Confine(ref s.OffX, ref s.OffY, ref s.VelX, ref s.VelY, lookX, lookY, spring.RimPx);
        }
    }

    /// Forces the (baseX, baseY) + (offX, offY) point back onto the circle of radius `radius` about the origin when it has escaped, and removes the velocity component moving it further out (an inelastic clamp).
    private static void Confine(ref float offX, ref float offY, ref float velX, ref float velY, float baseX, float baseY, float radius)
    {
        float cx = baseX + offX;
        float cy = baseY + offY;
        float m = MathF.Sqrt(cx * cx + cy * cy);
        // A point inside the circle is left alone, and the m ≤ 0 test avoids dividing by zero.
        // Radius 30 with the point at (40, 0) and base 0 moves the offset to (30, 0).
        if (m <= radius || m <= 0f)
        {
            return;
        }
        float ux = cx / m;
        float uy = cy / m;
        offX = ux * radius - baseX;
        offY = uy * radius - baseY;
        // Only the outward velocity component is removed, so motion along the rim is kept and
        // inward motion is not reversed.
        float outward = velX * ux + velY * uy;
        if (outward > 0f)
        {
            velX -= outward * ux;
            velY -= outward * uy;
        }
    }

    /// The head's geometry parts, or an empty array for a head with no geometry row.
    private static HeadArtAnim.Part[] GeometryParts(string id)
    {
        // Always reads the global HeadArtAnim.Heads, not any geometry map handed to Validate.
        return HeadArtAnim.Heads.TryGetValue(id, out HeadArtAnim.Head geometry) ? geometry.Parts : Array.Empty<HeadArtAnim.Part>();
    }

    /// The pose slot of a named part, or -1 when the part is not among the first `poseParts` geometry parts.
    private static int PartIndex(HeadArtAnim.Part[] geometry, string name, int poseParts)
    {
        // Ordinal name match among the first poseParts entries, the ones the pose has slots for.
        int n = Math.Min(geometry.Length, poseParts);
        for (int i = 0; i < n; i++)
        {
            if (string.Equals(geometry[i].Name, name, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Hidden, with neutral values, so a part shown later by a sprite or overlay starts from a
    /// known state.
    /// </summary>
    private static readonly PartPose RestPart = new PartPose { Visible = false, Scale = 1f, RotDeg = 0f, Alpha = 1f, Frame = 0, OffX = 0f, OffY = 0f, SquashX = 1f };

    // ---- Topper poses ------------------------------------------------------------------------

    /// A head's topper transform about its own pivot: scale, then rotation about the pivot (unit-space, y up, positive counter-clockwise), then the vertical offset.
    private readonly struct TopperPose
    {
        private readonly bool moves;
        private readonly double px, py, cos, sin, sx, sy, dy;

        /// The identity: every point maps to itself.
        internal static TopperPose Identity => default;

        internal TopperPose(float pivotX, float pivotY, float rotDeg, float offsetY, float scaleX, float scaleY)
        {
            // A constructed pose always applies its transform, even when its values are the
            // identity. Only default, which Identity returns, skips the arithmetic.
            moves = true;
            px = pivotX;
            py = pivotY;
            double c = rotDeg * (Math.PI / 180.0);
            cos = Math.Cos(c);
            sin = Math.Sin(c);
            sx = scaleX;
            sy = scaleY;
            dy = offsetY;
        }

        internal void Apply(double x, double y, out double ox, out double oy)
        {
            if (!moves)
            {
                ox = x;
                oy = y;
                return;
            }
            // Scale about the pivot, rotate, move back, then add dy. Pivot (0, 18.75), 90 degrees
            // and scale 1 send (10, 18.75) to (0, 28.75).
            double lx = sx * (x - px), ly = sy * (y - py);
            ox = px + cos * lx - sin * ly;
            oy = py + dy + sin * lx + cos * ly;
        }
    }

    // ---- Envelope ----------------------------------------------------------------------------

    /// A topper whose rest top reaches this many units counts as tall.
    internal const float TallTopUnits = 74f;

    /// The topper box's size in head units.
    internal const float TopperSize = 150f;

    /// How far the topper box's centre sits above the head origin, in head units.
    internal const float TopperLift = 18.75f;

    /// <summary>
    /// 720 samples per loop period, one every half degree of phase, for both the envelope and
    /// MaxOver.
    /// </summary>
    private const int LoopSteps = 720;

    /// <summary>
    /// 65 event samples: EventProgress spreads the first 64 from 0 to 1 and returns 0.5 for the
    /// last.
    /// </summary>
    private const int EventSteps = 65;

    /// The top edge of a head's topper ink in head units, from its ink row count (a full 384-row sheet when none is listed).
    internal static float RestTopUnits(string id)
    {
        // A null id, or a head missing from HeadArtInk.TopperInkRows, is treated as inking the
        // full sheet.
        return id != null && HeadArtInk.TopperInkRows.TryGetValue(id, out int rows) ? RowsTop(rows) : RowsTop(HeadArtInk.TopperRows);
    }

    /// A row count's top edge in head units.
    private static float RowsTop(int rows)
    {
        // rows / TopperRows of the 150-unit box, measured up from its bottom edge, which sits 75
        // units below the centre at TopperLift 18.75. The full sheet gives 93.75 units, half the
        // sheet 18.75, and 0 rows -56.25.
        return TopperLift + (rows / (float)HeadArtInk.TopperRows - 0.5f) * TopperSize;
    }

    /// The smallest whole-row top edge covering `top` units.
    private static float RoundUpToRows(double top)
    {
        // Inverts RowsTop and rounds the row count up, so the returned top is a whole row at or
        // above top. The 0.001-row tolerance keeps a top already on a row boundary, give or take
        // float error, from being pushed up a row. The clamp keeps the int cast in range for huge
        // or infinite tops.
        double raw = Math.Ceiling(((top - TopperLift) / TopperSize + 0.5) * HeadArtInk.TopperRows - 0.001);
        return RowsTop((int)Math.Max(-1e6, Math.Min(1e6, raw)));
    }

    /// The top of a head's motion envelope in head units: the rest top, raised to whole rows by anything its tracks move above it.
    internal static float EnvelopeTopUnits(string id)
    {
        return EnvelopeTopUnits(id, HeadArtAnim.Heads);
    }

    /// EnvelopeTopUnits against an explicit geometry map.
    internal static float EnvelopeTopUnits(string id, IReadOnlyDictionary<string, HeadArtAnim.Head> geometry)
    {
        // The motion row always comes from Table; only the geometry comes from the argument. A
        // missing id, row or head, or any exception, gives the rest top.
        float rest = RestTopUnits(id);
        try
        {
            if (id == null || geometry == null || !Table.TryGetValue(id, out HeadAnim anim) || anim == null ||
                !geometry.TryGetValue(id, out HeadArtAnim.Head head) || head == null)
            {
                return rest;
            }
            return Envelope(anim, head, rest);
        }
        catch (Exception)
        {
            // Any failure falls back to the rest top.
            return rest;
        }
    }

    /// Hands every point a head's drawing can reach to `visit`: the topper hull at every pose its transform holds, the topper flipbook's frame hulls, overlay hulls and the corners of every shown sprite. With restOnly the head's tracks are ignored and only the rest pose is visited.
    internal static void VisitEnvelope(string id, IReadOnlyDictionary<string, HeadArtAnim.Head> geometry, bool restOnly,
        Action<float, float> visit)
    {
        if (id == null || geometry == null || visit == null || !geometry.TryGetValue(id, out HeadArtAnim.Head head) || head == null)
        {
            return;
        }
        HeadAnim anim = null;
        if (!restOnly)
        {
            // With restOnly, anim stays null, so Visit sees no tracks and reaches only the topper
            // hull at rest.
            Table.TryGetValue(id, out anim);
        }
        Visit(anim, head, visit);
    }

    /// Raises the rest bound to the highest point the head's drawing reaches, rounded up to whole rows.
    private static float Envelope(HeadAnim anim, HeadArtAnim.Head head, float rest)
    {
        // top starts at negative infinity and keeps the highest y any visited point reaches.
        double top = double.NegativeInfinity;
        Visit(anim, head, (x, y) =>
        {
            if (y > top)
            {
                top = y;
            }
        });
        // A topper flipbook's frames each reach up to their own topmost ink row.
        foreach (Track t in anim.Tracks ?? Array.Empty<Track>())
        {
            // Frame ink rows are counted per track, on top of the hull points Visit already gave.
            if (t != null && t.Kind == AnimKind.FrameFlipbook && t.Target == FrameTarget.Topper)
            {
                int[] rows = head.Topper?.InkRows;
                if (rows != null)
                {
                    foreach (int r in rows)
                    {
                        top = Math.Max(top, RowsTop(r));
                    }
                }
            }
        }
        // When nothing was visited, the rest top stands; otherwise the envelope never drops below
        // rest.
        return !(top > double.NegativeInfinity) ? rest : Math.Max(rest, RoundUpToRows(top));
    }

    /// One head's drawable geometry in unit space (y up), handed point by point to `visit`: the topper hull at every topper pose, the topper flipbook frame hulls and overlay hulls at every pose, and every shown sprite's corners.
    private static void Visit(HeadAnim anim, HeadArtAnim.Head head, Action<float, float> visit)
    {
        // A null anim, as VisitEnvelope passes for restOnly, leaves no tracks, so the only pose is
        // the identity.
        Track[] tracks = anim?.Tracks ?? Array.Empty<Track>();
        List<TopperPose> poses = TopperPoses(tracks, head);
        if (head.HasTopper)
        {
            foreach (TopperPose pose in poses)
            {
                VisitHull(head.TopperHull, pose, visit);
            }
        }
        foreach (Track t in tracks)
        {
            if (t == null)
            {
                continue;
            }
            // Every frame's hull is moved through every topper pose, since a flipbook frame can
            // show while the transform holds any pose.
            if (t.Kind == AnimKind.FrameFlipbook && t.Target == FrameTarget.Topper)
            {
                float[][] hulls = head.Topper?.Hulls;
                if (hulls != null)
                {
                    foreach (float[] hull in hulls)
                    {
                        foreach (TopperPose pose in poses)
                        {
                            VisitHull(hull, pose, visit);
                        }
                    }
                }
            }
            else if (t.Kind == AnimKind.OverlayFlipbook)
            {
                // Overlay hulls move with the topper, so each is visited at every topper pose.
                foreach (SpriteSpec o in t.Sprites ?? Array.Empty<SpriteSpec>())
                {
                    HeadArtAnim.Part part = FindPart(head, o?.Part);
                    if (part != null && part.Overlay)
                    {
                        foreach (TopperPose pose in poses)
                        {
                            VisitHull(part.Hull, pose, visit);
                        }
                    }
                }
            }
            else if (t.Kind == AnimKind.SpriteEvent)
            {
                // Sprites are visited through VisitSprite, which also applies their own scale,
                // turn and drift.
                foreach (SpriteSpec s in t.Sprites ?? Array.Empty<SpriteSpec>())
                {
                    if (s != null)
                    {
                        VisitSprite(s, FindPart(head, s.Part), poses, visit);
                    }
                }
            }
        }
    }

    /// The poses the head's first transform track can hold: a loop period sampled at LoopSteps points, or an event's EventSteps samples. Just the identity when the head has no transform track.
    private static List<TopperPose> TopperPoses(Track[] tracks, HeadArtAnim.Head head)
    {
        List<TopperPose> poses = new List<TopperPose>();
        Track t = null;
        foreach (Track track in tracks)
        {
            if (track != null && track.Kind == AnimKind.Transform)
            {
                t = track;
                break;
            }
        }
        if (t == null)
        {
            poses.Add(TopperPose.Identity);
            return poses;
        }
        // A head without a pivot is turned about (0, TopperLift), the centre of the topper box;
        // ValidateRow reports transform tracks on such heads.
        float pivotX = head.HasPivot ? head.PivotX : 0f;
        float pivotY = head.HasPivot ? head.PivotY : TopperLift;
        // Sampled at full amplitude and phase 0, giving one pose per sample.
        if (IsLoop(t))
        {
            for (int i = 0; i < LoopSteps; i++)
            {
                double now = i * (double)t.Period / LoopSteps;
                poses.Add(new TopperPose(pivotX, pivotY, LoopValue(t.Rot, now, 0f, t.Period), LoopValue(t.OffsetY, now, 0f, t.Period), LoopFactor(t.ScaleX, now, 0f, t.Period), LoopFactor(t.ScaleY, now, 0f, t.Period)));
            }
        }
        else
        {
            for (int i = 0; i < EventSteps; i++)
            {
                float p = EventProgress(i);
                poses.Add(new TopperPose(pivotX, pivotY, EventValue(t.Rot, p), EventValue(t.OffsetY, p), EventFactor(t.ScaleX, p), EventFactor(t.ScaleY, p)));
            }
        }
        return poses;
    }

    /// Every finite corner of a hull, moved by a pose. Non-finite corners are skipped.
    private static void VisitHull(float[] hull, TopperPose pose, Action<float, float> visit)
    {
        // A hull is a flat array of x, y pairs; an odd trailing value is ignored.
        if (hull == null)
        {
            return;
        }
        for (int i = 0; i + 1 < hull.Length; i += 2)
        {
            float x0 = hull[i], y0 = hull[i + 1];
            if (float.IsFinite(x0) && float.IsFinite(y0))
            {
                pose.Apply(x0, y0, out double x, out double y);
                visit((float)x, (float)y);
            }
        }
    }

    /// Visits a shown (non-overlay) sprite's scaled, turned and drifted hull corners at every event sample where it is drawn, moved by every topper pose.
    private static void VisitSprite(SpriteSpec s, HeadArtAnim.Part part, List<TopperPose> poses, Action<float, float> visit)
    {
        // Overlay parts and parts without a hull add nothing here; overlays are visited with the
        // topper hulls instead.
        if (part == null || part.Overlay || part.Hull == null)
        {
            return;
        }
        // A squashing sprite also reaches its centre line, so each corner is visited at full width and at zero width.
        int squashes = s.SquashX.Shape == AnimShape.None ? 1 : 2;
        // Uses the same visibility thresholds as Evaluate at amplitude 1, so samples where the
        // sprite would be skipped add no points.
        for (int i = 0; i < EventSteps; i++)
        {
            float p = EventProgress(i);
            float scale = EventFactor(s.Scale, p);
            float alpha = EventFactor(s.Alpha, p);
            if (scale < SpriteMinScale || alpha < SpriteMinAlpha)
            {
                continue;
            }
            // The same turn Evaluate applies, folded together with the scale into cos and sin, so
            // each corner is scaled, turned, then moved by the drift from the part's anchor.
            double turn = s.TurnDeg * Clamp01(WindowQ(s.Scale, p)) * (Math.PI / 180.0);
            double cos = Math.Cos(turn) * scale;
            double sin = Math.Sin(turn) * scale;
            double tx = part.AnchorX + EventValue(s.DriftX, p);
            double ty = part.AnchorY + EventValue(s.DriftY, p);
            for (int c = 0; c + 1 < part.Hull.Length; c += 2)
            {
                float hx = part.Hull[c], hy = part.Hull[c + 1];
                if (!float.IsFinite(hx) || !float.IsFinite(hy))
                {
                    continue;
                }
                for (int q = 0; q < squashes; q++)
                {
                    // q 1 visits the corner with x collapsed to 0, the width a squash of 0 gives.
                    // ValidateRow keeps the squash within [0, 1], and every step here is affine,
                    // so squashed corners lie between the two visited points.
                    double lx = q == 0 ? hx : 0;
                    double ax = tx + cos * lx - sin * hy;
                    double ay = ty + sin * lx + cos * hy;
                    foreach (TopperPose pose in poses)
                    {
                        pose.Apply(ax, ay, out double x, out double y);
                        visit((float)x, (float)y);
                    }
                }
            }
        }
    }

    /// A head's part-geometry entry by name, or null.
    private static HeadArtAnim.Part FindPart(HeadArtAnim.Head head, string name)
    {
        // A null name or part list gives null. Names compare with string ==, which is ordinal.
        if (name == null || head.Parts == null)
        {
            return null;
        }
        foreach (HeadArtAnim.Part p in head.Parts)
        {
            if (p != null && p.Name == name)
            {
                return p;
            }
        }
        return null;
    }

    /// The event progress at sample i: 0 to 1 over the first 64 samples, then the midpoint.
    private static float EventProgress(int i)
    {
        // i / 63 for i up to 63 gives 0, 1/63, …, 1, and i 64 gives 0.5. The divisor is
        // MaxSpringSubsteps - 1, which is 63.
        return i >= MaxSpringSubsteps ? 0.5f : i / (float)(MaxSpringSubsteps - 1);
    }

    private static float Clamp01(float v)
    {
        return v < 0f ? 0f : v > 1f ? 1f : v;
    }

    private static float WindowQ(in Curve c, float p)
    {
        // Progress through a curve's window: for SinBump(0.15, 0.9), p 0.525 gives 0.5. A curve
        // without a positive window returns p itself, and callers clamp the result.
        float span = c.Window1 - c.Window0;
        return span > 0f ? (p - c.Window0) / span : p;
    }

    private static float LoopValue(in Curve c, double now, float phase01, float period)
    {
        // No curve, or a period that is not positive (NaN included), reads as 0.
        if (c.Shape == AnimShape.None || !(period > 0f))
        {
            return 0f;
        }
        // The phase shifts the clock by phase01 of a period, and u is the time within the period,
        // in [0, period). Period 3, phase 0.5 and now 1 give u 2.5.
        double t = now + phase01 * period;
        float u = (float)(t - Math.Floor(t / period) * period);
        double ang = 2.0 * Math.PI * u / period;
        switch (c.Shape)
        {
            case AnimShape.Sine:
                // A sine loop makes one full cycle per period, starting at 0.
                return c.Amplitude * (float)Math.Sin(ang);
            case AnimShape.RaisedCosine:
                return c.Amplitude * (float)(0.5 - 0.5 * Math.Cos(ang));
            default:
                // Keyed and other shapes are read as an event curve at the fraction u / period, so
                // their keys describe one period from p 0 to 1.
                return EventValue(c, u / period);
        }
    }

    private static float EventValue(in Curve c, float p)
    {
        switch (c.Shape)
        {
            case AnimShape.Sine:
                // As an event, a sine makes one full cycle over the event and ends back at 0.
                return c.Amplitude * (float)Math.Sin(2.0 * Math.PI * p);
            case AnimShape.RaisedCosine:
                return c.Amplitude * (float)(0.5 - 0.5 * Math.Cos(2.0 * Math.PI * p));
            case AnimShape.Keys:
                // Keys interpolate with smoothstep, Polyline linearly; both hold their end values
                // outside the keys.
                return KeysAt(c.Keys, p, false);
            case AnimShape.Polyline:
                return KeysAt(c.Keys, p, true);
            case AnimShape.SinBump:
            {
                float span = c.Window1 - c.Window0;
                if (!(span > 0f))
                {
                    return 0f;
                }
                // q is progress through the window. Outside it the bump is 0; inside it is
                // sin(πq), peaking at 1 midway.
                float q = (p - c.Window0) / span;
                return q >= 0f && q <= 1f ? (float)Math.Sin(Math.PI * q) : 0f;
            }
            case AnimShape.AttackDecay:
            {
                float k = c.Split;
                if (!(k > 0f && k < 1f))
                {
                    return 0f;
                }
                // Eases up to 1 at the split, then back down to 0 at p 1. With split 0.2, p 0.1
                // gives Ease(0.5) = 0.5, and p 0.6 gives 1 - Ease(0.5) = 0.5.
                return p < k ? Ease(p / k) : 1f - Ease((p - k) / (1f - k));
            }
            default:
                return 0f;
        }
    }

    private static float LoopFactor(in Curve c, double now, float phase01, float period)
    {
        // A missing curve reads as the factor 1 rather than 0, so it leaves a scale or alpha
        // unchanged.
        return c.Shape == AnimShape.None ? 1f : LoopValue(c, now, phase01, period);
    }

    private static float EventFactor(in Curve c, float p)
    {
        return c.Shape == AnimShape.None ? 1f : EventValue(c, p);
    }

    /// Cosine ease over [0, 1].
    private static float Ease(float x)
    {
        // 0 at 0, 0.5 at 0.5 and 1 at 1. Its input is clamped first, so AttackDecay holds 0 or 1
        // beyond its halves.
        return (float)(0.5 - 0.5 * Math.Cos(Math.PI * Clamp01(x)));
    }

    /// A keyframe value at progress p: before the first key it holds the first value, between keys it interpolates (smoothstep or linear), past the last key it holds the last value.
    private static float KeysAt(float[] keys, float p, bool linear)
    {
        // n counts whole (p, v) pairs; an odd trailing value is ignored.
        int n = keys == null ? 0 : keys.Length / 2;
        if (keys == null || n == 0)
        {
            return 0f;
        }
        if (p <= keys[0])
        {
            return keys[1];
        }
        // Finds the first pair whose later p is at or past p. Keys interpolate with smoothstep
        // a²(3 - 2a), Polyline linearly. Cowboy's Rot at p 0.125 sits halfway between (0, 0) and
        // (0.25, -8), so a is 0.5, smoothstep is 0.5, and the value is -4.
        for (int i = 0; i + 1 < n; i++)
        {
            float t1 = keys[2 * i];
            float t2 = keys[2 * i + 2];
            if (p <= t2)
            {
                float v1 = keys[2 * i + 1];
                float v2 = keys[2 * i + 3];
                // Equal or falling p values cannot be divided by, so the later value is taken.
                if (t2 <= t1)
                {
                    return v2;
                }
                float a = (p - t1) / (t2 - t1);
                return v1 + (v2 - v1) * (linear ? a : a * a * (3f - 2f * a));
            }
        }
        // p beyond the last key holds the last value.
        return keys[2 * n - 1];
    }

    private static bool IsLoop(Track t)
    {
        // A positive Period marks a loop; 0 or NaN does not.
        return t.Period > 0f;
    }
}
