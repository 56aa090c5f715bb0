/*
 * Immutable triple that pairs a From..To range with a Frame index, stored unchanged.
 */
namespace SharePermissions.UI
{
    internal readonly struct FrameStep
    {
        internal readonly float From;
        internal readonly float To;
        internal readonly int Frame;

        internal FrameStep(float from, float to, int frame)
        {
            From = from;
            To = to;
            Frame = frame;
        }
    }
}
