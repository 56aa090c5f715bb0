namespace SharePermissions.UI
{
    /// <summary>What a head animation's amplitude follows; all tracks of one head share it.</summary>
    internal enum AnimGate
    {
        None,
        OwnTalk,
        LobbyQuiet,
    }
}
