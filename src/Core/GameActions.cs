using System;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine.SceneManagement;

namespace SharePermissions.Core
{
    /// <summary>
    /// Actions the widget can perform on the local game.
    /// </summary>
    internal static class GameActions
    {
        /// <summary>
        /// Photon event codes for kick and ban. Receivers tell the two apart only by these values,
        /// so they must differ. Both sit below 200, the range Photon leaves to user events.
        /// </summary>
        private const byte KickEventCode = 123;
        private const byte BanEventCode = 124;

        /// <summary>True if the local player is in a run rather than a menu.</summary>
        internal static bool CanReturnToLobby => !SemiFunc.MenuLevel();

        /// <summary>
        /// Returns the whole lobby to the lobby menu. When a level transition
        /// is already in flight, the in-flight load is retargeted to the lobby
        /// or the return is queued until the load completes.
        /// </summary>
        internal static void ReturnToLobby()
        {
            if (!CanReturnToLobby)
            {
                Plugin.Logger.LogWarning("BackToLobby ignored - not in a run");
                return;
            }

            var runManager = RunManager.instance;
            if (!runManager.restarting)
            {
                // Encodes the level being left as shop 1, lobby 2, anything else 0. StartGame
                // reads the same values from loadLevel: 1 changes to Shop, 2 to Normal, others to
                // RunLevel. Example: leaving from a shop stores 1, so the next start resumes at
                // the shop.
                int currentLevel = SemiFunc.IsLevelShop(runManager.levelCurrent)
                    ? 1
                    : SemiFunc.RunIsLobby() ? 2 : 0;
                // currentLevel is taken before this call starts the switch away from the level it
                // describes.
                runManager.ChangeLevel(true, SemiFunc.RunIsArena(), RunManager.ChangeLevelType.LobbyMenu);
                SemiFunc.StatSetSaveLevel(currentLevel);
                // Assigned after ChangeLevel, so this is the value the lobby's StartGame will
                // read.
                runManager.loadLevel = currentLevel;
                StatsManager.instance.SaveFileSave();
                return;
            }

            // A level transition is already in flight: never stack a second
            // ChangeLevel on top. Retarget the in-flight load while it is not
            // done yet, otherwise queue the return.
            if (!runManager.restartingDone)
            {
                try
                {
                    if (RetargetInFlightToLobby(runManager)) return;
                }
                catch (Exception e)
                {
                    // Swallowed so the queue fallback below always runs.
                    Plugin.Logger.LogWarning("BackToLobby retarget failed (" + e.GetType().Name
                        + ") - queuing instead");
                }
            }
            // Reached when the load is already done, or when the retarget returned false or threw.
            // TickPendingLobbyReturn runs the return later.
            PendingLobbyReturn = true;
            Plugin.Logger.LogInfo("BackToLobby queued - will run once the in-flight load completes");
        }

        /// <summary>
        /// Points levelCurrent at the lobby menu, announcing it to the other
        /// clients in multiplayer. Returns false when the RunManagerPUN or its
        /// PhotonView is not available.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TrySyncLobbyDestinationRaw(RunManager rm)
        {
            // Already aimed at the lobby menu, so there is nothing to announce and it counts as
            // synced.
            if (rm.levelCurrent == rm.levelLobbyMenu)
            {
                return true;
            }
            // Singleplayer has no other clients to tell, so setting the field is enough.
            if (!GameManager.Multiplayer())
            {
                rm.levelCurrent = rm.levelLobbyMenu;
                return true;
            }
            var rmPun = rm.runManagerPUN;
            if (rmPun == null || rmPun.photonView == null)
            {
                return false;
            }
            // OthersBuffered keeps the RPC in the room buffer, so players who join later receive
            // it too. The local field is set only after the RPC was sent.
            rmPun.photonView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered,
                rm.levelLobbyMenu.name, rm.levelsCompleted, false);
            rm.levelCurrent = rm.levelLobbyMenu;
            return true;
        }

        /// <summary>
        /// NoInlining keeps this body a separate JIT unit, so a missing game member fails at the
        /// call, inside ReturnToLobby's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool RetargetInFlightToLobby(RunManager rm)
        {
            if (!TrySyncLobbyDestinationRaw(rm))
            {
                return false;
            }

            // Keeps the existing saveLevel unchanged, unlike the direct path, which recomputes it
            // from the level being left.
            int lobbySave = rm.saveLevel;
            SemiFunc.StatSetSaveLevel(lobbySave);
            rm.loadLevel = lobbySave;
            StatsManager.instance.SaveFileSave();
            // Set even after a successful retarget. If the load ends in the lobby menu, the tick
            // drops the flag. If it ends in a running level, the tick returns to the lobby again.
            PendingLobbyReturn = true;
            Plugin.Logger.LogInfo("BackToLobby: retargeted the in-flight load to the lobby menu");
            return true;
        }

        /// <summary>
        /// Host-only fallback for a wedged level transition: clears the run's
        /// transition state, saves, destroys the networked objects, queues the
        /// lobby return and restarts the scene pipeline room-wide.
        /// </summary>
        internal static void ForceLobbyReload()
        {
            // Non-hosts return silently, with no log.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            try
            {
                ForceLobbyReloadRaw();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("ForceLobbyReload failed (" + e.GetType().Name + ")");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ForceLobbyReloadRaw()
        {
            var rm = RunManager.instance;
            if (rm == null)
            {
                return;
            }

            bool synced = false;
            // A failed sync does not stop the reload; synced is only logged.
            try { synced = TrySyncLobbyDestinationRaw(rm); } catch { }

            // Clears every transition flag, so restarting no longer holds back the tick. The
            // all-dead check is left off for the reload.
            rm.waitToChangeScene = false;
            rm.lobbyJoin = false;
            rm.restarting = false;
            rm.restartingDone = false;
            rm.gameOver = false;
            rm.allPlayersDead = false;
            rm.allPlayersDeadCheckDisabled = true;

            try
            {
                // Saved before the networked objects are destroyed. A failed save is logged and
                // the reload still goes on.
                StatsManager.instance?.SaveFileSave();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Save before the forced lobby return failed - run progress"
                    + " may not be persisted: " + e.Message);
            }

            try
            {
                var networkManager = global::NetworkManager.instance;
                if (networkManager != null)
                {
                    // Any error here is swallowed so the scene load below still runs.
                    networkManager.DestroyAll();
                }
            }
            catch
            {
            }

            // Set before the scene load. Once the reloaded level reaches Main, the tick returns to
            // the lobby; if it lands in a menu, the flag is dropped.
            PendingLobbyReturn = true;

            // Load whichever of the Main/Reload pair is not active now; the
            // master syncs it to the whole room.
            string revertName = SceneManager.GetActiveScene().name == "Reload" ? "Main" : "Reload";
            // Only the master in a room can drive a room-wide load. With AutomaticallySyncScene,
            // PUN makes the clients follow the master's LoadLevel. Otherwise the scene loads only
            // locally.
            if (GameManager.Multiplayer()
                && global::Photon.Pun.PhotonNetwork.InRoom
                && global::Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                global::Photon.Pun.PhotonNetwork.AutomaticallySyncScene = true;
                global::Photon.Pun.PhotonNetwork.LoadLevel(revertName);
            }
            else
            {
                SceneManager.LoadSceneAsync(revertName);
            }
            Plugin.Logger.LogInfo("ForceLobbyReload: wedged transition pipeline restarted room-wide"
                + " (forced scene: " + revertName + ", lobby synced: " + synced + ")");
        }

        /// <summary>
        /// True while a BackToLobby waits for the in-flight load to finish.
        /// </summary>
        internal static bool PendingLobbyReturn;

        /// <summary>
        /// Runs a queued BackToLobby once the in-flight load has settled into
        /// a running level. Dropped when this client is no longer the host or
        /// the game is already in a menu.
        /// </summary>
        internal static void TickPendingLobbyReturn()
        {
            if (!PendingLobbyReturn)
            {
                return;
            }
            // A client that lost the host role drops the queued return instead of keeping it.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                PendingLobbyReturn = false;
                return;
            }
            var runManager = RunManager.instance;
            // The flag is kept until the run manager exists.
            if (runManager == null)
            {
                return;
            }
            // Already in a menu, so the return has happened by another route.
            if (SemiFunc.RunIsLobbyMenu() || SemiFunc.MenuLevel())
            {
                PendingLobbyReturn = false;
                return;
            }
            // restarting is checked before GameDirector, so a load in flight always waits.
            if (runManager.restarting)
            {
                // Still loading; re-check on the next tick.
                return;
            }
            var gameDirector = GameDirector.instance;
            // Waits until the level is in the Main state.
            if (gameDirector == null || gameDirector.currentState != GameDirector.gameState.Main)
            {
                return;
            }

            // Cleared before the call, because ReturnToLobby may set it again if another
            // transition is in flight.
            PendingLobbyReturn = false;
            Plugin.Logger.LogInfo("BackToLobby: running queued lobby return");
            ReturnToLobby();
        }

        /// <summary>
        /// Begins the run from the lobby menu: closes and hides the room,
        /// locks the Steam lobby and changes level according to loadLevel.
        /// </summary>
        internal static void StartGame()
        {
            if (!SemiFunc.RunIsLobbyMenu())
            {
                Plugin.Logger.LogWarning("StartGame ignored - host is not in the lobby menu");
                return;
            }
            // Start is refused while a player is joining.
            if (MenuPageLobby.instance != null && MenuPageLobby.instance.joiningPlayer)
            {
                Plugin.Logger.LogWarning("StartGame ignored - a player is joining (native ButtonStart denies this)");
                return;
            }
            // A closed, hidden room takes no new joiners into the started run.
            if (global::Photon.Pun.PhotonNetwork.CurrentRoom != null)
            {
                global::Photon.Pun.PhotonNetwork.CurrentRoom.IsOpen = false;
                global::Photon.Pun.PhotonNetwork.CurrentRoom.IsVisible = false;
            }
            GameSteamLobby.LockLobby();
            LobbyAccess.NoteRunStarting();
            DataDirector.instance.RunsPlayedAdd();

            var runManager = RunManager.instance;
            // Values match those ReturnToLobby stores: 1 Shop, 2 Normal, others RunLevel.
            if (runManager.loadLevel == 1)
            {
                runManager.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop);
            }
            else if (runManager.loadLevel == 2)
            {
                runManager.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
            }
            else
            {
                runManager.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
            }
        }

        /// <summary>
        /// Reloads the current level. In the lobby menu the lobby is changed
        /// to again and the picked loadLevel is kept as the save level.
        /// </summary>
        internal static bool ReloadCurrentLevel()
        {
            var runManager = RunManager.instance;
            // A level already restarting is not reloaded again, so reloads never stack.
            if (runManager == null || runManager.restarting || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return false;
            }

            if (SemiFunc.RunIsLobbyMenu())
            {
                // The picked loadLevel is written back as the save level only when the change
                // actually started. The return value reports whether it did.
                int priorSaveLevel = runManager.loadLevel;
                runManager.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
                if (runManager.restarting)
                {
                    SemiFunc.StatSetSaveLevel(priorSaveLevel);
                }
                return runManager.restarting;
            }

            return ReloadCurrentLevelRaw(runManager);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReloadCurrentLevelRaw(RunManager runManager)
        {
            // Fails before anything is changed or sent.
            if (runManager.levelCurrent == null)
            {
                return false;
            }
            if (GameManager.Multiplayer())
            {
                var runManagerPUN = runManager.runManagerPUN;
                if (runManagerPUN == null || runManagerPUN.photonView == null)
                {
                    return false;
                }
                // Other clients are told the current level, buffered, before the local restart.
                runManagerPUN.photonView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered,
                    runManager.levelCurrent.name, runManager.levelsCompleted, false);
            }
            runManager.allPlayersDeadCheckDisabled = true;
            runManager.RestartScene();
            SemiFunc.OnSceneSwitch(false, false);
            return true;
        }

        // --- Kick ---------------------------------------------------------

        /// <summary>Raises a kick or ban event naming the actor.</summary>
        internal static void KickByActorNumber(int actorNumber, bool ban)
        {
            // Photon actor numbers start at 1, so zero or a negative number names no player.
            if (actorNumber <= 0)
            {
                Plugin.Logger.LogWarning(
                    $"{(ban ? "Ban" : "Kick")} by actor skipped - invalid actor number {actorNumber}");
                return;
            }

            object[] data = { actorNumber };
            // ReceiverGroup.All includes the sender, so this client handles its own event as well.
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            global::Photon.Pun.PhotonNetwork.RaiseEvent(
                ban ? BanEventCode : KickEventCode, data, options, SendOptions.SendReliable);
        }

        /// <summary>
        /// Should this ban go through the room ban list? Always for
        /// indefinite bans, and for timed bans whose persistent record was
        /// not made.
        /// </summary>
        internal static bool UsesRoomBan(bool ban, int banHours, PBanOutcome pban)
            => ban && (banHours <= 0 || pban != PBanOutcome.Recorded);

        /// <summary>
        /// Tells a removed player which removal it was (kick, ban or
        /// persistent ban), who requested it and, when given, the reason.
        /// Master client only.
        /// </summary>
        internal static void TellRemoved(
            int actorNumber, bool ban, bool persistentRecorded, bool byHost, string reasonCode = "")
        {
            // Only the master client sends notices; for anyone else this is a silent no-op.
            if (actorNumber <= 0 || !global::Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                return;
            }
            try
            {
                // Two elements when the removal carried no reason.
                string kind = !ban ? "kick" : persistentRecorded ? "pban" : "ban";
                // "pban" is sent only for a ban whose persistent record was made.
                string origin = byHost ? "host" : "moderator";
                string code = RemovalReasons.Normalize(reasonCode);
                object[] notice = code.Length > 0
                    ? new object[] { kind, origin, code }
                    : new object[] { kind, origin };
                // Addressed to the removed actor alone. A send failure is logged, not thrown.
                Net.CommandSender.SendToActors("RemovedNotice", notice, new[] { actorNumber });
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning(
                    $"Removal notice to actor {actorNumber} failed: {e.Message}");
            }
        }

        /// <summary>
        /// Why a moderator may not persistently ban this ID - it is the
        /// host's own, the lobby owner's, or has a recorded moderator grant -
        /// or null when the ban is allowed.
        /// </summary>
        internal static string ModeratorPersistentBanRefusal(string rawId)
        {
            // The client Steam ID is preferred; LocalSteamId is used when it is empty.
            string hostId = ModerationActions.LocalSteamClientId;
            if (hostId.Length == 0)
            {
                hostId = ModerationActions.LocalSteamId;
            }
            if (hostId.Length > 0
                && ProtectedPlayersCore.IsProtectedRecordId(
                    rawId, new[] { hostId }))
            {
                return "that is the host's own Steam ID";
            }
            if (LobbyScope.IsStandIn)
            {
                string owner = LobbyScope.OwnerSteamId;
                return owner.Length > 0
                    && ProtectedPlayersCore.IsProtectedRecordId(rawId, new[] { owner })
                    ? "that is the lobby owner's Steam ID"
                    : null;
            }
            // Otherwise every issued grant with a non-empty Steam ID is protected.
            var grants = new System.Collections.Generic.List<string>();
            foreach (var issued in PromotedTokenStore.Entries())
            {
                if (issued.SteamId.Length > 0) grants.Add(issued.SteamId);
            }
            return ProtectedPlayersCore.IsProtectedRecordId(rawId, grants)
                ? "a moderator grant is recorded for that Steam ID"
                : null;
        }

        /// <summary>Records a persistent ban; call only when that actor has a Steam ID.</summary>
        internal static PBanOutcome RecordPersistentBan(string steamId, string targetName,
            string senderName, string senderSteamId, int durationHours = 0, string reasonCode = "")
        {
            // An empty, non-numeric or zero ID is refused, and nothing is written.
            if (string.IsNullOrEmpty(steamId)
                || !ulong.TryParse(steamId, out ulong target) || target == 0)
            {
                Plugin.Logger.LogWarning(
                    $"Persistent ban record skipped - no usable Steam64 for {targetName} ({steamId ?? "null"})");
                return PBanOutcome.Failed;
            }
            string attribution =
                BanRecordText.ModReason(
                    senderName == null ? null
                        : MenuUiHelpers.SanitizePlayerName(senderName, "Unknown"),
                    senderSteamId);
            // When no ban list takes the ban, no expiry or reason is stored.
            if (!Bans.TryBan(target, attribution, targetName))
            {
                Plugin.Logger.LogWarning($"Persistent ban record FAILED for {targetName} ({steamId}) - no ban list took it");
                return PBanOutcome.Failed;
            }
            BanExpiryStore.Record(target, durationHours);
            // A reason is stored with the ban's creation time; an untagged
            // ban is stored with 0.
            string reason = RemovalReasons.Normalize(reasonCode);
            // Must follow BanExpiryStore.Record, because the creation time it stores comes from
            // that record.
            BanReasonStore.Record(
                target, reason,
                reason.Length > 0 ? BanExpiryStore.CreatedTicksOf(target) : 0L);
            return PBanOutcome.Recorded;
        }
    }
}
