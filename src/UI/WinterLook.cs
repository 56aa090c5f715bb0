namespace SharePermissions.UI
{
    /// <summary>When the menu pages wear the winter look (ModConfig.WinterLook, kept by name in the .cfg).</summary>
    internal enum WinterLook
    {
        InSeason,
        Always,
        Off,
    }
}
