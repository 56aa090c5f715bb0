// Stand-in for UnityEngine.Font: a font file on disk. The OS font lists read the usual font
// folders of this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class Font : Object
    {
        internal readonly string path;
        public Font(string path)
        {
            if (!File.Exists(path)) throw new ArgumentException("Font file not found: " + path);
            this.path = path;
            name = Path.GetFileNameWithoutExtension(path);
        }

        static IEnumerable<string> Folders()
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            yield return "/usr/share/fonts";
            yield return "/usr/local/share/fonts";
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts");
            yield return "/Library/Fonts";
        }

        public static string[] GetPathsToOSFonts() =>
            Folders().Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d))
                .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase))
                .Distinct().ToArray();

        /// <summary>
        /// Gives file names without extension, not the family names Unity returns.
        /// </summary>
        public static string[] GetOSInstalledFontNames() =>
            GetPathsToOSFonts().Select(Path.GetFileNameWithoutExtension).Distinct().ToArray();
    }
}
