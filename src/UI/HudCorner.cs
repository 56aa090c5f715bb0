namespace SharePermissions.UI
{
    /// <summary>The screen corner a HUD list sits in (ModConfig.PrivateChannelHudCorner, kept by name in the .cfg).</summary>
    internal enum HudCorner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
    }
}
