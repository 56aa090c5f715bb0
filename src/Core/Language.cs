namespace SharePermissions.Core
{
    /// <summary>
    /// The language of this mod's own text (ModConfig.UiLanguage). BepInEx keeps the member's
    /// name in the .cfg, so a name must never change; Auto asks LanguageDetect.
    /// </summary>
    internal enum Language
    {
        Auto,
        English,
        Russian,
        Spanish,
        Italian,
        Portuguese,
        Japanese,
        German,
        French,
    }
}
