/*
 * Adds a danger-styled Banish or Unbanish button for another player, and carries out the press.
 * Offered decides whether the button appears at all. Press either runs the banish command directly
 * on the master client or sends a request to the master client. A Watch component on each button
 * polls the BanishedActors revision and rewrites the caption when it changes.
 */
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using SharePermissions.Voice;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SharePermissions.UI { internal static class BanishButton { private static bool Host{get{return SemiFunc.IsMasterClient();}}
        /// <summary>
        /// Nothing is added for a null player, for the local player, or when Offered refuses.
        /// </summary>
        internal static void Add(KitPopupPage sub,Photon.Realtime.Player player) { if(player==null||player.IsLocal)return; int actor=player.ActorNumber; if(!Offered(actor))return;
            // The Watch keeps the caption in step with BanishedActors after later toggles.
            MenuUiHelpers.AddScrollViewButton(sub,Caption(actor),()=>Press(actor),button=>{ MenuUiHelpers.MakeDanger(button); if(button!=null)button.gameObject.AddComponent<Watch>().Init(button,actor); }); }
        internal static void Drive(KitButton button,int actor) { if(button==null)return; MenuUiHelpers.MakeDanger(button); button.gameObject.AddComponent<Watch>().Init(button,actor); }
        /// <summary>
        /// Only shown in a room during a level, and only when the local player holds the Banish
        /// capability.
        /// </summary>
        internal static bool Offered(int actor) { if(!PhotonNetwork.InRoom||!SemiFunc.RunIsLevel())return false;
            if(!ModerationActions.LocalMay(ModeratorCaps.Banish))return false;
            // A client that is not the master needs the host's Banish capability. The master skips
            // this check.
            if(!Host?!HostCapabilities.Banish:false) return false;
            // An already banished player is always offered, so the banish can be undone.
            bool already=BanishedActors.Contains(actor); if(already)return true;
            if(LobbyOwner.IsOwnerActor(actor))return false; int me=PhotonNetwork.LocalPlayer?.ActorNumber??0;
            if(Host)return Core.Banish.Allowed(actor,me,true,false,false);
            // A client that is not the master also passes whether the target is a moderator and
            // whether the target is protected.
            Photon.Realtime.Player target=PhotonNetwork.CurrentRoom?.GetPlayer(actor); bool targetIsModerator=target!=null&&RoleResolver.ResolveByPlayer(target)==ModRole.Moderator;
            return Core.Banish.Allowed(actor,me,false,targetIsModerator,ProtectedActors.Contains(actor)); }
        internal static string Caption(int actor) { return BanishedActors.Contains(actor)?Loc.T("Unbanish"):Loc.T("Banish"); }
        internal static void Press(int actor) { Photon.Realtime.Player player=PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // Each press toggles: it banishes a player who is not banished, otherwise it
            // unbanishes.
            if(player==null){ ModerationActions.RefuseGone(actor,"Banish"); return; } bool set=!BanishedActors.Contains(actor);
            // The master client runs the command itself and shows the outcome as a toast.
            if(Host) { int me=PhotonNetwork.LocalPlayer?.ActorNumber??0;
                BanishOutcome result=BanishPlayerCommand.Run(actor,set,me,true,null,null);
                BanishPlayerResultCommand.Toast(result,actor); return; }
            // Permissions are checked again at press time, because they may have changed since the
            // button was built.
            if(!ModerationActions.LocalMay(ModeratorCaps.Banish)||!HostCapabilities.Banish) { NotificationCenter.EnqueueReply(Loc.T("You can't banish {0}",MenuUiHelpers.ShownPlayerName(player.NickName,actor)), ModStyle.SevInfo); return; }
            // The actor number is sent as an invariant-culture string, with "1" to banish and "0"
            // to unbanish.
            CommandSender.Send("BanishPlayer",new object[]{ actor.ToString(System.Globalization.CultureInfo.InvariantCulture), set?"1":"0" },ReceiverGroup.MasterClient); }
        private sealed class Watch:MonoBehaviour { private KitButton button; private int actor; private int revision=-1;
            internal void Init(KitButton owner,int target) { button=owner; actor=target; revision=BanishedActors.Revision; }
            /// <summary>
            /// The caption is only rewritten when the revision moves. A failure is logged as a
            /// warning, and polling goes on.
            /// </summary>
            private void Update() { if(button==null||BanishedActors.Revision==revision)return; revision=BanishedActors.Revision;
                try{button.labelTMP.text=BanishButton.Caption(actor);} catch(System.Exception ex){Plugin.Logger.LogWarning("Banish button caption: "+ex.Message);} } } } }
