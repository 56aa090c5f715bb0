using System.Collections.Generic;
using System.Globalization;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>
/// A granted moderator (<c>voice_volume</c>) sets the level at which one player's voice is heard,
/// through <see cref="VoiceHolds"/>.
/// </summary>
/// <remarks>
/// The outcome goes back to the sender in one addressed <see cref="VoiceHoldResultCommand"/>.
/// </remarks>
internal sealed class VoiceHoldCommand : ICommandHandler
{
    internal const string WireName = "VoiceHold";

    /// <summary>
    /// At most one accepted request per sender per second.
    /// </summary>
    private const float RequestWindowSeconds = 1f;
    private const float RefusalLogWindowSeconds = 10f;

    /// <summary>Last accepted request per sender — the spam bound above.</summary>
    private static readonly Dictionary<int, float> lastRequestAt = new();

    /// <summary>
    /// Shared "+N more suppressed in the last Ns" logger for the refusal paths, throttled per
    /// apparent actor.
    /// </summary>
    private static readonly LogThrottle<int> refusalLog = new(RefusalLogWindowSeconds);

    public string Name => WireName;
    public int MinArgs => 2;
    public bool HostOnly => true;
    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.VoiceVolume;

    public void Execute(CommandContext ctx)
    {
        var actor = ctx.SenderActorNumber;
        // NumberStyles.None rejects signs and whitespace, so only plain digits above zero pass.
        if (!int.TryParse(ctx.ArgString(0), NumberStyles.None, CultureInfo.InvariantCulture, out var target) || target <= 0)
        {
            LogRefusal(actor, $"VoiceHold from {ctx.SenderName} dropped - malformed target actor");
            return;
        }
        if (!VoiceHoldCore.TryParseLevel(ctx.ArgString(1), out var level))
        {
            LogRefusal(actor, $"VoiceHold from {ctx.SenderName} dropped - malformed level");
            return;
        }

        var now = UnityEngine.Time.realtimeSinceStartup;
        // Parsing runs first, so malformed requests never consume the request window.
        if (lastRequestAt.TryGetValue(actor, out var last) && now - last < RequestWindowSeconds)
        {
            LogRefusal(actor, $"VoiceHold from {ctx.SenderName} dropped - inside the {RequestWindowSeconds:0} s request window");
            return;
        }
        // Stamped before Run, so a refused request still uses up the window: accepted at 3.2 s,
        // the next one is accepted no earlier than 4.2 s.
        lastRequestAt[actor] = now;

        var outcome = VoiceHolds.Run(target, level, actor, optIn: false, ctx.SenderName, ctx.SenderSteamId);
        // NotAMod, Set and Cleared are the outcomes not logged as refusals.
        if (outcome != VoiceHoldOutcome.NotAMod && outcome != VoiceHoldOutcome.Set && outcome != VoiceHoldOutcome.Cleared)
            LogRefusal(actor, $"VoiceHold from {ctx.SenderName} refused - {VoiceHoldCore.TokenFor(outcome)}");
        // Every request that reaches Run gets exactly one addressed result, refusals included.
        CommandSender.SendToActors(VoiceHoldResultCommand.WireName,
            [VoiceHoldCore.TokenFor(outcome), target.ToString(CultureInfo.InvariantCulture)], [actor]);
    }

    private static void LogRefusal(int actor, string line)
    {
        // At most one line per actor per 10 s; the next one reports the count suppressed.
        if (!refusalLog.TryTake(actor, UnityEngine.Time.realtimeSinceStartup, out var suppressed))
            return;
        Plugin.Logger.LogInfo(line + (suppressed > 0
            ? $" (+{suppressed} more from this actor in the last {RefusalLogWindowSeconds:0} s not logged)" : ""));
    }

    /// <summary>
    /// Clears both the log throttle and the request window for every actor.
    /// </summary>
    internal static void ResetLimits()
    {
        refusalLog.Clear();
        lastRequestAt.Clear();
    }

    internal static void ForgetActor(int actor)
    {
        refusalLog.Forget(actor);
        lastRequestAt.Remove(actor);
    }
}
