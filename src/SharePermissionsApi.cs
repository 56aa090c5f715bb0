using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;
namespace SharePermissions;

/// <summary>
/// Each public member catches every exception and answers a fallback (false, or "" for UiLanguage),
/// so a caller never sees a throw.
/// </summary>
public static class SharePermissionsApi
{
	public const int ApiVersion = 1;

	private enum Member
	{
		IsModeratorActor,
		LocalIsModerator,
		UiLanguage,
		IsHotkeyTaken
	}

	private static int failuresNoted;

	public static bool IsModeratorActor(int actor)
	{
		try
		{
			return IsModeratorActorRaw(actor);
		}
		catch (Exception ex)
		{
			NoteFailure(Member.IsModeratorActor, ex);
			return false;
		}
	}

	public static bool LocalIsModerator
	{
		get
		{
			try
			{
				return LocalIsModeratorRaw();
			}
			catch (Exception ex)
			{
				NoteFailure(Member.LocalIsModerator, ex);
				return false;
			}
		}
	}

	public static string UiLanguage
	{
		get
		{
			try
			{
				return UiLanguageRaw();
			}
			catch (Exception ex)
			{
				NoteFailure(Member.UiLanguage, ex);
				return "";
			}
		}
	}

	public static bool IsHotkeyTaken(KeyCode key)
	{
		try
		{
			return IsHotkeyTakenRaw(key);
		}
		catch (Exception ex)
		{
			NoteFailure(Member.IsHotkeyTaken, ex);
			return false;
		}
	}

	/// <summary>
	/// NoInlining keeps each body in its own method, so a type that fails to resolve throws when
	/// the call is made inside the try, not before it.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool IsModeratorActorRaw(int actor)
	{
		// Answers true only on the master client, for a positive actor number.
		return actor > 0 && PhotonNetwork.InRoom && SemiFunc.IsMasterClient() && AuthorizedActors.IsModeratorActor(actor);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool LocalIsModeratorRaw()
	{
		return PhotonNetwork.InRoom && ModerationActions.LocalIsModerator;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static string UiLanguageRaw()
	{
		return LanguageGuess.CodeOf(Loc.Current);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool IsHotkeyTakenRaw(KeyCode key)
	{
		return ModConfig.IsOwnHotkey(key);
	}

	private static void NoteFailure(Member member, Exception ex)
	{
		// Even a failure while logging is swallowed, so the fallback still gets returned.
		try
		{
			// One bit per member, so each member logs at most once per session; UiLanguage, for
			// example, owns 1 << 2 = 4.
			int bit = 1 << (int)member;
			if ((failuresNoted & bit) == 0)
			{
				failuresNoted |= bit;
				LogFailure(member, ex);
			}
		}
		catch (Exception)
		{
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void LogFailure(Member member, Exception ex)
	{
		Plugin.Logger.LogWarning($"[SharePermissions] SharePermissionsApi.{member} failed and answered its fallback (logged once): {ex.GetType().Name}: {ex.Message}");
	}
}
