using System;
using System.Collections.Generic;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Core;

// The single ban-state seam every UI/command path goes through. Storage:
//   - SharePermissions' own list always records the ban.
//   - With BanEnforcer able to both record and lift, the ban is mirrored
//     there too, and a local lift lifts both sides.
//   - With BanEnforcer able to record but not lift, bans go to the own
//     list only (one warning).
internal static class Bans
{
	// Raised when a change arrives from the own ban store - the Players tab
	// refreshes live.
	internal static event Action Changed;

	static Bans()
	{
		// Own-store changes are passed on as this class's Changed event.
		OwnBanStore.Changed += () => Changed?.Invoke();
	}

	// True when at least one ban backend is usable (own list, or BanEnforcer
	// which can receive bans) - gates ban-control commands and the UI.
	internal static bool IsAvailable => OwnBanStore.Available || BanEnforcerBridge.IsAvailable;
	// True when the banned list can be shown: own list readable, or
	// BanEnforcer's snapshot.
	internal static bool ListAvailable => OwnBanStore.Available || BanEnforcerBridge.ListAvailable;
	// True when a ban can be lifted by steamID alone (own list, or
	// BanEnforcer's Unban).
	internal static bool UnbanAvailable => OwnBanStore.Available || BanEnforcerBridge.UnbanAvailable;
	// True when a ban's EXISTENCE can be checked by steamID alone
	// (own list, or BanEnforcer's IsBanned).
	internal static bool IsBannedAvailable =>
		OwnBanStore.Available || BanEnforcerBridge.IsBannedAvailable;

	// Own list is readable/writable - hosts without it must say so instead
	// of claiming a ban that vanishes on restart.
	internal static bool OwnListReadable => OwnBanStore.Available;

	// BanEnforcer installed: any of its members resolved.
	private static bool BeInstalled => BanEnforcerBridge.IsAvailable
		|| BanEnforcerBridge.UnbanAvailable
		|| BanEnforcerBridge.IsBannedAvailable
		|| BanEnforcerBridge.ListAvailable;

	// Both mirror directions in one place: BanEnforcer can both TAKE a ban
	// (Ban) and LIFT one (Unban) by id.
	private static bool MirrorToBe => BanEnforcerBridge.IsAvailable && BanEnforcerBridge.UnbanAvailable;

	internal static bool TryBan(ulong steamId, string reason, string displayName)
	{
		// 0 is never a valid id; the snapshot code uses it to mean "no SteamId".
		if (steamId == 0) return false;
		// BanEnforcer first; the own list records the ban either way, flagged
		// as mirrored when BanEnforcer took it.
		bool mirrored = false;
		// The mirror is used only when a ban there can also be lifted later, so a ban is never
		// pushed to a side it cannot be removed from.
		if (MirrorToBe)
		{
			mirrored = BanEnforcerBridge.TryBan(steamId, reason, displayName);
			// Marks that BanEnforcer held this ban, so its later disappearance there reads as a
			// lift made in its menu.
			if (mirrored) seenOnBe.Add(steamId);
			else Plugin.Logger.LogWarning(
				$"Persistent ban of {steamId}: BanEnforcer did not record it - kept on SharePermissions' own list");
		}
		else if (BanEnforcerBridge.IsAvailable && !notMirroredLogged)
		{
			notMirroredLogged = true;
			Plugin.Logger.LogWarning(
				"BanEnforcer can record bans but not lift them this session (its Unban did not resolve) - " +
				"persistent bans go to SharePermissions' own list only");
		}
		bool stored = OwnBanStore.TryAdd(
			new BanRecord(steamId, displayName, reason, DateTime.UtcNow, default, ""), mirrored);
		if (!stored)
			Plugin.Logger.LogWarning($"Persistent ban of {steamId}: SharePermissions' own ban list did not record it");
		// Success if either side recorded the ban.
		return mirrored || stored;
	}

	// Lift on whichever side holds a ban. "Nothing stored at BanEnforcer" is
	// success; a BanEnforcer copy that could not be lifted keeps the ban.
	internal static bool TryUnban(ulong steamId)
	{
		// The own store has to be usable, because every successful lift ends with removing the own
		// entry.
		if (!OwnBanStore.Available) return false;
		bool beGone = true;
		bool hadMirroredCopy = false;
		if (BanEnforcerBridge.UnbanAvailable)
		{
			// ask BanEnforcer first; when IsBanned gives no answer, its
			// snapshot is the second opinion
			bool be, beReadable;
			be = BanEnforcerBridge.IsBanned(steamId, out beReadable);
			// When IsBanned gives no answer, the snapshot is asked, so an unreadable state does
			// not force a blind unban.
			if (!beReadable && BanEnforcerBridge.ListAvailable)
			{
				var recheck = BanEnforcerBridge.Snapshot(out bool probeOk);
				if (probeOk)
				{
					beReadable = true;
					be = recheck.Exists(r => r.SteamId == steamId);
				}
			}
			if (be)
				beGone = BanEnforcerBridge.TryUnban(steamId);
			else if (!beReadable && !BanEnforcerBridge.TryUnban(steamId))
				// nobody could read the id and the lift failed - the own
				// removal carries whether a mirrored copy may still be there
				hadMirroredCopy = OwnBanStore.TryGetBan(steamId, out OwnBanEntry stillThere) && stillThere.IsMirrored;
		}
		else if (OwnBanStore.TryGetBan(steamId, out OwnBanEntry entry))
			hadMirroredCopy = entry.IsMirrored;
		// A BanEnforcer copy that could not be lifted keeps the whole ban, and the own entry stays
		// in place.
		if (!beGone) return false;
		bool ownDone = OwnBanStore.TryRemove(steamId, hadMirroredCopy);
		if (!ownDone) return false;
		seenOnBe.Remove(steamId);
		BanExpiryStore.Forget(steamId);
		BanReasonStore.Forget(steamId);
		return true;
	}

	// `known` = existence was actually established by at least one backend:
	// a host without either backend must NOT see confidently wrong "no ban
	// on record" rows merely because both backends answered "unavailable"
	internal static bool IsBanned(ulong steamId) => IsBanned(steamId, out _);
	internal static bool IsBanned(ulong steamId, out bool known)
	{
		known = false;
		bool own = OwnBanStore.Available;
		if (own)
		{
			if (OwnBanStore.Contains(steamId)) { known = true; return true; }
			// An owed lift means the ban was lifted here, even if BanEnforcer still shows a copy.
			if (OwnBanStore.IsOwed(steamId)) { known = true; return false; }
		}
		bool beAsked = false;
		if (BanEnforcerBridge.IsBannedAvailable)
		{
			bool result = BanEnforcerBridge.IsBanned(steamId, out bool beAnswered);
			if (beAnswered && result) { known = true; return true; }
			beAsked = beAnswered;
		}
		bool be = BeInstalled;
		// "Not banned" is certain only when the own list is the sole backend, or when BanEnforcer
		// actually answered.
		known = (own && !be) || beAsked;
		return false;
	}

	internal static List<BanRecord> Snapshot() => Snapshot(out _, out _);

	// `complete` = every installed backend answered: callers lifting a ban
	// from this list must not act on an incomplete snapshot, or a transient
	// BanEnforcer reply failure reads as "removed elsewhere".
	// `available` = at least one backend answered - the Players tab treats
	// its absence as an unloaded banned list.
	// Both backends are read and MERGED.
	internal static List<BanRecord> Snapshot(out bool available, out bool complete)
	{
		bool own = OwnBanStore.Available;
		List<BanRecord> be = null;
		bool beInstalled = BeInstalled;
		bool beAnswered = false;
		if (BanEnforcerBridge.ListAvailable)
		{
			List<BanRecord> beRows = BanEnforcerBridge.Snapshot(out bool ok);
			if (ok) { be = beRows; beAnswered = true; }
		}
		// Lifted-outside detection needs BanEnforcer's real answer; without it only owed lifts are
		// replayed, each one probed.
		if (beAnswered && own) KeepListsStraight(be);
		else if (own) ReplayOwedLifts(null);
		List<BanRecord> merged = OwnBanListCore.Merge(be, own ? OwnBanStore.AllEntries() : new List<OwnBanEntry>());
		available = own || beAnswered;
		complete = (own && !beInstalled) || beAnswered;
		if (!available) return new List<BanRecord>();
		BanExpiryStore.Annotate(merged);      // from own records
		// Reasons are added only when the list is complete.
		if (complete) BanReasonStore.Annotate(merged);   // complete list only
		return merged;
	}

	private static bool notMirroredLogged;

	// ids whose copy BE held at least once - the census for "the host lifted
	// this ban at BanEnforcer": was on BE, no longer. A copy that was NEVER
	// on BE stays ours to keep.
	private static readonly HashSet<ulong> seenOnBe = new HashSet<ulong>();

	// On a COMPLETE two-sided snapshot only: copies the host lifted in
	// BanEnforcer are dropped locally.
	private static void KeepListsStraight(List<BanRecord> be)
	{
		var beIds = new HashSet<ulong>();
		foreach (var r in be) beIds.Add(r.SteamId);
		var dropped = OwnBanListCore.MirroredLiftedOutside(OwnBanStore.AllEntries(), beIds, seenOnBe);
		if (dropped.Count > 0 && OwnBanStore.DropBans(dropped))
		{
			foreach (var id in dropped)
			{
				seenOnBe.Remove(id);
				BanExpiryStore.Forget(id);
				BanReasonStore.Forget(id);
			}
			Plugin.Logger.LogInfo($"Ban list: {dropped.Count} copied ban(s) dropped - lifted in BanEnforcer's own menu");
		}
		// Ids are recorded after the drop check, so a row first seen in this read cannot be
		// dropped in the same pass.
		foreach (var beId in beIds) seenOnBe.Add(beId);
		// rows whose owed lift was just replayed leave the merged list
		foreach (ulong id in ReplayOwedLifts(beIds)) be.RemoveAll(r => r.SteamId == id);
	}

	// Replay owed lifts into BanEnforcer, but only while the record is still
	// there (or its presence cannot be read). beIds != null = the caller's
	// own complete two-sided read; null = a fresh probe here.
	private static List<ulong> ReplayOwedLifts(HashSet<ulong> beIds)
	{
		var replayed = new List<ulong>();
		if (!BanEnforcerBridge.UnbanAvailable) return replayed;
		foreach (ulong steamId in OwnBanStore.OwedLifts())
		{
			bool lift;
			if (beIds != null)
				lift = beIds.Contains(steamId);
			else
			{
				bool beReadable;
				bool banned = BanEnforcerBridge.IsBanned(steamId, out beReadable);
				// If presence cannot be read, the lift is tried anyway.
				lift = !beReadable || banned;
			}
			// An owed lift for an id no longer at BanEnforcer is settled without calling Unban.
			if (!lift || BanEnforcerBridge.TryUnban(steamId))
			{
				if (lift)
				{
					replayed.Add(steamId);
					Plugin.Logger.LogInfo($"Ban list: owed lift of {steamId} replayed into BanEnforcer");
				}
				OwnBanStore.ClearOwed(steamId);
				seenOnBe.Remove(steamId);   // a settled lift ends the BE census
				beIds?.Remove(steamId);
			}
		}
		return replayed;
	}

	private const float StartupDelaySeconds = 10f;
	private static bool startupDone;
	private static bool wasHosting;

	// One sweep after the startup delay, then one on every edge into
	// hosting - only when the own store has bans or owed lifts.
	internal static void Tick()
	{
		bool hosting = Photon.Pun.PhotonNetwork.InRoom && SemiFunc.IsMasterClient();
		// Only the change from not hosting to hosting triggers a sweep; staying the host does not.
		bool hostingEdge = hosting && !wasHosting;
		wasHosting = hosting;
		if (!startupDone)
		{
			// Nothing runs during the first 10 seconds of real time, so the sweep waits until
			// other plugins have loaded.
			if (Time.realtimeSinceStartup < StartupDelaySeconds) return;
			startupDone = true;
		}
		else if (!hostingEdge) return;
		if (OwnBanStore.Count == 0 && OwnBanStore.OwedCount == 0) return;   // nothing would change
		_ = Snapshot(out _, out _);
	}

	// created ticks of the stored copy, else of BanEnforcer's row
	internal static long CreatedTicksOf(ulong steamId)
	{
		if (OwnBanStore.TryGetBan(steamId, out OwnBanEntry entry)) return entry.CreatedTicks;
		if (BanEnforcerBridge.ListAvailable)
		{
			foreach (BanRecord record in BanEnforcerBridge.Snapshot(out bool ok))
			{
				// A failed snapshot returns an empty list, so this loop does not run and the
				// result is 0.
				if (ok && record.SteamId == steamId) return record.CreatedUtc.Ticks;
			}
		}
		return 0;
	}
}
