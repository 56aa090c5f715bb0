namespace SharePermissions.Voice;

/// <summary>
/// Whether the microphone tee copies what the game's microphone reads into the private channel's
/// ring. Set on the main thread by <see cref="PrivateVoiceClient"/> each frame, read on the audio
/// thread by <see cref="MicTee"/>, so it is a plain volatile flag.
/// </summary>
internal static class PrivateVoiceGate
{
    private static volatile bool wantCapture;

    /// <summary>True while the private channel is on for this client.</summary>
    internal static bool WantCapture
    {
        get => wantCapture;
        set => wantCapture = value;
    }
}
