namespace SharePermissions.Players
{
    /// <summary>What SpectateRules.Check and Offers decide a spectate start from; filled by ModSpectate.</summary>
    internal struct SpectateStartFacts
    {
        internal bool MayUse;
        internal bool PlaceAllows;
        internal bool SelfAlive;
        internal bool SelfHasDeathHead;
        internal bool SelfDeadCameraReady;
        internal bool TargetIsSelf;
        internal bool TargetPresent;
        internal bool TargetIsHost;
        internal bool SpectateCameraUp;
    }
}
