/*
 * Mutable pose result: topper scales and tint start at 1, other numbers at 0, and Parts is empty
 * rather than null.
 */
namespace SharePermissions.UI
{
    internal sealed class HeadPose
    {
        internal float TopperRotDeg, TopperOffsetY;
        internal float TopperScaleX = 1f, TopperScaleY = 1f, TopperTint = 1f;
        internal int TopperFrame, EyesFrame, DomeFrame;
        internal float PupilX, PupilY;
        internal PartPose[] Parts = System.Array.Empty<PartPose>();
    }
}
