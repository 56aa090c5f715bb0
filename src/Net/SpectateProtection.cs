using System.Collections.Generic;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net;

// While a spectator holds the spectate right, enemies ignore its body: its steamID sits
// on the enemy director's no-vision list and enemy investigation of it stays disabled.
internal static class SpectateProtection
{
    // Actor -> the steamID added to the no-vision list, empty until one is.
    private static readonly Dictionary<int, string> protectedActors = new();
    // Actor -> the actor this spectator watches.
    private static readonly Dictionary<int, int> watching = new();
    private static readonly List<int> scratch = new();

    private static GameDirector? scene;

    internal static void Add(int actor, int watchedActor)
    {
        if (actor <= 0 || !SemiFunc.IsMasterClient())
            return;

        // The first protection records the current level. Later ticks compare against it.
        if (protectedActors.Count == 0)
            // Remember the level the protection began in.
            scene = LiveDirector();

        if (!protectedActors.ContainsKey(actor))
            protectedActors[actor] = "";

        if (watchedActor > 0)
            watching[actor] = watchedActor;

        SpectatorActors.Set(actor, true);
    }

    // The actor a protected spectator watches — 0 once it is not protected.
    internal static int WatchedBy(int actor)
    {
        return protectedActors.ContainsKey(actor)
            && watching.TryGetValue(actor, out int target) ? target : 0;
    }

    internal static bool Any => protectedActors.Count > 0;

    internal static bool Contains(int actor)
    {
        return protectedActors.ContainsKey(actor);
    }

    internal static void Remove(int actor)
    {
        if (!protectedActors.TryGetValue(actor, out string? id))
            return;

        // The entry must go before Unlist, or its own steamID would keep the list entry alive.
        protectedActors.Remove(actor);
        watching.Remove(actor);
        // Losing the protection also ends the dead-chat exemption.
        DeadChatActors.Remove(actor);
        Unlist(id);
        SpectatorActors.Set(actor, false);
    }

    internal static void Tick()
    {
        if (protectedActors.Count == 0)
            return;

        // Once out of the room or no longer master, every protection is dropped.
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
        {
            Reset();
            return;
        }

        int localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
        scratch.Clear();
        // Keys are copied, because Remove changes the dictionary inside the loops below.
        scratch.AddRange(protectedActors.Keys);

        GameDirector? run = LiveDirector();
        // A level change is detected by a different GameDirector instance.
        if (run is not null)
        {
            if (scene is null)
                scene = run;
            else if (!ReferenceEquals(run, scene))
            {
                // A new level started: every protection ends.
                foreach (int departed in scratch)
                    Remove(departed);

                scene = null;
                return;
            }
        }

        foreach (int actor in scratch)
        {
            // The local host follows its own spectate mode. Others need the Spectate bit in the
            // caps of their token.
            bool permitted = actor == localActor
                ? ModSpectate.Active
                : (PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(actor)) & ModeratorCaps.Spectate) != 0;

            PlayerAvatar? avatar = PlayerRegistry.Instance.AvatarForActor(actor);

            if (!permitted)
            {
                Remove(actor);
                continue;
            }

            // Reasserted on every tick while the right holds.
            SpectatorActors.Set(actor, true);

            if (avatar == null)
                continue;

            var director = EnemyDirector.instance;
            string id = avatar.steamID ?? "";

            if (director != null && director.debugNoVision is not null && id.Length > 0)
            {
                string? held = protectedActors[actor];
                if (held != id)
                {
                    // A new avatar (restart, or a late steamID): drop the old one first.
                    Unlist(held);
                    protectedActors[actor] = id;
                }

                // The Contains check keeps at most one entry per steamID.
                if (!director.debugNoVision.Contains(id))
                    director.debugNoVision.Add(id);
            }

            // Refreshed every tick for as long as the protection holds.
            avatar.OverrideDisableEnemyInvestigate(0.5f);
            // The voice chat gets the same override, but only once it is fetched.
            if (avatar.voiceChatFetched && avatar.voiceChat != null)
                avatar.voiceChat.OverrideDisableEnemyInvestigate(0.5f);
        }
    }

    internal static void Reset()
    {
        foreach (KeyValuePair<int, string> held in protectedActors)
        {
            Unlist(held.Value);
            SpectatorActors.Set(held.Key, false);
        }

        protectedActors.Clear();
        watching.Clear();
        scene = null;
    }

    private static GameDirector? LiveDirector()
    {
        GameDirector? director = GameDirector.instance;
        // A destroyed director becomes a real null, so the "is null" and ReferenceEquals checks
        // above hold.
        return director != null ? director : null;
    }

    // The entry is removed only when no remaining protection names the same steamID.
    private static void Unlist(string id)
    {
        // Empty means nothing was ever listed for that actor.
        if (string.IsNullOrEmpty(id))
            return;

        foreach (KeyValuePair<int, string> held in protectedActors)
        {
            if (held.Value == id)
                return;
        }

        var director = EnemyDirector.instance;
        if (director != null && director.debugNoVision is not null)
            director.debugNoVision.Remove(id);
    }
}
