using System;
using System.Reflection;
using UnityEngine;

namespace SharePermissions.Core
{
    /// <summary>
    /// Chooses the widget's language the first time the mod runs.
    ///
    /// Two sources, in order: the game's own selected Unity Localization
    /// locale (read by reflection, so a missing or changed API only falls
    /// through), then the OS language. Any locale with a shipped translation
    /// maps to it; anything else falls back to English. An English game
    /// locale counts only when the game has saved a locale file.
    /// </summary>
    internal static class LanguageDetect
    {
        private const string SettingsTypeName = "UnityEngine.Localization.Settings.LocalizationSettings";

        /// <summary>
        /// Runs the guess once per guess revision. LanguageGuess.ToApply
        /// decides whether the guess replaces the configured language.
        /// </summary>
        internal static void RunOnce()
        {
            // covered is 0 when detection never ran. A set flag with revision 0 counts as revision
            // 1. Example: flag true, revision 0 gives covered 1, which is below 2, so the guess
            // runs again under the later-revision rules.
            int covered = ModConfig.LanguageAutoDetected.Value
                ? System.Math.Max(1, ModConfig.LanguageGuessRevision.Value)
                : 0;
            // This revision has already run, so the configured language is left alone.
            if (covered >= LanguageGuess.CurrentRevision)
            {
                return;
            }
            // Marked as done before the attempt, so a failing detection is
            // not retried on every start.
            ModConfig.LanguageAutoDetected.Value = true;
            ModConfig.LanguageGuessRevision.Value = LanguageGuess.CurrentRevision;
            try
            {
                Language guessed = Detect();
                // Gets covered from before the config was bumped, so ToApply sees the revision
                // that actually ran last.
                Language? applied = LanguageGuess.ToApply(
                    covered, ModConfig.UiLanguage.Value, guessed);
                if (applied.HasValue)
                {
                    ModConfig.UiLanguage.Value = applied.Value;
                }
                Plugin.Logger.LogInfo($"Language guess (revision {covered} -> {LanguageGuess.CurrentRevision}):"
                    + $" guessed {guessed}, " + (applied.HasValue
                        ? $"switched to {applied.Value}"
                        : $"kept {ModConfig.UiLanguage.Value}"));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogInfo($"Language auto-detection failed ({e.GetType().Name}: {e.Message}) "
                    + $"- keeping {ModConfig.UiLanguage.Value}");
            }
        }

        private static Language Detect()
        {
            // The game locale decides first. Only a null result falls through to the OS language.
            Language? fromGame = LanguageGuess.FromGameLocale(
                TryGetGameLocaleCode(), GameLocaleSaved());
            if (fromGame.HasValue)
            {
                return fromGame.Value;
            }

            // Must list the same languages as FromLocaleCode. A language missing here can still be
            // guessed from the game locale, but never from the OS.
            switch (Application.systemLanguage)
            {
                case SystemLanguage.Russian: return Language.Russian;
                case SystemLanguage.Spanish: return Language.Spanish;
                case SystemLanguage.Italian: return Language.Italian;
                case SystemLanguage.Portuguese: return Language.Portuguese;
                case SystemLanguage.Japanese: return Language.Japanese;
                case SystemLanguage.German: return Language.German;
                case SystemLanguage.French: return Language.French;
                default: return Language.English;
            }
        }

        // The game's saved locale choice.
        private const string SavedLocaleFileName = "CurrentLocale.es3";

        /// <summary>
        /// True when the game has saved a locale choice before. Any read error
        /// reports false.
        /// </summary>
        private static bool GameLocaleSaved()
        {
            try
            {
                // Only the file's existence is checked; its contents are not read.
                return System.IO.File.Exists(System.IO.Path.Combine(
                    Application.persistentDataPath, SavedLocaleFileName));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogInfo("Could not check for the game's saved language ("
                    + e.GetType().Name + ": " + e.Message + ") - treating it as not saved");
                return false;
            }
        }

        /// <summary>The game's current locale as an IETF code, or null.</summary>
        private static string TryGetGameLocaleCode()
        {
            try
            {
                // Found by name across the loaded assemblies, so the mod needs no compile-time
                // reference to Unity Localization.
                var settingsType = FindType(SettingsTypeName);
                if (settingsType == null)
                {
                    Plugin.Logger.LogInfo(
                        "Unity Localization not detected - guessing from OS language instead");
                    return null;
                }

                var selectedLocale = settingsType.GetProperty(
                    "SelectedLocale", BindingFlags.Static | BindingFlags.Public);
                if (selectedLocale == null)
                {
                    Plugin.Logger.LogInfo(
                        "Unity Localization found but UnityEngine.Localization.Settings." +
                        "LocalizationSettings.SelectedLocale is missing (API change?) - " +
                        "guessing from OS language instead");
                    return null;
                }

                // No selected locale yet gives null without a log line.
                object locale = selectedLocale.GetValue(null);
                if (locale == null)
                {
                    return null;
                }
                var identifier = locale.GetType().GetProperty(
                    "Identifier", BindingFlags.Instance | BindingFlags.Public);
                if (identifier == null)
                {
                    Plugin.Logger.LogInfo(
                        "Unity Localization found but Locale.Identifier is missing " +
                        "(API change?) - guessing from OS language instead");
                    return null;
                }
                object localeIdentifier = identifier.GetValue(locale);
                if (localeIdentifier == null)
                {
                    return null;
                }

                var code = localeIdentifier.GetType().GetProperty(
                    "Code", BindingFlags.Instance | BindingFlags.Public);
                if (code == null)
                {
                    Plugin.Logger.LogInfo(
                        "Unity Localization found but LocaleIdentifier.Code is missing " +
                        "(API change?) - guessing from OS language instead");
                    return null;
                }
                // A Code that is not a string also gives null.
                return code.GetValue(localeIdentifier) as string;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogInfo("Unity Localization detection failed (" + e.GetType().Name
                    + ": " + e.Message + ") - guessing from OS language instead");
                return null;
            }
        }

        private static Type FindType(string typeName)
        {
            // The first loaded assembly that defines the name wins.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // throwOnError false makes a missing type return null instead of throwing.
                    Type found = assembly.GetType(typeName, false);
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch
                {
                    // Some loader assemblies refuse reflection; skip them.
                }
            }
            return null;
        }
    }
}
