namespace SharePermissions.Core
{
    /// <summary>
    /// The result of a revive &amp; heal; crosses the wire as ReviveGrabbedResultCommand's words.
    /// An assessment answers None when nothing stands in the way.
    /// </summary>
    internal enum ReviveHealOutcome
    {
        None,
        Revived,
        Healed,
        Full,
        NotHolding,
        NotLevel,
        NotAMod,
    }
}
