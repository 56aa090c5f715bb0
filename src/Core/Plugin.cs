using System;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Patches;
using SharePermissions.Players;
using SharePermissions.UI;
using SharePermissions.Voice;

namespace SharePermissions.Core
{
    [BepInPlugin("RED.SharePermissions", "SharePermissions", "2.51.1")]
    [BepInDependency("nickklmao.menulib")]
    [BepInDependency("com.empress.repo.banenforcer", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("proferabg.REPO.RepoAdminMenu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(LateJoinPlusBridge.LateJoinPlusGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Harmony instance is kept in a field so the patches it applied stay owned by the
        /// plugin for its whole life.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Logger { get; private set; }
        private Harmony harmony;
        /// <summary>
        /// With a 2 s interval, an edit saved at 10.0 s is picked up by 12.0 s at the latest.
        /// </summary>
        private const float TokenFilePollSeconds = 2f;
        private static float nextTokenFilePoll;

        private void Awake()
        {
            // Set before anything else, because every later step logs through this property.
            Logger = base.Logger;
            ModConfig.Init(Config);
            // Subscribed before any module starts, so a setting changed during startup still
            // reaches its handler.
            Config.SettingChanged += OnConfigSettingChanged;
            NameColors.ApplyLocalConfig();
            HeadStyles.ApplyLocalConfig();
            // The token stores load before patches are applied, so no patched code reads a token
            // list that is not loaded yet.
            AuditStore.Init();
            // Move pre-2.30 token files out of the BepInEx folder. They hold
            // lobby passwords, and that folder ships when people share
            // or back up a profile.
            Init("Token store migration", () =>
            {
                PromotedTokenStore.LoadNow();
                ClientTokenStore.LoadNow();
            });
            // The same Harmony instance goes to the bridges below, so their patches share this
            // owner id.
            var harmony = this.harmony = new Harmony("RED.SharePermissions");
            ApplyPatches(harmony);
            Init("LateJoinPlus guard", () => LateJoinPlusBridge.Init(harmony));
            Init("Admin Menu gate", () => AdminMenuGatePatch.Init(harmony));
            Init("Admin Menu repairs", () => AdminMenuRepairs.Init(harmony));
            Init("avatar indicators", () => PlayerAvatarIndicatorPatch.Init());
            Init("heartbeat", () => ModHeartbeat.Init());
            Init("command receiver", () => CommandReceiver.Init());
            Init("notification center", () => NotificationCenter.Init());
            Init("notification overlay", () => NotificationOverlay.Init());
            Init("1-on-1 invite prompt", () => InvitePrompt.Init());
            Init("hand-over prompt", () => HandoverPrompt.Init());
            Init("hand-over banner", () => HandoverBanner.Init());
            Init("spectate hints", () => SpectateHints.Init());
            Init("private channel HUD", () => PrivateChannelHud.Init());
            Init("mod UI", () => ModUi.Init());
            Init("lobby head art", () => HeadArt.Init());
            Init("lobby head slots", () => AvatarSlots.Init());
            Init("start countdown driver", () => StartCountdownDriver.Init());
            Init("private voice client", () => PrivateVoiceClient.Init());
            Logger.LogInfo("RED.SharePermissions v2.51.1 has loaded!");
        }

        /// <summary>Applies every patch class on its own and keeps going when one
        /// fails, so one class's bad signature does not leave every other feature dead.
        /// The bad class is named in the log.</summary>
        private static void ApplyPatches(Harmony harmony)
        {
            // Only classes whose processor returns a result count as applied; types with no patch
            // attributes add to neither count.
            int applied = 0;
            int failed = 0;
            foreach (Type patchClass in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (!patchClass.IsDefined(typeof(HarmonyPatch), false)) continue;
                try
                {
                    if (harmony.CreateClassProcessor(patchClass).Patch() != null)
                        applied++;
                }
                catch (Exception e)
                {
                    failed++;
                    Logger.LogError($"Patch class {patchClass.FullName} failed to apply - " +
                        $"the feature it carries is off until the mod or the game is updated: {e}");
                }
            }
            // The summary line only appears when at least one class failed.
            if (failed > 0)
                Logger.LogError($"{failed} of {applied + failed} patch classes failed to apply; see above.");
        }

        /// <summary>Runs one startup step so a failure names its step, and
        /// other modules still start.</summary>
        private static void Init(string name, Action init)
        {
            try { init(); }
            catch (Exception e) { Logger.LogError($"{name} failed to initialize - that feature is off: {e}"); }
        }

        private static void OnConfigSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs args)
        {
            var changed = args.ChangedSetting;
            // Each setting runs its own handler; the later plain ifs can still fire for the same
            // change, so those checks are not exclusive with this chain.
            if (changed == ModConfig.PromotedTokens)
                OnPromotedTokensChanged();
            else if (changed == ModConfig.MyModeratorTokens)
                ClientTokenStore.InvalidateCache();
            else if (changed == ModConfig.NameColorHost
                || changed == ModConfig.NameColorModerator
                || changed == ModConfig.NameColorOverrides)
            {
                // While the store is writing its own values back into config, the change event is
                // an echo and must not broadcast again.
                if (NameColors.IsApplyingConfig) return;
                // A client is not authoritative here; its edit is not broadcast
                // and the next broadcast from the real host puts the value back.
                if (InRoomAsClient()) return;
                NameColors.ApplyLocalConfig();
                NameColorSync.Broadcast();
            }
            else if (changed == ModConfig.HeadHost
                || changed == ModConfig.HeadModerator
                || changed == ModConfig.HeadOverrides)
            {
                if (HeadStyles.IsApplyingConfig) return;
                // A client is not authoritative here; its edit is not broadcast
                // and the next broadcast from the real host puts the value back.
                if (InRoomAsClient()) return;
                HeadStyles.ApplyLocalConfig();
                HeadStyleSync.Broadcast();
            }
            else if (changed == ModConfig.AdvertiseInServerList)
                LobbyAdvertHost.Apply();
            // These settings are part of the host capabilities that other members see, so the next
            // heartbeat tick resends them.
            if (changed == ModConfig.GrantAdminMenu
                || changed == ModConfig.Voice1on1MaxMinutes
                || changed == ModConfig.Voice1on1CooldownMinutes
                || changed == ModConfig.Voice1on1PlayersMayCall)
                HostCapsSync.MarkDirty();
            if (changed == ModConfig.Voice1on1PlayersMayCall)
                Voice1on1Sync.OnPlayersMayCallChanged();
            if (changed == ModConfig.ProtectedPlayers) ProtectedSync.RecomputeNow();
            if (changed == ModConfig.ServerListNameColor)
                LobbyAdvertHost.Apply();
            if (changed == ModConfig.WhoCanJoin)
                LobbyAccess.Apply();
            // Head building changes both the capabilities and the head data, and cached styles are
            // rebuilt from it.
            if (changed == ModConfig.PlayersBuildHeads)
                { HostCapsSync.MarkDirty(); HeadStyleSync.MarkDirty();
                  HeadStyles.Invalidate(); }
        }

        private static bool InRoomAsClient()
        {
            // Outside a room the local player counts as the host, so offline edits are applied.
            return Photon.Pun.PhotonNetwork.InRoom
                && !Photon.Pun.PhotonNetwork.IsMasterClient;
        }

        /// <summary>Hand-edits to the token files take effect within a few seconds
        /// instead of waiting for a restart. Polled because BepInEx does not watch
        /// the files; runs on the main thread.</summary>
        internal static void PollTokenFiles()
        {
            // Real time is used so the poll keeps running while game time is paused or scaled.
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < nextTokenFilePoll) return;
            nextTokenFilePoll = now + TokenFilePollSeconds;
            // The client store's cache is dropped; its file is only read again when it is next
            // used.
            if (ClientTokenStore.EditedOutside())
                ClientTokenStore.InvalidateCache();
            if (PromotedTokenStore.EditedOutside())
                OnPromotedTokensChanged();
        }

        /// <summary>Called when the promoted-tokens setting or file changes outside a load.
        /// Revokes any signed-in lobby member whose token is no longer in the list, the
        /// same way a deliberate revoke does.</summary>
        private static void OnPromotedTokensChanged()
        {
            if (PromotedTokenStore.IsApplyingConfig) return;
            // The token of each signed-in actor is recorded once, even when several actors hold
            // the same token.
            var dropped = new System.Collections.Generic.Dictionary<string, IssuedToken?>();
            foreach (int authActor in AuthorizedActors.Snapshot())
            {
                string tok = AuthorizedActors.TokenFor(authActor);
                if (!string.IsNullOrEmpty(tok) && !dropped.ContainsKey(tok))
                    dropped[tok] = PromotedTokenStore.Find(tok);
            }
            // Note each held token's entry before the reload drops it.
            PromotedTokenStore.InvalidateCache();
            // Reloading here means the checks below see the edited file and not the cached list.
            PromotedTokenStore.LoadNow();
            // An unreadable file must not look like an empty list, or every live grant would be
            // revoked.
            if (PromotedTokenStore.FileUnreadable)
            {
                Logger.LogWarning("The issued-token file changed outside the game but could " +
                    "not be read - no live moderator grant is revoked until it reads");
                return;
            }
            int revoked = 0;
            foreach (var gone in dropped)
            {
                // A token still in the file, or no longer held by anybody, needs no revoke.
                if (PromotedTokenStore.Contains(gone.Key) || AuthorizedActors.ActorsHolding(gone.Key).Count == 0) continue;
                // When the old entry could not be found, a blank token with no capabilities still
                // lets the revoke run.
                var token = gone.Value ?? new IssuedToken(gone.Key, "", "", ModeratorCaps.None);
                try
                {
                    // Each revoke is tried on its own, so one failure does not keep the other
                    // dropped grants alive.
                    ModerationActions.RevokeIssuedToken(gone.Key, token);
                    revoked++;
                }
                catch (Exception e)
                {
                    Logger.LogError("Revoking a moderator grant removed from the issued-token " +
                        $"file outside the game failed: {e}");
                }
            }
            if (revoked > 0)
                Logger.LogInfo("The issued-token file was edited outside the game: revoked " +
                    revoked + " live moderator grant(s) it removed");
        }
    }
}
