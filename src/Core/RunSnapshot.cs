/*
 * Moves a run's saved state from the game's StatsManager, RunManager and GameManager singletons
 * into a HandoverSnapshot, and writes it back on the receiving master client. Resolve looks up the
 * game's members by reflection once and caches them in static fields; Ready, Capture and Apply
 * each call it first, and a null handle means that member is skipped. Capture reads the state,
 * FitsWire checks the result against HandoverWire's limits, and Apply writes it into the live
 * game. Apply ends by invoking UpdateMoonLevel, PlayersAddAll and SaveFileSave, after all fields
 * are written. Level references travel as names and are looked up again in the receiver's level
 * pools.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using SharePermissions.Net;
using SharePermissions.Net.Commands;

namespace SharePermissions.Core;

// Carries the run's saved state to the new host during a hand-over. SaveFileSave writes saveFileCurrent
// but not backupIndex, hence backupIndexField = 0. A field gone from a new game version is skipped,
// while Ready() refuses a transfer that would hand over the lobby without its run.
internal static class RunSnapshot
{
    /// <summary>
    /// Public and non-public instance members, so private game fields are found; there is no Static
    /// flag, so static members are not matched.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Set to true before any lookup runs, so a member that is not found stays null and is not
    /// looked up again.
    /// </summary>
    private static bool resolved;
    /// <summary>
    /// Cached reflection handles; null means this game version lacks the member, and each use goes
    /// through ?. or a null check.
    /// </summary>
    private static FieldInfo? dictionariesField, doNotSaveField, stripField, saveFileCurrentField;
    private static FieldInfo? backupIndexField, latestSaveVersionField, runLivesField, loadLevelField;
    private static MethodInfo? shadowReset, playersAddAll, saveFileSave, updateMoonLevel;
    private static FieldInfo? lobbyTypeField;
    private static FieldInfo? cosmeticLuckField, megaLuckField, megaCooldownField;
    private static FieldInfo? previousRunLevelField, previousShopLevelField;

    // Set when a migrated level name is missing from this game's level list, so it warns once, not every pick.
    private static bool warnedLevelName;

    /// <summary>
    /// Only these members are required; doNotSave, strip, backupIndex, latestSaveVersion and the
    /// methods other than SaveFileSave are used when present. For example, with runLives and
    /// loadLevel missing, reason is "this game version lacks: runLives, loadLevel" and the result
    /// is false; on success reason is "".
    /// </summary>
    internal static bool Ready(out string reason)
    {
        Resolve();
        var missing = new List<string>();
        if (dictionariesField == null) missing.Add("dictionaryOfDictionaries");
        if (saveFileCurrentField == null) missing.Add("saveFileCurrent");
        if (runLivesField == null) missing.Add("runLives");
        if (loadLevelField == null) missing.Add("loadLevel");
        if (lobbyTypeField == null) missing.Add("lobbyType");
        if (cosmeticLuckField == null) missing.Add("cosmeticWorldObjectBadLuckCount");
        if (megaLuckField == null) missing.Add("megaModuleBadLuckCount");
        if (megaCooldownField == null) missing.Add("megaModuleCooldownCount");
        if (previousRunLevelField == null) missing.Add("previousRunLevel");
        if (previousShopLevelField == null) missing.Add("previousShopLevel");
        if (saveFileSave == null) missing.Add("SaveFileSave");
        reason = missing.Count == 0 ? "" : $"this game version lacks: {string.Join(", ", missing)}";
        return missing.Count == 0;
    }

    private static string LevelName(FieldInfo? field, RunManager run)
    {
        // The explicit level != null uses Unity's overloaded equality, so a destroyed level gives
        // "" just as a missing field or an unset level does.
        return field?.GetValue(run) is UnityEngine.Object level && level != null ? level.name : "";
    }

    // A name the pool no longer has leaves the field empty, so the next level may repeat.
    private static void SetLevelByName(FieldInfo? field, RunManager run, IEnumerable<Level>? pool, string name)
    {
        // With no field, nothing is written, not even null.
        if (field == null) return;
        Level? found = null;
        // An empty name skips the search and clears the field without a warning.
        if (name.Length > 0 && pool != null)
        {
            foreach (var level in pool)
            {
                // The first level whose name matches wins; later levels with the same name are
                // ignored.
                if (level != null && level.name == name)
                {
                    found = level;
                    break;
                }
            }
        }
        if (found == null && name.Length > 0 && !warnedLevelName)
        {
            warnedLevelName = true;
            Plugin.Logger.LogWarning($"RunSnapshot: level '{CommandReceiver.LogName(name)}' not found in this game's level list; the next level may repeat.");
        }
        // found may be null, which clears the game's field.
        field.SetValue(run, found);
    }

    private static bool SaveFolderExists(string name)
    {
        // FreeSaveFolderName in Apply calls this for each candidate name it tries.
        return Directory.Exists(UnityEngine.Application.persistentDataPath + "/saves/" + name);
    }

    // Game fields are resolved once, never per call.
    private static void Resolve()
    {
        if (resolved) return;
        resolved = true;
        var statsType = typeof(StatsManager);
        var runType = typeof(RunManager);
        dictionariesField = Find(statsType, "dictionaryOfDictionaries");
        doNotSaveField = Find(statsType, "doNotSaveTheseDictionaries");
        stripField = Find(statsType, "stripTheseDictionaries");
        saveFileCurrentField = Find(statsType, "saveFileCurrent");
        backupIndexField = Find(statsType, "backupIndex");
        // backupIndex is set to an int during the transfer; any other type would throw there.
        if (backupIndexField != null && backupIndexField.FieldType != typeof(int)) backupIndexField = null;
        latestSaveVersionField = Find(statsType, "latestSaveVersion");
        runLivesField = Find(runType, "runLives");
        loadLevelField = Find(runType, "loadLevel");
        lobbyTypeField = Find(typeof(GameManager), "lobbyType");
        cosmeticLuckField = Find(runType, "cosmeticWorldObjectBadLuckCount");
        megaLuckField = Find(runType, "megaModuleBadLuckCount");
        megaCooldownField = Find(runType, "megaModuleCooldownCount");
        previousRunLevelField = Find(runType, "previousRunLevel");
        previousShopLevelField = Find(runType, "previousShopLevel");
        // Methods are matched only by name with no parameters (Type.EmptyTypes); an overload that
        // takes arguments is not found.
        shadowReset = FindMethod(statsType, "NetworkSyncShadowReset");
        playersAddAll = FindMethod(statsType, "PlayersAddAll");
        saveFileSave = FindMethod(statsType, "SaveFileSave");
        updateMoonLevel = FindMethod(runType, "UpdateMoonLevel");
    }

    private static FieldInfo? Find(Type type, string name)
    {
        // Because Resolve runs once, each missing member is logged once per process.
        var field = type.GetField(name, Any);
        if (field == null)
            Plugin.Logger.LogWarning($"RunSnapshot: {type.Name}.{name} not found in this game version.");
        return field;
    }

    private static MethodInfo? FindMethod(Type type, string name)
    {
        var method = type.GetMethod(name, Any, null, Type.EmptyTypes, null);
        if (method == null)
            Plugin.Logger.LogWarning($"RunSnapshot: {type.Name}.{name} not found in this game version.");
        return method;
    }

    /// <summary>
    /// Keeps only the string items of any enumerable field; a missing field, a null value or a
    /// non-enumerable value gives an empty list.
    /// </summary>
    private static List<string> StringList(FieldInfo? field, object owner)
    {
        var result = new List<string>();
        if (field?.GetValue(owner) is System.Collections.IEnumerable list)
        {
            foreach (var item in list) if (item is string name) result.Add(name);
        }
        return result;
    }

    /// <summary>
    /// Copies the entries into a new dictionary. A missing or differently typed field gives an
    /// empty map, so no category has a baseline.
    /// </summary>
    private static Dictionary<string, int> IntMap(FieldInfo? field, object owner)
    {
        var result = new Dictionary<string, int>();
        if (field?.GetValue(owner) is IDictionary<string, int> map)
        {
            foreach (var pair in map) result[pair.Key] = pair.Value;
        }
        return result;
    }

    private static IEnumerable<KeyValuePair<string, Dictionary<string, int>>> LiveDictionaries(object stats)
    {
        // Returns the game's own inner dictionaries, not copies, so Apply's edits through them
        // change live state. A field of another type yields an empty sequence.
        if (dictionariesField?.GetValue(stats) is IEnumerable<KeyValuePair<string, Dictionary<string, int>>> dictionaries)
            return dictionaries;
        return Array.Empty<KeyValuePair<string, Dictionary<string, int>>>();
    }

    /// <summary>
    /// Each section is skipped when its singleton is null, and unreadable fields default to 0 or
    /// "".
    /// </summary>
    internal static HandoverSnapshot Capture(IEnumerable<HandoverModerator>? moderators)
    {
        Resolve();
        var snapshot = new HandoverSnapshot();
        var stats = StatsManager.instance;
        var run = RunManager.instance;
        if (stats != null)
        {
            // A null team name is sent as "".
            snapshot.TeamName = stats.teamName ?? "";
            snapshot.TeamNameChanged = stats.teamNameChanged;
            // The date sent is today's on this machine, formatted with the invariant culture.
            snapshot.DateAndTime = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            snapshot.TimePlayed = stats.timePlayed;
            snapshot.SaveVersion = stats.saveVersion;
            snapshot.SaveFileCurrent = saveFileCurrentField?.GetValue(stats) as string ?? "";
            if (stats.playerNames != null)
            {
                // Player names are copied, with null names sent as "".
                foreach (var pair in stats.playerNames)
                    snapshot.PlayerNames[pair.Key] = pair.Value ?? "";
            }
            var doNotSave = StringList(doNotSaveField, stats);
            var strip = IntMap(stripField, stats);
            foreach (var category in LiveDictionaries(stats))
            {
                // Categories the game does not save are not sent.
                if (doNotSave.Contains(category.Key)) continue;
                var counts = new Dictionary<string, int>();
                // strip maps a category to a baseline value. Example: baseline 0 and counts {a:0,
                // b:3} send only {b:3}.
                var hasBaseline = strip.TryGetValue(category.Key, out var baseline);
                foreach (var player in category.Value)
                {
                    // Entries at a stripped category's baseline are left out.
                    if (hasBaseline && player.Value == baseline) continue;
                    counts[player.Key] = player.Value;
                }
                // A category whose entries are all at baseline is still sent, as an empty map;
                // Apply then removes every receiver entry in it as stale.
                snapshot.Dictionaries[category.Key] = counts;
            }
        }
        if (GameManager.instance != null)
            snapshot.LobbyType = (int)GameManager.instance.lobbyType;
        if (run != null)
        {
            snapshot.LevelsCompleted = run.levelsCompleted;
            // The is-int pattern reads a field of any other type, or a null value, as 0.
            snapshot.RunLives = runLivesField?.GetValue(run) is int lives ? lives : 0;
            snapshot.LoadLevel = loadLevelField?.GetValue(run) is int level ? level : 0;
            snapshot.CosmeticBadLuck = cosmeticLuckField?.GetValue(run) is int cosmeticLuck ? cosmeticLuck : 0;
            snapshot.MegaModuleBadLuck = megaLuckField?.GetValue(run) is int megaLuck ? megaLuck : 0;
            snapshot.MegaModuleCooldown = megaCooldownField?.GetValue(run) is int megaCooldown ? megaCooldown : 0;
            // Unity level objects cannot be sent, so only their names go; Apply finds them by name
            // in the receiver's pools.
            snapshot.PreviousRunLevel = LevelName(previousRunLevelField, run);
            snapshot.PreviousShopLevel = LevelName(previousShopLevelField, run);
        }
        if (moderators != null)
        {
            // Same ceiling FitsWire asserts, so a host with too many moderators sends fewer rather than none.
            foreach (var moderator in moderators)
            {
                // Moderators are kept in enumeration order, so the first MaxModerators are sent.
                if (snapshot.Moderators.Count >= HandoverWire.MaxModerators) break;
                snapshot.Moderators.Add(moderator);
            }
        }
        return snapshot;
    }

    /// <summary>
    /// Checks run in this order and the first failure sets reason and returns false; on success
    /// reason stays "".
    /// </summary>
    internal static bool FitsWire(HandoverSnapshot snapshot, out string reason)
    {
        reason = "";
        if (snapshot.Moderators.Count > HandoverWire.MaxModerators)
        {
            reason = $"too many moderators ({snapshot.Moderators.Count})";
            return false;
        }
        var lines = HandoverWire.Encode(snapshot);
        if (lines.Count > HandoverWire.MaxLines)
        {
            reason = $"the run state is too large ({lines.Count} lines, limit 6500)";
            return false;
        }
        // Ceiling division: with, say, 50 lines per message, 101 lines give (101 + 49) / 50 = 3
        // messages.
        var messages = (lines.Count + HandoverWire.LinesPerMessage - 1) / HandoverWire.LinesPerMessage;
        if (messages > HandoverWire.MaxParts)
        {
            reason = $"the run state needs too many messages ({messages}, limit 120)";
            return false;
        }
        var tooLong = FirstTooLong(snapshot);
        if (tooLong != null)
        {
            reason = $"a text field is longer than 256 characters ({tooLong})";
            return false;
        }
        if (!HandoverWire.IsSafeSaveFolderName(snapshot.SaveFileCurrent))
        {
            reason = "the save folder name is not a plain folder name";
            return false;
        }
        if (!HandoverWire.IsLobbyType(snapshot.LobbyType))
        {
            reason = $"unknown lobby type {snapshot.LobbyType}";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns a label for the first over-long text in a fixed order, not the text itself, or null
    /// when all fit. Dictionary counts are ints, so only category names and player keys are
    /// checked.
    /// </summary>
    private static string? FirstTooLong(HandoverSnapshot s)
    {
        if (Long(s.TeamName)) return "team name";
        if (Long(s.DateAndTime)) return "date";
        if (Long(s.SaveFileCurrent)) return "save file name";
        if (Long(s.PreviousRunLevel) || Long(s.PreviousShopLevel)) return "level name";
        foreach (var name in s.PlayerNames)
        {
            if (Long(name.Key) || Long(name.Value)) return "player name";
        }
        foreach (var category in s.Dictionaries)
        {
            if (Long(category.Key)) return "dictionary name";
            foreach (var player in category.Value)
            {
                if (Long(player.Key)) return $"key in {category.Key}";
            }
        }
        return null;
    }

    private static bool Long(string? value)
    {
        // Null is never too long, and a value of exactly MaxFieldLength passes.
        return value != null && value.Length > HandoverWire.MaxFieldLength;
    }

    /// <summary>
    /// Returns without a change when the snapshot is null, when this instance is not the master
    /// client or single-player, or when either singleton is missing.
    /// </summary>
    internal static void Apply(HandoverSnapshot? snapshot)
    {
        if (snapshot == null) return;
        // Bails unless this instance is the master client or single-player.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        Resolve();
        var stats = StatsManager.instance;
        var run = RunManager.instance;
        if (stats == null || run == null) return;
        // Invoked before any field is written, when the game has the method.
        shadowReset?.Invoke(stats, null);
        // The team name goes through HandoverWire.PlainTeamName, not in raw form.
        stats.teamName = HandoverWire.PlainTeamName(snapshot.TeamName);
        stats.teamNameChanged = snapshot.TeamNameChanged;
        // The snapshot's DateAndTime is not applied; the date is today's on this machine.
        stats.dateAndTime = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        stats.timePlayed = snapshot.TimePlayed;
        // Copied, so the game's map does not share the snapshot's dictionary.
        stats.playerNames = new Dictionary<string, string>(snapshot.PlayerNames);
        // An existing save folder of the same name on this machine is left as it is; the run is saved under a free name.
        var save = snapshot.SaveFileCurrent;
        // Checked again here because the name comes from the received snapshot; a rejected name
        // becomes "" and the run is not saved.
        if (!HandoverWire.IsSafeSaveFolderName(save))
        {
            Plugin.Logger.LogWarning("Hand-over: the run state's save folder name is not a plain folder name; this run is not saved.");
            save = "";
        }
        if (save.Length > 0)
        {
            // Given the folder-exists check and the current time; an empty result means no usable
            // name, and "" is then written to saveFileCurrent.
            var free = HandoverWire.FreeSaveFolderName(save, SaveFolderExists, DateTime.Now);
            if (free.Length == 0)
                Plugin.Logger.LogWarning("Hand-over: no free save folder name was found on this machine; this run is not saved.");
            else if (free != save)
                Plugin.Logger.LogInfo($"Hand-over: this machine already has a save folder named {save}; the run is saved as {free} and that save is left as it is.");
            save = free;
        }
        saveFileCurrentField?.SetValue(stats, save);
        backupIndexField?.SetValue(stats, 0);
        // Both lists come from this machine's game, not from the snapshot.
        var doNotSave = StringList(doNotSaveField, stats);
        var strip = IntMap(stripField, stats);
        // The receiver's own entries for categories the host never sent are not caught by the loop below, so they are read here to be cleared.
        var liveBefore = new Dictionary<string, Dictionary<string, int>>();
        // Holds references to the live inner dictionaries, so the Clear calls below empty the
        // game's own data.
        foreach (var category in LiveDictionaries(stats)) liveBefore[category.Key] = category.Value;
        foreach (var category in snapshot.Dictionaries)
        {
            // A category this game does not save is ignored even if the host sent it.
            if (doNotSave.Contains(category.Key)) continue;
            if (liveBefore.TryGetValue(category.Key, out var live))
            {
                var hasBaseline = strip.TryGetValue(category.Key, out var baseline);
                foreach (var player in category.Value)
                {
                    // Example: baseline 0, sent {a:0, b:3}, live {a:5, c:2}; b is set to 3, a is
                    // removed as a baseline entry, and c is removed as stale, leaving {b:3}.
                    if (!hasBaseline || player.Value != baseline) live[player.Key] = player.Value;
                    else live.Remove(player.Key);
                }
                // Players the host no longer has are removed.
                foreach (var stale in new List<string>(live.Keys))
                {
                    if (!category.Value.ContainsKey(stale)) live.Remove(stale);
                }
            }
            else if (dictionariesField?.GetValue(stats) is IDictionary<string, Dictionary<string, int>> dictionaries)
                dictionaries.Add(category.Key, new Dictionary<string, int>(category.Value));
        }
        // Clear empties each chosen category in place; the category key itself stays in the game's
        // dictionary.
        foreach (var name in HandoverCategories.ToClear(liveBefore.Keys, snapshot.Dictionaries.Keys, doNotSave))
            liveBefore[name].Clear();
        // The receiver game's latestSaveVersion is preferred; the snapshot's version is used only
        // when that field is missing or not an int.
        stats.saveVersion = latestSaveVersionField?.GetValue(stats) is int version ? version : snapshot.SaveVersion;
        run.levelsCompleted = snapshot.LevelsCompleted;
        runLivesField?.SetValue(run, snapshot.RunLives);
        loadLevelField?.SetValue(run, snapshot.LoadLevel);
        // Both the wire's range and the game's own enum must accept the value; Enum.ToObject boxes
        // it as the enum type the field holds.
        if (GameManager.instance != null && HandoverWire.IsLobbyType(snapshot.LobbyType) &&
            Enum.IsDefined(typeof(GameManager.LobbyTypes), snapshot.LobbyType))
            lobbyTypeField?.SetValue(GameManager.instance, Enum.ToObject(typeof(GameManager.LobbyTypes), snapshot.LobbyType));
        else if (GameManager.instance != null)
            Plugin.Logger.LogWarning(
                $"Hand-over: the run state's lobby type {snapshot.LobbyType} is not one the game defines; keeping this host's own.");
        cosmeticLuckField?.SetValue(run, snapshot.CosmeticBadLuck);
        megaLuckField?.SetValue(run, snapshot.MegaModuleBadLuck);
        megaCooldownField?.SetValue(run, snapshot.MegaModuleCooldown);
        // Run levels are looked up in run.levels and shop levels in run.levelShop.
        SetLevelByName(previousRunLevelField, run, run.levels, snapshot.PreviousRunLevel);
        SetLevelByName(previousShopLevelField, run, run.levelShop, snapshot.PreviousShopLevel);
        // Invoked after levelsCompleted and the level fields are written.
        updateMoonLevel?.Invoke(run, null);
        playersAddAll?.Invoke(stats, null);
        // Invoked last, after every field and dictionary above has been written.
        saveFileSave?.Invoke(stats, null);
    }
}
