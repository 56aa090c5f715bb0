using System;
using System.Collections.Generic;
using System.Linq;

namespace SharePermissions.Players;

// The set of network actor numbers that are authorized, with the token each
// authorization was granted under.
internal static class AuthorizedActors
{
	// Fires on every change of the set: adds, removals and clears alike.
	internal static event Action Changed;

	/// <summary>
	/// Contains and IsModeratorActor answer the same question from the same set.
	/// </summary>
	internal static bool Contains(int actor) => actors.Contains(actor);

	internal static bool IsModeratorActor(int actor) => actors.Contains(actor);

	// A copy of the current set.
	internal static int[] Snapshot()
	{
		var snapshot = new int[actors.Count];
		actors.CopyTo(snapshot);
		return snapshot;
	}

	internal static int Count => actors.Count;

	internal static void Authorize(int actor, string token)
	{
		// A repeat grant with a new token replaces the token but raises Changed only when the
		// actor is new, so a token change alone stays silent.
		var added = actors.Add(actor);
		if (!string.IsNullOrEmpty(token))
		{
			actorToken[actor] = token;
		}

		if (added)
		{
			Changed?.Invoke();
		}
	}

	internal static string TokenFor(int actor) => actorToken.TryGetValue(actor, out var token) ? token : null;

	// The actors whose authorization was granted under this token.
	internal static List<int> ActorsHolding(string token)
	{
		if (string.IsNullOrEmpty(token))
		{
			return new List<int>();
		}

		// The list is built before RevokeToken starts removing, so removing from the dictionary
		// during that loop is allowed.
		return actorToken.Where(e => e.Value == token).Select(e => e.Key).ToList();
	}

	internal static void RemoveActor(int actor)
	{
		var removed = actors.Remove(actor);
		actorToken.Remove(actor);
		if (removed)
		{
			Changed?.Invoke();
		}
	}

	internal static void Clear()
	{
		// Changed fires only when the set held something, so clearing an empty set stays quiet.
		var removed = actors.Count > 0;
		actors.Clear();
		actorToken.Clear();
		if (removed)
		{
			Changed?.Invoke();
		}
	}

	// Removes every actor authorized under this token.
	internal static void RevokeToken(string token)
	{
		foreach (var actor in ActorsHolding(token))
		{
			RemoveActor(actor);
		}
	}

	private static readonly HashSet<int> actors = new HashSet<int>();
	private static readonly Dictionary<int, string> actorToken = new Dictionary<int, string>();
}
