namespace SharePermissions.Players
{
    /// <summary>One frame of a running spectate, as SpectateRules.EndReason reads it; filled by ModSpectate.</summary>
    internal struct SpectateTickFacts
    {
        internal bool CameraAlive;
        internal bool CameraInNormalState;
        internal bool SelfAlive;
        internal bool StartedDead;
        internal bool TargetPresent;
        internal bool TargetIsHost;
        /// <summary>The watcher's health this frame; compared with LastHealth, the previous frame's.</summary>
        internal int Health;
        internal int LastHealth;
        internal bool MayUse;
        internal bool PlaceAllows;
        internal bool SelfTumbling;
        internal bool SelfInVehicle;
        internal bool GettingUp;
        internal bool EscPressed;
    }
}
