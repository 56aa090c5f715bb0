/*
 * Runs a moderator's spectate session on the game's spectate camera. TryStart judges the start
 * facts through SpectateRules, then either borrows the camera the game raised for our dead avatar
 * or clones one from our avatar's spectate camera and freezes our living body under it; Retarget
 * aims the camera and reports the target to the host. Tick has to run every frame: it puts a
 * deferred shadow distance back, asks SpectateRules for an end reason, renews the quarter-second
 * holds on controls, body, turning and invincibility, follows dead chat and reads the number keys.
 * Step walks a role-sorted roster snapshot and SwitchTo jumps to a named player, both through
 * Switch and Retarget. Stop and Reset end the session through Forget, which clears the session
 * fields, undoes any head pose and turns our collisions back on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Patches;
using SharePermissions.Players;
using SharePermissions.UI;
using SharePermissions.Voice;
using Steamworks;
using UnityEngine;

namespace SharePermissions.Core
{
    /// <summary>Lets a moderator watch another player through the game's spectate camera, alive or dead,
    /// with keys to speak, kick, ban, punish and banish.</summary>
    internal static class ModSpectate
    {
        /// <summary>The game's keys left working while we spectate.</summary>
        private static readonly List<InputKey> AllowedKeys = new List<InputKey>
        {
            InputKey.ChatSend, InputKey.LookUp, InputKey.LookDown, InputKey.Escape,
            InputKey.Left, InputKey.Zoom, InputKey.Right, InputKey.LeftMouse, InputKey.RightMouse,
            InputKey.ControllerConfirm, InputKey.ControllerFaceEast,
            InputKey.SpectatePrevious, InputKey.SpectateNext,
            InputKey.SpectateItem, InputKey.SpectateGrab, InputKey.SpectateDuck, InputKey.SpectatePlayer,
        };

        /// <summary>The same keys without the game's two switch keys.</summary>
        private static readonly List<InputKey> AllowedKeysWithoutSwitch = AllowedKeys.FindAll(
            k => k != InputKey.SpectatePrevious && k != InputKey.SpectateNext);

        // How long each hold on the controls and the body lasts; renewed every frame.
        private const float HoldSeconds = 0.25f;

        /// <summary>
        /// True from the moment TryStart commits until Forget runs; the getters below return 0,
        /// empty text, null or false while it is false.
        /// </summary>
        private static bool active;
        /// <summary>
        /// Set when the session began with our own avatar not alive. Such a session borrows the
        /// game's camera and never holds, moves or protects the body, and keys 1 and 4 do nothing
        /// in it.
        /// </summary>
        private static bool selfDead;
        /// <summary>
        /// The camera this session drives: a clone for a living start, the game's own instance for
        /// a dead one. Owns compares against it by reference.
        /// </summary>
        private static SpectateCamera camera;
        /// <summary>
        /// Reflection handle to SpectateCamera.PlayerSwitch(bool), looked up the first time
        /// GiveBack needs it; it stays null if the method is not found.
        /// </summary>
        private static MethodInfo playerSwitch;
        /// <summary>
        /// Set on the first lookup whether it found the method or not, so a missing method is
        /// searched for and warned about only once.
        /// </summary>
        private static bool playerSwitchLooked;
        /// <summary>
        /// The watched avatar. Retarget always writes it together with targetActor and targetName.
        /// </summary>
        private static PlayerAvatar target;
        private static int targetActor;
        private static string targetName = "";
        /// <summary>
        /// Our health as read on the previous frame. Tick hands it to SpectateRules next to the
        /// current health and then stores the current value, so EndReason always compares two
        /// successive frames.
        /// </summary>
        private static int lastHealth;

        // How long a tumbling or seated body is helped up after a start.
        private const float GetUpSeconds = 3f;
        /// <summary>
        /// Unscaled time until which Tick keeps calling GetUp. Negative infinity means no window,
        /// as for a dead start or a living start that was neither tumbling nor in a vehicle.
        /// </summary>
        private static float getUpUntil = float.NegativeInfinity;

        // A step to the player before us, and the one after. The names are for the HUD.
        private static string previousName = "";
        private static string nextName = "";
        /// <summary>
        /// Parallel lists filled by Candidates: candidateAvatars[i] is the avatar of
        /// candidateActors[i]. Every RefreshNeighbours rebuilds them.
        /// </summary>
        private static readonly List<int> candidateActors = new List<int>();
        private static readonly List<PlayerAvatar> candidateAvatars = new List<PlayerAvatar>();
        /// <summary>
        /// Step copies the candidate lists here first, because a successful Switch forces
        /// RefreshOffers, whose RefreshNeighbours rebuilds candidateActors and candidateAvatars in
        /// the middle of the walk.
        /// </summary>
        private static readonly List<int> stepActors = new List<int>();
        private static readonly List<PlayerAvatar> stepAvatars = new List<PlayerAvatar>();

        // The shadow distance before our camera changed it, put back once our camera is gone.
        private static float shadowDistanceBefore;
        /// <summary>
        /// Frame from which RestoreShadowDistance may write shadowDistanceBefore back; -1 means
        /// nothing is pending. While a restore is pending, the live value may still be the one our
        /// camera set, which is why TryStart does not save it then.
        /// </summary>
        private static int shadowRestoreFrame = -1;

        /// <summary>What a pending removal would do when the key is pressed again.</summary>
        internal const int RemovalNone = 0;
        /// <summary>
        /// The only removal kind armed here. PressKick sets it on the first press and kicks on the
        /// second.
        /// </summary>
        internal const int RemovalKick = 1;

        // How long a kick press stays armed.
        private const float ConfirmSeconds = 4f;
        /// <summary>
        /// Cleared by Escape inside the window, by every number key but 2, by any retarget, and by
        /// Tick once pendingUntil has passed.
        /// </summary>
        private static int pendingRemoval;
        /// <summary>
        /// Unscaled time at which an armed kick lapses, set to the first press plus ConfirmSeconds.
        /// </summary>
        private static float pendingUntil;

        // Speaking: the body follows close behind the watched player.
        private const float FollowSharpness = 12f;
        /// <summary>
        /// MoveBody eases the body toward its spot only while the spot is within this distance
        /// (compared squared, so 9). Farther away, the body is placed on the spot at once.
        /// </summary>
        private const float FollowSnapDistance = 3f;
        /// <summary>
        /// True while the body follows the watched player. Switching players, the watched player
        /// dying, or key 1 again turns it off.
        /// </summary>
        private static bool speaking;
        /// <summary>
        /// Where the controller stood when a living session began, or the avatar for a dead start.
        /// ReturnBody and Stop teleport the body back here.
        /// </summary>
        private static Vector3 startPosition;
        private static Quaternion startRotation;

        /// <summary>
        /// Set once speaking first moves the body. ReturnBody and Stop only teleport back while it
        /// is true, so a session that never spoke leaves the body where the holds kept it.
        /// </summary>
        private static bool bodyMoved;

        // Our rigidbody, its collisions off while we hold the body.
        private static Rigidbody ghosted;

        // When a menu or the chat last had the escape key.
        private static float escOwnedAt = float.NegativeInfinity;

        /// <summary>Whether the game's switch keys step through players for us.</summary>
        internal static bool SwitchKeysOn
        {
            // Reads the guard flag kept by SpectateGuardPatch. When it is false, KeysLeftOn drops
            // the two switch keys, so the game's controls keep them disabled too.
            get { return SpectateGuardPatch.PlayerSwitchGuarded; }
        }

        private static List<InputKey> KeysLeftOn
        {
            // The list renewed on every hold, so a change of the guard flag takes effect on the
            // next frame.
            get { return SwitchKeysOn ? AllowedKeys : AllowedKeysWithoutSwitch; }
        }

        internal static bool Active { get { return active; } }
        /// <summary>
        /// Only true inside an active session; Forget also clears the flag itself.
        /// </summary>
        internal static bool SelfDead { get { return active && selfDead; } }
        internal static int TargetActor { get { return active ? targetActor : 0; } }
        internal static string TargetName { get { return active ? targetName : ""; } }
        internal static string PreviousName { get { return active ? previousName : ""; } }
        internal static string NextName { get { return active ? nextName : ""; } }
        internal static bool Speaking { get { return active && speaking; } }
        /// <summary>
        /// Written by RefreshOffers, at most every half second unless forced. Forget clears this,
        /// BanOffered and BanishOffered.
        /// </summary>
        internal static bool KickOffered { get; private set; }
        internal static bool BanOffered { get; private set; }

        private static bool deadChat;
        /// <summary>
        /// Reports false outside a session even if the field were left set.
        /// </summary>
        internal static bool DeadChat { get { return active && deadChat; } }
        internal static int PendingRemoval { get { return active ? pendingRemoval : RemovalNone; } }

        // Whether the moderation keys are read this frame.
        internal static bool KeysOpen { get; private set; }
        /// <summary>
        /// Set only when there is a watched player and ReviveHealKey allows reviving during a
        /// spectate.
        /// </summary>
        internal static bool ReviveOffered { get; private set; }
        internal static bool PunishOffered { get; private set; }
        internal static bool BanishOffered { get; private set; }

        /// <summary>Whether the camera in front of us belongs to this class.</summary>
        internal static bool Owns(SpectateCamera cam)
        {
            // A reference comparison, so another camera cloned from the same prefab never counts
            // as ours. Always false while no session is active.
            return active && ReferenceEquals(cam, camera);
        }

        /// <summary>Who we are watching right now, or null.</summary>
        internal static PlayerAvatar Target
        {
            get { return active ? target : null; }
        }

        /// <summary>Whether a body belongs to a spectating moderator.</summary>
        internal static bool IsSpectatorBody(PlayerAvatar who)
        {
            if (who == null)
            {
                return false;
            }
            // Our own avatar counts only during an active session of ours.
            if (active && ReferenceEquals(who, PlayerAvatar.instance))
            {
                return true;
            }
            // Other players count when the host's protection book lists their actor. Any is
            // checked first, so the actor lookup is skipped when the book is empty.
            return SpectateProtection.Any && SpectateProtection.Contains(ReviveHeal.ActorOf(who));
        }

        /// <summary>Whether somebody may be spectated, as the menu facts read.</summary>
        internal static SpectateRefusal Check(PlayerAvatar candidate)
        {
            // The facts are built fresh on every call and judged by SpectateRules, so the menu,
            // TryStart and SwitchTo all apply the same rules.
            SpectateStartFacts f = FactsFor(candidate);
            return SpectateRules.Check(in f);
        }

        internal static bool Offers(PlayerAvatar candidate)
        {
            // Same facts as Check, but asks SpectateRules whether the menu should offer spectating
            // at all.
            SpectateStartFacts f = FactsFor(candidate);
            return SpectateRules.Offers(in f);
        }

        /// <summary>
        /// Our own camera does not count as a spectate camera already up, because Owns is true for
        /// it. Checks made during a session, such as SwitchTo's, are therefore not refused over the
        /// camera we are using. The dead-camera fact needs our avatar not alive and the game's
        /// camera in its Normal state.
        /// </summary>
        private static SpectateStartFacts FactsFor(PlayerAvatar candidate)
        {
            PlayerAvatar me = PlayerAvatar.instance;
            bool selfAlive = Alive(me);
            SpectateCamera cam = SpectateCamera.instance;
            return new SpectateStartFacts
            {
                MayUse = ModerationActions.LocalMay(ModeratorCaps.Spectate),
                PlaceAllows = PlaceAllows(),
                SelfAlive = selfAlive,
                SelfHasDeathHead = me != null && me.playerDeathHead != null,
                SelfDeadCameraReady = me != null && !selfAlive && cam != null && cam.CheckState(SpectateCamera.State.Normal),
                TargetIsSelf = candidate != null && ReferenceEquals(candidate, me),
                TargetPresent = candidate != null,
                TargetIsHost = IsHostToUs(ReviveHeal.ActorOf(candidate)),
                SpectateCameraUp = SpectateCamera.instance != null && !Owns(SpectateCamera.instance),
            };
        }

        /// <summary>
        /// Any refusal without its own text, such as AlreadySpectating or SelfNotReady, falls to
        /// the general line. Only TargetUnavailable uses the name.
        /// </summary>
        internal static string RefusalText(SpectateRefusal why, string name)
        {
            switch (why)
            {
                case SpectateRefusal.WrongPlace: return Loc.T("Spectating works in a level, the shop and the truck only.");
                case SpectateRefusal.TargetUnavailable: return Loc.T("{0} can't be watched right now.", name);
                case SpectateRefusal.TargetIsHost: return Loc.T("The host can't be spectated.");
                default: return Loc.T("You can't spectate right now.");
            }
        }

        /// <summary>
        /// On false, why gives the cause and no session is left open. A living start that fails
        /// after the clone was made ends that clone and releases the body again.
        /// </summary>
        internal static bool TryStart(PlayerAvatar candidate, out SpectateRefusal why)
        {
            // A second start while one is running is refused before any facts are read.
            if (active) { why = SpectateRefusal.AlreadySpectating; return false; }
            why = Check(candidate);
            if (why != SpectateRefusal.None) { return false; }

            PlayerAvatar me = PlayerAvatar.instance;
            PlayerController controller = PlayerController.instance;
            CameraPosition rig = CameraPosition.instance;
            // A dead start uses the spectate camera the game already raised for us; a living
            // start needs the controller, the camera rig and a spectate camera to copy.
            bool deadStart = !Alive(me);
            // A dead start only needs the game's camera, because the body is never touched on that
            // path. A living start also needs the controller, the camera rig and the spectate
            // camera prefab.
            if (me == null || candidate == null || InputManager.instance == null
                || GameDirector.instance == null
                || (deadStart
                    ? SpectateCamera.instance == null
                    : (controller == null || rig == null || me.spectateCamera == null)))
            {
                why = SpectateRefusal.SelfNotReady;
                return false;
            }
            int actor = ReviveHeal.ActorOf(candidate);
            // An avatar with no positive actor number can't be reported or found in the roster, so
            // it is refused.
            if (actor <= 0) { why = SpectateRefusal.TargetUnavailable; return false; }

            SpectateCamera cam;
            if (deadStart)
            {
                // The dead camera the game already raised.
                cam = SpectateCamera.instance;
                // A dead body is never helped up.
                getUpUntil = float.NegativeInfinity;
            }
            else
            {
                // Whatever we are holding is let go before the body is frozen.
                if (me.physGrabber != null) { me.physGrabber.ReleaseObject(-1, 0.1f); }
                // A tumbling or seated body gets a GetUpSeconds window, so 3 seconds in which Tick
                // keeps helping it up.
                bool upAtStart = me.isTumbling || ItemVehicle.GetVehicleForPlayer(me) != null;
                getUpUntil = upAtStart ? Time.unscaledTime + GetUpSeconds : float.NegativeInfinity;
                if (upAtStart) { GetUp(me); }
                // The body is held before the camera is cloned, so it is already still when the
                // camera appears.
                HoldBody(me, controller, rig);

                // Remember the shadow distance only when no restore of ours is pending.
                if (shadowRestoreFrame < 0) { shadowDistanceBefore = QualitySettings.shadowDistance; }
                // Clones our avatar's spectate camera object. If the clone has no SpectateCamera,
                // the body is let go and the start fails.
                cam = UnityEngine.Object.Instantiate(me.spectateCamera).GetComponent<SpectateCamera>();
                if (cam == null) { ReleaseBody(controller, rig); why = SpectateRefusal.SelfNotReady; return false; }

                // Keeps the camera's far clip plane as its own previous value and puts the camera
                // straight into Normal, so Tick's CameraInNormalState fact holds from the first
                // frame.
                cam.previousFarClipPlane = cam.MainCamera.farClipPlane;
                cam.currentState = SpectateCamera.State.Normal;
            }

            float now = Time.unscaledTime;
            // Seeded now, so the first Tick compares against our health at the start rather than a
            // value left from an earlier session.
            lastHealth = me.playerHealth != null ? me.playerHealth.health : 0;
            // Marks the start as if a menu had just had the escape key. Tick passes this time to
            // EscCounts and SwitchCounts on every frame.
            escOwnedAt = now;
            speaking = false;
            // The controller's transform carries a living body and the avatar's transform a dead
            // one; the start pose is taken from it.
            Transform bodyParent = deadStart ? me.transform : controller.transform;
            startPosition = bodyParent.position;
            startRotation = bodyParent.rotation;
            bodyMoved = false;
            deadChat = false;

            // The session is marked active before Retarget runs, and all three fields are rolled
            // back if the aim fails.
            active = true;
            selfDead = deadStart;
            camera = cam;
            if (!Retarget(cam, candidate, actor, me, now))
            {
                active = false;
                selfDead = false;
                camera = null;
                if (!deadStart)
                {
                    // Only a living start owns a camera to end and a body to release; a dead
                    // start's camera stays the game's.
                    EndCamera(cam);
                    ReleaseBody(controller, rig);
                }
                why = SpectateRefusal.TargetUnavailable;
                return false;
            }

            // The game's own start: fog on, and the field of view back to the default.
            RenderSettings.fog = true;
            // The zoom default comes from CameraZoom.Instance, and the top camera, when present,
            // matches the main camera's field of view.
            cam.MainCamera.fieldOfView = CameraZoom.Instance.playerZoomDefault;
            if (cam.TopCamera != null) { cam.TopCamera.fieldOfView = cam.MainCamera.fieldOfView; }
            cam.MainCamera.transform.localPosition = Vector3.zero;
            cam.MainCamera.transform.localRotation = Quaternion.identity;
            // The audio listener follows our camera from here on.
            AudioManager.instance.AudioListener.TargetPositionTransform = cam.MainCamera.transform;
            if (me.localCamera != null) { me.localCamera.Teleported(); }
            cam.stateTimer = 0.5f;
            cam.stateImpulse = false;

            // The first hold of controls and the escape menu. Tick renews it every frame for
            // another 0.25 seconds.
            HoldControls();

            if (!deadStart)
            {
                // Invincible for one hold window, renewed by Tick, and lowered into a crawl.
                Protect(me);
                Lower(controller);
            }

            NotificationCenter.EnqueueReply(
                Loc.T("Spectating {0}. Esc to stop.", targetName),
                ModStyle.SevInfo);
            // Dead chat follows whether the watched player is dead.
            SyncDeadChat(candidate, now);
            return true;
        }

        /// <summary>Walk to the onscreen player before us, or after us. Nothing else moves.</summary>
        internal static bool Step(bool forward)
        {
            // Tries the neighbours in turn: when Switch refuses one, Neighbour is asked again from
            // that neighbour. The walk gives up after as many tries as there are candidates, when
            // Neighbour has none, or when it comes back to the player we started on.
            SpectateCamera cam = camera;
            PlayerAvatar me = PlayerAvatar.instance;
            if (!active || cam == null || me == null) { return false; }

            // Both snapshot lists are filled from one Candidates call, so index positions still
            // match between actors and avatars.
            Candidates();
            stepActors.Clear();
            stepActors.AddRange(candidateActors);
            stepAvatars.Clear();
            stepAvatars.AddRange(candidateAvatars);
            float now = Time.unscaledTime;
            int startActor = targetActor;
            int actor = startActor;
            try
            {
                // A neighbour who can't be aimed at is stepped past.
                for (int i = 0; i < stepActors.Count; i++)
                {
                    int neighbour = SpectateRules.Neighbour(stepActors, actor, forward);
                    if (neighbour <= 0 || neighbour == startActor) { return false; }
                    // The actor is looked up in the snapshot, not the live lists, which a
                    // successful Switch may already have rebuilt.
                    int index = stepActors.IndexOf(neighbour);
                    if (index >= 0 && Switch(cam, stepAvatars[index], neighbour, me, now)) { return true; }
                    actor = neighbour;
                }
                return false;
            }
            finally
            {
                // The snapshot is only for this walk.
                stepActors.Clear();
                stepAvatars.Clear();
            }
        }

        /// <summary>Jump to one player the roster menu names, unless it is us or them.</summary>
        internal static bool SwitchTo(PlayerAvatar who, out SpectateRefusal why)
        {
            // Without an active session and our camera there is nothing to switch.
            SpectateCamera cam = camera;
            PlayerAvatar me = PlayerAvatar.instance;
            if (!active || cam == null || me == null)
            {
                why = SpectateRefusal.SelfNotReady;
                return false;
            }
            // Judged by the same facts as a start.
            why = Check(who);
            if (why != SpectateRefusal.None) { return false; }
            int actor = ReviveHeal.ActorOf(who);
            if (who == null || actor <= 0) { why = SpectateRefusal.TargetUnavailable; return false; }
            // Picking the player already watched succeeds without aiming again.
            if (actor == targetActor && ReferenceEquals(who, target)) { return true; }
            // Any failure from Aim or Retarget is reported as the target being unavailable.
            if (!Switch(cam, who, actor, me, Time.unscaledTime)) { why = SpectateRefusal.TargetUnavailable; return false; }
            return true;
        }

        private static bool Switch(SpectateCamera cam, PlayerAvatar who, int actor, PlayerAvatar me, float now)
        {
            // A failed aim changes nothing: target, speaking and dead chat stay as they were.
            if (!Retarget(cam, who, actor, me, now))
            {
                return false;
            }
            // Speaking follows the watched player, so a switch lets go of the old one.
            if (speaking)
            {
                speaking = false;
                PlayerController controller = PlayerController.instance;
                if (controller != null) { ReturnBody(me, controller); }
            }
            // switched is true, so an alive player reads as alive rather than alive again.
            SyncDeadChat(who, now, true);
            return true;
        }

        /// <summary>Point the camera at somebody: a step, the roster, or the first pick.</summary>
        private static bool Retarget(SpectateCamera cam, PlayerAvatar who, int actor, PlayerAvatar me, float now)
        {
            // The aim comes first, so a refused aim leaves every target field untouched.
            if (!Aim(cam, who, me))
            {
                return false;
            }
            // Read before targetActor is overwritten. Forget leaves it at 0, so the first pick of
            // a session is not logged as a switch.
            bool switching = targetActor > 0;
            target = who;
            targetActor = actor;
            targetName = NameOf(who, actor);
            // A kick armed on one player can't land on the next.
            pendingRemoval = RemovalNone;
            // Forced, so the offers and HUD names fit the new target at once rather than up to
            // half a second later.
            RefreshOffers(now, true);
            // The voice we hear was picked for the player we were watching.
            try { SpectateVoice.Sync(true); }
            catch (Exception ex) { Plugin.Logger.LogError(string.Format("Spectate: picking the voice's receivers again failed: {0}", ex)); }
            if (switching) { Plugin.Logger.LogInfo(string.Format("Spectate: switched to actor {0}", actor)); }
            // Tells the host whom we now watch, or records it ourselves as host.
            Report(who);
            return true;
        }

        // -----------------------------------------------------------------
        // The roster: everybody else, in role order

        /// <summary>The onscreen players we may watch, in role order, with ours skipped.</summary>
        private static void Candidates()
        {
            // Cleared first, so outside a room both lists are left empty.
            candidateActors.Clear();
            candidateAvatars.Clear();
            if (!PhotonNetwork.InRoom) { return; }
            PlayerAvatar me = PlayerAvatar.instance;
            // The order comes from RoleResolver. The local player, the host (when we are not the
            // host), and players with no avatar or no positive actor number are left out.
            foreach (Player player in RoleResolver.SortedByRole(PhotonNetwork.PlayerList))
            {
                if (player == null || player.IsLocal || IsHostToUs(player.ActorNumber)) { continue; }
                PlayerAvatar avatar = PlayerRegistry.Instance.AvatarForActor(player.ActorNumber);
                // The registry's avatar must also not be our own.
                if (avatar == null || ReferenceEquals(avatar, me) || ReviveHeal.ActorOf(avatar) <= 0) { continue; }
                candidateActors.Add(player.ActorNumber);
                candidateAvatars.Add(avatar);
            }
        }

        /// <summary>The two names the HUD shows: what the switch keys lead to.</summary>
        private static void RefreshNeighbours()
        {
            // Rebuilds the candidate lists and reads both neighbours of the current target from
            // them.
            Candidates();
            // A result of 0 or below means no neighbour; NeighbourName turns it into empty text.
            int before = SpectateRules.Neighbour(candidateActors, targetActor, false);
            int after = SpectateRules.Neighbour(candidateActors, targetActor, true);
            // With only one other player to watch, both ways lead to them.
            if (before == after) { before = 0; }
            previousName = NeighbourName(before);
            nextName = NeighbourName(after);
        }

        private static string NeighbourName(int actor)
        {
            // An actor of 0 or below, or one not in the candidate list, gives empty text.
            int index = actor > 0 ? candidateActors.IndexOf(actor) : -1;
            return index < 0 ? "" : NameOf(candidateAvatars[index], actor);
        }

        private static string NameOf(PlayerAvatar who, int actor)
        {
            // The display name goes through MenuUiHelpers.ShownPlayerName with the actor number.
            return MenuUiHelpers.ShownPlayerName(SemiFunc.PlayerGetName(who), actor);
        }

        /// <summary>
        /// Has to run every frame: the controls, turning, kinematic body and invincibility are each
        /// held for only 0.25 seconds at a time.
        /// </summary>
        internal static void Tick()
        {
            // Runs before the active check, so a restore that Stop or EndCamera scheduled still
            // happens on the frames after the session ended.
            RestoreShadowDistance();
            if (!active)
            {
                return;
            }

            PlayerAvatar me = PlayerAvatar.instance;
            SpectateCamera cam = camera;
            // Our camera only counts while it is still the game's current spectate camera; a new
            // instance in its place ends the session through EndReason.
            bool cameraOurs = cam != null && ReferenceEquals(SpectateCamera.instance, cam);
            MenuManager menu = MenuManager.instance;
            ChatManager chat = ChatManager.instance;
            float now = Time.unscaledTime;
            // A menu page or an open chat both count as a menu holding the escape key.
            bool menuUp = (menu != null && menu.currentMenuPage != null) || (chat != null && chat.chatActive);
            if (menuUp) { escOwnedAt = now; }
            bool escPressed = SpectateRules.EscCounts(SemiFunc.InputDown(InputKey.Escape), menuUp, now, escOwnedAt);
            // Escape while a kick is armed only disarms the kick; the same press does not also
            // stop the spectate.
            if (escPressed && pendingRemoval != RemovalNone && now < pendingUntil)
            {
                pendingRemoval = RemovalNone;
                escPressed = false;
            }

            // Taken once, so the whole frame works on the same target.
            PlayerAvatar watched = target;
            SpectateTickFacts facts = new SpectateTickFacts
            {
                CameraAlive = cameraOurs,
                CameraInNormalState = cameraOurs && cam.CheckState(SpectateCamera.State.Normal),
                SelfAlive = Alive(me),
                StartedDead = selfDead,
                TargetPresent = watched != null && PhotonNetwork.CurrentRoom?.GetPlayer(targetActor) != null,
                TargetIsHost = IsHostToUs(targetActor),
                Health = me != null && me.playerHealth != null ? me.playerHealth.health : 0,
                LastHealth = lastHealth,
                MayUse = ModerationActions.LocalMay(ModeratorCaps.Spectate),
                PlaceAllows = PlaceAllows(),
                SelfTumbling = me != null && me.isTumbling,
                SelfInVehicle = me != null && ItemVehicle.GetVehicleForPlayer(me) != null,
                GettingUp = now < getUpUntil,
                EscPressed = escPressed,
            };
            // Stored after the facts are built, so next frame's comparison is against this frame's
            // health.
            lastHealth = facts.Health;
            // Any end reason stops the session at once; none of the holds below are renewed then.
            SpectateEnd reason = SpectateRules.EndReason(in facts);
            if (reason != SpectateEnd.None)
            {
                Stop(reason);
                return;
            }

            HoldControls();
            // Only a living session holds the body; every body step below is skipped for a dead
            // one.
            bool held = me != null && !selfDead;
            // Helping up only happens inside the window opened at the start, and only while the
            // body still tumbles or sits in a vehicle.
            if (held && now < getUpUntil && (facts.SelfTumbling || facts.SelfInVehicle))
            {
                GetUp(me);
            }
            if (held) { Protect(me); }

            // Dead chat follows the watched player from frame to frame.
            if (watched != null) { SyncDeadChat(watched, now); }
            SpectateVoice.Sync(false);
            // Only has an effect when we are the host.
            KeepHostEntries();

            if (held && speaking && PlayerController.instance != null && watched != null)
            {
                // Gliding, the body eases toward the spot behind the target each frame and jumps
                // only when more than 3 units away.
                MoveBody(me, PlayerController.instance, watched.transform, true);
            }
            // Our own body is held still under the camera.
            if (held && PlayerController.instance != null && CameraPosition.instance != null)
            {
                // Renewed after MoveBody has placed the body, so the kinematic hold and the rig
                // override apply to where it now is.
                HoldBody(me, PlayerController.instance, CameraPosition.instance);
            }

            // The game's head energy hint stays empty and hidden.
            cam.headEnergy = 0f;
            cam.headEnergyEnough = false;
            cam.headEnergyPauseTimer = 1f;
            // Hidden every frame, since the game may show it again.
            if (SpectateHeadUI.instance != null)
            {
                ((SemiUI)SpectateHeadUI.instance).Hide();
            }

            // Not forced, so this reads again at most every half second.
            RefreshOffers(now, false);
            // An armed kick lapses here, before the keys are read, so a press at exactly
            // pendingUntil arms a new kick instead of kicking.
            if (pendingRemoval != RemovalNone && now >= pendingUntil) { pendingRemoval = RemovalNone; }
            // Keys are read only when no menu, chat, invite field or key-binding row is taking
            // input.
            KeysOpen = !menuUp && !InvitePrompt.IsTyping() && !SettingsPanelController.AnyKeyRowListening;
            if (KeysOpen) { TickKeys(now); }
        }

        /// <summary>
        /// The game's switch keys, when they are ours, and the number keys: 1 speak, 2 kick,
        /// 3 ban, 4 voice, 5 punish, 6 banish.
        /// </summary>
        private static void TickKeys(float now)
        {
            // At most one action per frame: a handled switch key returns, and the number keys form
            // one else-if chain from 1 to 6.
            if (SwitchKeysOn && SpectateRules.SwitchCounts(SemiFunc.InputDown(InputKey.SpectatePrevious), false, now, escOwnedAt))
            {
                Step(true);
                return;
            }
            if (SwitchKeysOn && SpectateRules.SwitchCounts(SemiFunc.InputDown(InputKey.SpectateNext), false, now, escOwnedAt))
            {
                Step(false);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Alpha1))
            {
                pendingRemoval = RemovalNone;
                // Speaking needs a living session with a living target; the disarm above happens
                // regardless.
                if (!deadChat && !selfDead) { ToggleSpeak(); }
            }
            else if (Input.GetKeyDown(KeyCode.Alpha2))
            {
                // The kick press stays armed briefly, and a second press on the same
                // player removes them.
                PressKick(now);
            }
            else if (Input.GetKeyDown(KeyCode.Alpha3))
            {
                pendingRemoval = RemovalNone;
                OpenBan(now);
            }
            else if (Input.GetKeyDown(KeyCode.Alpha4))
            {
                pendingRemoval = RemovalNone;
                if (!selfDead) { SpectateVoice.Toggle(); }
            }
            else if (Input.GetKeyDown(KeyCode.Alpha5))
            {
                pendingRemoval = RemovalNone;
                // PunishKey is handed the target and its actor whether or not either is set.
                PunishKey.Press(target, targetActor);
            }
            else if (Input.GetKeyDown(KeyCode.Alpha6))
            {
                pendingRemoval = RemovalNone;
                // Banish is checked again right at the press, not only through the half-second
                // BanishOffered.
                if (targetActor > 0 && BanishButton.Offered(targetActor)) { BanishButton.Press(targetActor); }
            }
        }

        // How often the offers and the neighbours are read again.
        private const float OfferRefreshSeconds = 0.5f;
        /// <summary>
        /// Time of the last refresh; negative infinity makes the first unforced call go through.
        /// </summary>
        private static float offersAt = float.NegativeInfinity;

        private const float ReturnGraceSeconds = 1f;
        /// <summary>
        /// Time HearDeadChat(true) last ran. Reset to negative infinity on every dead-chat change,
        /// so the next renewal fires at once.
        /// </summary>
        private static float deadChatHeardAt = float.NegativeInfinity;

        private static void RefreshOffers(float now, bool force)
        {
            // Without force, a call 0.3 seconds after the last refresh returns early and one 0.5
            // seconds after it refreshes.
            if (!force && now - offersAt < OfferRefreshSeconds)
            {
                return;
            }
            offersAt = now;
            PlayerAvatar watched = target;
            // Kick and ban both need the kick button to be shown for the avatar; each then needs
            // its own right.
            bool avatarOkay = watched != null && ModerationActions.ShouldShowKickFor(watched);
            KickOffered = avatarOkay && ModerationActions.LocalMay(ModeratorCaps.Kick);
            BanOffered = avatarOkay && ModerationActions.LocalMayBanSomehow;
            ReviveOffered = watched != null && ReviveHealKey.OfferedWhileSpectating();
            PunishOffered = PunishKey.Offered(watched, targetActor);
            BanishOffered = watched != null && targetActor > 0 && BanishButton.Offered(targetActor);
            // The HUD neighbours are refreshed on the same schedule as the offers.
            RefreshNeighbours();
        }

        private static void PressKick(float now)
        {
            // Forced, so a right lost since the last refresh disarms the kick at once.
            RefreshOffers(now, true);
            if (!KickOffered)
            {
                pendingRemoval = RemovalNone;
                return;
            }
            // The first press arms the kick: a press at 10.0 seconds arms it until 14.0, so a
            // second press at 13.9 kicks, while one at 14.0 finds it already lapsed and arms
            // again.
            if (pendingRemoval != RemovalKick)
            {
                pendingRemoval = RemovalKick;
                pendingUntil = now + ConfirmSeconds;
                return;
            }
            // Disarmed before acting, so the kick can't be repeated by a third press.
            pendingRemoval = RemovalNone;
            PlayerAvatar who = target;
            if (who == null)
            {
                return;
            }
            Plugin.Logger.LogInfo(string.Format("Spectate: kick of actor {0} confirmed on the key", targetActor));
            ModerationActions.KickPlayer(who, false, false);
        }

        private static void OpenBan(float now)
        {
            RefreshOffers(now, true);
            PlayerAvatar who = target;
            // Nothing opens while another menu is still waiting to open.
            if (!BanOffered || who == null || MenuUiHelpers.IsOpenPending)
            {
                return;
            }
            ModerationActions.HandlePlayerBan(who);
        }

        // -----------------------------------------------------------------
        // Speaking at somebody: the body goes to stand behind them

        private static void ToggleSpeak()
        {
            // Needs our avatar, the controller and a target; otherwise the key does nothing and
            // speaking stays as it was.
            PlayerAvatar me = PlayerAvatar.instance;
            PlayerController controller = PlayerController.instance;
            PlayerAvatar watched = target;
            if (me == null || controller == null || watched == null)
            {
                return;
            }
            speaking = !speaking;
            if (!speaking)
            {
                ReturnBody(me, controller);
                return;
            }
            // Marked before moving, so ReturnBody and Stop know there is a start pose to go back
            // to.
            bodyMoved = true;
            // No glide on the first move, so the body is placed straight behind the target.
            MoveBody(me, controller, watched.transform, false);
            Plugin.Logger.LogInfo(string.Format("Spectate: speak on, the body follows actor {0}", targetActor));
            NotificationCenter.EnqueueReply(
                Loc.T("You are now beside {0}. They can hear you.", targetName),
                ModStyle.SevInfo);
        }

        private static void ReturnBody(PlayerAvatar me, PlayerController controller)
        {
            // A body that never moved is left alone and no notice is shown.
            if (!bodyMoved)
            {
                return;
            }
            bodyMoved = false;
            PlaceBody(me, controller, startPosition, startRotation);
            Plugin.Logger.LogInfo("Spectate: speak off, the body is back where the spectate began");
            NotificationCenter.EnqueueReply(Loc.T("You are back where you started."), ModStyle.SevInfo);
        }

        /// <summary>Puts our own body into a crawl.</summary>
        private static void Lower(PlayerController controller)
        {
            try
            {
                // Skipped when the standing collision or crouch camera objects are missing; any
                // exception is only logged and the body stays as it is.
                if (PlayerCollisionStand.instance == null || CameraCrouchPosition.instance == null)
                {
                    return;
                }
                controller.SetCrawl();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Spectate: lowering the body failed: " + ex.Message);
            }
        }

        private static void MoveBody(PlayerAvatar me, PlayerController controller, Transform watched, bool glide)
        {
            Quaternion facing;
            Vector3 spot = SpotBehind(watched, out facing);
            Vector3 here = controller.transform.position;
            // With FollowSharpness 12 at 60 frames a second, t = 1 - e^(-0.2), about 0.18, so each
            // frame covers about 18% of the gap. Because t depends on the frame time, the pace is
            // the same at any frame rate.
            if (glide && (spot - here).sqrMagnitude <= FollowSnapDistance * FollowSnapDistance)
            {
                float t = 1f - Mathf.Exp(-FollowSharpness * Time.deltaTime);
                spot = Vector3.Lerp(here, spot, t);
                facing = Quaternion.Slerp(controller.transform.rotation, facing, t);
            }
            PlaceBody(me, controller, spot, facing);
        }

        /// <summary>Put the body somewhere, still and facing one way.</summary>
        private static void PlaceBody(PlayerAvatar me, PlayerController controller, Vector3 spot, Quaternion facing)
        {
            // Kinematic for one hold with all velocity zeroed, so the body doesn't slide or fall
            // after the teleport.
            controller.Kinematic(HoldSeconds);
            controller.Velocity = Vector3.zero;
            controller.VelocityRelative = Vector3.zero;
            if (controller.CollisionController != null)
            {
                controller.CollisionController.ResetFalling();
            }
            // Controller, rigidbody, avatar and visual position all get the same pose, so none of
            // them lags one frame behind.
            controller.transform.SetPositionAndRotation(spot, facing);
            if (controller.rb != null)
            {
                controller.rb.position = spot;
                controller.rb.rotation = facing;
            }
            me.transform.SetPositionAndRotation(spot, facing);
            if (me.playerAvatarVisuals != null)
            {
                me.playerAvatarVisuals.visualPosition = spot;
            }
            // Turning resets to this facing rather than to an older one.
            controller.overrideResetTurnPosition = facing;
        }

        /// <summary>A spot just behind the watched body, clear of walls and above ground.</summary>
        private static Vector3 SpotBehind(Transform watched, out Quaternion facing)
        {
            // Falls back to the target's own position whenever a clear spot behind them can't be
            // found.
            Vector3 origin = watched.position;
            Vector3 back = -watched.forward;
            // Flattened, so the spot stays level with the target whichever way they look.
            back.y = 0f;
            facing = Quaternion.Euler(0f, watched.eulerAngles.y, 0f);
            // A target looking straight up or down has almost no horizontal back, so their own
            // position is used.
            if (back.sqrMagnitude < 0.0001f)
            {
                return origin;
            }
            back.Normalize();

            Vector3 spot = origin + back * FollowBehind;
            // Walls and floor are tested on the Default layer only, and triggers are ignored.
            int ground = LayerMask.GetMask("Default");
            Vector3 head = origin + Vector3.up * 0.5f;
            Vector3 behind = spot + Vector3.up * 0.5f;
            // A line from half a unit above the target to half a unit above the spot; anything in
            // between means a wall, and the target's position is used.
            if (Physics.Linecast(head, behind, ground, QueryTriggerInteraction.Ignore))
            {
                return origin;
            }
            // The downward ray starts 0.5 above the spot and reaches 1.2, so ground must lie
            // within 0.7 below the spot itself.
            if (!Physics.Raycast(behind, Vector3.down, GroundReach, ground, QueryTriggerInteraction.Ignore))
            {
                return origin;
            }
            return spot;
        }

        private const float FollowBehind = 1f;
        private const float GroundReach = 1.2f;

        // -----------------------------------------------------------------
        // Keeping our own body safe

        private static void Protect(PlayerAvatar me)
        {
            // Renewed by Tick while the session holds the body.
            if (me.playerHealth != null)
            {
                me.playerHealth.InvincibleSet(HoldSeconds);
            }
        }

        // -----------------------------------------------------------------
        // The way out, and the world put back

        internal static void Stop(SpectateEnd reason)
        {
            // A second Stop, or one with no session, does nothing.
            if (!active)
            {
                return;
            }
            SpectateCamera cam = camera;
            string lostName = targetName;
            // SpectateRules.ReturnsBody decides for each reason whether a moved body is carried
            // back.
            bool hadMoved = bodyMoved && SpectateRules.ReturnsBody(reason);
            Vector3 back = startPosition;
            Quaternion backFacing = startRotation;
            bool endsDead = selfDead;
            // A dead session never switched the mixer, so there is nothing to turn down.
            bool hadDeadChat = deadChat && !endsDead;
            // Everything still needed was copied above; from here the getters report no session,
            // collisions are on again and any head pose is undone.
            Forget();

            // Each step below is wrapped on its own, so one failure doesn't stop the rest of the
            // teardown.
            try { SpectateVoice.Sync(false); }
            catch (Exception ex) { Plugin.Logger.LogError(string.Format("Spectate: giving the voice back to everybody failed: {0}", ex)); }
            EndProtection();
            if (hadDeadChat) { try { HearDeadChat(false); } catch (Exception ex) { Plugin.Logger.LogError(string.Format("Spectate: turning dead chat down failed: {0}", ex)); } }

            // A dead session neither ends its camera nor moves or releases the body.
            if (endsDead)
            {
                // A dead start hands the game's own camera back, unless it is gone or we live again.
                if (reason != SpectateEnd.CameraGone && reason != SpectateEnd.SelfRevived)
                {
                    // The camera is handed back only while it still exists and we are still dead.
                    try { if (cam != null) { GiveBack(cam); } }
                    catch (Exception ex) { Plugin.Logger.LogError(string.Format("Spectate: giving the dead camera back failed: {0}", ex)); }
                }
            }
            // Our camera is already gone: only the shadow distance is left to put back.
            else if (reason == SpectateEnd.CameraGone)
            {
                // Due from this frame, so the next Tick restores the distance.
                shadowRestoreFrame = Time.frameCount;
            }
            else
            {
                // A living session's own camera is ended, then the body is released.
                try { if (cam != null) { EndCamera(cam); } }
                catch (Exception ex) { Plugin.Logger.LogError(string.Format("Spectate: the game's StopSpectate failed: {0}", ex)); }

                try
                {
                    PlayerController controller = PlayerController.instance;
                    PlayerAvatar me = PlayerAvatar.instance;
                    if (controller != null && CameraPosition.instance != null)
                    {
                        // A body that spoke is put back where the session began, with a second of
                        // invincibility.
                        if (hadMoved && me != null)
                        {
                            PlaceBody(me, controller, back, backFacing);
                            if (me.playerHealth != null) { me.playerHealth.InvincibleSet(1f); }
                            if (me.localCamera != null) { me.localCamera.Teleported(); }
                            Plugin.Logger.LogInfo("Spectate: the body is back where the spectate began");
                        }
                        // Turning and the camera rig override are released and collisions turned
                        // on, even when the body was not moved.
                        ReleaseBody(controller, CameraPosition.instance);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogError(string.Format("Spectate: releasing the body failed: {0}", ex));
                }
            }

            // Whatever failed above, the controls and the escape menu are given back.
            try
            {
                // The running hold is replaced by one of zero seconds with the same key list.
                if (InputManager.instance != null)
                {
                    InputManager.instance.DisableControlsExcept(0f, KeysLeftOn);
                }
                if (GameDirector.instance != null)
                {
                    // The escape menu stays disabled for one more hold of 0.25 seconds after the
                    // stop.
                    GameDirector.instance.SetDisableEscMenu(HoldSeconds);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError(string.Format("Spectate: restoring the controls failed: {0}", ex));
            }

            Plugin.Logger.LogInfo(string.Format("Spectate ended ({0})", reason));
            string noticeText = null;
            // Reasons other than these three end without a notice.
            switch (reason)
            {
                case SpectateEnd.TargetLeft: noticeText = Loc.T("{0} left. Spectating stopped.", lostName); break;
                case SpectateEnd.Hurt: noticeText = Loc.T("You were hurt. Spectating stopped."); break;
                case SpectateEnd.Stopped: noticeText = Loc.T("Stopped spectating."); break;
            }
            if (noticeText != null)
            {
                NotificationCenter.EnqueueReply(noticeText, ModStyle.SevInfo);
            }
        }

        /// <summary>Drops the spectate on a room reset, without touching the body.</summary>
        internal static void Reset()
        {
            // Unlike Stop, sends nothing to the host, moves and releases no body and hands no dead
            // camera back; Forget still turns collisions on.
            if (!active)
            {
                return;
            }
            SpectateCamera cam = camera;
            bool endsDead = selfDead;
            bool hadDeadChat = deadChat && !endsDead;
            Forget();
            try
            {
                if (hadDeadChat) { HearDeadChat(false); }
                if (cam != null && !endsDead) { EndCamera(cam); }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Spectate: stopping on a room reset failed: " + ex.Message);
            }
        }

        /// <summary>Ends our camera and lets the shadow distance be put back next frame.</summary>
        private static void EndCamera(SpectateCamera cam)
        {
            // The restore is due on the next frame, not this one, after the camera is ended.
            cam.StopSpectate();
            cam.enabled = false;
            if (CameraAim.Instance != null)
            {
                CameraAim.Instance.OverridePlayerAimDisableReset();
            }
            shadowRestoreFrame = Time.frameCount + 1;
        }

        /// <summary>Hands the dead camera back to the game.</summary>
        private static void GiveBack(SpectateCamera cam)
        {
            if (cam == null)
            {
                return;
            }
            // The game's own PlayerSwitch picks somebody living to watch again.
            cam.playerOverride = null;
            PlayerAvatar player = cam.player;
            // When the game's own choice is still a player who is not disabled, the camera is left
            // on them.
            if (player != null && !player.isDisabled)
            {
                return;
            }
            if (!playerSwitchLooked)
            {
                playerSwitchLooked = true;
                playerSwitch = AccessTools.Method(typeof(SpectateCamera), "PlayerSwitch", new Type[] { typeof(bool) });
                if (playerSwitch == null)
                {
                    Plugin.Logger.LogWarning("Spectate: SpectateCamera.PlayerSwitch not found; the dead camera stays where it was left");
                }
            }
            // With the method missing, the camera stays where this session left it.
            playerSwitch?.Invoke(cam, new object[] { true });
        }

        private static void RestoreShadowDistance()
        {
            // Nothing is pending, or the frame is not yet due.
            if (shadowRestoreFrame < 0 || Time.frameCount < shadowRestoreFrame)
            {
                return;
            }
            // A spectate that began meanwhile keeps what was saved.
            if (active)
            {
                // The saved value and the pending frame are both kept for later.
                return;
            }
            // The pending restore is dropped either way from here.
            shadowRestoreFrame = -1;
            // With any spectate camera still up, the saved value is dropped and the live one is
            // left alone.
            if (SpectateCamera.instance != null)
            {
                return;
            }
            QualitySettings.shadowDistance = shadowDistanceBefore;
        }

        /// <summary>Ends our enemy protection, directly on the host or by asking it.</summary>
        private static void EndProtection()
        {
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    return;
                }
                // As host, our own entries are removed directly; any other client sends the host a
                // SpectateStop command.
                if (SemiFunc.IsMasterClient())
                {
                    // 0 when there is no local player.
                    int me = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
                    SpectateProtection.Remove(me);
                    SpectateHistoryCore.Stop(me);
                }
                else
                {
                    CommandSender.Send("SpectateStop", Array.Empty<object>(), ReceiverGroup.MasterClient);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Spectate: ending the enemy protection failed: " + ex.Message);
            }
        }

        private static void Forget()
        {
            // Only the session state is cleared. The camera, the controls and the host are left
            // for the caller.
            active = false;
            selfDead = false;
            camera = null;
            target = null;
            targetActor = 0;
            targetName = "";
            previousName = "";
            nextName = "";
            candidateActors.Clear();
            candidateAvatars.Clear();
            pendingRemoval = RemovalNone;
            speaking = false;
            bodyMoved = false;
            deadChat = false;
            KickOffered = false;
            BanOffered = false;
            BanishOffered = false;
            EndHeadPose();
            Solid();
        }

        // -----------------------------------------------------------------
        // Aiming the camera

        private static PlayerAvatar posed;
        /// <summary>
        /// Saved by BeginHeadPose, so EndHeadPose can put a dead body and its spectate point back.
        /// </summary>
        private static Vector3 posedAt;
        private static Transform movedPoint;
        private static Vector3 movedPointLocal;

        /// <summary>Point the camera at somebody.</summary>
        private static bool Aim(SpectateCamera cam, PlayerAvatar who, PlayerAvatar me)
        {
            // The camera's player index comes from GameDirector.PlayerList. A target not in that
            // list, or missing either camera transform, can't be aimed at.
            GameDirector director = GameDirector.instance;
            int index = director != null && director.PlayerList != null ? director.PlayerList.IndexOf(who) : -1;
            if (index < 0 || who.spectatePoint == null || cam.normalTransformPivot == null || cam.normalTransformDistance == null)
            {
                return false;
            }
            // The override is cleared and the index and player are set, so the camera treats the
            // target as its own choice.
            cam.playerOverride = null;
            cam.currentPlayerListIndex = index;
            cam.player = who;
            // A dead player is aimed at from their head.
            BeginHeadPose(who);
            // The head pose is only held while the pivot is placed, and is undone even if that
            // fails.
            try
            {
                Vector3 watchPoint = who.spectatePoint.position;
                cam.normalTransformPivot.position = watchPoint;
                cam.normalPreviousPosition = watchPoint;
                cam.normalAimHorizontal = who.transform.eulerAngles.y;
                // The aim starts level, facing the way the target faces.
                cam.normalAimVertical = 0f;
                cam.normalTransformPivot.rotation = Quaternion.Euler(0f, cam.normalAimHorizontal, 0f);
                Vector3 localEuler = cam.normalTransformPivot.localRotation.eulerAngles;
                // Only yaw is kept: the roll is zeroed in local space too.
                cam.normalTransformPivot.localRotation = Quaternion.Euler(localEuler.x, localEuler.y, 0f);
                // The camera starts 2 units behind the pivot and is snapped there at once.
                cam.normalTransformDistance.localPosition = new Vector3(0f, 0f, -2f);
                cam.transform.position = cam.normalTransformDistance.position;
                cam.transform.rotation = cam.normalTransformDistance.rotation;
            }
            finally
            {
                EndHeadPose();
            }
            if (SemiFunc.IsMultiplayer())
            {
                SemiFunc.HUDSpectateSetName(who.playerName);
            }
            // The light culling follows the watched body, or its head.
            SemiFunc.LightManagerSetCullTargetTransform(CullTarget(who));
            cam.CameraTeleportImpulse();
            // The camera may pull back at most 3 units.
            cam.normalMaxDistance = 3f;
            if (me.localCamera != null)
            {
                me.localCamera.Teleported();
            }
            return true;
        }

        /// <summary>
        /// Moves a dead player's body and spectate point to their head while the camera is aimed;
        /// EndHeadPose puts them back.
        /// </summary>
        internal static void BeginHeadPose(PlayerAvatar watched)
        {
            // Any earlier pose is undone first, so at most one body is posed at a time.
            EndHeadPose();
            if (watched == null)
            {
                return;
            }
            Transform point = watched.spectatePoint;
            PlayerDeathHead head = HeadOf(watched);
            if (point == null || head == null)
            {
                // A living target, or a dead one without a triggered head, is not posed.
                return;
            }
            posed = watched;
            posedAt = watched.transform.position;
            movedPoint = point;
            movedPointLocal = point.localPosition;
            Vector3 center = head.physGrabObject.centerPoint;
            // The body goes 0.25 below the head's centre and the point 0.15 above it: a centre at
            // height 1.0 puts the body at 0.75 and the point at 1.15.
            watched.transform.position = center - Vector3.up * HeadFloor;
            point.position = center + Vector3.up * HeadLift;
        }

        internal static void EndHeadPose()
        {
            // Each part is put back only if it was moved, then both references are cleared.
            if (posed != null)
            {
                posed.transform.position = posedAt;
            }
            if (movedPoint != null)
            {
                movedPoint.localPosition = movedPointLocal;
            }
            posed = null;
            movedPoint = null;
        }

        /// <summary>A dead body's triggered head, or null.</summary>
        private static PlayerDeathHead HeadOf(PlayerAvatar watched)
        {
            // Only a disabled avatar, read here as dead, has a head to follow.
            if (!watched.isDisabled)
            {
                return null;
            }
            PlayerDeathHead head = watched.playerDeathHead;
            // The head must be triggered and have a grab object.
            return head != null && head.triggered && head.physGrabObject != null ? head : null;
        }

        /// <summary>The object the light culling follows: their head's, or theirs.</summary>
        private static Transform CullTarget(PlayerAvatar watched)
        {
            // The head for a dead target, the body otherwise.
            PlayerDeathHead head = HeadOf(watched);
            return head != null ? head.transform : watched.transform;
        }

        // The spectate point sits this far above the head's centre, the body this far below it.
        private const float HeadLift = 0.15f;
        private const float HeadFloor = 0.25f;

        // -----------------------------------------------------------------
        // Dead chat

        // How often the dead-chat mixer is switched again while it stays on.
        private const float DeadChatRenewSeconds = 0.5f;

        /// <summary>
        /// Follows whether the watched player is dead: dead chat goes on or off with it, and
        /// is switched on again every so often while it stays on.
        /// </summary>
        private static void SyncDeadChat(PlayerAvatar watched, float now, bool switched = false)
        {
            // A disabled avatar counts as dead.
            bool dead = watched.isDisabled;
            if (dead != deadChat)
            {
                deadChat = dead;
                // Reset so the mixer renewal below fires at once after a change.
                deadChatHeardAt = float.NegativeInfinity;
                SemiFunc.LightManagerSetCullTargetTransform(CullTarget(watched));
                // A dead session only follows the state and the light culling: no body return,
                // mixer change, host note or message, and the renewal below is skipped as well.
                if (selfDead)
                {
                    return;
                }
                if (dead)
                {
                    // Speaking ends and the body goes back where it started.
                    speaking = false;
                    PlayerAvatar me = PlayerAvatar.instance;
                    PlayerController controller = PlayerController.instance;
                    if (me != null && controller != null)
                    {
                        ReturnBody(me, controller);
                    }
                }
                else
                {
                    // Turning dead chat off sets the mixer back right away.
                    HearDeadChat(false);
                }
                ReportDeadChat(dead);
                Plugin.Logger.LogInfo(string.Format("Spectate: actor {0} is {1}", targetActor, dead ? "dead, dead chat on" : "alive, dead chat off"));
                NotificationCenter.EnqueueReply(
                    dead ? Loc.T("{0} is dead. You hear the dead, and the dead who run this mod hear you.", targetName)
                         : switched ? Loc.T("{0} is alive. Dead chat is off.", targetName)
                                    : Loc.T("{0} is alive again. Dead chat is off.", targetName),
                    ModStyle.SevInfo);
            }
            // While dead chat stays on, the mixer is switched again every half second: calls at
            // 0.0, 0.3 and 0.5 seconds switch it at 0.0 and 0.5.
            if (deadChat && !selfDead && now - deadChatHeardAt >= DeadChatRenewSeconds)
            {
                deadChatHeardAt = now;
                HearDeadChat(true);
            }
        }

        /// <summary>Switches the voice mixer to the dead-chat snapshot, or back.</summary>
        private static void HearDeadChat(bool on)
        {
            PlayerVoiceChat voice = PlayerVoiceChat.instance;
            if (voice == null)
            {
                return;
            }
            if (on)
            {
                // Both directions fade over 0.1 seconds.
                if (voice.volumeOn != null) { voice.volumeOn.TransitionTo(0.1f); }
            }
            else if (!voice.inLobbyMixer && voice.volumeOff != null) { voice.volumeOff.TransitionTo(0.1f); }
        }

        // -----------------------------------------------------------------
        // Telling the host

        /// <summary>Keep our own entries in the host's protection and dead-chat books alive.</summary>
        private static void KeepHostEntries()
        {
            // Only the host keeps the books directly.
            if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
            {
                return;
            }
            int me = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
            if (me <= 0)
            {
                return;
            }
            // Renewed every frame with our current target.
            SpectateProtection.Add(me, targetActor);
            // Dead chat is set again only if our entry is missing from the book.
            if (deadChat && !selfDead && !DeadChatActors.Contains(me))
            {
                SpectateDeadChat.Set(me, true);
            }
        }

        private static void GetUp(PlayerAvatar me)
        {
            try
            {
                // In a vehicle, the grab is released and nothing else is done.
                ItemVehicle vehicle = ItemVehicle.GetVehicleForPlayer(me);
                if (vehicle != null)
                {
                    // In a vehicle, letting go of the grab is all that is done.
                    if (me.physGrabber != null && me.physGrabber.grabbed)
                    {
                        me.physGrabber.ReleaseObject(-1, 0.1f);
                    }
                    return;
                }
                PlayerTumble tumble = me.tumble;
                if (!me.isTumbling || tumble == null)
                {
                    return;
                }
                // A body not tumbling, or with no tumble component, is left alone.
                TumbleCalls.Request(tumble, false);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Spectate: getting the body up failed: " + ex.Message);
            }
        }

        /// <summary>Tells the host whether we are in dead chat, or records it ourselves as host.</summary>
        private static void ReportDeadChat(bool on)
        {
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    return;
                }
                if (SemiFunc.IsMasterClient())
                {
                    SpectateDeadChat.Set(PhotonNetwork.LocalPlayer?.ActorNumber ?? 0, on);
                }
                else
                {
                    // Clients send the flag as text, "1" for on and "0" for off.
                    CommandSender.Send("SpectateChat", new object[] { on ? "1" : "0" }, ReceiverGroup.MasterClient);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Spectate: the dead chat note to the host failed: " + ex.Message);
            }
        }

        // -----------------------------------------------------------------

        private static bool IsHostToUs(int actor)
        {
            // As host we are the master ourselves, so no actor counts as the host; actor numbers
            // of 0 or below never do.
            if (actor <= 0 || !PhotonNetwork.InRoom || SemiFunc.IsMasterClient())
            {
                return false;
            }
            Player hostPlayer = PhotonNetwork.MasterClient;
            return hostPlayer != null && hostPlayer.ActorNumber == actor;
        }

        /// <summary>Standing, in play, as far as the game knows.</summary>
        private static bool Alive(PlayerAvatar avatar)
        {
            // Dead, disabled or inactive in the hierarchy all count as not alive.
            return avatar != null && !avatar.deadSet && !avatar.isDisabled && avatar.gameObject.activeInHierarchy;
        }

        private static bool PlaceAllows()
        {
            GameDirector director = GameDirector.instance;
            // Only in the game's Main state with a RunManager; then a level, the shop or the
            // lobby.
            if (director == null || director.currentState != GameDirector.gameState.Main || RunManager.instance == null)
            {
                return false;
            }
            return SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby();
        }

        /// <summary>Holds the controls, bar the allowed keys, and the escape menu for a moment.</summary>
        private static void HoldControls()
        {
            // No null checks: TryStart checks InputManager and GameDirector before its first call
            // here.
            InputManager.instance.DisableControlsExcept(HoldSeconds, KeysLeftOn);
            GameDirector.instance.SetDisableEscMenu(HoldSeconds);
        }

        /// <summary>The controller and rigidbody kept still under the camera, with collisions off.</summary>
        private static void HoldBody(PlayerAvatar me, PlayerController controller, CameraPosition rig)
        {
            // Turning is disabled and the camera rig held at our eyes, or at the avatar when there
            // are none.
            controller.OverrideDisableTurn(HoldSeconds, true);
            Transform eyes = me.PlayerVisionTarget != null ? me.PlayerVisionTarget.VisionTransform : null;
            rig.OverridePosition(eyes != null ? eyes.position : me.transform.position, HoldSeconds);
            controller.Kinematic(HoldSeconds);
            Rigidbody body = controller.rb;
            // Only acts while collisions are still on. If another rigidbody was ghosted before, it
            // is made solid first, so at most one body is ever ghosted.
            if (body != null && body.detectCollisions)
            {
                if (ghosted != null && !ReferenceEquals(ghosted, body))
                {
                    ghosted.detectCollisions = true;
                }
                ghosted = body;
                body.detectCollisions = false;
            }
        }

        private static void Solid()
        {
            if (ghosted != null)
            {
                ghosted.detectCollisions = true;
            }
            ghosted = null;
        }

        private static void ReleaseBody(PlayerController controller, CameraPosition rig)
        {
            // A zero-length override ends the rig and turning holds; then collisions come back on.
            controller.OverrideDisableTurn(0f, false);
            rig.OverridePosition(Vector3.zero, 0f);
            Solid();
        }

        /// <summary>Tells the host whom we watch, or records it ourselves as host.</summary>
        private static void Report(PlayerAvatar watched)
        {
            // Nothing is reported outside a room or without a target.
            if (!PhotonNetwork.InRoom || targetActor <= 0)
            {
                return;
            }
            // The host records the report itself; a client sends SpectateStart with the actor as
            // invariant text.
            if (SemiFunc.IsMasterClient())
            {
                SpectateStartCommand.ReportOwn(targetActor, watched);
            }
            else if (!CommandSender.Send("SpectateStart", new object[] { targetActor.ToString(CultureInfo.InvariantCulture) }, ReceiverGroup.MasterClient))
            {
                // A send that fails is only logged; the spectate goes on.
                Plugin.Logger.LogWarning("Spectate: the note to the host could not be sent");
            }
        }
    }
}
