using System;

using Photon.Pun;

using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

using UnityEngine;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Client: the host is removing this player (kick or ban) - tell them why,
/// once, after the disconnect.
///
/// The notice is held until the player is out of the room and back on the
/// main menu, then shown after a short settle delay. It is dropped if the
/// player is still in the room after a while, or when it gets too old.
/// </summary>
internal sealed class RemovedNoticeCommand : ICommandHandler
{
    internal const string WireName = "RemovedNotice";

    /// <summary>Wire verbs. Values go on the network verbatim, so never
    /// localize or reword them.</summary>
    internal const string KindKick = "kick";
    internal const string KindBan = "ban";
    /// <summary>Ban from all of this host's lobbies.</summary>
    internal const string KindPersistentBan = "pban";
    internal const string ByHost = "host";
    internal const string ByModerator = "moderator";

    private const float StillInRoomDropSeconds = 30f;
    private const float MaxAgeSeconds = 180f;
    /// <summary>How long to wait on the main menu before showing, so the
    /// notice reads as its own moment rather than racing the scene change.</summary>
    private const float MenuSettleSeconds = 1.5f;

    private static string? pendingText;
    private static float receivedAt;
    private static float menuSeenAt = -1f;

    public string Name => WireName;
    public int MinArgs => 2;
    public bool HostOnly => false;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        string kind = ctx.ArgString(0);
        // Any sender value other than "host" is treated as a moderator.
        bool byHost = ctx.ArgString(1) == ByHost;
        string? text = TextFor(kind, byHost);
        if (text == null)
        {
            Plugin.Logger.LogInfo($"Removal notice ignored - unknown kind '{KickRefusals.SafeArg(kind)}'");
            return;
        }
        // Unknown or missing reason on the wire reads as "-", i.e. not shown.
        string reason = RemovalReasons.Normalize(ctx.OptionalArgString(2));
        string? reasonLine = ReasonLabels.Line(reason);
        // Each notice overwrites any earlier pending one and restarts its timers.
        pendingText = reasonLine == null ? text : text + "\n" + reasonLine;
        receivedAt = Time.realtimeSinceStartup;
        menuSeenAt = -1f;
        Plugin.Logger.LogInfo($"The host is removing this player: {kind} by the {(byHost ? ByHost : "moderators")}{(reason.Length > 0 ? $", reason {reason}" : "")}");
    }

    private static string? TextFor(string kind, bool byHost) => kind switch
    {
        KindKick => byHost
            ? Loc.T("You were kicked from the lobby by the host.")
            : Loc.T("You were kicked from the lobby by a moderator."),
        KindBan => byHost
            ? Loc.T("You were banned from the lobby by the host.")
            : Loc.T("You were banned from the lobby by a moderator."),
        KindPersistentBan => byHost
            ? Loc.T("You were banned from this host's lobbies by the host.")
            : Loc.T("You were banned from this host's lobbies by a moderator."),
        _ => null,
    };

    internal static void Tick()
    {
        if (pendingText == null)
        {
            return;
        }
        float now = Time.realtimeSinceStartup;
        float age = now - receivedAt;
        // The still-in-room timeout applies only while connected. Once out of the room, the 180 s
        // age limit alone bounds the wait.
        if (age > MaxAgeSeconds || (PhotonNetwork.InRoom && age > StillInRoomDropSeconds))
        {
            pendingText = null;
            return;
        }
        if (PhotonNetwork.InRoom || !OnMainMenu())
        {
            // Leaving the menu resets the settle timer, so the 1.5 s must be continuous.
            menuSeenAt = -1f;
            return;
        }
        // The first tick on the menu only records the time, so showing takes at least one more
        // tick.
        if (menuSeenAt < 0f)
        {
            menuSeenAt = now;
            return;
        }
        if (now - menuSeenAt < MenuSettleSeconds)
        {
            return;
        }
        string text = pendingText;
        // The notice is cleared before it is enqueued, so it is shown at most once.
        pendingText = null;
        NotificationCenter.EnqueueReply(text, ModStyle.SevRevoke);
    }

    /// <summary>True when the current level is the main menu level.</summary>
    private static bool OnMainMenu()
    {
        RunManager? run = RunManager.instance;
        return run != null
            && run.levelMainMenu != null
            && run.levelCurrent == run.levelMainMenu;
    }
}
