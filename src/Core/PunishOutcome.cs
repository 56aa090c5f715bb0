namespace SharePermissions.Core
{
    /// <summary>The result of punishing a spectated player; crosses the wire as PunishSpectatedResultCommand's words.</summary>
    internal enum PunishOutcome
    {
        Punished,
        TooHurt,
        Dead,
        NotLevel,
        Protected,
        Wait,
        NotWatching,

        /// <summary>PunishKey's name for a punish that goes (or went) through: the same value as Punished.</summary>
        Ok = Punished,
    }
}
