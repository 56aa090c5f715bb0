// The host's entries into the game stand-in (the game's own start and the things players do that
// the example and the tests need). Public and static; the host calls them by reflection inside a
// game instance, on the frame loop's thread. A player is named by actor number (single player: any).
//
//   void     GameWorld.Boot()
//       starts the game: the persistent managers (GameManager, RunManager, StatsManager, ...), the
//       menu (MenuManager.Boot) and the main menu level. Call once per instance.
//   bool     GameWorld.ChangeLevel(string to)          host / single player: "level" (a run level),
//       "shop", "lobbymenu", "mainmenu", "next" (the run's usual next level), "lobby" (the truck
//       lobby, from the shop), "arena" (the level failed). Goes through RunManager.ChangeLevel.
//   bool     GameWorld.Grab(int grabber, string target)  on the grabber's instance: grabs another
//       player ("2": their body, or their head when dead; a standing player starts to tumble) or
//       a level object by name ("Truck Screen", "Valuable Vase", "Item Melee Inflatable Hammer").
//   bool     GameWorld.Release(int grabber)              on the grabber's instance: lets go.
//   bool     GameWorld.Move(int player, float x, float z)   on the player's instance: walks there
//       (the others see it move); what they hold comes along (a held item's hurt collider hurts the
//       players it touches: the way one player hits another).
//   bool     GameWorld.Hurt(int victim, int damage)      on the host: the player takes damage (the
//       hit reaches their own client, as an enemy's or an item's would); enough damage kills.
//   bool     GameWorld.Die(int victim)                   on the host: the player dies.
//   bool     GameWorld.Revive(int player)                on the host: a dead player comes back.
//   bool     GameWorld.Tumble(int player, bool on)       any instance: asks the player to tumble.
//   bool     GameWorld.Break(string valuable, float value) on the host: the valuable takes a hit
//       and loses that much value (at zero it is destroyed).
//   string[] GameWorld.State()    what this player's game shows: level and state, each player
//       (name, Steam id, health, dead/tumbling, holding), the spectate HUD (name, head energy), the
//       truck screen's text, the chat line being typed.
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameWorld
{
    public static void Boot()
    {
        if (RunManager.instance != null) return;
        GameAssets.Make();
        var managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<GameManager>();
        managers.AddComponent<StatsManager>();
        managers.AddComponent<DataDirector>();
        managers.AddComponent<AudioManager>();
        managers.AddComponent<AssetManager>();
        managers.AddComponent<MetaManager>();
        managers.AddComponent<ChatManager>();
        managers.AddComponent<InputManager>();
        managers.AddComponent<GameplayManager>();
        managers.AddComponent<SessionManager>();
        managers.AddComponent<SteamLobbyManager>();
        managers.AddComponent<Photon.Voice.PUN.PunVoiceClient>();

        // The persistent network parts have view ids below the scene objects' range end (900+).
        var run = new GameObject("Run Manager");
        Object.DontDestroyOnLoad(run);
        run.AddComponent<PhotonView>().ViewID = 900;
        var runManager = run.AddComponent<RunManager>();
        runManager.runManagerPUN = run.AddComponent<RunManagerPUN>();
        runManager.runManagerPUN.photonView = run.GetComponent<PhotonView>();
        var pun = new GameObject("Pun Manager");
        Object.DontDestroyOnLoad(pun);
        pun.AddComponent<PhotonView>().ViewID = 901;
        pun.AddComponent<PunManager>().photonView = pun.GetComponent<PhotonView>();

        // The player's Photon identity is their Steam identity.
        if (Steamworks.SteamClient.IsValid)
        {
            PhotonNetwork.NickName = Steamworks.SteamClient.Name;
            PhotonNetwork.AuthValues = new Photon.Realtime.AuthenticationValues(Steamworks.SteamClient.SteamId.ToString());
        }
        MenuManager.Boot();
        SceneManager.LoadScene("Main");
    }

    public static bool ChangeLevel(string to)
    {
        var run = RunManager.instance;
        if (run == null || !SemiFunc.IsMasterClientOrSingleplayer() || run.restarting) return false;
        switch (to.ToLowerInvariant())
        {
            case "level": run.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel); break;
            case "shop": run.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop); break;
            case "lobbymenu": run.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu); break;
            case "mainmenu": run.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu); break;
            case "next": run.ChangeLevel(true, false); break;
            case "lobby": if (!SemiFunc.RunIsShop()) return false; run.ChangeLevel(true, false); break;
            case "arena": run.ChangeLevel(false, true); break;
            default: return false;
        }
        return run.restarting;
    }

    static PlayerAvatar Player(int actor)
    {
        if (GameDirector.instance == null) return null;
        if (!PhotonNetwork.InRoom) return PlayerAvatar.instance;
        foreach (var avatar in GameDirector.instance.PlayerList)
            if (avatar != null && avatar.photonView.OwnerActorNr == actor) return avatar;
        return null;
    }

    public static bool Grab(int grabber, string target)
    {
        var who = Player(grabber);
        if (who == null || !who.isLocal) return false;
        PhotonView view = null;
        if (int.TryParse(target, NumberStyles.Integer, CultureInfo.InvariantCulture, out int actor))
        {
            var other = Player(actor);
            if (other == null || other == who) return false;
            if (other.deadSet) view = other.playerDeathHead.GetComponent<PhotonView>();
            else
            {
                other.tumble.TumbleRequest(true, false);
                view = other.tumble.photonView;
            }
        }
        else
        {
            var go = GameObject.Find(target);
            if (go != null) view = go.GetComponent<PhotonView>();
        }
        return view != null && who.physGrabber.Grab(view);
    }

    public static bool Release(int grabber)
    {
        var who = Player(grabber);
        if (who == null || !who.isLocal || !who.physGrabber.grabbed) return false;
        who.physGrabber.ReleaseObject(-1, 0.1f);
        return true;
    }

    public static bool Move(int player, float x, float z)
    {
        var who = Player(player);
        if (who == null || !who.isLocal || who.isDisabled || PlayerController.instance == null) return false;
        PlayerController.instance.transform.position = new Vector3(x, 0f, z);
        return true;
    }

    public static bool Hurt(int victim, int damage)
    {
        var who = Player(victim);
        if (who == null || who.deadSet || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        who.playerHealth.HurtOther(damage, who.transform.position, false);
        return true;
    }

    public static bool Die(int victim)
    {
        var who = Player(victim);
        return who != null && Hurt(victim, who.playerHealth.health);
    }

    public static bool Revive(int player)
    {
        var who = Player(player);
        if (who == null || !who.deadSet || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        who.Revive(false);
        return true;
    }

    public static bool Tumble(int player, bool on)
    {
        var who = Player(player);
        if (who == null || who.deadSet) return false;
        who.tumble.TumbleRequest(on, false);
        return true;
    }

    public static bool Break(string valuable, float value)
    {
        var go = GameObject.Find(valuable);
        var detector = go != null ? go.GetComponent<PhysGrabObjectImpactDetector>() : null;
        if (detector == null || detector.valuableObject == null || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        detector.Break(value, go.transform.position, 1);
        return true;
    }

    public static string[] State()
    {
        var lines = new List<string>();
        var run = RunManager.instance;
        var director = GameDirector.instance;
        lines.Add("level: " + (run != null && run.levelCurrent != null ? run.levelCurrent.name : "-")
            + (director != null ? " [" + director.currentState + "]" : "")
            + (run != null && run.restarting ? " (changing level)" : ""));
        if (director != null)
            foreach (var p in director.PlayerList)
            {
                if (p == null) continue;
                var grab = p.physGrabber;
                var held = grab == null || !grab.grabbed ? null
                    : grab.grabbedPhysGrabObject != null ? (Component)grab.grabbedPhysGrabObject : grab.grabbedStaticGrabObject;
                string holding = held != null ? " holding " + held.name : "";
                lines.Add($"player {p.photonView.OwnerActorNr} {p.playerName} ({p.steamID}) health {p.playerHealth.health}/{p.playerHealth.maxHealth}"
                    + (p.deadSet ? " dead" : "") + (p.isTumbling ? " tumbling" : "") + (p.isLocal ? " (you)" : "") + holding);
            }
        if (SpectateCamera.instance != null) lines.Add("spectating: " + SemiFunc.HUDSpectateName);
        if (SpectateHeadUI.instance != null && SpectateHeadUI.instance.text.Length > 0) lines.Add(SpectateHeadUI.instance.text);
        foreach (var screen in Object.FindObjectsOfType<TruckScreenText>())
            if (screen.screenText.Length > 0) lines.Add("truck screen: " + screen.screenText);
        if (ChatManager.instance != null && ChatManager.instance.chatActive) lines.Add("chat: " + ChatManager.instance.chatMessage + "_");
        return lines.ToArray();
    }
}
