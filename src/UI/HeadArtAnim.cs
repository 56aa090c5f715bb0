/*
 * Builds, once when the class is first used, the static tables of animation geometry: the list of
 * sheet names in Files and the map from head id to Head record in Heads. Three small factories do
 * all the building. Sprite makes a one-file Part, Overlay makes a Part that steps through numbered
 * files, and Frames makes a FrameSet; Overlay and Frames name their files through Numbered as
 * stem_1 to stem_n. Every hull these factories assign is the one shared Square array, anchors and
 * pivots are left at 0, and InkRows is left empty. Heads uses an ordinal comparer, so head ids
 * match case-sensitively with no culture rules. Its entries use indexer initializers, so a
 * repeated id would quietly replace the earlier record instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace SharePermissions.UI
{
    /// <summary>
    /// The animation art's geometry, as tools/HeadArt/make_heads.py writes it from the embedded
    /// animation sheets: the sheet files, and per animated head its parts, frame sets, topper hull
    /// and pivot, in head units (y up). HeadArt checks Files against the embedded
    /// "SharePermissions.HeadAnim.*" sheets; HeadAnimCore checks its motion table against Heads.
    ///
    /// This build embeds blank placeholder sheets, so this is a placeholder table over them: one
    /// blank sheet per file the motion table needs (each part's file, each overlay and frame-set
    /// frame after frame 0), every hull the same small square, anchors and pivots at 0, and no ink
    /// rows, since a blank sheet has no ink.
    /// </summary>
    internal static class HeadArtAnim
    {
        /// <summary>One flipbook's frames (eyes, dome or topper): the generated files after the shipped frame 0.</summary>
        internal sealed class FrameSet
        {
            /// <summary>
            /// One name per frame after frame 0, so a set built by Frames(stem, n) holds n names
            /// and n hulls; Files.Length counts the extra frames, not every frame.
            /// </summary>
            internal string[] Files = Array.Empty<string>();
            /// <summary>Each frame's outline as x,y pairs.</summary>
            internal float[][] Hulls = Array.Empty<float[]>();
            /// <summary>Each frame's topmost ink row.</summary>
            internal int[] InkRows = Array.Empty<int>();
        }

        /// <summary>A named extra part: a sprite placed at its anchor, or an overlay stepped through its files.</summary>
        internal sealed class Part
        {
            /// <summary>
            /// Names repeat across heads (many heads have a "twinkle"), so Name alone does not
            /// single out one part in the whole table.
            /// </summary>
            internal string Name = "";
            /// <summary>
            /// True only for parts built by Overlay, whose Files are numbered stem_1 to stem_n;
            /// Sprite leaves it false and gives exactly one file, the sheet name itself with no
            /// number added.
            /// </summary>
            internal bool Overlay;
            /// <summary>
            /// For example, Overlay("lids", "owl_lids", 2) gives owl_lids_1 and owl_lids_2, while
            /// Sprite("twinkle", "owl_twinkle") would give the single name owl_twinkle; every name
            /// here must match an entry in Files.
            /// </summary>
            internal string[] Files = Array.Empty<string>();
            /// <summary>The outline as x,y pairs, about the anchor for a sprite.</summary>
            internal float[] Hull = Array.Empty<float>();
            /// <summary>
            /// Neither factory sets the anchor, so AnchorX and AnchorY are 0 for every part, and a
            /// sprite's Square hull is centred on the origin.
            /// </summary>
            internal float AnchorX;
            internal float AnchorY;
        }

        /// <summary>One animated head's geometry.</summary>
        internal sealed class Head
        {
            /// <summary>
            /// Defaults to an empty array, not null, so heads without extra parts, such as alien or
            /// spiral, can be looped over without a null check.
            /// </summary>
            internal Part[] Parts = Array.Empty<Part>();
            /// <summary>
            /// Every entry that sets this also sets TopperHull. Some of those heads, such as alert
            /// and antenna, have no Topper frame set, so HasTopper does not mean Topper is
            /// non-null.
            /// </summary>
            internal bool HasTopper;
            /// <summary>
            /// No entry in Heads sets TopperBody or TopperFacing, so both are false for every head.
            /// </summary>
            internal bool TopperBody;
            internal bool TopperFacing;
            /// <summary>
            /// Unlike the other array fields, this has no empty default: heads without a topper
            /// (the dome or eyes only heads, googly and visor) keep it null.
            /// </summary>
            internal float[] TopperHull;
            /// <summary>
            /// Set on heads such as antenna, clown and witch, but PivotX and PivotY are never
            /// assigned, so the pivot is at 0,0 wherever it is set. Heads without it also read 0,0,
            /// so only this flag tells the two apart.
            /// </summary>
            internal bool HasPivot;
            internal float PivotX;
            internal float PivotY;
            /// <summary>
            /// Eyes and Dome are null when the head does not animate that feature. Cyclops,
            /// triclops, wink and zombie set both, and googly and visor set neither.
            /// </summary>
            internal FrameSet Eyes;
            internal FrameSet Dome;
            /// <summary>
            /// In the entries of Heads, Topper is only ever set together with HasTopper; arrow and
            /// tears have the longest sets, at 4 frames.
            /// </summary>
            internal FrameSet Topper;
        }

        /// <summary>The one hull of the placeholder art: a small square about the origin.</summary>
        private static readonly float[] Square = { -1f, -1f, 1f, -1f, 1f, 1f, -1f, 1f };

        /// <summary>
        /// Assigns the shared Square array itself, as Overlay and Frames also do, so every hull in
        /// the table is one object and a write into any of them changes them all. Static
        /// initializers run in declaration order, and Square is declared above Files and Heads, so
        /// it is already set when Heads calls these factories; if Square were declared below Heads,
        /// every hull would be null.
        /// </summary>
        private static Part Sprite(string name, string file) =>
            new Part { Name = name, Files = new[] { file }, Hull = Square };

        /// <summary>
        /// frames becomes the number of numbered files, but the part keeps a single Hull for all of
        /// them; Overlay("snort", "pig_snort", 2) gives pig_snort_1 and pig_snort_2, both outlined
        /// by Square.
        /// </summary>
        private static Part Overlay(string name, string stem, int frames) =>
            new Part { Name = name, Overlay = true, Files = Numbered(stem, frames), Hull = Square };

        /// <summary>
        /// Returns a set with one hull per file, so Files and Hulls always have the same length.
        /// InkRows keeps its empty default whatever the frame count.
        /// </summary>
        private static FrameSet Frames(string stem, int frames)
        {
            float[][] hulls = new float[frames][];
            // Fills every slot with the same Square reference, not with copies; for example,
            // Frames("spiral_eyes", 11) gives 11 hull slots that all point to one array.
            Array.Fill(hulls, Square);
            return new FrameSet { Files = Numbered(stem, frames), Hulls = hulls };
        }

        /// <summary>The files stem_1 to stem_count: frame 0 is the hidden overlay or the shipped art.</summary>
        private static string[] Numbered(string stem, int count)
        {
            // A count of 0 gives an empty array; a negative count throws OverflowException when
            // the array is created.
            string[] files = new string[count];
            for (int i = 0; i < count; i++)
            {
                // Numbering starts at 1 because frame 0 is never named here.
                // Numbered("spiral_eyes", 11) gives spiral_eyes_1 to spiral_eyes_11, which is why
                // Files, kept in ordinal order, lists spiral_eyes_10 and spiral_eyes_11 between _1
                // and _2.
                files[i] = stem + "_" + (i + 1);
            }
            return files;
        }

        /// <summary>Every animation sheet, by its name between "SharePermissions.HeadAnim." and ".png".</summary>
        internal static readonly string[] Files =
        {
            "alien_dome_1", "alien_dome_2", "angry_dome_1", "angry_dome_2", "arrow_topper_1", "arrow_topper_2",
            "arrow_topper_3", "arrow_topper_4", "astronaut_twinkle", "bandit_topper_1", "bandit_topper_2",
            "beanie_topper_1", "beanie_topper_2", "bear_topper_1", "bear_topper_2", "blush_fluster_1",
            "blush_fluster_2", "boxy_dome_1", "boxy_dome_2", "bunny_topper_1", "bunny_topper_2",
            "captain_twinkle", "capybara_lids_1", "capybara_lids_2", "cat_topper_1", "cyclops_dome_1",
            "cyclops_dome_2", "cyclops_eyes_1", "dollar_eyes_1", "dollar_eyes_2", "earmuffs_snowflake",
            "flames_topper_1", "flames_topper_2", "flames_topper_3", "flowercrown_butterfly", "gentleman_glint",
            "gentleman_twinkle", "glasses_twinkle", "goggles_twinkle", "gradcap_topper_1", "gradcap_topper_2",
            "halo_twinkle", "hardhat_nut", "hardhat_twinkle", "hearts_eyes_1", "hearts_eyes_2", "imp_eyes_1",
            "imp_eyes_2", "imp_eyes_3", "knight_twinkle", "mohawk_topper_1", "mohawk_topper_2",
            "monster_zap_l1", "monster_zap_l2", "monster_zap_r1", "monster_zap_r2", "nest_topper_1",
            "nest_topper_2", "owl_lids_1", "owl_lids_2", "panda_lids_1", "panda_lids_2",
            "partyhat_confetti_blue", "partyhat_confetti_cyan", "partyhat_confetti_green",
            "partyhat_confetti_pink", "partyhat_confetti_red", "partyhat_confetti_yellow", "pharaoh_twinkle",
            "pig_snort_1", "pig_snort_2", "pixel_eyes_1", "pixel_eyes_2", "pixel_eyes_3", "propeller_topper_1",
            "propeller_topper_2", "propeller_topper_3", "pumpkin_topper_1", "pumpkin_topper_2",
            "pumpkin_topper_3", "raincloud_topper_1", "raincloud_topper_2", "raincloud_topper_3",
            "shades_twinkle", "sleepy_dome_1", "sleepy_dome_2", "sparkle_eyes_1", "sparkle_eyes_2",
            "spiral_eyes_1", "spiral_eyes_10", "spiral_eyes_11", "spiral_eyes_2", "spiral_eyes_3",
            "spiral_eyes_4", "spiral_eyes_5", "spiral_eyes_6", "spiral_eyes_7", "spiral_eyes_8",
            "spiral_eyes_9", "stars_eyes_1", "stars_eyes_2", "stars_eyes_3", "target_eyes_1", "target_eyes_2",
            "tears_topper_1", "tears_topper_2", "tears_topper_3", "tears_topper_4", "threed_topper_1",
            "threed_topper_2", "triclops_dome_1", "triclops_dome_2", "triclops_dome_3", "triclops_eyes_1",
            "triclops_eyes_2", "triclops_eyes_3", "unicorn_twinkle", "ushanka_topper_1", "ushanka_topper_2",
            "vampire_twinkle", "viking_twinkle", "wink_dome_1", "wink_dome_2", "wink_eyes_1", "wizard_twinkle",
            "xeyes_eyes_1", "xeyes_eyes_2", "xeyes_eyes_3", "zombie_dome_1", "zombie_dome_2", "zombie_eyes_1"
        };

        /// <summary>The geometry of every animated head, by head id.</summary>
        internal static readonly IReadOnlyDictionary<string, Head> Heads =
            new Dictionary<string, Head>(StringComparer.Ordinal)
            {
                ["alert"] = new Head { HasTopper = true, TopperHull = Square },
                ["alien"] = new Head { Dome = Frames("alien_dome", 2) },
                ["angry"] = new Head { Dome = Frames("angry_dome", 2) },
                ["antenna"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["arrow"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("arrow_topper", 4) },
                ["astronaut"] = new Head { Parts = new[] { Sprite("twinkle", "astronaut_twinkle") }, HasTopper = true, TopperHull = Square },
                ["bandage"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["bandit"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("bandit_topper", 2) },
                ["beanie"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("beanie_topper", 2) },
                ["bear"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("bear_topper", 2) },
                ["blush"] = new Head { Parts = new[] { Overlay("fluster", "blush_fluster", 2) }, HasTopper = true, TopperHull = Square },
                ["boxy"] = new Head { Dome = Frames("boxy_dome", 2) },
                ["bunny"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("bunny_topper", 2) },
                ["captain"] = new Head { Parts = new[] { Sprite("twinkle", "captain_twinkle") }, HasTopper = true, TopperHull = Square },
                ["capybara"] = new Head { Parts = new[] { Overlay("lids", "capybara_lids", 2) }, HasTopper = true, TopperHull = Square },
                ["cat"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("cat_topper", 1) },
                ["clown"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["cone"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["cowboy"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["cyclops"] = new Head { Dome = Frames("cyclops_dome", 2), Eyes = Frames("cyclops_eyes", 1) },
                ["dizzy"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["dollar"] = new Head { Eyes = Frames("dollar_eyes", 2) },
                ["earmuffs"] = new Head { Parts = new[] { Sprite("snowflake", "earmuffs_snowflake") }, HasTopper = true, TopperHull = Square, HasPivot = true },
                ["flames"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("flames_topper", 3) },
                ["flowercrown"] = new Head { Parts = new[] { Sprite("butterfly", "flowercrown_butterfly") }, HasTopper = true, TopperHull = Square },
                ["gentleman"] = new Head
                {
                    Parts = new[]
                    {
                        Sprite("glint", "gentleman_glint"),
                        Sprite("twinkle", "gentleman_twinkle")
                    },
                    HasTopper = true, TopperHull = Square
                },
                ["glasses"] = new Head { Parts = new[] { Sprite("twinkle", "glasses_twinkle") }, HasTopper = true, TopperHull = Square },
                ["goggles"] = new Head { Parts = new[] { Sprite("twinkle", "goggles_twinkle") }, HasTopper = true, TopperHull = Square },
                ["googly"] = new Head(),
                ["gradcap"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("gradcap_topper", 2) },
                ["halo"] = new Head { Parts = new[] { Sprite("twinkle", "halo_twinkle") }, HasTopper = true, TopperHull = Square, HasPivot = true },
                ["hardhat"] = new Head
                {
                    Parts = new[]
                    {
                        Sprite("nut", "hardhat_nut"),
                        Sprite("twinkle", "hardhat_twinkle")
                    },
                    HasTopper = true, TopperHull = Square, HasPivot = true
                },
                ["hearts"] = new Head { Eyes = Frames("hearts_eyes", 2) },
                ["idea"] = new Head { HasTopper = true, TopperHull = Square },
                ["imp"] = new Head { Eyes = Frames("imp_eyes", 3) },
                ["jester"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["knight"] = new Head { Parts = new[] { Sprite("twinkle", "knight_twinkle") }, HasTopper = true, TopperHull = Square },
                ["mohawk"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("mohawk_topper", 2) },
                ["monster"] = new Head
                {
                    Parts = new[]
                    {
                        Sprite("zap_l1", "monster_zap_l1"),
                        Sprite("zap_l2", "monster_zap_l2"),
                        Sprite("zap_r1", "monster_zap_r1"),
                        Sprite("zap_r2", "monster_zap_r2")
                    },
                    HasTopper = true, TopperHull = Square
                },
                ["mushroom"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["music"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["mustache"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["nest"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("nest_topper", 2) },
                ["owl"] = new Head { Parts = new[] { Overlay("lids", "owl_lids", 2) }, HasTopper = true, TopperHull = Square },
                ["panda"] = new Head { Parts = new[] { Overlay("lids", "panda_lids", 2) }, HasTopper = true, TopperHull = Square },
                ["partyhat"] = new Head
                {
                    Parts = new[]
                    {
                        Sprite("confetti_red", "partyhat_confetti_red"),
                        Sprite("confetti_yellow", "partyhat_confetti_yellow"),
                        Sprite("confetti_blue", "partyhat_confetti_blue"),
                        Sprite("confetti_green", "partyhat_confetti_green"),
                        Sprite("confetti_pink", "partyhat_confetti_pink"),
                        Sprite("confetti_cyan", "partyhat_confetti_cyan")
                    },
                    HasTopper = true, TopperHull = Square
                },
                ["pharaoh"] = new Head { Parts = new[] { Sprite("twinkle", "pharaoh_twinkle") }, HasTopper = true, TopperHull = Square },
                ["pig"] = new Head { Parts = new[] { Overlay("snort", "pig_snort", 2) }, HasTopper = true, TopperHull = Square },
                ["pixel"] = new Head { Eyes = Frames("pixel_eyes", 3) },
                ["propeller"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("propeller_topper", 3) },
                ["pumpkin"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("pumpkin_topper", 3) },
                ["question"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["raincloud"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("raincloud_topper", 3) },
                ["shades"] = new Head { Parts = new[] { Sprite("twinkle", "shades_twinkle") }, HasTopper = true, TopperHull = Square },
                ["sharkfin"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["sleepy"] = new Head { Dome = Frames("sleepy_dome", 2) },
                ["sombrero"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["sparkle"] = new Head { Eyes = Frames("sparkle_eyes", 2) },
                ["spiral"] = new Head { Eyes = Frames("spiral_eyes", 11) },
                ["sprout"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["stars"] = new Head { Eyes = Frames("stars_eyes", 3) },
                ["target"] = new Head { Eyes = Frames("target_eyes", 2) },
                ["tears"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("tears_topper", 4) },
                ["threed"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("threed_topper", 2) },
                ["triclops"] = new Head { Dome = Frames("triclops_dome", 3), Eyes = Frames("triclops_eyes", 3) },
                ["unibrow"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["unicorn"] = new Head { Parts = new[] { Sprite("twinkle", "unicorn_twinkle") }, HasTopper = true, TopperHull = Square },
                ["ushanka"] = new Head { HasTopper = true, TopperHull = Square, Topper = Frames("ushanka_topper", 2) },
                ["vampire"] = new Head { Parts = new[] { Sprite("twinkle", "vampire_twinkle") }, HasTopper = true, TopperHull = Square },
                ["viking"] = new Head { Parts = new[] { Sprite("twinkle", "viking_twinkle") }, HasTopper = true, TopperHull = Square },
                ["visor"] = new Head(),
                ["wink"] = new Head { Dome = Frames("wink_dome", 2), Eyes = Frames("wink_eyes", 1) },
                ["witch"] = new Head { HasTopper = true, TopperHull = Square, HasPivot = true },
                ["wizard"] = new Head { Parts = new[] { Sprite("twinkle", "wizard_twinkle") }, HasTopper = true, TopperHull = Square },
                ["xeyes"] = new Head { Eyes = Frames("xeyes_eyes", 3) },
                ["zombie"] = new Head { Dome = Frames("zombie_dome", 2), Eyes = Frames("zombie_eyes", 1) }
            };
    }
}
