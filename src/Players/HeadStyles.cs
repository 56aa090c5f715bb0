using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Net;
using UnityEngine;

namespace SharePermissions.Players
{
    /// <summary>
    /// Client-side head state for one lobby: the host's configured heads, per-player overrides, actors'
    /// own picks and built looks, resolved per player.
    /// </summary>
    internal static class HeadStyles
    {
        private static HeadStyleSet current = new HeadStyleSet();

        /// <summary>Own picks by actor number.</summary>
        private static readonly Dictionary<int, string> ownPicks = new Dictionary<int, string>();

        /// <summary>Built looks by actor number.</summary>
        private static readonly Dictionary<int, HeadLook> built = new Dictionary<int, HeadLook>();

        /// <summary>How often the host re-reads its own avatar config.</summary>
        private const float OwnLookCheckIntervalSeconds = 0.25f;

        private static float nextOwnLookCheckAt;

        /// <summary>Bumped on any state change, so per-player caches drop their resolution lazily.</summary>
        internal static int Version { get; private set; }

        /// <summary>True only while the plugin itself writes the config.</summary>
        internal static bool IsApplyingConfig { get; private set; }

        /// <summary>True once an announced state has landed for the current room.</summary>
        internal static bool Advertised { get; private set; }

        internal static string HostHead => current.HostHead;

        internal static string ModeratorHead => current.ModeratorHead;

        /// <summary>Resolves one player's head for this lobby; null means "leave whatever they are wearing alone".</summary>
        internal static string Resolve(string steamId, ModRole role, int actor = -1)
        {
            return HeadStylesCore.Resolve(current, Advertised, SemiFunc.IsMasterClient(), steamId, ToHeadRole(role), OwnPickFor(actor));
        }

        /// <summary>The look one player wears, taking the actor's built look into account.</summary>
        internal static HeadLook ResolveLook(string steamId, ModRole role, int actor)
        {
            bool isMaster = SemiFunc.IsMasterClient();
            // On the master, built looks count only while the lobby lets players build heads.
            HeadLook builtLook = isMaster && !SharePermissions.Core.LobbyRules.PlayersBuildHeads
                ? HeadLook.Stock
                : BuiltFor(actor);
            return ResolveLook(steamId, role, actor, builtLook);
        }

        /// <summary>The resolver under the looks, with the built look given.</summary>
        internal static HeadLook ResolveLook(string steamId, ModRole role, int actor, HeadLook built)
        {
            return HeadStylesCore.ResolveLook(current, Advertised, SemiFunc.IsMasterClient(), steamId,
                ToHeadRole(role), OwnPickFor(actor), built);
        }

        /// <summary>Resolves an avatar's look; the stock head for a missing avatar.</summary>
        internal static HeadLook ResolveLookForAvatar(PlayerAvatar avatar)
        {
            return avatar == null
                ? HeadLook.Stock
                : ResolveLook(SemiFunc.PlayerGetSteamID(avatar), RoleResolver.ResolveByAvatar(avatar),
                    RoleResolver.OwnerActor(avatar));
        }

        /// <summary>The persisted override for one Steam id, or null. Not role-gated: the Players manage
        /// panel reads it for every player.</summary>
        internal static string GetOverride(string steamId)
        {
            return current.GetOverride(steamId);
        }

        /// <summary>The self-pick an actor last announced, or null.</summary>
        internal static string OwnPickFor(int actor)
        {
            return ownPicks.TryGetValue(actor, out string id) ? id : null;
        }

        internal static HeadLook BuiltFor(int actor)
        {
            return built.TryGetValue(actor, out HeadLook look) ? look : HeadLook.Stock;
        }

        /// <summary>Rebuilds the picture from the lobby copy if there is one, else from the local config.</summary>
        internal static void ApplyLocalConfig()
        {
            // Advertised drops here, so a non-master shows stock looks until the next SetFromWire
            // lands.
            Advertised = false;
            LobbyCopy copy = LobbyScope.Copy;
            current = copy != null
                ? HeadStylesCore.FromConfig(copy.HostHead, copy.ModeratorHead, copy.HeadOverridesCsv())
                : HeadStylesCore.FromConfig(ModConfig.HeadHost.Value, ModConfig.HeadModerator.Value, ModConfig.HeadOverrides.Value);
            // One bump after the swap invalidates every HeadStyleCache.
            Version++;
        }

        /// <summary>Drops all adjudicated state and rebuilds from the config.</summary>
        internal static void Clear()
        {
            // Picks and built looks are cleared first, so the single Version bump in
            // ApplyLocalConfig covers them too.
            ownPicks.Clear();
            built.Clear();
            // Zero makes the next TickHostOwnLook poll at once.
            nextOwnLookCheckAt = 0f;
            ApplyLocalConfig();
        }

        /// <summary>Host-side: the host head. Writes back through ModConfig.</summary>
        internal static void SetHostHead(string id)
        {
            // The host and moderator heads stay fixed while standing in. Overrides can still
            // change; see SetOverride.
            if (RefuseWhileStandingIn("host head"))
            {
                return;
            }

            // An unchanged or unknown id writes nothing and bumps nothing.
            if (!current.SetHostHead(id))
            {
                return;
            }

            WriteConfig(ModConfig.HeadHost, current.HostHead);
            Version++;
        }

        /// <summary>Host-side: the moderator head.</summary>
        internal static void SetModeratorHead(string id)
        {
            if (RefuseWhileStandingIn("moderator head"))
            {
                return;
            }

            if (!current.SetModeratorHead(id))
            {
                return;
            }

            WriteConfig(ModConfig.HeadModerator, current.ModeratorHead);
            Version++;
        }

        /// <summary>True when a new override for this Steam id would exceed
        /// <see cref="HeadStylesCore.MaxOverrides"/>.</summary>
        internal static bool OverrideListFull(string steamId)
        {
            return current.GetOverride(steamId) == null && current.Overrides.Count >= HeadStylesCore.MaxOverrides;
        }

        /// <summary>
        /// Host-side: a per-player entry. A stand-in writes it to the lobby copy; otherwise it is persisted
        /// to the config.
        /// </summary>
        internal static bool SetOverride(string steamId, string id)
        {
            // Checked here so the cap is logged; current.SetOverride would refuse silently. A
            // clear (null) always passes.
            if (id != null && OverrideListFull(steamId))
            {
                Plugin.Logger.LogWarning($"Lobby head override ignored: already at the {HeadStylesCore.MaxOverrides} cap");
                return false;
            }

            if (!current.SetOverride(steamId, id))
            {
                return false;
            }

            if (LobbyScope.IsStandIn)
            {
                LobbyScope.SetHeadOverridesCsv(HeadStylesCore.OverridesToConfig(current));
            }
            else
            {
                WriteConfig(ModConfig.HeadOverrides, HeadStylesCore.OverridesToConfig(current));
            }

            Version++;
            return true;
        }

        /// <summary>Sets one actor's self-pick; null forgets it, an unknown id is refused. Returns true on a
        /// change.</summary>
        internal static bool SetOwnPick(int actor, string id)
        {
            if (actor <= 0)
            {
                return false;
            }

            if (id == null)
            {
                return ForgetOwnPick(actor);
            }

            if (!HeadStylesCore.IsKnown(id))
            {
                return false;
            }

            if (ownPicks.TryGetValue(actor, out string existing) && existing == id)
            {
                return false;
            }

            ownPicks[actor] = id;
            Version++;
            return true;
        }

        internal static bool ForgetOwnPick(int actor)
        {
            if (!ownPicks.Remove(actor))
            {
                return false;
            }

            Version++;
            return true;
        }

        /// <summary>Sets one actor's built look. A stock look forgets the entry; a new actor at the cap is
        /// refused. Returns true on a change.</summary>
        internal static bool SetBuilt(int actor, HeadLook look)
        {
            if (actor <= 0 || look.IsWhole)
            {
                // A whole look is expressed by key, never built.
                return false;
            }

            // A stock look forgets the entry rather than storing it, so the map only holds looks
            // that change something.
            if (look.IsStock)
            {
                return ForgetBuilt(actor);
            }

            // An existing actor can always be updated. Only a new actor is held to the 64 cap.
            if (built.TryGetValue(actor, out HeadLook existing))
            {
                if (existing == look)
                {
                    return false;
                }
            }
            else if (built.Count >= HeadStylesCore.MaxOverrides)
            {
                return false;
            }

            built[actor] = look;
            Version++;
            return true;
        }

        /// <summary>True when a new actor's built look would exceed the cap, like <see cref="OverrideListFull"/>.</summary>
        internal static bool BuiltListFull(int actor)
        {
            return !built.ContainsKey(actor) && built.Count >= HeadStylesCore.MaxOverrides;
        }

        /// <summary>
        /// Forces every per-player cache to re-resolve.
        /// </summary>
        internal static void Invalidate()
        {
            Version++;
        }

        internal static bool ForgetBuilt(int actor)
        {
            if (!built.Remove(actor))
            {
                return false;
            }

            Version++;
            return true;
        }

        /// <summary>Polls the host's own avatar config and records it as the host's built look.</summary>
        internal static void TickHostOwnLook()
        {
            // Only the master polls its own config; other clients take built looks from the wire.
            if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient() || PlayerAvatar.instance == null)
            {
                return;
            }

            // Unscaled time keeps the 0.25 s poll running while game time is slowed or paused.
            float now = Time.realtimeSinceStartup;
            if (now < nextOwnLookCheckAt)
            {
                return;
            }

            nextOwnLookCheckAt = now + OwnLookCheckIntervalSeconds;
            // SetBuilt returns false for an unchanged look, and always for a whole look, so
            // MarkDirty fires only on a real change.
            if (SetBuilt(PhotonNetwork.LocalPlayer.ActorNumber, AvatarSlotsCore.ParseConfig(ModConfig.MyAvatar.Value)))
            {
                Net.HeadStyleSync.MarkDirty();
            }
        }

        /// <summary>The full head state, for the sync.</summary>
        internal static string ToWire()
        {
            return HeadStylesCore.ToWire(current);
        }

        /// <summary>Moderator actors' self-picks only.</summary>
        internal static string OwnPicksToWire()
        {
            // Only moderators' picks are sent, because resolution reads an own pick for moderators
            // alone.
            return HeadStylesCore.OwnPicksToWire(
                System.Linq.Enumerable.Where(ownPicks, kv => AuthorizedActors.IsModeratorActor(kv.Key)));
        }

        /// <summary>The built looks, or empty while the lobby does not let players build heads.</summary>
        internal static string BuiltToWire()
        {
            // While the lobby rule is off, the string sent is empty.
            return SharePermissions.Core.LobbyRules.PlayersBuildHeads ? AvatarSlotsCore.LooksToWire(built) : "";
        }

        internal static void SetFromWire(string payload, string ownPayload, string builtPayload)
        {
            // Everything is replaced wholesale. An actor or override missing from the payloads is
            // dropped, not kept.
            current = HeadStylesCore.FromWire(payload);
            ownPicks.Clear();
            foreach (KeyValuePair<int, string> pick in HeadStylesCore.OwnPicksFromWire(ownPayload))
            {
                ownPicks[pick.Key] = pick.Value;
            }

            built.Clear();
            foreach (KeyValuePair<int, HeadLook> look in AvatarSlotsCore.LooksFromWire(builtPayload))
            {
                built[look.Key] = look.Value;
            }

            // From here, non-master clients resolve through the received set instead of showing
            // stock looks.
            Advertised = true;
            Version++;
        }

        private static void WriteConfig(ConfigEntry<string> entry, string value)
        {
            // A stand-in never writes the config.
            if (LobbyScope.IsStandIn)
            {
                return;
            }

            // An identical value is not written, so no change event fires for it.
            if (entry.Value == value)
            {
                return;
            }

            // The flag lets a config change handler tell the plugin's own writes from user edits.
            // The finally resets it even if a handler throws.
            IsApplyingConfig = true;
            try
            {
                entry.Value = value;
            }
            finally
            {
                IsApplyingConfig = false;
            }
        }

        /// <summary>Set once a stand-in refusal is logged, so repeated refusals log once.</summary>
        private static bool refusalLogged;

        private static bool RefuseWhileStandingIn(string what)
        {
            if (!LobbyScope.IsStandIn)
            {
                // Reset whenever not standing in, so the next standing-in stretch logs once again.
                refusalLogged = false;
                return false;
            }

            if (!refusalLogged)
            {
                refusalLogged = true;
                Plugin.Logger.LogInfo($"The {what} is the lobby owner's while standing in; not changed");
            }
            return true;
        }

        internal static HeadRole ToHeadRole(ModRole role)
        {
            return role switch
            {
                ModRole.Moderator => HeadRole.Moderator,
                ModRole.Host => HeadRole.Host,
                _ => HeadRole.None,
            };
        }
    }

    /// <summary>
    /// One player's look cache, refreshed on a short interval or on a state change rather than every frame.
    /// </summary>
    internal struct HeadStyleCache
    {
        /// <summary>
        /// This is a mutable struct. It must be held in a writable field and called there; a copy,
        /// or a readonly field, updates a copy and loses the cache.
        /// </summary>
        private const float RefreshInterval = 0.2f;

        private float nextResolve;
        private int version;
        private bool primed;
        private HeadLook resolved;

        internal HeadLook GetLook(PlayerAvatar avatar)
        {
            // primed forces the first resolve. A Version change re-resolves at once; otherwise it
            // re-resolves at most every 0.2 s of scaled time, and while time is paused only a
            // Version change does.
            if (!primed || version != HeadStyles.Version || Time.time >= nextResolve)
            {
                primed = true;
                version = HeadStyles.Version;
                nextResolve = Time.time + RefreshInterval;
                resolved = HeadStyles.ResolveLookForAvatar(avatar);

                // A whole look naming nothing renderable falls back to the stock head.
                if (resolved.IsWhole && !HeadStylesCore.IsRenderable(resolved.Face))
                {
                    // This also covers Whole(null), from a player with no role and no override.
                    resolved = HeadLook.Stock;
                }
            }

            return resolved;
        }
    }
}
