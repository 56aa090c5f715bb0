namespace SharePermissions.Players
{
    /// <summary>Why a running spectate ends (SpectateRules.EndReason); None keeps it going.</summary>
    internal enum SpectateEnd
    {
        None,
        CameraGone,
        SelfRevived,
        SelfDied,
        TargetLeft,
        Hurt,
        LevelEnded,
        SelfMoved,
        Stopped,
    }
}
