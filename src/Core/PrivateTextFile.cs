using System;
using System.IO;

namespace SharePermissions.Core;

/// <summary>
/// One of the mod's private text files (held tokens, issued grants, bans, expiries, recent players,
/// the last lobby name): kept whole in the private data folder through <see cref="ModPaths"/>, moved
/// there from the BepInEx config folder where 2.29 and earlier kept it, and watched for edits made by
/// another process.
/// </summary>
internal sealed class PrivateTextFile
{
    private readonly string fileName;
    private readonly string legacyName;

    // Resolved on first use, so a store's static field does not touch the folders at class load.
    private string? path;

    // The file's last write time and length as this process last read or wrote it; null before
    // the first read or write, so nothing counts as changed outside until then.
    private (DateTime written, long length)? seen;

    /// <param name="fileName">The name in the private data folder.</param>
    /// <param name="legacyName">The name it had in the BepInEx config folder; null means the
    /// same name.</param>
    internal PrivateTextFile(string fileName, string? legacyName = null)
    {
        this.fileName = fileName;
        this.legacyName = legacyName ?? fileName;
    }

    /// <summary>Where the file lives. The first call moves the legacy file (and its .bak and .tmp
    /// copies) over from the config folder.</summary>
    internal string FilePath => path ??= ModPaths.InDataDir(fileName, legacyName);

    /// <summary>The whole text; "" when there is no file yet; null when the file exists but could
    /// not be read, which callers treat as "write nothing over it".</summary>
    internal string? Read()
    {
        string p = FilePath;
        try
        {
            if (!File.Exists(p))
            {
                seen = Stamp(p);
                return "";
            }
            string text = File.ReadAllText(p);
            seen = Stamp(p);
            return text;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"{fileName} could not be read ({ex.GetType().Name}: {ex.Message})");
            return null;
        }
    }

    /// <summary>Replaces the file with <paramref name="text"/> through a .tmp copy, keeping the previous
    /// file as .bak, so a failure leaves either the old or the new file whole. False when it failed.</summary>
    internal bool Write(string text)
    {
        string p = FilePath;
        string tmp = p + ".tmp";
        try
        {
            string? dir = Path.GetDirectoryName(p);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(tmp, text ?? "");
            if (File.Exists(p))
                File.Replace(tmp, p, p + ".bak");
            else
                File.Move(tmp, p);
            seen = Stamp(p);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"{fileName} could not be saved ({ex.GetType().Name}: {ex.Message})");
            try { if (File.Exists(tmp) && File.Exists(p)) File.Delete(tmp); }
            catch (Exception) { }
            return false;
        }
    }

    /// <summary>True when the file's write time or length differs from what this process last read
    /// or wrote - another process (or a hand edit) saved it since.</summary>
    internal bool ChangedOutside()
    {
        if (seen == null)
            return false;
        try
        {
            return Stamp(FilePath) != seen.Value;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static (DateTime written, long length) Stamp(string p)
    {
        var info = new FileInfo(p);
        return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (DateTime.MinValue, -1L);
    }
}
