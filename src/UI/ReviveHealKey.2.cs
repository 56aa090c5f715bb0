using System.Globalization;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI
{
    // "Revive & heal" is the player's own key (ModConfig.ReviveHealKey), read
    // as a discrete press.
    //
    // The host runs ReviveGrabbedCommand directly; a guest sends it to the
    // host, and only when both its own rights and the host's capability allow.
    internal static class ReviveHealKey
    {
        internal static void Tick()
        {
            KeyCode key = ModConfig.ReviveHealKey.Value;
            if (key == KeyCode.None) return;
            if (!UnityEngine.Input.GetKeyDown(key)) return;
            // Skips presses while a key is being rebound or text is typed, so the key does not
            // fire from those fields.
            if (SettingsPanelController.AnyKeyRowListening || InvitePrompt.IsTyping()) return;
            if (!PhotonNetwork.InRoom) return;

            bool host = SemiFunc.IsMasterClient();
            if (!host)
            {
                // A guest needs both the local right and the host's advertised capability;
                // otherwise the press does nothing.
                if (!ModerationActions.LocalMay(ModeratorCaps.ReviveHeal)
                    || !HostCapabilities.ReviveHeal)
                    return;
            }

            var av = PlayerAvatar.instance;
            if (av == null) return;

            PlayerAvatar held = ReviveHeal.HeldPlayer(av.physGrabber, out bool isSelf);
            var quick = ReviveHeal.Assess(held, isSelf);

            // Healed is let through on purpose; any other non-default verdict from the local check
            // is shown and stops here.
            if (quick != default(ReviveHealOutcome) && quick != ReviveHealOutcome.Healed)
            {
                // "not in a level" says nothing unless something is grabbed
                if (quick == ReviveHealOutcome.NotLevel
                    && (av.physGrabber == null || !av.physGrabber.grabbed)) return;

                ReviveGrabbedResultCommand.Toast(quick, held);
                return;
            }

            int actor = ReviveHeal.ActorOf(held);
            // No valid actor number means nobody is held who can be addressed by the host.
            if (actor <= 0)
            {
                ReviveGrabbedResultCommand.Toast(ReviveHealOutcome.NotHolding, held);
                return;
            }

            if (host)
            {
                // by actor number, run right here on the host
                int me = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
                ReviveHealOutcome outcome = ReviveGrabbedCommand.Run(av, actor, null, null, me);
                ReviveGrabbedResultCommand.Toast(outcome, held);
                return;
            }

            // The actor number travels as invariant text; the outcome toast comes from the host's
            // reply, not from here.
            if (!CommandSender.Send("ReviveGrabbed",
                    new object[] { actor.ToString(CultureInfo.InvariantCulture) },
                    Photon.Realtime.ReceiverGroup.MasterClient))
            {
                Plugin.Logger.LogWarning("Revive & heal: the request to the host could not be sent");
            }
        }
    }
}
