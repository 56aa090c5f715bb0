using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Patches;

// Admin Menu integration. The host gates inside the Admin Menu's ToggleMenu (hotkey) and its chat-command
// prefix both test IsMasterClientOrSingleplayer(); the transpiler replaces that call with LocalMayOpen, so a
// moderator holding the AdminMenu capability on a host that has it opens their own copy of the menu.
// On such a moderator the menu's player, spawn, map and extraction actions are consumed and sent to the host
// as RamAction commands, and the local Admin Menu settings are sent to the host as RamSettings on the
// UpdateClients cadence. Any patch that fails to apply leaves the original method untouched.
internal static class AdminMenuGatePatch
{
    /// <summary>
    /// Set before any patching, so Init patches at most once, even after a failure.
    /// </summary>
    private static bool applied;

    internal static void Init(Harmony harmony)
    {
        // Without the Admin Menu nothing is patched, and `applied` stays false so a later call can
        // still try.
        if (applied || !AdminMenuBridge.IsAvailable) return;
        applied = true;
        try
        {
            var widen = new HarmonyMethod(typeof(AdminMenuGatePatch), nameof(WidenHostGateTranspiler));
            // The hotkey gate has to apply. If it throws, the chat gate, the settings push and
            // every action redirect are skipped too.
            harmony.Patch(AdminMenuBridge.ToggleMenuMethod, transpiler: widen);
            if (AdminMenuBridge.ChatMessageSendPrefixMethod != null)
                harmony.Patch(AdminMenuBridge.ChatMessageSendPrefixMethod, transpiler: widen);
            else Plugin.Logger.LogInfo("Admin Menu chat gate not found - '!menu' stays host-only, hotkey unaffected");
            harmony.Patch(AdminMenuBridge.UpdateClientsMethod,
                postfix: new HarmonyMethod(typeof(AdminMenuGatePatch), nameof(UpdateClientsPostfix)));
            // Each Redirect catches its own failure, but a throw from Resolve or from the
            // list-refresh registration ends up in the catch below.
            ApplyActionPatches(harmony);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Admin Menu patching failed ({ex.GetType().Name}: {ex.Message}) - moderator admin-menu grant unavailable");
        }
    }

    // Redirects the moderator's button presses to the host and registers the list refresh for the menu's
    // pages. Independently degradable: each action is patched on its own.
    private static void ApplyActionPatches(Harmony harmony)
    {
        AdminMenuActions.Resolve();
        if (AdminMenuActions.PlayerActionsAvailable)
        {
            Redirect(harmony, AdminMenuActions.KillPlayerMethod, nameof(KillPrefix));
            Redirect(harmony, AdminMenuActions.HealPlayerMethod, nameof(HealPrefix));
            Redirect(harmony, AdminMenuActions.RevivePlayerMethod, nameof(RevivePrefix));
            Redirect(harmony, AdminMenuActions.GiveCrownMethod, nameof(CrownPrefix));
            Redirect(harmony, AdminMenuActions.ReturnToTruckMethod, nameof(TruckPrefix));
            Redirect(harmony, AdminMenuActions.TeleportToMethod, nameof(TeleportToPrefix));
            Redirect(harmony, AdminMenuActions.SummonMethod, nameof(SummonPrefix));
        }
        // Kick/Ban are patched independently of the Player Actions group.
        Redirect(harmony, AdminMenuActions.KickPlayerMethod, nameof(KickPrefix));
        Redirect(harmony, AdminMenuActions.BanPlayerMethod, nameof(BanPrefix));
        if (AdminMenuActions.SpawnAvailable)
        {
            Redirect(harmony, AdminMenuActions.SpawnItemMethod, nameof(SpawnItemPrefix));
            Redirect(harmony, AdminMenuActions.SpawnValuableMethod, nameof(SpawnValuablePrefix));
            Redirect(harmony, AdminMenuActions.SpawnEnemyMethod, nameof(SpawnEnemyPrefix));
        }
        // Registered once if either the spawn pages or the map pages are present.
        if (AdminMenuActions.SpawnAvailable || AdminMenuActions.MapAvailable) RegisterListRefresh();
        if (AdminMenuActions.MapAvailable)
        {
            Redirect(harmony, AdminMenuActions.ChangeLevelMethod, nameof(ChangeLevelPrefix));
            Redirect(harmony, AdminMenuActions.SetMapEnabledMethod, nameof(SetMapEnabledPrefix));
            Redirect(harmony, AdminMenuActions.DiscoverNextMethod, nameof(DiscoverNextPrefix));
            Redirect(harmony, AdminMenuActions.CompleteExtractionMethod, nameof(CompleteExtractionPrefix));
            Redirect(harmony, AdminMenuActions.AddIntSliderMethod, nameof(AddIntSliderPrefix));
        }
    }

    // The page pre-callback registration takes (string id, Action<string, REPOPopupPage> callback); its
    // delegate type is read from the method's metadata and our callback is bound to it.
    private static void RegisterListRefresh()
    {
        var method = AdminMenuActions.AddMenuPreCallbackMethod;
        var ps = method?.GetParameters();
        // Expects exactly two parameters with an Action<,> in second place; any other shape skips
        // the hook rather than binding the wrong delegate.
        var actionType = ps != null && ps.Length == 2 ? ps[1].ParameterType : null;
        var args = actionType is { IsGenericType: true } && actionType.GetGenericTypeDefinition() == typeof(Action<,>)
            ? actionType.GetGenericArguments() : null;
        if (method == null || args == null || args[0] != typeof(string)
            || args[1].FullName != "MenuLib.MonoBehaviors.REPOPopupPage")
        {
            Plugin.Logger.LogInfo("Admin Menu page hook not found - a moderator's spawn lists rely on the Admin Menu alone");
            return;
        }
        var cb = typeof(AdminMenuGatePatch).GetMethod(nameof(RefreshListsBeforePage),
            BindingFlags.NonPublic | BindingFlags.Static)!;
        // Binding works because the callback's second parameter is object. Delegate parameter
        // contravariance accepts the page type without naming it at compile time.
        var del = Delegate.CreateDelegate(actionType!, cb);
        method.Invoke(null, ["RED.SharePermissions", del]);
    }

    // Runs before a menu page builds: on a moderator the page's lists are refreshed first. Host and
    // uncapable clients keep their normal fills.
    private static void RefreshListsBeforePage(string page, object? _)
    {
        try
        {
            if (page != null && ShouldProxy()) AdminMenuActions.RefreshListsFor(page);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Admin Menu list refresh failed ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>
    /// A null target means the action was not resolved; the Admin Menu's own method then runs
    /// unchanged.
    /// </summary>
    private static void Redirect(Harmony harmony, MethodInfo? target, string prefixName)
    {
        if (target == null) return;
        try
        {
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(AdminMenuGatePatch), prefixName));
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Admin Menu action {target.DeclaringType?.Name}.{target.Name} could not be patched " +
                $"({ex.GetType().Name}: {ex.Message}) - it runs the Admin Menu's own code");
        }
    }

    // Moderator, not host, and the host actually has the capability.
    private static bool ShouldProxy()
    {
        try
        {
            // Any exception counts as "don't proxy", so the Admin Menu's own code runs.
            return !SemiFunc.IsMasterClient() && ModerationActions.LocalMay(ModeratorCaps.AdminMenu)
                && HostCapabilities.AdminMenu;
        }
        catch { return false; }
    }

    /// <summary>
    /// Always returns false so a prefix can return it directly and skip the original, even when the
    /// send threw.
    /// </summary>
    private static bool Send(string verb, string arg = "", int targetActor = 0)
    {
        try
        {
            // The actor number goes along only when known (> 0); otherwise the payload is just
            // [verb, arg].
            object[] data = targetActor > 0
                ? [verb, arg, targetActor.ToString(CultureInfo.InvariantCulture)] : [verb, arg];
            CommandSender.Send("RamAction", data, ReceiverGroup.MasterClient);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Admin Menu action send failed ({ex.GetType().Name}: {ex.Message})");
        }
        return false;
    }

    // Target identity for the player actions: the network steam id plus the target's PUN actor number.
    // An empty steam id yields no send.
    private static string SteamIdOf(PlayerAvatar target) =>
        target == null ? ""
        : SemiFunc.PlayerGetSteamID(target) ?? "";

    // Shared shape for the Player Actions: the host falls through to the Admin Menu's own code; a moderator
    // skips it and asks the host instead.
    private static bool PlayerVerb(string verb, PlayerAvatar avatar)
    {
        if (!ShouldProxy()) return true;
        string steam = SteamIdOf(avatar);
        // A null avatar also lands here through SteamIdOf. The original is skipped and nothing is
        // sent.
        if (steam.Length == 0) return false;
        int actor = avatar.GetComponent<PhotonView>()?.Owner?.ActorNumber ?? 0;
        return Send(verb, steam, actor);
    }

    private static bool KillPrefix(PlayerAvatar avatar) => PlayerVerb("kill", avatar);
    private static bool HealPrefix(PlayerAvatar avatar) => PlayerVerb("heal", avatar);
    private static bool RevivePrefix(PlayerAvatar avatar) => PlayerVerb("revive", avatar);
    private static bool CrownPrefix(PlayerAvatar avatar) => PlayerVerb("crown", avatar);
    private static bool TruckPrefix(PlayerAvatar avatar) => PlayerVerb("truck", avatar);
    private static bool TeleportToPrefix(PlayerAvatar avatar) => PlayerVerb("tpto", avatar);
    private static bool SummonPrefix(PlayerAvatar avatar) => PlayerVerb("summon", avatar);

    /// <summary>
    /// Unlike the other actions this also replaces the host's own kick/ban, routing it through
    /// ModerationActions.KickPlayer (non-silent).
    /// </summary>
    private static bool KickBanRedirect(PlayerAvatar avatar, bool ban)
    {
        bool host;
        try { host = SemiFunc.IsMasterClient(); } catch { host = false; }
        if (!host && !ShouldProxy()) return true;      // uncapable client or a host without the capability: untouched
        if (avatar != null) ModerationActions.KickPlayer(avatar, ban);
        // The original is skipped even for a null avatar, where nothing is kicked.
        return false;
    }

    private static bool KickPrefix(PlayerAvatar avatar) => KickBanRedirect(avatar, false);
    private static bool BanPrefix(PlayerAvatar avatar) => KickBanRedirect(avatar, true);

    // Spawn proxies: on a moderator the host runs the spawns.
    private static bool SpawnItemPrefix(Item item)
    {
        if (!ShouldProxy()) return true;
        // Replace drops every "Item " in the name, not just a leading one: "Item X" is sent as
        // "X". A null item skips the spawn without sending.
        return item != null && Send("item", item.name.Replace("Item ", string.Empty));
    }

    private static bool SpawnValuablePrefix(PrefabRef valuable)
    {
        if (!ShouldProxy()) return true;
        return valuable != null && Send("valuable", valuable.PrefabName.Replace("Valuable ", string.Empty));
    }

    private static bool SpawnEnemyPrefix(string enemy)
    {
        if (!ShouldProxy()) return true;
        // A null enemy name is sent as an empty string.
        return Send("enemy", enemy ?? "");
    }

    // Level picker proxy: on a moderator the host runs the level change.
    private static bool ChangeLevelPrefix(Level level)
    {
        if (!ShouldProxy()) return true;
        return level != null && Send("level", AdminMenuActions.LevelKey(level));
    }

    // Per-map toggle proxy: the toggle is sent to the host and still applied to the moderator's own copy.
    private static bool SetMapEnabledPrefix(Level level, bool enabled)
    {
        // With a null level the original runs locally and nothing is sent.
        if (!ShouldProxy() || level == null) return true;
        Send(enabled ? "mapon" : "mapoff", AdminMenuActions.LevelKey(level));
        return true;   // let the picker's callback run on the moderator's own copy too
    }

    // Extraction proxies: on a moderator the host runs them.
    private static bool DiscoverNextPrefix() => !ShouldProxy() || Send("extdiscover");
    private static bool CompleteExtractionPrefix() => !ShouldProxy() || Send("extcomplete");

    // Board counter sliders: on a moderator the "Current Level" and "Money" sliders send their value to the host.
    private static void AddIntSliderPrefix(string text, ref Action<int>? action)
    {
        // Swapping the callback before the slider is built makes it send on change instead of
        // acting locally. Only exact label matches are swapped, and the original always runs.
        if (!ShouldProxy()) return;
        if (text == "Current Level")
            action = v => Send("levelsdone", v.ToString(CultureInfo.InvariantCulture));
        else if (text == "Money")
            action = v => Send("money", v.ToString(CultureInfo.InvariantCulture));
    }

    // The gate as the transpiler wires it in: the host still passes through IsMasterClientOrSingleplayer; a
    // moderator holding the AdminMenu capability additionally passes, as long as the host has it too.
    internal static bool LocalMayOpen()
    {
        try
        {
            // The host check comes first, so the host is never held back by the capability checks.
            // An exception keeps the menu closed.
            if (SemiFunc.IsMasterClientOrSingleplayer()) return true;
            return ModerationActions.LocalMay(ModeratorCaps.AdminMenu) && HostCapabilities.AdminMenu;
        }
        catch { return false; }
    }

    // Replaces the IsMasterClientOrSingleplayer() call in whichever method it is applied to.
    private static IEnumerable<CodeInstruction> WidenHostGateTranspiler(IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod)
    {
        var target = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMasterClientOrSingleplayer));
        var repl = AccessTools.Method(typeof(AdminMenuGatePatch), nameof(LocalMayOpen));
        // Every call site is replaced, not only the first.
        var list = new List<CodeInstruction>(instructions);
        int patched = 0;
        if (target != null && repl != null)
            for (int i = 0; i < list.Count; i++)
                if (list[i].Calls(target))
                {
                    // Only the operand changes. Both methods are static, parameterless and return
                    // bool, so the call opcode and stack shape stay valid.
                    list[i].operand = repl;
                    patched++;
                }
        string owner = __originalMethod?.DeclaringType?.Name + "." + __originalMethod?.Name;
        if (patched == 0)
            Plugin.Logger.LogWarning($"Admin Menu gate not found in {owner} (API change?) - left unpatched");
        else
            Plugin.Logger.LogInfo($"Admin Menu gate widened in {owner} ({patched} call site{(patched == 1 ? "" : "s")})");
        // With no match the list comes back unchanged, so the method keeps its original gate.
        return list;
    }

    // Moderator only: a client holding the AdminMenu capability on a host that has it sends its local
    // Admin Menu settings JSON to the host on the UpdateClients cadence.
    private static void UpdateClientsPostfix()
    {
        try
        {
            if (SemiFunc.IsMasterClient()) return;
            if (!ModerationActions.LocalMay(ModeratorCaps.AdminMenu)) return;
            if (!HostCapabilities.AdminMenu) return;
            string json = AdminMenuBridge.GetSettingsJson();
            // An empty or missing settings string is not sent.
            if (string.IsNullOrEmpty(json)) return;
            CommandSender.Send("RamSettings", new object[] { json }, ReceiverGroup.MasterClient);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Admin Menu settings push failed ({ex.GetType().Name}: {ex.Message})");
        }
    }
}
