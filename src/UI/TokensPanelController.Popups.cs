/*
 * Click handlers for the Access tab's pooled rows, each leading to a two-option confirm popup.
 * Every handler first bounds-checks the slot against the list Refresh last showed, since the pool
 * holds more rows than entries. Issued, protected and ban actions depend on host status or
 * permissions, which are re-checked where the outcome is decided; forgetting a held grant only
 * edits the local client store. Lifting a ban runs directly on the host and, on a client, sends a
 * throttled BanLift command whose outcome arrives later through the ban-list callbacks.
 */
namespace SharePermissions.UI
{
    using Photon.Realtime;
    using SharePermissions.Core;
    using SharePermissions.Net;
    using SharePermissions.Players;
    using SharePermissions.UI.Kit;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TMPro;
    using UnityEngine;

    internal sealed partial class TokensPanelController
    {
        private void OnIssuedClicked(int slot)
        {
            // Slots past the current list belong to hidden headroom rows.
            if (slot < 0 || slot >= issued.Count)
            {
                return;
            }
            if (!SemiFunc.IsMasterClient())
            {
                return;
            }
            // A click while a confirm covers the panel would act on a row
            // no longer on screen
            if (MenuUiHelpers.IsOpenPending) { return; }
            OpenAccessPage(issued[slot]);
        }

        private void OnProtectedClicked(int slot)
        {
            if (slot < 0 || slot >= protectedIds.Count)
            {
                return;
            }
            if (!SemiFunc.IsMasterClient())
            {
                return;
            }
            string steamId = protectedIds[slot];
            string name = ProtectedName(steamId);
            // The SteamID is added under the name only when a real name is known, to avoid showing
            // it twice.
            string detail = name == steamId ? "" : "\n" + steamId;
            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Remove protection"), ConfirmHeaderColor,
                Loc.T("Let moderators kick and ban {0} again?{1}", name, detail), delegate
                {
                    DoUnprotect(steamId, name);
                }, null, Loc.T("Remove"), Loc.T("Keep"));
        }

        private void DoUnprotect(string steamId, string name)
        {
            // The confirm may be accepted after host status changed, so it is checked again.
            if (!SemiFunc.IsMasterClient())
            {
                return;
            }
            if (ProtectedPlayers.SetProtected(steamId, false))
            {
                // The audit name tries the saved protected name, then the lobby nickname, then a
                // known offline name, and records "Unknown" when all are missing.
                string removedName = ProtectedNames.NameFor(steamId)
                    ?? (presentNames.TryGetValue(steamId, out string presentName) ? presentName : null)
                    ?? KnownNames.Offline(steamId)
                    ?? "";
                AuditEvents.KickProtectionRemoved(removedName.Length > 0 ? removedName : "Unknown", steamId);
                SetProtectedStatus(Loc.T("Removed {0}'s protection", name));
            }
            // Refreshes whether or not anything changed, so the list matches the store.
            Refresh();
        }

        private void OnHeldClicked(int slot)
        {
            if (slot < 0 || slot >= held.Count)
            {
                return;
            }
            HeldToken entry = held[slot];
            string label = HostDisplayName(entry);
            // Same rule as the protected popup: the SteamID line only appears when a name stands
            // in front of it.
            string detail = label == entry.HostSteamId ? "" : "\n" + entry.HostSteamId;
            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Forget access"), ConfirmHeaderColor,
                Loc.T("Forget your moderator access to {0}?{1}\nYou would need to be promoted again by that host.", label, detail), delegate
                {
                    // Held grants are keyed by host SteamID in the client store.
                    ClientTokenStore.Remove(entry.HostSteamId);
                    SetHeldStatus(Loc.T("Forgot your access to {0}", label));
                    Refresh();
                }, null, Loc.T("Forget"), Loc.T("Keep"));
        }

        private void OnBanClicked(int slot)
        {
            if (slot < 0 || slot >= banRecords.Count)
            {
                return;
            }
            // Rows are disabled in Refresh when lifting is not allowed; this repeats the check for
            // clicks that still get through.
            if (!CanLiftBans) { return; }
            BanRecord record = banRecords[slot];
            string name = MenuUiHelpers.SanitizedBanName(record);
            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Lift ban"), ConfirmHeaderColor,
                Loc.T("Lift the persistent ban on {0}?\n{1}\nOnly this host's list is affected.", name, record.SteamId), delegate
                {
                    DoLiftBan(record, name);
                }, null, Loc.T("Lift"), Loc.T("Keep"));
        }

        // Needs the persistent-ban permission; on the host the ban list must
        // also be readable
        private bool CanLiftBans =>
            ModerationActions.LocalMay(ModeratorCaps.PersistentBan)
            && (!SemiFunc.IsMasterClient() || Bans.ListAvailable);

        private void DoLiftBan(BanRecord record, string name)
        {
            if (SemiFunc.IsMasterClient())
            {
                // The host lifts the ban directly.
                if (Bans.TryUnban(record.SteamId))
                {
                    AuditEvents.BanLifted(name, record.SteamId.ToString(), null, null);
                    SetBanStatus(Loc.T("Lifted {0}'s ban", name));
                    // Every moderator gets the new list at once
                    BanSync.SendListToAllModerators();
                }
                else
                {
                    SetBanStatus(Loc.T("Could not lift {0}'s ban", name));
                    Refresh();
                }
                return;
            }
            // The host checks the real permission, and the refreshed list
            // comes back to the refresher
            float now = Time.realtimeSinceStartup;
            // A client may send one lift per 2 seconds; the time is static, so a panel rebuild
            // does not reset it.
            if (now - lastBanLiftSentAt < 2f)
            {
                SetBanStatus(Loc.T("Please wait a moment before lifting another ban."));
                Refresh();
                return;
            }
            // The SteamID goes as a string in the command arguments.
            if (!CommandSender.Send("BanLift", new object[] { record.SteamId.ToString() }, ReceiverGroup.MasterClient))
            {
                // A failed send leaves no pending lift, so no later callback can claim a result
                // for it.
                ClearPendingLift();
                SetBanStatus(Loc.T("Could not lift {0}'s ban", name));
                Refresh();
                return;
            }
            // The throttle time and the pending fields are set only after a successful send.
            lastBanLiftSentAt = now;
            pendingLiftSteamId = record.SteamId;
            pendingLiftName = name;
            pendingLiftSentAt = now;
            pendingLiftListed = false;
            SetBanStatus(Loc.T("Requested a lift for {0}", name));
            Refresh();
        }
    }
}
