/*
 * Turns microphone-hold events into toast replies. Result reports the outcome of a request to
 * whoever made it, naming the target. OnListChanged compares the local player's own level in
 * VoiceHoldList with the last one seen, and posts a toast only when it differs, crediting the
 * requester or else the host. Reset clears that remembered level.
 */
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI
{
    // Toasts about microphone holds: the result for whoever asked, and the
    // change for the player it's about.
    internal static class VoiceHoldToasts
    {
        internal static void Result(VoiceHoldOutcome outcome, int actor, int level)
        {
            var name = MenuUiHelpers.ShownPlayerName(Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName, actor);
            switch (outcome)
            {
                // A Set outcome toasts only for level 0 or for levels 1 to 99; any other Set level
                // falls through to the silent case below.
                case VoiceHoldOutcome.Set when level == 0:
                    NotificationCenter.EnqueueReply(Loc.T("{0} is muted for everyone", name), ModStyle.SevInfo);
                    break;
                case VoiceHoldOutcome.Set when level > 0 && level < 100:
                    NotificationCenter.EnqueueReply(Loc.T("{0} is at {1}% for everyone", name, Percent(level)), ModStyle.SevInfo);
                    break;
                case VoiceHoldOutcome.Set:
                    break;
                case VoiceHoldOutcome.Cleared:
                    NotificationCenter.EnqueueReply(Loc.T("{0} has their microphone back", name), ModStyle.SevInfo);
                    break;
                case VoiceHoldOutcome.Protected:
                    NotificationCenter.EnqueueReply(Loc.T("You can't change {0}'s microphone", name), ModStyle.SevInfo);
                    break;
                case VoiceHoldOutcome.Gone:
                    NotificationCenter.EnqueueReply(Loc.T("{0} is no longer here", name), ModStyle.SevInfo);
                    break;
                // Any outcome not listed above gets the generic failure toast.
                default:
                    NotificationCenter.EnqueueReply(Loc.T("Couldn't change {0}'s microphone", name), ModStyle.SevInfo);
                    break;
            }
        }

        // The target's own side of it, once the list changes.
        private static int lastOwnLevel = -1;

        internal static void OnListChanged()
        {
            var me = Photon.Pun.PhotonNetwork.LocalPlayer;
            if (me == null)
            {
                return;
            }
            var actor = me.ActorNumber;
            var now = VoiceHoldList.LevelFor(actor);
            // No toast when nothing changed. Because the start value is -1, a player whose level
            // is still -1 after Reset hears nothing.
            if (now == lastOwnLevel)
            {
                return;
            }
            lastOwnLevel = now;
            var requester = RequesterName(VoiceHoldList.RequesterOf(actor));
            string text;
            if (now == 0)
            {
                text = requester == null
                    ? Loc.T("The host muted your microphone for everyone")
                    : Loc.T("{0} muted your microphone for everyone", requester);
            }
            else if (now > 0 && now < 100)
            {
                text = requester == null
                    ? Loc.T("The host set your microphone to {0}% for everyone", Percent(now))
                    : Loc.T("{0} set your microphone to {1}% for everyone", requester, Percent(now));
            }
            else
            {
                text = requester == null
                    ? Loc.T("The host gave you your microphone back")
                    : Loc.T("{0} gave you your microphone back", requester);
            }
            NotificationCenter.EnqueueReply(text, ModStyle.SevInfo);
        }

        // Forgets the last level seen.
        internal static void Reset()
        {
            lastOwnLevel = -1;
        }

        // The requester's shown name, or null for nobody or the host.
        private static string RequesterName(int requester)
        {
            // Zero or a negative number means no requester.
            if (requester <= 0)
            {
                return null;
            }
            var player = Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(requester);
            if (player == null || player.IsMasterClient)
            {
                // The host is just called the host.
                return null;
            }
            return MenuUiHelpers.ShownPlayerName(player.NickName, requester);
        }

        private static string Percent(int level)
        {
            // Invariant culture, so the number keeps the same digits in every locale.
            return level.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
