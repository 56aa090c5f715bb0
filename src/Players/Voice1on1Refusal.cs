namespace SharePermissions.Players
{
    /// <summary>Why a 1-on-1 invite could not be opened (Voice1on1Invites.TryOpen); None opens it.</summary>
    internal enum Voice1on1Refusal
    {
        None,
        Invalid,
        Busy,
        NoAnswerCooldown,
        DeclineCooldown,
    }
}
