namespace SharePermissions.UI
{
    // Pure Unity-free port of the HUD's anchor/inset/grow table: anchor pin, pivot pin, the 40 px inset magnitude, and the vertical grow direction for each of the four corners.
    internal readonly struct HudPlacement
    {
        internal readonly float AnchorX, AnchorY, PivotX, PivotY, InsetX, InsetY, GrowSign;

        /// <summary>
        /// Anchor and pivot use the same 0/1 values, so the corner of the element sits on the
        /// matching screen corner before the inset is applied.
        /// </summary>
        internal HudPlacement(float ax, float ay, float px, float py, float ix, float iy, float grow)
        {
            AnchorX = ax;
            AnchorY = ay;
            PivotX = px;
            PivotY = py;
            InsetX = ix;
            InsetY = iy;
            GrowSign = grow;
        }
    }

    internal static class HudLayout
    {
        internal const float Inset = 40f;

        internal static HudPlacement For(HudCorner corner)
        {
            switch (corner)
            {
                case HudCorner.TopLeft:
                    // Top corners use a negative Y inset to move down from the top edge and grow
                    // downward (GrowSign -1).
                    return new HudPlacement(0f, 1f, 0f, 1f, Inset, -Inset, -1f);
                case HudCorner.BottomLeft:
                    return new HudPlacement(0f, 0f, 0f, 0f, Inset, Inset, 1f);
                case HudCorner.BottomRight:
                    // Right corners use a negative X inset to move left from the right edge;
                    // bottom corners grow upward.
                    return new HudPlacement(1f, 0f, 1f, 0f, -Inset, Inset, 1f);
                // Any value other than the three listed, including an out-of-range enum, falls
                // back to top-right.
                default: // TopRight
                    return new HudPlacement(1f, 1f, 1f, 1f, -Inset, -Inset, -1f);
            }
        }
    }
}
