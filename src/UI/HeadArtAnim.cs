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
    /// This build embeds no animation sheets, so the table is empty: no file is listed, no head has
    /// animation geometry, and HeadArt keeps every head at its rest art.
    /// </summary>
    internal static class HeadArtAnim
    {
        /// <summary>One flipbook's frames (eyes, dome or topper): the generated files after the shipped frame 0.</summary>
        internal sealed class FrameSet
        {
            internal string[] Files = Array.Empty<string>();
            /// <summary>Each frame's outline as x,y pairs.</summary>
            internal float[][] Hulls = Array.Empty<float[]>();
            /// <summary>Each frame's topmost ink row.</summary>
            internal int[] InkRows = Array.Empty<int>();
        }

        /// <summary>A named extra part: a sprite placed at its anchor, or an overlay stepped through its files.</summary>
        internal sealed class Part
        {
            internal string Name = "";
            internal bool Overlay;
            internal string[] Files = Array.Empty<string>();
            /// <summary>The outline as x,y pairs, about the anchor for a sprite.</summary>
            internal float[] Hull = Array.Empty<float>();
            internal float AnchorX;
            internal float AnchorY;
        }

        /// <summary>One animated head's geometry.</summary>
        internal sealed class Head
        {
            internal Part[] Parts = Array.Empty<Part>();
            internal bool HasTopper;
            internal bool TopperBody;
            internal bool TopperFacing;
            internal float[] TopperHull;
            internal bool HasPivot;
            internal float PivotX;
            internal float PivotY;
            internal FrameSet Eyes;
            internal FrameSet Dome;
            internal FrameSet Topper;
        }

        /// <summary>Every animation sheet, by its name between "SharePermissions.HeadAnim." and ".png".</summary>
        internal static readonly string[] Files = Array.Empty<string>();

        /// <summary>The geometry of every animated head, by head id.</summary>
        internal static readonly IReadOnlyDictionary<string, Head> Heads =
            new Dictionary<string, Head>(StringComparer.Ordinal);
    }
}
