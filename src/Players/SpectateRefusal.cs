namespace SharePermissions.Players
{
    /// <summary>Why a spectate may not start (SpectateRules.Check), in the order the gates run; None starts it.</summary>
    internal enum SpectateRefusal
    {
        None,
        NotAllowed,
        WrongPlace,
        SelfNotReady,
        TargetUnavailable,
        TargetIsHost,
        AlreadySpectating,
    }
}
