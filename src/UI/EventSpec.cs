/*
 * Immutable set of seven floats for one event: Length, the FirstMin..FirstMax and GapMin..GapMax
 * ranges, AgainChance and AgainGap. The constructor stores them unchanged in that order.
 */
namespace SharePermissions.UI
{
    internal readonly struct EventSpec
    {
        internal readonly float Length;
        internal readonly float FirstMin;
        internal readonly float FirstMax;
        internal readonly float GapMin;
        internal readonly float GapMax;
        internal readonly float AgainChance;
        internal readonly float AgainGap;

        internal EventSpec(float length, float firstMin, float firstMax,
                           float gapMin, float gapMax, float againChance, float againGap)
        {
            Length = length;
            FirstMin = firstMin;
            FirstMax = firstMax;
            GapMin = gapMin;
            GapMax = gapMax;
            AgainChance = againChance;
            AgainGap = againGap;
        }
    }
}
