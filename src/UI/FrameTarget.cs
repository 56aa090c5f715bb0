namespace SharePermissions.UI
{
    /// <summary>The head part a flipbook Track flips the frames of.</summary>
    internal enum FrameTarget
    {
        Dome,
        Eyes,
        Topper,
    }
}
