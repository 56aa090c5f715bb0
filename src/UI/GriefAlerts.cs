using System;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.UI;

/// <summary>
/// Turns the kill and loss observations into a teamkiller hint, on every client that may
/// moderate, and on the host records them in the audit log.
///
/// The hint goes to those clients only: a banner that named the suspect to the whole room would
/// punish the wrong player for a monster kill.
/// </summary>
internal static class GriefAlerts
{
    /// <summary>How long the audit record for one player is throttled.</summary>
    private const float RecordWindowSeconds = 60f;

    /// <summary>
    /// Drains every alert due by now in one call, so it is meant to run once per frame.
    /// </summary>
    internal static void Tick()
    {
        // Outside a room there is nobody left to announce anything to.
        if (!PhotonNetwork.InRoom) return;

        // Unscaled time keeps alerts draining while game time is paused or slowed.
        float now = UnityEngine.Time.unscaledTime;
        while (GriefAlertCore.TryTake(now, out GriefAlert alert))
            Raise(alert);
    }

    /// <summary>
    /// Whether the row currently showing <paramref name="actor"/> should write its number out even
    /// though the player's opt-in is off. Only a client allowed to moderate gets the numbers.
    /// </summary>
    internal static bool ShowsNumbersFor(int actor)
    {
        return ModerationActions.LocalCanModerate
            && GriefAlertCore.ShowsNumbers(SemiFunc.IsMasterClient(), actor == PhotonNetwork.MasterClient?.ActorNumber);
    }

    /// <summary>The whole tally as one sentence.</summary>
    internal static string TallyLine(PlayerTally tally)
    {
        return Loc.T("Seen this level:") + " " + TallyCounts(tally);
    }

    /// <summary>The same three counts without their lead-in, for a row that already names them.</summary>
    internal static string TallyCounts(PlayerTally tally)
    {
        const string Dot = "<color=#6f7d88>  ·  </color>";
        // Whole dollars with invariant grouping, so 1234.6 prints as 1,235 in every locale.
        string lost = Mathf.RoundToInt(tally.ValueLost).ToString("N0", CultureInfo.InvariantCulture);
        return Loc.T("Players killed: {0}", tally.PlayersKilled) + Dot
             + Loc.T("Deaths: {0}", tally.Deaths) + Dot
             + Loc.T("Valuables lost: ${0}", lost);
    }

    internal static void Reset()
    {
        recordLimit.Clear();
    }

    /// <summary>A player this client has stopped caring about. Their record throttle leaves with them.</summary>
    internal static void ForgetActor(int actor)
    {
        recordLimit.Forget(actor);
    }

    /// <summary>
    /// Raises <paramref name="alert"/>: on the host to the audit log, and to the banner when the
    /// notification switch is on. The record is not gated by that switch.
    /// </summary>
    private static void Raise(in GriefAlert alert)
    {
        try
        {
            if (!ModerationActions.LocalCanModerate) return;

            // Gone between the report and this frame: naming a player who is no longer there
            // would point at whoever took that actor number next.
            Player? culpritPlayer = PhotonNetwork.CurrentRoom?.GetPlayer(alert.Culprit);
            if (culpritPlayer == null) return;

            // Only the host is the audience for the audit record.
            bool localIsHost = SemiFunc.IsMasterClient();
            bool self = alert.Culprit == PhotonNetwork.LocalPlayer?.ActorNumber;
            bool host = alert.Culprit == PhotonNetwork.MasterClient?.ActorNumber;
            // Whether the culprit is a moderator, from the host's registry.
            bool moderator = RoleResolver.IsModerator(alert.Culprit, PlayerRegistry.Instance.Resolve(alert.Culprit));
            if (!GriefAlertCore.Alerts(localIsHost, self, host, moderator)) return;

            // This stays before the banner switch check below so recording does not depend on it.
            if (localIsHost) RecordInHistory(alert, culpritPlayer);

            if (!ModConfig.ShowGriefAlerts.Value) return;

            string culprit = ModerationActions.ActorNickname(alert.Culprit);
            string message;
            switch (alert.Kind)
            {
                case GriefAlertKind.Kill:
                    string victim = ModerationActions.ActorNickname(alert.Victim);
                    message = Loc.T("{0} may have killed {1}", culprit, victim);
                    break;
                case GriefAlertKind.Kills:
                    message = Loc.T("{0} may have killed {1} players", culprit, alert.Count);
                    break;
                case GriefAlertKind.ValueLost:
                    string amount = Mathf.RoundToInt(alert.Amount).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                    message = Loc.T("{0}: ${1} of valuables lost in a minute", culprit, amount);
                    break;
                // Unknown kinds raise no banner. RecordInHistory ignores them as well.
                default:
                    return;
            }

            // A watch banner: a click on it spectates the player named in the text.
            NotificationCenter.EnqueueWatch(message, ModStyle.SevFlood, alert.Culprit);
        }
        catch (Exception e)
        {
            // A failure here must never escape into REPO's own update loop.
            Plugin.Logger.LogWarning($"[SharePermissions] Grief alert failed: {e}");
        }
    }

    /// <summary>
    /// Writes the suspected team kill or loot loss to the audit log, throttled per player.
    /// </summary>
    private static void RecordInHistory(in GriefAlert alert, Player culpritPlayer)
    {
        if (!ModConfig.RecordGriefAlerts.Value) return;
        if (alert.Kind != GriefAlertKind.Kill && alert.Kind != GriefAlertKind.Kills && alert.Kind != GriefAlertKind.ValueLost) return;

        int culprit = alert.Culprit;
        int suppressed;
        // At most one record per culprit per window, as recordLimit allows. suppressed is passed
        // through to the audit event.
        if (!recordLimit.TryTake(culprit, UnityEngine.Time.unscaledTime, out suppressed))
            return;

        // Missing name or id is written as empty rather than null.
        string name = culpritPlayer.NickName ?? "";
        string steamId = PlayerRegistry.Instance.Resolve(culprit) ?? "";
        if (alert.Kind == GriefAlertKind.ValueLost)
        {
            // Integer $: fractions would be false precision on an arithmetic total.
            AuditEvents.PossibleLootLoss(name, steamId, culprit, Mathf.RoundToInt(alert.Amount), suppressed);
            return;
        }
        // Kill names one victim, so it counts as one. Kills carries its own count.
        AuditEvents.PossibleTeamkill(name, steamId, culprit, alert.Kind == GriefAlertKind.Kill ? 1 : alert.Count, suppressed);
    }

    /// <summary>
    /// Keyed by actor number. ForgetActor drops the entry so a later player given the same number
    /// starts unthrottled.
    /// </summary>
    private static readonly LogThrottle<int> recordLimit = new(RecordWindowSeconds);
}
