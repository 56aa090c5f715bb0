namespace SharePermissions.UI
{
    /// <summary>What a head animation Track does; it decides which of the track's fields are read.</summary>
    internal enum AnimKind
    {
        Transform,
        Tint,
        PupilOffset,
        PupilSpring,
        FrameFlipbook,
        OverlayFlipbook,
        SpriteEvent,
    }
}
