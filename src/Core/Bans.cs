using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using SharePermissions.Net;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Core;

/// <summary>
/// The host's ban list. Persistent bans are kept in the mod's own store and, when BanEnforcer can
/// both ban and unban, mirrored into its list. In stand-in mode the lobby's own bans are the list;
/// otherwise the lobby's bans are merged in.
/// </summary>
internal static class Bans
{
    /// <summary>
    /// SteamIDs seen on BanEnforcer's list this process, so a mirrored copy missing from a later
    /// read counts as lifted there (<see cref="KeepListsStraight"/>).
    /// </summary>
    private static readonly HashSet<ulong> seenOnBe = new HashSet<ulong>();

    /// <summary>Whether the one-time "cannot be mirrored" warning has been logged.</summary>
    private static bool notMirroredLogged;

    /// <summary>
    /// Seconds of real time after startup before the first reconciling read.
    /// </summary>
    private const float StartupDelaySeconds = 10f;

    /// <summary>Whether the startup pass of <see cref="Tick"/> already ran.</summary>
    private static bool startupDone;

    /// <summary>The host state the last Tick ran in.</summary>
    private static bool wasHosting;

    /// <summary>Raised whenever the own store's or the lobby's bans change.</summary>
    internal static event Action Changed;

    static Bans()
    {
        // Own store changes are passed on unguarded. Lobby ones are wrapped, so a failing listener
        // is logged instead of reaching LobbyScope.
        OwnBanStore.Changed += () => Changed?.Invoke();
        LobbyScope.BansChanged += () =>
        {
            try
            {
                Changed?.Invoke();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("Ban list: a listener of the lobby's ban change failed: " + e);
            }
        };
    }

    /// <summary>Whether bans can be recorded somewhere (stand-in, own store or BanEnforcer).</summary>
    internal static bool IsAvailable =>
        LobbyScope.IsStandIn || OwnBanStore.Available || BanEnforcerBridge.IsAvailable;

    /// <summary>Whether the list itself is readable somewhere (own store, stand-in, or BanEnforcer's).</summary>
    internal static bool ListAvailable =>
        LobbyScope.IsStandIn || OwnBanStore.Available || BanEnforcerBridge.ListAvailable;

    /// <summary>Whether a ban can be lifted somewhere.</summary>
    internal static bool UnbanAvailable =>
        LobbyScope.IsStandIn || OwnBanStore.Available || BanEnforcerBridge.UnbanAvailable;

    /// <summary>Whether some store can answer whether a steam ID is banned.</summary>
    internal static bool IsBannedAvailable =>
        LobbyScope.IsStandIn || OwnBanStore.Available || BanEnforcerBridge.IsBannedAvailable;

    /// <summary>Whether the mod's own ban list can be read.</summary>
    internal static bool OwnListReadable => LobbyScope.IsStandIn || OwnBanStore.Available;

    /// <summary>Whether BanEnforcer is installed at all, whatever of it is available.</summary>
    private static bool BeInstalled =>
        BanEnforcerBridge.IsAvailable || BanEnforcerBridge.UnbanAvailable ||
        BanEnforcerBridge.IsBannedAvailable || BanEnforcerBridge.ListAvailable;

    /// <summary>
    /// Whether persistent bans are mirrored into BanEnforcer: only when it can both add and lift
    /// them.
    /// </summary>
    private static bool MirrorToBe => BanEnforcerBridge.IsAvailable && BanEnforcerBridge.UnbanAvailable;

    /// <summary>
    /// Persistent host ban of one steam ID. Returns true once some list recorded it - BanEnforcer
    /// when it is mirrored to, the mod's own store otherwise.
    /// </summary>
    internal static bool TryBan(ulong steamId, string reason, string displayName)
    {
        // 0 is not a valid steam ID and is refused.
        if (steamId == 0)
        {
            return false;
        }

        if (LobbyScope.IsStandIn)
        {
            // The ban is created now, with no end (0) and an empty reason code.
            return LobbyScope.TryBan(new LobbyBan(steamId, displayName, reason, DateTime.UtcNow.Ticks, 0L, ""));
        }

        var mirrored = false;
        if (MirrorToBe)
        {
            mirrored = BanEnforcerBridge.TryBan(steamId, reason, displayName);
            if (mirrored)
            {
                seenOnBe.Add(steamId);
            }
            else
            {
                Plugin.Logger.LogWarning("Persistent ban of " + steamId
                    + ": BanEnforcer did not record it - kept on SharePermissions' own list");
            }
        }
        else if (BanEnforcerBridge.IsAvailable && !notMirroredLogged)
        {
            notMirroredLogged = true;
            Plugin.Logger.LogWarning("BanEnforcer can record bans but not lift them this session (its Unban"
                + " did not resolve) - persistent bans go to SharePermissions' own list only");
        }

        // The own store is always written, and mirrored passes along whether BanEnforcer recorded
        // the ban.
        var own = OwnBanStore.TryAdd(
            new BanRecord(steamId, displayName, reason, DateTime.UtcNow, default(DateTime), ""), mirrored);
        if (!own)
        {
            Plugin.Logger.LogWarning("Persistent ban of " + steamId
                + ": SharePermissions' own ban list did not record it");
        }

        var ok = mirrored || own;
        // A lobby ban for the same player is replaced by the persistent one.
        if (ok && LobbyScope.IsOverlayBan(steamId))
        {
            // The lobby ban is lifted only after a persistent ban was recorded, so a failed
            // persistent ban leaves the lobby ban in place.
            LobbyScope.TryUnban(steamId);
        }
        return ok;
    }

    /// <summary>Persistent host unban. In BanEnforcer's list too when the ban lives there.</summary>
    internal static bool TryUnban(ulong steamId)
    {
        if (LobbyScope.IsStandIn)
        {
            LobbyScope.TryUnban(steamId);
            return true;
        }

        // A lobby-only ban is lifted in the lobby alone; the own store and BanEnforcer are not
        // touched.
        if (LobbyScope.IsOverlayBan(steamId))
        {
            return LobbyScope.TryUnban(steamId);
        }

        if (!OwnBanStore.Available)
        {
            // Without the own store nothing is lifted, even where BanEnforcer could lift it.
            return false;
        }

        var beOk = true;
        var mirrored = false;
        if (BanEnforcerBridge.UnbanAvailable)
        {
            var beBanned = BanEnforcerBridge.IsBanned(steamId, out var check);
            if (!check && BanEnforcerBridge.ListAvailable)
            {
                // The direct check could not answer: membership is taken from the list instead.
                var copy = BanEnforcerBridge.Snapshot(out var live);
                // Only a complete read is trusted for membership.
                if (live)
                {
                    check = true;
                    beBanned = copy.Exists(r => r.SteamId == steamId);
                }
            }

            // A confirmed copy must be lifted first. If that fails, the own record is kept and
            // false is returned.
            if (beBanned)
            {
                beOk = BanEnforcerBridge.TryUnban(steamId);
            }
            else if (!check && !BanEnforcerBridge.TryUnban(steamId))
            {
                // Unknown whether BanEnforcer holds the ban and the lift did not land.
                mirrored = OwnBanStore.TryGetBan(steamId, out var own)
                    && own.IsMirrored;
            }
        }
        else
        {
            // Without an unban in BanEnforcer, the own record's mirrored flag is passed on with
            // the removal.
            mirrored = OwnBanStore.TryGetBan(steamId, out var own)
                && own.IsMirrored;
        }

        if (!beOk)
        {
            return false;
        }

        // mirrored stays false when BanEnforcer confirmed it held nothing or when the lift went
        // through.
        var own_ok = OwnBanStore.TryRemove(steamId, mirrored);
        if (!own_ok)
        {
            return false;
        }

        // The side stores are forgotten only after the own store removed the ban.
        seenOnBe.Remove(steamId);
        BanExpiryStore.Forget(steamId);
        BanReasonStore.Forget(steamId);
        return true;
    }

    /// <summary>Whether this steam ID is banned.</summary>
    internal static bool IsBanned(ulong steamId)
    {
        return IsBanned(steamId, out _);
    }

    /// <summary>
    /// See <see cref="IsBanned(ulong)"/>; <paramref name="known"/> tells whether a "not banned"
    /// answer is certain.
    /// </summary>
    internal static bool IsBanned(ulong steamId, out bool known)
    {
        if (LobbyScope.IsStandIn)
        {
            known = true;
            return LobbyScope.IsBanned(steamId);
        }

        if (LobbyScope.IsOverlayBan(steamId))
        {
            known = true;
            return true;
        }

        known = false;

        var own = OwnBanStore.Available;
        if (own)
        {
            // The own store answers first: a ban it holds is banned, a lift it still owes is not.
            if (OwnBanStore.Contains(steamId))
            {
                known = true;
                return true;
            }
            // An owed lift reads as not banned even while BanEnforcer's copy may still exist.
            if (OwnBanStore.IsOwed(steamId))
            {
                known = true;
                return false;
            }
        }

        var be = false;
        if (BanEnforcerBridge.IsBannedAvailable)
        {
            var banned = BanEnforcerBridge.IsBanned(steamId, out var check);
            if (check && banned)
            {
                known = true;
                return true;
            }
            be = check;
        }

        // "Not banned" is only known when the own store was read and BanEnforcer either is not
        // installed or answered.
        var beInstalled = BeInstalled;
        // For example, with the own store read and BanEnforcer installed but unable to answer,
        // known is false.
        known = own && (!beInstalled || be);
        return false;
    }

    /// <summary>Snapshot of the whole ban list.</summary>
    internal static List<BanRecord> Snapshot()
    {
        return Snapshot(out _, out _);
    }

    /// <summary><see cref="Snapshot()"/> plus whether the list could be read and whether it is complete.</summary>
    internal static List<BanRecord> Snapshot(out bool available, out bool complete)
    {
        if (LobbyScope.IsStandIn)
        {
            available = true;
            complete = true;
            var mine = new List<BanRecord>();
            foreach (var b in LobbyScope.Bans.OrderBy(x => x.SteamId))
            {
                mine.Add(LobbyRecord(b));
            }
            // OrderByDescending is stable, so bans made at the same time stay in steam ID order.
            return mine.OrderByDescending(r => r.CreatedUtc).ToList();
        }

        var ownAvailable = OwnBanStore.Available;

        List<BanRecord> be = null;
        var bePresent = BeInstalled;
        var beComplete = false;
        if (BanEnforcerBridge.ListAvailable)
        {
            // An incomplete read is discarded; be stays null and the merge uses the own store
            // alone.
            var copy = BanEnforcerBridge.Snapshot(out beComplete);
            if (beComplete)
            {
                be = copy;
            }
        }

        if (beComplete && ownAvailable)
        {
            // Reconciliation needs a complete read; otherwise owed lifts are replayed with a check
            // per ID.
            KeepListsStraight(be);
        }
        else if (ownAvailable)
        {
            ReplayOwedLifts(null);
        }

        var list = OwnBanListCore.Merge(be, ownAvailable ? OwnBanStore.AllEntries() : new List<OwnBanEntry>());

        available = ownAvailable || beComplete;
        // The list is complete only when the own store was read and BanEnforcer is absent or was
        // read in full.
        complete = ownAvailable && (!bePresent || beComplete);
        if (available)
        {
            BanExpiryStore.Annotate(list);
            if (complete)
            {
                // Reasons are annotated only on a complete list, while expiries are annotated on
                // any readable one.
                BanReasonStore.Annotate(list);
            }
        }
        else
        {
            // When neither list is readable, any merged rows are thrown away.
            list = new List<BanRecord>();
        }

        // Lobby bans fill whatever is still missing.
        if (LobbyScope.IsOwnerBack && LobbyScope.OverlayCount > 0)
        {
            var have = new HashSet<ulong>();
            foreach (var r in list)
            {
                have.Add(r.SteamId);
            }

            foreach (var b in LobbyScope.Bans.OrderBy(x => x.SteamId))
            {
                // HashSet.Add returns false for an ID already listed, so store rows win over lobby
                // rows.
                if (have.Add(b.SteamId))
                {
                    list.Add(LobbyRecord(b));
                }
            }

            list = list.OrderByDescending(r => r.CreatedUtc).ToList();
            // Lobby rows alone are enough to make the list available.
            available = true;
        }

        return list;
    }

    /// <summary>A lobby ban's row in the list.</summary>
    private static BanRecord LobbyRecord(LobbyBan b) =>
        new BanRecord(b.SteamId, b.Name, b.Reason, LobbyTimeUtc(b.CreatedTicks),
            b.EndsTicks > 0L ? LobbyTimeUtc(b.EndsTicks) : default(DateTime), b.ReasonCode);

    /// <summary>A lobby ban's ticks as a UTC time, clamped to the valid range.</summary>
    internal static DateTime LobbyTimeUtc(long ticks) =>
        new DateTime(Math.Max(0L, Math.Min(ticks, DateTime.MaxValue.Ticks)), DateTimeKind.Utc);

    /// <summary>
    /// Once after startup, and again whenever this machine becomes the host, the list is read so
    /// that mirrored copies and owed lifts are reconciled with BanEnforcer.
    /// </summary>
    internal static void Tick()
    {
        if (LobbyScope.IsStandIn)
        {
            return;
        }

        var hosting = PhotonNetwork.InRoom && SemiFunc.IsMasterClient();

        // This is computed before the startup gate, so wasHosting keeps tracking during the first
        // 10 s.
        var becameHost = hosting && !wasHosting;
        wasHosting = hosting;
        // The first pass waits 10 s of real time since startup. After that, only a switch to
        // hosting runs it again.
        if (!startupDone)
        {
            if (Time.realtimeSinceStartup < StartupDelaySeconds)
            {
                return;
            }
            startupDone = true;
        }
        else if (!becameHost)
        {
            return;
        }
        // With nothing held and no lift owed, there is nothing to reconcile.
        if (OwnBanStore.Count == 0 && OwnBanStore.OwedCount == 0)
        {
            return;
        }

        // Snapshot is called for its reconciling side effects; the list itself is not used.
        Snapshot(out _, out _);
    }

    /// <summary>When a ban was made, in UTC ticks. 0 for an unknown steam ID.</summary>
    internal static long CreatedTicksOf(ulong steamId)
    {
        if (LobbyScope.IsStandIn)
        {
            return LobbyScope.CreatedTicksOf(steamId);
        }

        if (OwnBanStore.TryGetBan(steamId, out var own))
        {
            return own.CreatedTicks;
        }

        if (BanEnforcerBridge.ListAvailable)
        {
            var records = BanEnforcerBridge.Snapshot(out var live);
            foreach (var r in records)
            {
                // An incomplete read contributes nothing, since live is checked for every row.
                if (live && r.SteamId == steamId)
                {
                    return r.CreatedUtc.Ticks;
                }
            }
        }

        // A lobby-only ban is the last resort; any other unknown ID gives 0.
        return LobbyScope.IsOverlayBan(steamId) ? LobbyScope.CreatedTicksOf(steamId) : 0L;
    }

    /// <summary>
    /// Drops mirrored copies of bans that were lifted in BanEnforcer's own menu, remembers what
    /// BanEnforcer's list holds, and replays owed lifts into it.
    /// </summary>
    private static void KeepListsStraight(List<BanRecord> be)
    {
        var beIds = new HashSet<ulong>();
        foreach (var r in be)
        {
            beIds.Add(r.SteamId);
        }

        // A mirrored copy counts as lifted outside only if this process saw it on BanEnforcer's
        // list and this read no longer holds it. After a restart, nothing has been seen yet.
        var vanished = OwnBanListCore.MirroredLiftedOutside(OwnBanStore.AllEntries(), beIds, seenOnBe);
        if (vanished.Count > 0 && OwnBanStore.DropBans(vanished))
        {
            foreach (var id in vanished)
            {
                seenOnBe.Remove(id);
                BanExpiryStore.Forget(id);
                BanReasonStore.Forget(id);
            }
            Plugin.Logger.LogInfo("Ban list: " + vanished.Count + " copied ban(s) dropped - lifted in BanEnforcer's own menu");
        }

        // These are recorded after the comparison above, so this read's IDs become the baseline
        // for the next one.
        foreach (var id in beIds)
        {
            seenOnBe.Add(id);
        }

        // A lift that landed is taken off this read's copy too.
        foreach (var id in ReplayOwedLifts(beIds))
        {
            // be is the list Snapshot merges next, so a lifted ban does not show in it.
            be.RemoveAll(r => r.SteamId == id);
        }
    }

    /// <summary>
    /// Replays this machine's owed lifts into BanEnforcer. A lift that does not land stays owed
    /// for the next pass; the ones that landed are returned.
    /// </summary>
    private static List<ulong> ReplayOwedLifts(HashSet<ulong> beIds)
    {
        var lifted = new List<ulong>();
        if (!BanEnforcerBridge.UnbanAvailable)
        {
            return lifted;
        }

        foreach (var id in OwnBanStore.OwedLifts())
        {
            // With a list read, presence decides; otherwise a check that could not answer counts as present.
            var copy = beIds != null
                ? beIds.Contains(id)
                : BanEnforcerBridge.IsBanned(id, out var check) || !check;
            // An ID not on BanEnforcer's list has its owed lift cleared without calling Unban.
            if (!copy || BanEnforcerBridge.TryUnban(id))
            {
                if (copy)
                {
                    lifted.Add(id);
                    Plugin.Logger.LogInfo("Ban list: owed lift of " + id + " replayed into BanEnforcer");
                }
                // Only real lifts are returned, but the owed entry is cleared either way.
                OwnBanStore.ClearOwed(id);
                seenOnBe.Remove(id);
                beIds?.Remove(id);
            }
        }

        return lifted;
    }
}
