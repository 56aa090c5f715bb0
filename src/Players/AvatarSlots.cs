/*
 * Builds an AvatarArtFacts whose questions are answered from HeadArt, MenuPlayerHeadPatch and
 * HeadAnimCore, and passes it to AvatarSlotsCore.Validate, logging each problem it returns as a
 * warning. It then checks every piece listed in HeadArtInk as colourable against AvatarSlotsCore's
 * slot and colour rules, warning where a piece is not offered at all or is offered but takes no
 * colour.
 */
using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Patches;
using SharePermissions.UI;

namespace SharePermissions.Players;

// Hands the head art's facts to the slot rules and logs what they refuse.
internal static class AvatarSlots
{
	internal static void Init()
	{
		// A piece counts as tracking only its topper when animation is broken, when it has no
		// animation entry or a null one, or when its animation writes only the topper.
		var facts = new AvatarArtFacts
		{
			HasTopper = id => HeadArt.Has(id, HeadArt.Part.Topper),
			HasDome = id => HeadArt.Has(id, HeadArt.Part.Dome),
			HasEyes = id => HeadArt.Has(id, HeadArt.Part.Eyes),
			HasJaw = id => HeadArt.Has(id, HeadArt.Part.Jaw),
			HasJawOverlay = id => HeadArt.Has(id, HeadArt.Part.JawOverlay),
			TopperFaceLevel = MenuPlayerHeadPatch.IsFaceLevel,
			TracksTopperOnly = id => HeadArt.AnimationBroken
				|| !HeadAnimCore.Table.TryGetValue(id, out var anim)
				|| anim == null
				|| HeadAnimCore.WritesOnlyTopper(anim),
			Colorable = TakesColor
		};

		foreach (var problem in AvatarSlotsCore.Validate(facts))
		{
			Plugin.Logger.LogWarning("Lobby heads: " + problem + " (not offered)");
		}

		LogRefusedColors();
	}

	/// <summary>
	/// The Bottom slot needs the id listed as a colourable jaw overlay with jaw overlay art that
	/// has layers; every other slot shares one topper test that also refuses body toppers and
	/// toppers with a flipbook.
	/// </summary>
	private static bool TakesColor(string id, AvatarSlot slot)
	{
		if (slot == AvatarSlot.Bottom)
		{
			return HeadArtInk.ColorableJawOverlays.Contains(id)
				&& HeadArt.Has(id, HeadArt.Part.JawOverlay)
				&& HeadArt.HasLayers(id, HeadArt.Part.JawOverlay);
		}

		var topperTakesColor = HeadArtInk.ColorableToppers.Contains(id)
			&& HeadArt.Has(id, HeadArt.Part.Topper)
			&& HeadArt.HasLayers(id, HeadArt.Part.Topper)
			&& !HeadArt.TopperIsBody(id)
			&& !HasTopperFlipbook(id);

		switch (slot)
		{
			case AvatarSlot.Hat:
			case AvatarSlot.Nose:
			case AvatarSlot.Moustache:
			case AvatarSlot.Upper:
				return topperTakesColor;
			// Face adds one condition to the shared topper test: the piece must be face level.
			case AvatarSlot.Face:
				return topperTakesColor && MenuPlayerHeadPatch.IsFaceLevel(id);
			// Any other slot takes no colour.
			default:
				return false;
		}
	}

	// Whether the piece's animation flips through topper frames or overlays.
	internal static bool HasTopperFlipbook(string id)
	{
		if (HeadArt.AnimationBroken || !HeadAnimCore.Table.TryGetValue(id, out var anim) || anim == null)
		{
			return false;
		}

		foreach (var track in anim.Tracks)
		{
			// && binds tighter than ||, so this matches a frame flipbook aimed at the topper, or
			// an overlay flipbook whatever its target.
			if (track.Kind == AnimKind.FrameFlipbook && track.Target == FrameTarget.Topper || track.Kind == AnimKind.OverlayFlipbook)
			{
				return true;
			}
		}

		return false;
	}

	private static void LogRefusedColors()
	{
		LogRefused(HeadArtInk.ColorableToppers, AvatarSlot.Hat, AvatarSlot.Face, AvatarSlot.Nose, AvatarSlot.Moustache, AvatarSlot.Upper);
		LogRefused(HeadArtInk.ColorableJawOverlays, AvatarSlot.Bottom);
	}

	/// <summary>
	/// For each catalogued id, warns once per given slot that offers it but refuses colour, and
	/// once overall if none of these slots offers it; a topper offered in Hat and Face but
	/// colourable only in Hat gives one warning, for Face.
	/// </summary>
	private static void LogRefused(IEnumerable<string> catalogued, params AvatarSlot[] slots)
	{
		foreach (var id in catalogued)
		{
			var offered = false;
			foreach (var slot in slots)
			{
				if (AvatarSlotsCore.InSlot(slot, id))
				{
					offered = true;
					if (!AvatarSlotsCore.IsColorable(slot, id))
					{
						Plugin.Logger.LogWarning($"Lobby heads: {slot} piece '{id}' has color layers but takes no color (drawn in its own colors)");
					}
				}
			}

			if (!offered)
			{
				Plugin.Logger.LogWarning("Lobby heads: '" + id + "' has color layers but no slot offers it");
			}
		}
	}
}
