/*
 * Keeps the moderators as both Steam IDs and room actor numbers, and notifies listeners when
 * either set changes or when the authorized actor list does. AddModerator fills either or both
 * sets and raises Changed at most once per call. IsModeratorPlayer picks which set decides. Once
 * any positive actor number has been added, ActorsKnown stays true until Clear, and from then on
 * actor numbers take precedence over Steam IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using SharePermissions.Core;
using UnityEngine;

namespace SharePermissions.Players
{
    internal sealed class Moderators
    {
        internal static Moderators Instance { get; } = new Moderators();

        internal static readonly Color ModeratorColor = UI.ModStyle.RoleModerator;

        private readonly HashSet<string> moderatorSteamIds = new HashSet<string>();

        private readonly HashSet<int> moderatorActors = new HashSet<int>();

        /// <summary>
        /// Set on the first positive actor added and reset only by Clear; it stays true even when
        /// RemoveModeratorActor empties the actor set.
        /// </summary>
        internal bool ActorsKnown { get; private set; }

        internal event Action Changed;

        private void RaiseChanged()
        {
            // Each subscriber runs on its own, so one throwing handler cannot
            // keep the others from hearing about the change.
            Action handlers = Changed;
            if (handlers == null)
            {
                return;
            }

            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"Moderators.Changed subscriber failed: {e}");
                }
            }
        }

        // Moderators are kept both by Steam ID and by actor number; the actor
        // number changes with every rejoin.
        private Moderators()
        {
            // Authorized actor changes also repaint the moderator markers.
            AuthorizedActors.Changed += RaiseChanged;
        }

        internal void AddModerator(string steamId)
        {
            // Actor 0 stands for no actor, so only the Steam ID is recorded.
            AddModerator(steamId, 0);
        }

        internal void AddModerator(string steamId, int actor)
        {
            bool changed = false;
            if (actor > 0)
            {
                // Set even when the actor is already listed, so a single call with a positive
                // actor switches IsModeratorPlayer over to actor numbers.
                ActorsKnown = true;
                if (moderatorActors.Add(actor))
                {
                    Plugin.Logger.LogInfo($"Added moderator actor: {actor}");
                    changed = true;
                }
            }

            if (!string.IsNullOrEmpty(steamId) && moderatorSteamIds.Add(steamId))
            {
                Plugin.Logger.LogInfo($"Added moderator: {steamId}");
                changed = true;
            }

            // Both additions share one Changed: a new Steam ID together with a new actor raises
            // once, and repeating both raises nothing.
            if (changed)
            {
                RaiseChanged();
            }
        }

        internal void RemoveModerator(string steamId)
        {
            // Removing a Steam ID leaves any actor numbers in place, so while ActorsKnown is true
            // that player still counts as a moderator by actor.
            if (string.IsNullOrEmpty(steamId) || !moderatorSteamIds.Remove(steamId))
            {
                return;
            }
            Plugin.Logger.LogInfo($"Removed moderator: {steamId}");
            RaiseChanged();
        }

        internal void RemoveModeratorActor(int actor)
        {
            if (!moderatorActors.Remove(actor))
            {
                return;
            }
            Plugin.Logger.LogInfo($"Removed moderator actor: {actor}");
            RaiseChanged();
        }

        internal bool IsModerator(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && moderatorSteamIds.Contains(steamId);
        }

        internal bool IsModeratorActor(int actor)
        {
            return moderatorActors.Contains(actor);
        }

        // Actor numbers decide once any are known; otherwise the Steam ID does.
        internal bool IsModeratorPlayer(int actor, string steamId)
        {
            // With ActorsKnown true, actor 7 missing from the set reads false even if its Steam ID
            // is listed, while actor 0 falls back to the Steam ID check.
            return ActorsKnown && actor > 0
                ? moderatorActors.Contains(actor)
                : IsModerator(steamId);
        }

        internal void Clear()
        {
            // Returns early when already empty with ActorsKnown false, so a repeated Clear raises
            // no Changed.
            if (moderatorSteamIds.Count == 0 && moderatorActors.Count == 0 && !ActorsKnown)
            {
                return;
            }
            moderatorSteamIds.Clear();
            moderatorActors.Clear();

            // A fresh table: until actors are known again, Steam IDs decide.
            ActorsKnown = false;
            Plugin.Logger.LogInfo("Cleared all moderators");
            RaiseChanged();
        }
    }
}
