using System;
using System.Collections.Generic;
using System.Globalization;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    /// <summary>
    /// What a moderator may do, one bit each, twelve bits in all (the wire and the token file
    /// carry them as hex, see <see cref="ModeratorCapsText"/>). The bits follow the order of
    /// <see cref="ModeratorCapsText.Words"/>, so Kick|Ban formats as "3". A stored bit must keep
    /// its number: append new caps, never renumber.
    /// </summary>
    [Flags]
    internal enum ModeratorCaps
    {
        None = 0,
        Kick = 1 << 0,
        Ban = 1 << 1,
        PersistentBan = 1 << 2,
        AdminMenu = 1 << 3,
        Notes = 1 << 4,
        RunControl = 1 << 5,
        Voice1on1 = 1 << 6,
        ReviveHeal = 1 << 7,
        Spectate = 1 << 8,
        Punish = 1 << 9,
        Banish = 1 << 10,
        VoiceVolume = 1 << 11,

        /// <summary>Every cap there is: the twelve bits Format and Parse keep (0xFFF).</summary>
        All = 0xFFF,

        /// <summary>
        /// The full set of the one-byte form (0xFF: Kick to Revive &amp; heal), which is what a
        /// bare token, a blank or unreadable cap line, or a host that sends none still means.
        /// Caps added after it are given only by an explicit grant.
        /// </summary>
        LegacyAll = 0xFF,
    }

    /// <summary>
    /// The text form of the moderator capability set. The bits are
    /// <see cref="ModeratorCaps"/>; this file is only the hex and the words, so
    /// that the two travel as one and can be swapped in one edit.
    ///
    /// The form is hex rather than decimal because a bit set is read a row at a
    /// time: <c>0b000000000111</c> says which rows a host has enabled in a way
    /// <c>63</c> does not.
    /// </summary>
    internal static class ModeratorCapsText
    {
        /// <summary>Bits only, lower case hex, never negative - a flags word that
        /// could go negative could not be told apart from a malformed one when read.</summary>
        internal static string Format(ModeratorCaps caps) => ((int)caps & 0xFFF).ToString("x");

        /// <summary>
        /// A blank or unreadable line reads as LegacyAll, not as no caps. Only the low 12 bits are
        /// kept: "3f" gives 0x03F, and "1000" gives 0.
        /// </summary>
        internal static ModeratorCaps Parse(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return ModeratorCaps.LegacyAll;
            // HexNumber allows surrounding whitespace but takes no "0x" prefix or sign. More than
            // eight hex digits fails and also reads as LegacyAll.
            if (!int.TryParse(hex.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                    out int bits))
                return ModeratorCaps.LegacyAll;
            return (ModeratorCaps)(bits & 0xFFF);
        }

        internal static string Describe(ModeratorCaps caps)
        {
            // Words order, not bit order, decides the text. Bits outside Words are never named.
            var words = new List<string>(Words.Length);
            foreach ((ModeratorCaps cap, string name) in Words)
                if ((caps & cap) != 0)
                    words.Add(name);
            return words.Count == 0 ? "nothing" : string.Join(", ", words);
        }

        /// <summary>Words the host just allowed (+) or withdrew (-), against what this
        /// client believed. Computed rather than echoed so an unknown bit cannot be
        /// misreported. Empty means the host resent the same set, or only bits outside
        /// <see cref="Words"/> changed.
        /// </summary>
        internal static string Delta(ModeratorCaps before, ModeratorCaps after)
        {
            // Additions come before removals, each in Words order. Going from Kick|Ban to
            // Kick|Notes gives "+Notes, -Ban".
            var words = new List<string>(Words.Length);
            foreach ((ModeratorCaps cap, string name) in Words)
                if ((after & cap) != 0 && (before & cap) == 0)
                    words.Add("+" + name);
            foreach ((ModeratorCaps cap, string name) in Words)
                if ((after & cap) == 0 && (before & cap) != 0)
                    words.Add("-" + name);
            return string.Join(", ", words);
        }

        /// <summary>Every word is a removal. An empty delta is not.</summary>
        internal static bool DeltaOnlyRemoves(string delta)
        {
            if (string.IsNullOrWhiteSpace(delta)) return false;
            // Splitting on commas holds only while no word in Words contains a comma or starts
            // with '-'.
            foreach (string part in delta.Split(','))
            {
                string word = part.Trim();
                if (word.Length == 0 || word[0] != '-') return false;
            }
            return true;
        }

        internal static bool IsWord(string word)
        {
            // The match is ordinal, so case and spacing must be exact.
            foreach ((ModeratorCaps _, string name) in Words)
                if (string.Equals(name, word, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>The single mapping between the wire's kick types and the bits; an
        /// unknown type needs the strongest cap.</summary>
        internal static ModeratorCaps ForKickType(string type) => type switch
        {
            "kick" => ModeratorCaps.Kick,
            "ban" => ModeratorCaps.Ban,
            _ => ModeratorCaps.PersistentBan,
        };

        /// <summary>
        /// Persistent wins over ban, and the types match ForKickType, so a round trip gives the
        /// same cap as CapForKick.
        /// </summary>
        internal static string KickTypeFor(bool ban, bool persistent)
        {
            if (!persistent)
                return ban ? "ban" : "kick";
            return "pban";
        }

        /// <summary>The cap a kick, ban or persistent ban needs.</summary>
        internal static ModeratorCaps CapForKick(bool ban, bool persistent)
        {
            if (!persistent) return ban ? ModeratorCaps.Ban : ModeratorCaps.Kick;
            return ModeratorCaps.PersistentBan;
        }

        /// <summary>Fixed order, independent of enum order, so the text cannot change
        /// when the enum is next reordered.</summary>
        internal static readonly (ModeratorCaps Cap, string Name)[] Words =
        {
            (ModeratorCaps.Kick, "Kick"),
            (ModeratorCaps.Ban, "Ban"),
            (ModeratorCaps.PersistentBan, "Persistent ban"),
            (ModeratorCaps.AdminMenu, "Admin Menu"),
            (ModeratorCaps.Notes, "Notes"),
            (ModeratorCaps.RunControl, "Run control"),
            (ModeratorCaps.Voice1on1, "1-on-1 voice"),
            (ModeratorCaps.ReviveHeal, "Revive & heal"),
            (ModeratorCaps.Spectate, "Spectate"),
            (ModeratorCaps.Punish, "Punish"),
            (ModeratorCaps.Banish, "Banish"),
            (ModeratorCaps.VoiceVolume, "Mic volume"),
        };
    }

    /// <summary>
    /// This client's moderator set, by SteamID and by actor number. A change here,
    /// or in <see cref="AuthorizedActors"/>, raises <see cref="Changed"/>.
    /// </summary>
    internal sealed class Moderators
    {
        /// <summary>
        /// Built once. The constructor's subscription to AuthorizedActors.Changed is never removed.
        /// </summary>
        internal static Moderators Instance { get; } = new();

        internal static readonly UnityEngine.Color ModeratorColor = SharePermissions.UI.ModStyle.RoleModerator;

        private Moderators()
        {
            // Forward authorized-actor changes to this set's subscribers.
            AuthorizedActors.Changed += RaiseChanged;
        }

        internal event Action Changed;

        // Each subscriber runs on its own, so one that throws can neither skip the
        // remaining subscribers nor unwind into the caller that changed the set.
        //
        // Deliberately never rethrows: the store this notification reports on is
        // already in its final state.
        private void RaiseChanged()
        {
            // Read once into a local, so a handler that subscribes or unsubscribes mid-loop does
            // not change this round.
            Action handlers = Changed;
            if (handlers is null) return;
            foreach (Action subscriber in handlers.GetInvocationList())
            {
                try
                {
                    subscriber();
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogError($"Moderators.Changed subscriber failed: {ex}");
                }
            }
        }

        // Identity by actor number where the room has actors, by SteamID otherwise.
        private readonly HashSet<string> moderatorSteamIds = new();
        private readonly HashSet<int> moderatorActors = new();

        /// <summary>Whether any moderator has identified with an actor number. Before
        /// that the actor test returns false for everyone, which would hide every
        /// player who identified by SteamID.</summary>
        internal bool ActorsKnown { get; private set; }

        // SteamID only, with no actor number.
        internal void AddModerator(string steamId) => AddModerator(steamId, 0);

        internal void AddModerator(string steamId, int actor)
        {
            bool changed = false;
            // Any positive actor switches to actor identity for good, even one already in the set.
            // Only Clear switches it back.
            if (actor > 0)
            {
                ActorsKnown = true;
                if (moderatorActors.Add(actor))
                {
                    Plugin.Logger.LogInfo($"Added moderator actor: {actor}");
                    changed = true;
                }
            }
            // The SteamID is kept alongside the actor, so one call can grow both sets yet raise a
            // single Changed.
            if (!string.IsNullOrEmpty(steamId) && moderatorSteamIds.Add(steamId))
            {
                Plugin.Logger.LogInfo($"Added moderator: {steamId}");
                changed = true;
            }
            if (changed) RaiseChanged();
        }

        internal void RemoveModerator(string steamId)
        {
            if (string.IsNullOrEmpty(steamId) || !moderatorSteamIds.Remove(steamId)) return;
            Plugin.Logger.LogInfo($"Removed moderator: {steamId}");
            RaiseChanged();
        }

        /// <summary>Drops one actor number's moderator row, leaving the SteamID set
        /// as it is.</summary>
        internal void RemoveModeratorActor(int actor)
        {
            // ActorsKnown stays set even when the last actor is removed.
            if (!moderatorActors.Remove(actor)) return;
            Plugin.Logger.LogInfo($"Removed moderator actor: {actor}");
            RaiseChanged();
        }

        internal bool IsModerator(string steamId)
            => !string.IsNullOrEmpty(steamId) && moderatorSteamIds.Contains(steamId);

        internal bool IsModeratorActor(int actor) => moderatorActors.Contains(actor);

        /// <summary>
        /// Whether one room member is a moderator: by actor number once any
        /// moderator has identified by actor, by SteamID before that or for an
        /// actor number of 0 or below.
        /// </summary>
        internal bool IsModeratorPlayer(int actor, string steamId)
        {
            // Once any actor is known, a member whose SteamID is listed but whose actor is not
            // reads as no moderator.
            if (!ActorsKnown || actor <= 0)
                return IsModerator(steamId);
            return moderatorActors.Contains(actor);
        }

        /// <summary>Empties both sets and forgets that actors were known.</summary>
        internal void Clear()
        {
            // Nothing to clear means no log line and no event.
            if (moderatorSteamIds.Count == 0 && moderatorActors.Count == 0 && !ActorsKnown)
                return;
            moderatorSteamIds.Clear();
            moderatorActors.Clear();
            ActorsKnown = false;
            Plugin.Logger.LogInfo("Cleared all moderators");
            RaiseChanged();
        }
    }
}
