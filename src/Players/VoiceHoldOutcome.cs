namespace SharePermissions.Players
{
    /// <summary>The result of a voice-hold request; crosses the wire as VoiceHoldCore.TokenFor's words.</summary>
    internal enum VoiceHoldOutcome
    {
        Set,
        Cleared,
        Protected,
        Gone,
        Failed,
        NotAMod,
    }
}
