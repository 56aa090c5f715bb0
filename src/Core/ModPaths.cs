using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SharePermissions.Core;

/// <summary>Where the mod's data files live.</summary>
internal static class ModPaths
{
    /// <summary>A file in the BepInEx config folder, or in Unity's persistent data folder when that
    /// folder cannot be resolved.</summary>
    internal static string InConfigDir(string fileName)
    {
        // Path.Combine over the BepInEx config folder. Any exception while resolving it selects
        // the fallback below.
        try
        {
            return Path.Combine(BepInEx.Paths.ConfigPath, fileName);
        }
        catch (Exception ex)
        {
            // Outside a BepInEx process the config path cannot be resolved; use a folder that can.
            string fallback = Path.Combine(UnityEngine.Application.persistentDataPath, fileName);
            Plugin.Logger.LogWarning($"BepInEx config path unavailable ({ex.GetType().Name}: {ex.Message}) - {fileName} lives at {fallback}");
            return fallback;
        }
    }

    // The private data folder once resolved; empty once it proved unavailable.
    private static string dataDir;

    /// <summary>
    /// Returns a path in the private data folder and, when a legacy name is given, first moves that
    /// file over from the config folder. If there is no data folder, the file stays in the config
    /// folder under its legacy name.
    /// </summary>
    internal static string InDataDir(string fileName, string? legacyConfigFileName = null)
    {
        string? dir = DataDir;
        if (dir == null)
            return InConfigDir(legacyConfigFileName ?? fileName);
        string path = Path.Combine(dir, fileName);
        // Runs on every call. Once the file has moved, each suffix is skipped, because the source
        // is gone or the target exists.
        if (legacyConfigFileName != null)
            MigrateFromConfigDir(legacyConfigFileName, path);
        return path;
    }

    /// <summary>The private data folder, or null when LocalApplicationData cannot be resolved — callers
    /// fall back to the BepInEx config folder rather than losing the file.</summary>
    private static string? DataDir
    {
        get
        {
            // Cached tri-state: null means not yet tried, "" means it failed, anything else is the
            // folder. A failure is therefore logged once and never retried.
            if (dataDir != null)
                return dataDir.Length > 0 ? dataDir : null;
            try
            {
                string root = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                // Throwing here routes an empty result through the same fallback as any other
                // failure.
                if (string.IsNullOrEmpty(root))
                    throw new InvalidOperationException("no local application data folder");
                // Each BepInEx install gets its own folder, so installs never share these files.
                string profileDir = Path.GetFullPath(BepInEx.Paths.BepInExRootPath);
                // For example: <LocalApplicationData>/SharePermissions/MyGame-<12 hex digits>.
                string dir = Path.Combine(root, "SharePermissions", ProfileKey(profileDir));
                Directory.CreateDirectory(dir);
                dataDir = dir;
            }
            catch (Exception ex)
            {
                dataDir = "";
                Plugin.Logger.LogWarning($"Private data folder unavailable ({ex.GetType().Name}: {ex.Message}) - tokens, notes and History stay in the BepInEx config folder, which a profile export shares");
            }
            return dataDir.Length > 0 ? dataDir : null;
        }
    }

    /// <summary>The private data folder for display, with the user profile shown as LOCALAPPDATA rather than
    /// a resolved path, so a shown path does not carry the account name. Null when the folder is
    /// unavailable.</summary>
    internal static string? DataDirForDisplay
    {
        get
        {
            string? dir = DataDir;
            if (dir == null)
                return null;
            string? localAppData;
            try { localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
            catch (Exception) { return dir; }
            if (string.IsNullOrEmpty(localAppData) || !dir.StartsWith(localAppData, StringComparison.OrdinalIgnoreCase))
                return dir;
            return "%LOCALAPPDATA%" + dir.Substring(localAppData.Length);
        }
    }

    /// <summary>A path-safe name for one game install's data folder: the folder's own name (readable when
    /// several installs are told apart) plus six bytes of a SHA-256 of the full path (so two
    /// installs that share a name still get distinct folders). The hash names a local folder and
    /// nothing else.</summary>
    private static string ProfileKey(string bepInExRoot)
    {
        // Trailing separators are trimmed so that GetDirectoryName yields the folder holding
        // BepInEx. For example, D:\Games\MyGame\BepInEx\ gives MyGame.
        string trimmed = bepInExRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string folder = Path.GetFileName(Path.GetDirectoryName(trimmed) ?? "") ?? "";
        var sb = new StringBuilder(24);
        foreach (char c in folder)
        {
            // At most 24 kept characters.
            if (sb.Length >= 24)
                break;
            // Only ASCII letters, digits, '-' and '_' are kept. Every other character is dropped,
            // not replaced.
            if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_')
                sb.Append(c);
        }
        // A name with no kept characters still gets a readable prefix.
        if (sb.Length == 0)
            sb.Append("profile");
        using var sha = SHA256.Create();
        // The path is lowercased before hashing, so paths that differ only in case share one
        // folder.
        byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(trimmed.ToLowerInvariant()));
        var hex = new StringBuilder(12);
        // Six bytes give 12 hex digits, so a key is at most 24 + 1 + 12 = 37 characters.
        for (int i = 0; i < 6; i++)
            hex.Append(digest[i].ToString("x2"));
        return $"{sb}-{hex}";
    }

    /// <summary>Moves a file, and its .bak and .tmp copies, from the BepInEx config folder into the
    /// private data folder, unless the new place already holds one.</summary>
    private static void MigrateFromConfigDir(string legacyName, string newPath)
    {
        string oldPath;
        try
        {
            oldPath = Path.Combine(BepInEx.Paths.ConfigPath, legacyName);
        }
        catch (Exception)
        {
            return;
        }
        // The .bak and .tmp copies move with the file.
        foreach (string suffix in new[] { "", ".bak", ".tmp" })
        {
            string src = oldPath + suffix;
            string dst = newPath + suffix;
            try
            {
                // Never overwrites: an existing target wins, and each suffix is decided on its
                // own.
                if (!File.Exists(src) || File.Exists(dst))
                    continue;
                File.Move(src, dst);
                Plugin.Logger.LogInfo($"Moved {legacyName}{suffix} out of the BepInEx config folder to {dst}");
            }
            catch (Exception ex)
            {
                // A failed move is only logged. The remaining suffixes are still tried.
                Plugin.Logger.LogWarning($"Could not move {src} to {dst} ({ex.GetType().Name}: {ex.Message}) - move it by hand while the game is closed");
            }
        }
    }
}
