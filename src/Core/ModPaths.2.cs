using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;

namespace SharePermissions.Core
{
    // Where the mod's client files go, and where 2.29 and earlier put them.
    //
    // The move matters because the BepInEx config folder is what gets shared -
    // it held every issued lobby-password token, which admits anyone who reads
    // one. Notes and history followed; they also hold personal text about people.
    //
    // BepInExRootPath, not a fixed name under AppData: two profiles on one
    // Windows account sit under different roots, and sharing one file across
    // them would mix their lobby passwords and moderator status. The key hashes
    // the root's full path, so two profiles that happen to share a name still
    // get separate folders.
    internal static class ModPaths
    {
        /// <summary>Joins a file name onto BepInEx's config folder, or falls back to
        /// Unity's persistent data folder when that path throws, so a missing config
        /// path does not disable the features that read these files. The fallback
        /// is logged as a warning.</summary>
        internal static string InConfigDir(string fileName)
        {
            // Path.Combine throws on invalid characters, and a missing config path leads to the
            // fallback too.
            try { return Path.Combine(BepInEx.Paths.ConfigPath, fileName); }
            catch (Exception e)
            {
                string fallback = Path.Combine(UnityEngine.Application.persistentDataPath, fileName);
                Plugin.Logger.LogWarning("BepInEx config path unavailable (" +
                    e.GetType().Name + ": " + e.Message + ") - " + fileName +
                    " lives at " + fallback);
                return fallback;
            }
        }

        // "" == detection failed; null == not looked for yet.
        private static string dataDir;

        /// <summary>A file in the mod's per-profile data folder, or in the BepInEx config
        /// folder when the data folder is unavailable for this session. When a legacy
        /// name is given, a pre-2.30 file of that name (and its .bak and .tmp companions)
        /// is moved over from the config folder on each call until it is out of the way;
        /// a failed move is logged.</summary>
        internal static string InDataDir(string fileName, string legacyConfigFileName = null)
        {
            string dir = DataDir;
            // With no data folder the legacy name is kept, so the file already in the config
            // folder is still found.
            if (dir == null) return InConfigDir(legacyConfigFileName ?? fileName);
            string path = Path.Combine(dir, fileName);
            if (legacyConfigFileName != null) MigrateFromConfigDir(legacyConfigFileName, path);
            return path;
        }

        private static string DataDir
        {
            get
            {
                // The lookup result, failure included, is cached, so a failure is logged once per
                // session.
                if (dataDir != null) return dataDir.Length == 0 ? null : dataDir;
                try
                {
                    // The Create option asks for the folder to be made when it does not exist yet.
                    string local = Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData,
                        Environment.SpecialFolderOption.Create);
                    if (string.IsNullOrEmpty(local))
                        throw new InvalidOperationException("no local application data folder");
                    // The full path is taken so relative and absolute forms of one root give the
                    // same key.
                    string root = Path.GetFullPath(BepInEx.Paths.BepInExRootPath);
                    string dir = Path.Combine(local, "SharePermissions", ProfileKey(root));
                    Directory.CreateDirectory(dir);
                    dataDir = dir;
                }
                catch (Exception e)
                {
                    dataDir = "";
                    Plugin.Logger.LogWarning("Private data folder unavailable (" +
                        e.GetType().Name + ": " + e.Message + ") - tokens, notes and " +
                        "History stay in the BepInEx config folder, which a profile " +
                        "export shares");
                }
                // An empty string is stored for failure so it is told apart from null, which means
                // not looked yet.
                return dataDir.Length == 0 ? null : dataDir;
            }
        }

        /// <summary>The private data folder as shown in help text: the LocalAppData root
        /// shown as %LOCALAPPDATA%.</summary>
        internal static string DataDirForDisplay
        {
            get
            {
                string dir = DataDir;
                if (dir == null) return null;
                string local;
                try { local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
                catch (Exception) { return dir; }
                // The comparison ignores case because Windows paths do.
                if (string.IsNullOrEmpty(local) || !dir.StartsWith(local, StringComparison.OrdinalIgnoreCase))
                    return dir;
                return "%LOCALAPPDATA%" + dir.Substring(local.Length);
            }
        }

        /// <summary>Folder-safe summary of the BepInEx root (the name of the folder holding
        /// it, with anything outside [A-Za-z0-9_-] removed, capped at 24 characters), then
        /// "-" and the first 12 hex characters of the SHA-256 of the root's
        /// lower-cased full path.</summary>
        private static string ProfileKey(string bepInExRoot)
        {
            // A trailing separator must not change the key.
            string fullPath = bepInExRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The folder holding BepInEx is named after the profile; when there is
            // none, fall through to the fixed name.
            string name = Path.GetFileName(Path.GetDirectoryName(fullPath) ?? "") ?? "";
            // For a root like C:\Games\My Profile\BepInEx the name part is "MyProfile", giving a
            // key like "MyProfile-" plus 12 hex digits.
            var safe = new StringBuilder(24);
            foreach (char ch in name)
            {
                if (safe.Length >= 24) break;
                if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                    || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_')
                    safe.Append(ch);
            }
            if (safe.Length == 0) safe.Append("profile");

            using (var sha = SHA256.Create())
            {
                // The path is lower-cased because Windows paths differ only in case for the same
                // folder.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(fullPath.ToLowerInvariant()));
                var hex = new StringBuilder(12);
                // Six bytes give twelve hex digits, which is 48 bits of the hash.
                for (int i = 0; i < 6; i++) hex.Append(hash[i].ToString("x2"));
                return safe + "-" + hex;
            }
        }

        private static void MigrateFromConfigDir(string legacyName, string newPath)
        {
            string oldPath;
            try { oldPath = Path.Combine(BepInEx.Paths.ConfigPath, legacyName); }
            catch { return; }         // missing config path: nothing to migrate
            foreach (string suffix in new[] { "", ".bak", ".tmp" })   // NotesStore's companions
            {
                string oldFile = oldPath + suffix;
                string newFile = newPath + suffix;
                try
                {
                    // An existing new file wins; the old file is never moved over it.
                    if (!File.Exists(oldFile) || File.Exists(newFile)) continue;
                    File.Move(oldFile, newFile);
                    Plugin.Logger.LogInfo($"Moved {legacyName}{suffix} out of the BepInEx config folder to {newFile}");
                }
                catch (Exception e)
                {
                    // Retried on the next call.
                    Plugin.Logger.LogWarning($"Could not move {oldFile} to {newFile} ({e.GetType().Name}: {e.Message}) - move it by hand while the game is closed");
                }
            }
        }
    }
}
