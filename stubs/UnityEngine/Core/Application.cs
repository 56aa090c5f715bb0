// Stand-in for UnityEngine.Application, SystemLanguage, Screen and GUIUtility: per-instance values
// the host sets through StandInLoop; OpenURL is recorded for the host to show.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
        Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean,
        Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish,
        Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
    }

    public static class Application
    {
        internal static readonly List<string> openedUrls = new();

        public static string persistentDataPath { get; internal set; } = Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
        public static SystemLanguage systemLanguage { get; internal set; } = SystemLanguage.English;
        /// <summary>
        /// Always true here; Unity gives false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static void OpenURL(string url) => openedUrls.Add(url);
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Only a stored string here; Unity uses the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
