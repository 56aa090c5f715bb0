using System;

namespace SharePermissions.Players;

// What the head art offers for a piece id; every question answers false
// until it is set.
internal sealed class AvatarArtFacts
{
	internal Func<string, bool> HasTopper { get; set; } = _ => false;

	internal Func<string, bool> HasDome { get; set; } = _ => false;

	internal Func<string, bool> HasEyes { get; set; } = _ => false;

	internal Func<string, bool> HasJaw { get; set; } = _ => false;

	internal Func<string, bool> HasJawOverlay { get; set; } = _ => false;

	internal Func<string, bool> TopperFaceLevel { get; set; } = _ => false;

	internal Func<string, bool> TracksTopperOnly { get; set; } = _ => false;

	internal Func<string, AvatarSlot, bool> Colorable { get; set; } = (_, _) => false;
}
