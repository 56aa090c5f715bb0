using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// The player-adjustable revive-and-heal key. Pressed while holding a player, or while spectating one, it heals and
/// revives that player. The host applies it directly; anyone else asks the host.
/// </summary>
internal static class ReviveHealKey
{
    /// <summary>
    /// Whether the local player may use the key. The host always may. Anyone else needs
    /// <see cref="ModeratorCaps.ReviveHeal"/> and the host allowing it.
    /// </summary>
    private static bool MayUse(bool host)
    {
        // The host passes without any moderator capability.
        if (host)
            return true;
        if (!ModerationActions.LocalMay(ModeratorCaps.ReviveHeal))
            return false;
        // Both checks must hold: the local capability and the host's own switch.
        return HostCapabilities.ReviveHeal;
    }

    /// <summary>
    /// Whether the revive-and-heal key is on offer while spectating. It needs a bound key, a room and a running
    /// level. The host always has it; anyone else needs the capability and the host allowing spectated revives.
    /// </summary>
    internal static bool OfferedWhileSpectating()
    {
        if (ModConfig.ReviveHealKey.Value == KeyCode.None)
            return false;
        if (!PhotonNetwork.InRoom || !SemiFunc.RunIsLevel())
            return false;
        if (SemiFunc.IsMasterClient())
            return true;
        if (!ModerationActions.LocalMay(ModeratorCaps.ReviveHeal))
            return false;
        return HostCapabilities.ReviveSpectated;
    }

    /// <summary>
    /// Called from the custom-key listener: heals and revives whoever the local avatar is holding, or — while
    /// spectating — whoever the spectate camera is on.
    /// </summary>
    internal static void Tick()
    {
        KeyCode key = ModConfig.ReviveHealKey.Value;
        if (key == KeyCode.None)
            return;
        if (!Input.GetKeyDown(key))
            return;
        // A press while a key row is being rebound or the invite prompt has focus belongs to that
        // input, not to this key.
        if (SettingsPanelController.AnyKeyRowListening || InvitePrompt.IsTyping())
            return;
        if (!PhotonNetwork.InRoom)
            return;

        bool host = SemiFunc.IsMasterClient();
        // Spectating has its own permission check in TickSpectating, so MayUse does not gate it.
        if (ModSpectate.Active)
        {
            TickSpectating(host);
            return;
        }

        if (!MayUse(host))
            return;
        PlayerAvatar avatar = PlayerAvatar.instance;
        if (avatar == null)
            return;

        PlayerAvatar? target = ReviveHeal.HeldPlayer(avatar.physGrabber, out bool grabbed);
        ReviveHealOutcome verdict = ReviveHeal.Assess(target, grabbed);
        // Every outcome other than None or Healed is a refusal, shown locally.
        if (verdict != ReviveHealOutcome.None && verdict != ReviveHealOutcome.Healed)
        {
            // Outside a level, a press with nothing grabbed stays silent.
            if (verdict == ReviveHealOutcome.NotLevel && (avatar.physGrabber == null || !avatar.physGrabber.grabbed))
                return;
            ReviveGrabbedResultCommand.Toast(verdict, target);
            return;
        }

        // An actor number of zero or below means the target has no networked player, which is
        // refused like holding nothing.
        int targetActor = ReviveHeal.ActorOf(target);
        if (targetActor <= 0)
        {
            ReviveGrabbedResultCommand.Toast(ReviveHealOutcome.NotHolding, target);
            return;
        }

        // The host applies the revive itself, recording its own actor number, or 0 when there is
        // no local player. Anyone else sends the target actor to the master client as an
        // invariant-culture string, so the number reads the same in every locale.
        if (host)
        {
            ReviveHealOutcome result = ReviveGrabbedCommand.Run(avatar, targetActor, null, null,
                PhotonNetwork.LocalPlayer?.ActorNumber ?? 0);
            ReviveGrabbedResultCommand.Toast(result, target);
        }
        else if (!CommandSender.Send("ReviveGrabbed",
                     new object[] { targetActor.ToString(CultureInfo.InvariantCulture) }, ReceiverGroup.MasterClient))
        {
            // A failed send is only logged. The player sees no toast.
            Plugin.Logger.LogWarning("Revive & heal: the request to the host could not be sent");
        }
    }

    /// <summary>
    /// Revive & heal while spectating, aimed at the actor the spectate camera is on. The target is checked again
    /// against that actor before anything is applied or sent.
    /// </summary>
    private static void TickSpectating(bool host)
    {
        if (!ModSpectate.KeysOpen || !OfferedWhileSpectating())
            return;
        PlayerAvatar? target = ModSpectate.Target;
        int targetActor = ModSpectate.TargetActor;

        ReviveHealOutcome verdict = ReviveHeal.AssessSpectated(target);
        if (verdict != ReviveHealOutcome.None && verdict != ReviveHealOutcome.Healed)
        {
            ReviveGrabbedResultCommand.Toast(verdict, target);
            return;
        }
        // The target avatar and the actor are read separately. If they no longer agree, the press
        // is refused rather than reviving someone other than the spectated actor.
        if (targetActor <= 0 || ReviveHeal.ActorOf(target) != targetActor)
        {
            ReviveGrabbedResultCommand.Toast(ReviveHealOutcome.NotHolding, target);
            return;
        }

        if (host)
        {
            PlayerAvatar? self = PlayerAvatar.instance;
            if (self == null)
                return;
            // The host applies the revive directly and then records the result against the avatar
            // it returns.
            ReviveHealOutcome result = ReviveHeal.ApplySpectated(self, targetActor, out PlayerAvatar living);
            ReviveGrabbedCommand.Record(result, living, targetActor, null, null,
                PhotonNetwork.LocalPlayer?.ActorNumber ?? 0);
            ReviveGrabbedResultCommand.Toast(result, target);
        }
        else if (!CommandSender.Send("ReviveSpectated",
                     new object[] { targetActor.ToString(CultureInfo.InvariantCulture) }, ReceiverGroup.MasterClient))
        {
            Plugin.Logger.LogWarning("Revive & heal: the request to the host could not be sent");
        }
    }
}
