using System.Globalization;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// The keyboard path to the moderator banish: a key against the body on screen, through exactly the
/// right click's gates and its two sends. The host punishes in place; anyone else says who, and the
/// host judges it again against who it actually holds, so a watcher cannot punish by naming someone
/// else.
/// </summary>
internal static class PunishKey
{
    internal const KeyCode Key = KeyCode.Alpha5;

    /// <summary>
    /// May this key, now, be offered for this body? The click's gates: in a level of a room, allowed
    /// to punish, and a body that may be punished.
    /// </summary>
    internal static bool Offered(PlayerAvatar watched, int watchedActor)
    {
        // A drawn actor of zero or below means nobody is drawn. Outside a room or outside a level,
        // no body is ever offered.
        if (watched == null || watchedActor <= 0 || !PhotonNetwork.InRoom || !SemiFunc.RunIsLevel()) return false;

        bool host = SemiFunc.IsMasterClient();

        // A non-host needs its own punish capability and the host's as well. The host needs
        // neither, since it carries out the punish itself.
        if (!host && !(ModerationActions.LocalMay(ModeratorCaps.Punish) && HostCapabilities.Punish)) return false;

        return SpectatePunish.Allowed(
            watched, watchedActor, host,
            RoleResolver.Resolve(watchedActor, SemiFunc.PlayerGetSteamID(watched), false) == ModRole.Moderator,
            ProtectedActors.Contains(watchedActor));
    }

    // Where the last punish left, for the wait between punishes.
    private static float lastHitAt = float.NegativeInfinity;

    internal static void NoteHit() => lastHitAt = Time.realtimeSinceStartup;

    // A fresh session is owed no cooldown by the last one.
    internal static void Reset() => lastHitAt = float.NegativeInfinity;

    /// <summary>
    /// Punish the body on screen. Nothing to press, or nothing left to press it with, quietly does
    /// nothing: the overlay writes the reason, the key does not narrate absence.
    /// </summary>
    internal static void Press(PlayerAvatar watched, int watchedActor)
    {
        // A body gone since it was offered must not be acted on.
        if (!Offered(watched, watchedActor)) return;

        // This is judged again at press time, because the body's state can change between the
        // offer and the key.
        PunishOutcome verdict = SpectatePunish.Assess(watched);

        if (verdict != PunishOutcome.Ok)
        {
            PunishSpectatedResultCommand.Toast(verdict, watched);

            return;
        }

        // The watched body must still be the drawn actor: a body could swap behind the key in the
        // frames since the drawn actor was read, so a press that knew it was wrong simply does not go.
        if (ReviveHeal.ActorOf(watched) != watchedActor)
        {
            PunishSpectatedResultCommand.Toast(PunishOutcome.NotWatching, watched);

            return;
        }

        if (SemiFunc.IsMasterClient())
        {
            // The host's own avatar stands as the punisher. Without it the press does nothing and
            // shows no toast.
            var host = PlayerAvatar.instance;
            if (host == null) return;

            PunishOutcome direct = SpectatePunish.Apply(host, watchedActor, out var record, out int caught);
            PunishSpectatedCommand.Record(direct, record, watchedActor, caught, null, null, PhotonNetwork.LocalPlayer?.ActorNumber ?? 0);

            // Only a punish that went through starts the wait. A refused one leaves the last hit
            // where it was.
            if (direct == PunishOutcome.Ok) NoteHit();

            PunishSpectatedResultCommand.Toast(direct, watched, caught);

            return;
        }

        // With a 10 s wait and a hit 7.4 s ago, 2.6 s remain and the toast shows 3. Before any
        // hit, lastHitAt is negative infinity, so wait is never positive.
        float wait = HostCapabilities.PunishWaitSeconds - (Time.realtimeSinceStartup - lastHitAt);

        if (wait > 0f)
        {
            PunishSpectatedResultCommand.Toast(PunishOutcome.Wait, watched, Mathf.CeilToInt(wait));

            return;
        }

        // Client: ask, naming the actor that was drawn, in this instant. The host re-checks it
        // against who that actor is and where they stand then, and answers with the outcome.
        if (!CommandSender.Send(
                "PunishSpectated",
                new object[] { watchedActor.ToString(CultureInfo.InvariantCulture) },
                Photon.Realtime.ReceiverGroup.MasterClient))
            Plugin.Logger.LogWarning("Punish: the request to the host could not be sent");
    }
}
