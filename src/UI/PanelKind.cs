namespace SharePermissions.UI
{
    /// <summary>Which mod panel the current place and role call for (ModPanel.CurrentKind); None shows none.</summary>
    internal enum PanelKind
    {
        None,
        MainMenu,
        Host,
        Moderator,
        PlayerCalls,
        PlayerSettings,
    }
}
