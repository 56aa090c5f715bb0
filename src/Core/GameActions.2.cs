using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SharePermissions.Core
{
    internal static class GameActions
    {
        /// <summary>
        /// Photon custom event codes for kick and ban. These events are raised to every receiver,
        /// including the sender.
        /// </summary>
        private const byte KickEventCode = 123;
        private const byte BanEventCode = 124;

        /// <summary>
        /// Set when a lobby return must wait for a load or reload to finish. TickPendingLobbyReturn
        /// later runs it or clears it.
        /// </summary>
        internal static bool PendingLobbyReturn;

        internal static bool CanReturnToLobby => !SemiFunc.MenuLevel();

        internal static void ReturnToLobby()
        {
            if (!CanReturnToLobby)
            {
                Plugin.Logger.LogWarning("BackToLobby ignored - not in a run");
                return;
            }

            RunManager run = RunManager.instance;
            if (!run.restarting)
            {
                // Save level 1 is used for the shop, 2 for the run lobby, 0 otherwise. StartGame
                // reads the same numbers back from loadLevel to choose the level type.
                int saveLevel = SemiFunc.IsLevelShop(run.levelCurrent) ? 1 : SemiFunc.RunIsLobby() ? 2 : 0;
                run.ChangeLevel(true, SemiFunc.RunIsArena(), RunManager.ChangeLevelType.LobbyMenu);
                SemiFunc.StatSetSaveLevel(saveLevel);
                run.loadLevel = saveLevel;
                StatsManager.instance.SaveFileSave();
                return;
            }

            // If a restart is underway but not finished, first try to redirect that load to the
            // lobby menu. If the redirect fails or throws, fall back to queuing.
            if (!run.restartingDone)
            {
                try
                {
                    if (RetargetInFlightToLobby(run))
                    {
                        return;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogWarning("BackToLobby retarget failed (" + e.GetType().Name + ") - queuing instead");
                }
            }

            PendingLobbyReturn = true;
            Plugin.Logger.LogInfo("BackToLobby queued - will run once the in-flight load completes");
        }

        /// <summary>
        /// Points the current level at the lobby menu, telling the other clients in multiplayer.
        /// False when the run manager has no photon view to send with.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TrySyncLobbyDestinationRaw(RunManager rm)
        {
            // Already aimed at the lobby menu, so nothing needs sending.
            if (rm.levelCurrent == rm.levelLobbyMenu)
            {
                return true;
            }

            if (!GameManager.Multiplayer())
            {
                rm.levelCurrent = rm.levelLobbyMenu;
                return true;
            }

            RunManagerPUN pun = rm.runManagerPUN;
            if (pun == null || pun.photonView == null)
            {
                return false;
            }

            // OthersBuffered lets players who join later also receive the lobby destination. The
            // local value is set only after the send succeeds.
            pun.photonView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered, rm.levelLobbyMenu.name, rm.levelsCompleted, false);
            rm.levelCurrent = rm.levelLobbyMenu;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool RetargetInFlightToLobby(RunManager rm)
        {
            // Retarget first: on failure the caller queues the normal lobby return instead.
            if (!TrySyncLobbyDestinationRaw(rm))
            {
                return false;
            }

            // Reuses the run manager's current saveLevel, since the in-flight load has already
            // decided it.
            int saved = rm.saveLevel;
            SemiFunc.StatSetSaveLevel(saved);
            rm.loadLevel = saved;
            StatsManager.instance.SaveFileSave();
            // Stays queued so the tick confirms the lobby once the retargeted load lands.
            PendingLobbyReturn = true;
            Plugin.Logger.LogInfo("BackToLobby: retargeted the in-flight load to the lobby menu");
            return true;
        }

        /// <summary>
        /// Forces the host out of a wedged scene transition, back towards the lobby, by reloading
        /// the scene.
        /// </summary>
        internal static void ForceLobbyReload()
        {
            // Only the host or a single player may force the reload; clients would diverge.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            try { ForceLobbyReloadRaw(); }
            catch (Exception e) { Plugin.Logger.LogWarning("ForceLobbyReload failed (" + e.GetType().Name + ")"); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ForceLobbyReloadRaw()
        {
            RunManager rm = RunManager.instance;
            if (rm == null) return;

            bool destinationSynced = false;
            // A failure to sync the destination is swallowed; the reload still runs and the log
            // reports it as not synced.
            try { destinationSynced = TrySyncLobbyDestinationRaw(rm); }
            catch { }

            // Clear the transition state first, then save, tear down the networked objects
            // and load the Reload scene.
            rm.waitToChangeScene = false;
            rm.lobbyJoin = false;
            rm.restarting = false;
            rm.restartingDone = false;
            rm.gameOver = false;
            rm.allPlayersDead = false;
            rm.allPlayersDeadCheckDisabled = true; // a dying room would restart mid-rescue

            // Save so the run does not rewind; a save that throws must not stop the reload.
            try { StatsManager.instance?.SaveFileSave(); }
            catch (Exception e) { Plugin.Logger.LogWarning("Save before the forced lobby return failed - run progress may not be persisted: " + e.Message); }

            // Destroy the networked objects so the reloaded scene starts clean.
            try
            {
                NetworkManager nw = NetworkManager.instance;
                if (nw != null) nw.DestroyAll();
            }
            catch { }

            // Queued before the scene load so the tick finishes the return after the reload.
            PendingLobbyReturn = true;

            // If already on Reload, go to Main instead, so a stuck Reload scene is left rather
            // than loaded again.
            string target = SceneManager.GetActiveScene().name == "Reload" ? "Main" : "Reload";
            if (GameManager.Multiplayer() && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                // Enables automatic scene sync so Photon's LoadLevel moves every client, not only
                // the host.
                PhotonNetwork.AutomaticallySyncScene = true;
                PhotonNetwork.LoadLevel(target);
            }
            else
            {
                SceneManager.LoadSceneAsync(target);
            }

            Plugin.Logger.LogInfo("ForceLobbyReload: wedged transition pipeline restarted room-wide " +
                "(forced scene: " + target + ", lobby synced: " + destinationSynced + ")");
        }

        /// <summary>
        /// Runs a queued lobby return once the host is back in a running level.
        /// </summary>
        internal static void TickPendingLobbyReturn()
        {
            if (!PendingLobbyReturn) return;
            // A player who stopped being host drops the queued return; only the host may carry it
            // out.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { PendingLobbyReturn = false; return; }
            RunManager run = RunManager.instance;
            if (run == null) return;

            if (SemiFunc.RunIsLobbyMenu() || SemiFunc.MenuLevel())
            {
                PendingLobbyReturn = false; // already in the lobby
                return;
            }

            // A restart is still in progress - wait it out rather than race the scene load.
            if (run.restarting) return;
            GameDirector director = GameDirector.instance;
            // Waits until the director is in its Main state so the return does not start during
            // level setup.
            if (director == null || director.currentState != GameDirector.gameState.Main) return;

            // The flag is cleared before ReturnToLobby, which may set it again if the load is
            // still in flight.
            PendingLobbyReturn = false;
            Plugin.Logger.LogInfo("BackToLobby: running queued lobby return");
            ReturnToLobby();
        }

        internal static void StartGame()
        {
            if (!SemiFunc.RunIsLobbyMenu())
            {
                Plugin.Logger.LogWarning("StartGame ignored - host is not in the lobby menu");
                return;
            }

            if (MenuPageLobby.instance != null && MenuPageLobby.instance.joiningPlayer)
            {
                Plugin.Logger.LogWarning("StartGame ignored - a player is joining (native ButtonStart denies this)");
                return;
            }

            // Closes and hides the Photon room before the level changes, so no one joins a
            // starting run.
            if (PhotonNetwork.CurrentRoom != null)
            {
                PhotonNetwork.CurrentRoom.IsOpen = false;
                PhotonNetwork.CurrentRoom.IsVisible = false;
            }

            // The run is starting: close the Steam lobby and let the join check know.
            GameSteamLobby.LockLobby();
            LobbyAccess.NoteRunStarting();

            DataDirector.instance.RunsPlayedAdd();

            RunManager run = RunManager.instance;
            if (run.loadLevel == 1)
            {
                run.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop);
            }
            else if (run.loadLevel == 2)
            {
                run.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
            }
            else
            {
                run.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
            }
        }

        internal static void KickByActorNumber(int actorNumber, bool ban)
        {
            // Actor numbers start at 1; zero or a negative number cannot address a player.
            if (actorNumber <= 0)
            {
                Plugin.Logger.LogWarning((ban ? "Ban" : "Kick") + " by actor skipped - invalid actor number " + actorNumber);
                return;
            }

            object[] args = { actorNumber };
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            PhotonNetwork.RaiseEvent(ban ? BanEventCode : KickEventCode, args, options, ExitGames.Client.Photon.SendOptions.SendReliable);
        }

        /// <summary>
        /// Tells a removed player, before the kick or ban, what kind of removal it was, who acted
        /// and why. Sent only to that player's actor.
        /// </summary>
        internal static void TellRemoved(int actorNumber, bool ban, bool persistentRecorded, bool byHost, string reasonCode = "")
        {
            // Only the master client sends the notice. It should go out before the kick, while the
            // target is still in the room.
            if (actorNumber <= 0 || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            try
            {
                string kind = !ban ? "kick" : persistentRecorded ? "pban" : "ban";
                string role = byHost ? "host" : "moderator";
                string? code = RemovalReasons.Normalize(reasonCode);
                // The reason code is sent as a third argument only when it normalises to a
                // non-empty string; otherwise there are two arguments.
                object[] args = code.Length > 0
                    ? new object[] { kind, role, code }
                    : new object[] { kind, role };
                CommandSender.SendToActors("RemovedNotice", args, new[] { actorNumber });
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Removal notice to actor {actorNumber} failed: {e.Message}");
            }
        }

        /// <summary>
        /// Why telling a moderator to ban this Steam ID is refused, or null when it is allowed.
        /// </summary>
        internal static string? ModeratorPersistentBanRefusal(string rawId)
        {
            string localId = ModerationActions.LocalSteamId;
            // An empty local ID skips the host check instead of matching everything.
            if (localId.Length > 0 && ProtectedPlayersCore.IsProtectedRecordId(rawId, new[] { localId }))
            {
                return "that is the host's own Steam ID";
            }

            // Any Steam ID this host has issued a moderator grant to is refused as well.
            var grants = new System.Collections.Generic.List<string>();
            foreach (IssuedToken entry in PromotedTokenStore.Entries())
            {
                if (entry.SteamId.Length > 0)
                {
                    grants.Add(entry.SteamId);
                }
            }

            if (ProtectedPlayersCore.IsProtectedRecordId(rawId, grants))
            {
                return "a moderator grant is recorded for that Steam ID";
            }

            return null;
        }

        /// <summary>
        /// Records a persistent ban so the player cannot rejoin, with an optional length in hours
        /// and a reason code.
        /// </summary>
        internal static PBanOutcome RecordPersistentBan(string steamId, string targetName,
            string senderName, string senderSteamId, int durationHours = 0, string reasonCode = "")
        {
            // Needs a non-zero Steam64 that parses as ulong; anything else is logged as Failed
            // with nothing recorded.
            if (string.IsNullOrEmpty(steamId) || !ulong.TryParse(steamId, out ulong id) || id == 0)
            {
                Plugin.Logger.LogWarning(
                    "Persistent ban record skipped - no usable Steam64 for " + targetName + " (" + (steamId ?? "null") + ")");
                return PBanOutcome.Failed;
            }

            // A null sender name stays null; any other sender name is sanitised, with "Unknown" as
            // its fallback.
            string? safeSender = senderName == null ? null : MenuUiHelpers.SanitizePlayerName(senderName, "Unknown");
            string reason = BanRecordText.ModReason(safeSender, senderSteamId);
            bool ok = Bans.TryBan(id, reason, targetName);
            if (!ok)
            {
                Plugin.Logger.LogWarning(
                    "Persistent ban record FAILED for " + targetName + " (" + steamId + ") - no ban list took it");
            }
            else
            {
                // Expiry and reason are recorded only after a ban list accepts the ban. A duration
                // of 0 hours is the default.
                BanExpiryStore.Record(id, durationHours);
                // The reason is kept as a code in its own store, stamped with the ban's creation time.
                string? reasonNormalized = RemovalReasons.Normalize(reasonCode);
                // The reason is stamped with the ban's creation ticks, or 0 when there is no
                // reason code.
                BanReasonStore.Record(id, reasonNormalized,
                    reasonNormalized.Length > 0 ? BanExpiryStore.CreatedTicksOf(id) : 0);
            }
            if (!ok) return PBanOutcome.Failed;

            return PBanOutcome.Recorded;
        }
    }
}
