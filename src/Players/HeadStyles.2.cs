using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SharePermissions.Core;
using SharePermissions.Net;
using UnityEngine;
using Photon.Pun;

namespace SharePermissions.Players
{
    /// <summary>
    /// Which avatar head a client wears instead of theirs, decided by whoever holds host. Holds the live lobby state:
    /// the host's head map, the picks players made for themselves and the heads they composed.
    /// </summary>
    internal static class HeadStyles
    {
        /// <summary>
        /// Bumped whenever the styling changes, rather than the map being compared entry by entry - so a change while the
        /// avatar is destroyed is still picked up, and a cached look knows to resolve again.
        /// </summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// Replaced whole by the local config or the host's wire map, never merged.
        /// </summary>
        private static HeadStyleSet current = new HeadStyleSet();
        /// <summary>
        /// Keyed by actor number, so picks belong to this lobby and are cleared with it.
        /// </summary>
        private static readonly Dictionary<int, string> ownPicks = new Dictionary<int, string>();
        /// <summary>
        /// Parts the player actually composed, keyed by actor. Advertised only when the host turned player-built heads
        /// on - the switch is the host's alone, so every client reaches the same answer from the same map.
        /// </summary>
        private static readonly Dictionary<int, HeadLook> built = new Dictionary<int, HeadLook>();

        /// <summary>True while a head config value is being written here, so the change is not taken for an outside edit.</summary>
        internal static bool IsApplyingConfig { get; private set; }

        /// <summary>True once a head map has arrived this lobby, so local config lines stop applying.</summary>
        internal static bool Advertised { get; private set; }

        /// <summary>The head the host wears.</summary>
        internal static string HostHead { get { return current.HostHead; } }
        /// <summary>
        /// The head moderators wear.
        /// </summary>
        internal static string ModeratorHead { get { return current.ModeratorHead; } }

        internal static string Resolve(string steamId, ModRole role, int actor = -1)
        {
            return HeadStylesCore.Resolve(current, Advertised, SemiFunc.IsMasterClient(),
                steamId, ToHeadRole(role), OwnPickFor(actor));
        }

        internal static HeadLook ResolveLook(string steamId, ModRole role, int actor)
        {
            // No reason to wear a player's own look while player-built heads are off - but that is the host's switch
            // to make, since configs differ and the host's is what everyone else resolves the same way.
            bool asHost = SemiFunc.IsMasterClient();
            // Only the host applies its own switch here; other clients use the built map the host
            // sent, which is empty when the switch is off.
            HeadLook look = asHost && !ModConfig.PlayersBuildHeads.Value ? HeadLook.Stock : BuiltFor(actor);
            return ResolveLook(steamId, role, actor, look);
        }

        /// <summary>
        /// For a head that will be worn a few times after the same lookup, so the player's parts are fetched once
        /// rather than on every wear.
        /// </summary>
        internal static HeadLook ResolveLook(string steamId, ModRole role, int actor, HeadLook built)
        {
            return HeadStylesCore.ResolveLook(current, Advertised, SemiFunc.IsMasterClient(),
                steamId, ToHeadRole(role), OwnPickFor(actor), built);
        }

        /// <summary>
        /// The whole look for an avatar - the wear-time entry point. Stock when there is no avatar.
        /// </summary>
        internal static HeadLook ResolveLookForAvatar(PlayerAvatar avatar)
        {
            return avatar == null
                ? HeadLook.Stock
                : ResolveLook(SemiFunc.PlayerGetSteamID(avatar),
                    RoleResolver.ResolveByAvatar(avatar), RoleResolver.OwnerActor(avatar));
        }

        /// <summary>
        /// The raw map entry for one player, or null when there is none - callers that treat "no entry" and
        /// "entry for a head nobody recognises" differently (the panel's override rows) need to know which.
        /// </summary>
        internal static string GetOverride(string steamId)
        {
            return current.GetOverride(steamId);
        }

        internal static string OwnPickFor(int actor)
        {
            return ownPicks.TryGetValue(actor, out var v) ? v : null;
        }

        /// <summary>Stock when none - this is both unknown people and a host with the switch off, so the answer is the same either way.</summary>
        internal static HeadLook BuiltFor(int actor)
        {
            return built.TryGetValue(actor, out var v) ? v : HeadLook.Stock;
        }

        internal static void ApplyLocalConfig()
        {
            // Local config applies until the host's map next arrives.
            Advertised = false;
            current = HeadStylesCore.FromConfig(ModConfig.HeadHost.Value, ModConfig.HeadModerator.Value, ModConfig.HeadOverrides.Value);
            Invalidate();
        }

        internal static void Clear()
        {
            ownPicks.Clear();
            built.Clear();
            // Zeroed so a host in the next lobby checks its own look straight away.
            nextOwnLookCheckAt = 0;
            ApplyLocalConfig();
        }

        internal static void SetHostHead(string id)
        {
            // Config is written only when the set reports a change, so an unchanged value raises
            // no config event.
            if (!current.SetHostHead(id)) return;
            WriteConfig(ModConfig.HeadHost, current.HostHead);
            Invalidate();
        }

        internal static void SetModeratorHead(string id)
        {
            if (!current.SetModeratorHead(id)) return;
            WriteConfig(ModConfig.HeadModerator, current.ModeratorHead);
            Invalidate();
        }

        internal static bool SetOverride(string steamId, string id)
        {
            // Checked here so a host cannot write an unusable map - the list takes 64 entries. New players only:
            // overwriting a name in place keeps exactly one entry, and would otherwise be refused with the list full
            // and nothing wrong with it.
            if (id != null && OverrideListFull(steamId))
            {
                Plugin.Logger.LogWarning($"Lobby head override ignored: already at the {64} cap");
                return false;
            }
            if (!current.SetOverride(steamId, id)) return false;
            WriteConfig(ModConfig.HeadOverrides, HeadStylesCore.OverridesToConfig(current));
            Invalidate();
            return true;
        }

        /// <summary>Full and the player is not already in it - the case SetOverride refuses.</summary>
        internal static bool OverrideListFull(string steamId)
        {
            // An existing entry never counts as full, so it can always be changed in place.
            return current.GetOverride(steamId) == null && current.Overrides.Count >= 64;
        }

        internal static bool SetOwnPick(int actor, string id)
        {
            // Actor numbers start at 1; zero and negatives are refused.
            if (actor <= 0) return false;
            if (id == null) return ForgetOwnPick(actor);
            if (!HeadStylesCore.IsKnown(id)) return false;
            // An unchanged pick is not a change.
            if (ownPicks.TryGetValue(actor, out var existing) && existing == id) return false;
            ownPicks[actor] = id;
            Invalidate();
            return true;
        }

        internal static bool ForgetOwnPick(int actor)
        {
            if (!ownPicks.Remove(actor)) return false;
            Invalidate();
            return true;
        }

        /// <summary>
        /// Store the look a player composed, and report whether anything changed. A STOCK look forgets the entry
        /// rather than caching it, and an unchanged look is not a change.
        /// </summary>
        internal static bool SetBuilt(int actor, HeadLook look)
        {
            // A whole look is refused here; it is a separate kind of look from the parts this map
            // holds.
            if (actor <= 0 || look.IsWhole) return false;
            if (look.IsStock) return ForgetBuilt(actor);
            // A player replacing their own look is not a new entry, so the cap only turns away NEW actors - and the
            // new one is dropped rather than replacing someone's: fake actor ids must not be able to evict the look
            // of whoever joined first.
            if (built.TryGetValue(actor, out var existing) ? existing == look : built.Count >= 64) return false;
            built[actor] = look;
            Invalidate();
            return true;
        }

        /// <summary>Full, and this actor is not already in it - the case SetBuilt refuses.</summary>
        internal static bool BuiltListFull(int actor)
        {
            return !built.ContainsKey(actor) && built.Count >= 64;
        }
        internal static void Invalidate()
        {
            // Can wrap after int.MaxValue bumps; caches only test for inequality, so wrapping
            // still reads as a change.
            Version++;
        }

        internal static bool ForgetBuilt(int actor)
        {
            if (!built.Remove(actor)) return false;
            Invalidate();
            return true;
        }

        /// <summary>
        /// The host never sends its own look over the wire, so the host picks up changes to its own configured avatar
        /// here, checked a few times a second, and marks the head sync dirty when it changed.
        /// </summary>
        internal static void TickHostOwnLook()
        {
            if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()
                || PlayerAvatar.instance == null) return;
            float now = Time.realtimeSinceStartup;
            if (now < nextOwnLookCheckAt) return;
            nextOwnLookCheckAt = now + OwnLookCheckIntervalSeconds;
            // SetBuilt returns false when nothing changed, so the sync is only marked dirty on a
            // real change.
            if (SetBuilt(PhotonNetwork.LocalPlayer.ActorNumber,
                    AvatarSlotsCore.ParseConfig(ModConfig.MyAvatar.Value)))
                HeadStyleSync.MarkDirty();
        }
        private const float OwnLookCheckIntervalSeconds = 0.25f;
        private static float nextOwnLookCheckAt;

        internal static string ToWire() { return HeadStylesCore.ToWire(current); }

        /// <summary>Only picks of actors who are moderators are sent.</summary>
        internal static string OwnPicksToWire()
        {
            // Picks of actors who are not moderators stay local and are never sent.
            return HeadStylesCore.OwnPicksToWire(ownPicks.Where(kv => AuthorizedActors.IsModeratorActor(kv.Key)));
        }

        internal static string BuiltToWire()
        {
            // Off means nobody's own heads show, whatever a client's switch says - so the map is not sent at all.
            if (!ModConfig.PlayersBuildHeads.Value) return "";
            return AvatarSlotsCore.LooksToWire(built);
        }

        internal static void SetFromWire(string payload, string ownPayload, string builtPayload)
        {
            // Replaces all three maps with the host's version, so entries the host no longer sends
            // are gone.
            current = HeadStylesCore.FromWire(payload);
            ownPicks.Clear();
            foreach (var kv in HeadStylesCore.OwnPicksFromWire(ownPayload)) ownPicks[kv.Key] = kv.Value;
            built.Clear();
            foreach (var kv in AvatarSlotsCore.LooksFromWire(builtPayload)) built[kv.Key] = kv.Value;
            // From here on ApplyLocalConfig is the only way back to local config lines.
            Advertised = true;
            Invalidate();
        }

        private static void WriteConfig(ConfigEntry<string> entry, string value)
        {
            // Skipping an equal value avoids a config change event for nothing.
            if (entry.Value == value) return;
            IsApplyingConfig = true;
            try { entry.Value = value; }
            finally { IsApplyingConfig = false; }
        }

        internal static HeadRole ToHeadRole(ModRole role)
        {
            return role == ModRole.Host ? HeadRole.Host
                : role == ModRole.Moderator ? HeadRole.Moderator : HeadRole.None;
        }
    }

    /// <summary>
    /// Per-avatar cache of the resolved head look, refreshed when the styling version changes or after a short interval.
    /// </summary>
    internal struct HeadStyleCache
    {
        private const float RefreshInterval = 0.2f;
        private float nextResolve;
        private int version;
        private bool primed;
        /// <summary>
        /// The whole look that last resolved for this avatar. Default is stock.
        /// </summary>
        private HeadLook resolved;

        internal HeadLook GetLook(PlayerAvatar avatar)
        {
            // Refreshes when the version changes, and also every 0.2 s, since the role and owner
            // it resolves can change without a version bump.
            if (!primed || version != HeadStyles.Version || Time.time >= nextResolve)
            {
                primed = true;
                version = HeadStyles.Version;
                nextResolve = Time.time + RefreshInterval;
                var look = HeadStyles.ResolveLookForAvatar(avatar);
                // A face that cannot be rendered falls back to a stock head.
                resolved = look.IsWhole && !HeadStylesCore.IsRenderable(look.Face) ? HeadLook.Stock : look;
            }
            return resolved;
        }
    }
}
