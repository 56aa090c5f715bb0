/*
 * Immutable value for a head look, either whole, with one id filling Face and Bottom, or built
 * from up to six slot pieces with optional per-slot colour strings. Built looks all pass through
 * Built, which filters pieces and colours against AvatarSlotsCore and derives the key. The key
 * drives ToString and the hash, while Equals compares the fields. The default instance is the
 * stock look.
 */
using System;

namespace SharePermissions.Players;

// A head look: either one whole head, or a piece per slot with optional
// colours, identified by its key.
internal readonly struct HeadLook : IEquatable<HeadLook>
{
	private readonly string key;
	/// <summary>
	/// Indexed by (int)AvatarSlot; null when no colour was kept, and single entries may be null.
	/// </summary>
	private readonly string[] colors;

	private HeadLook(string hat, string face, string bottom, string nose, string moustache, string upper, bool isWhole, string key, string[] colors)
	{
		Hat = hat;
		Face = face;
		Bottom = bottom;
		Nose = nose;
		Moustache = moustache;
		Upper = upper;
		IsWhole = isWhole;
		this.key = key;
		this.colors = colors;
	}

	internal string Hat { get; }

	internal string Face { get; }

	internal string Bottom { get; }

	internal string Nose { get; }

	internal string Moustache { get; }

	internal string Upper { get; }

	internal bool IsWhole { get; }

	/// <summary>
	/// The default struct has every piece and the key null, so Key reads "default".
	/// </summary>
	internal static HeadLook Stock => default;

	/// <summary>
	/// Looks only at pieces; a Whole look sets Face and Bottom, so it is never stock.
	/// </summary>
	internal bool IsStock => Hat == null && Face == null && Bottom == null && Nose == null && Moustache == null && Upper == null;

	internal string PieceOf(AvatarSlot slot)
	{
		switch (slot)
		{
			case AvatarSlot.Hat:
				return Hat;
			case AvatarSlot.Face:
				return Face;
			case AvatarSlot.Bottom:
				return Bottom;
			case AvatarSlot.Nose:
				return Nose;
			case AvatarSlot.Moustache:
				return Moustache;
			case AvatarSlot.Upper:
				return Upper;
			default:
				return null;
		}
	}

	internal string Key => key ?? "default";

	internal bool HasColors => colors != null;

	/// <summary>
	/// A look without colours or a slot outside the array gives null rather than throwing.
	/// </summary>
	internal string ColorOf(AvatarSlot slot)
	{
		var index = (int)slot;
		if (colors == null || index < 0 || index >= colors.Length)
		{
			return null;
		}

		return colors[index];
	}

	/// <summary>
	/// Null, empty or "default" give Stock; otherwise the bare id is the key, so Whole("x") has Key
	/// "x".
	/// </summary>
	internal static HeadLook Whole(string id)
	{
		if (string.IsNullOrEmpty(id) || id == "default")
		{
			return Stock;
		}

		return new HeadLook(null, id, id, null, null, null, true, id, null);
	}

	internal static HeadLook Built(string hat, string face, string bottom, string nose, string moustache, string upper)
		=> Built(hat, face, bottom, nose, moustache, upper, null);

	// Pieces a slot does not offer are dropped; colours are kept only for
	// colourable pieces and only in their normalized form.
	internal static HeadLook Built(string hat, string face, string bottom, string nose, string moustache, string upper, string[] colors)
	{
		hat = AvatarSlotsCore.InSlot(AvatarSlot.Hat, hat) ? hat : null;
		face = AvatarSlotsCore.InSlot(AvatarSlot.Face, face) ? face : null;
		bottom = AvatarSlotsCore.InSlot(AvatarSlot.Bottom, bottom) ? bottom : null;
		nose = AvatarSlotsCore.InSlot(AvatarSlot.Nose, nose) ? nose : null;
		moustache = AvatarSlotsCore.InSlot(AvatarSlot.Moustache, moustache) ? moustache : null;
		upper = AvatarSlotsCore.InSlot(AvatarSlot.Upper, upper) ? upper : null;
		// Nothing left means Stock, and any colours go with it.
		if (hat == null && face == null && bottom == null && nose == null && moustache == null && upper == null)
		{
			return Stock;
		}

		string[] kept = null;
		if (colors != null)
		{
			// Read back with (AvatarSlot)i, so this order has to follow the AvatarSlot values.
			var pieces = new[] { hat, face, bottom, nose, moustache, upper };
			// Colours beyond SlotCount or beyond the piece list are ignored.
			var count = Math.Min(colors.Length, AvatarSlotsCore.SlotCount);
			for (var i = 0; i < count && i < pieces.Length; i++)
			{
				var piece = pieces[i];
				if (piece == null || !AvatarSlotsCore.IsColorable((AvatarSlot)i, piece))
				{
					continue;
				}

				var hex = NameColorsCore.NormalizeHex(colors[i]);
				if (hex != null)
				{
					// Created only on the first kept colour, so a look whose colours all fail has
					// HasColors false.
					kept ??= new string[AvatarSlotsCore.SlotCount];
					kept[i] = hex;
				}
			}
		}

		// Built keys start with "+", while a Whole key is the bare id.
		return new HeadLook(hat, face, bottom, nose, moustache, upper, false,
			"+" + AvatarSlotsCore.JoinFields(hat, face, bottom, nose, moustache, upper, kept), kept);
	}

	/// <summary>
	/// Rebuilds through Built, so the new piece is checked against its slot; from a whole look this
	/// yields a built look that keeps the whole id in Face and Bottom if those slots accept it.
	/// </summary>
	internal HeadLook WithPiece(AvatarSlot slot, string id)
		=> Built(
			slot == AvatarSlot.Hat ? id : Hat,
			slot == AvatarSlot.Face ? id : Face,
			slot == AvatarSlot.Bottom ? id : Bottom,
			slot == AvatarSlot.Nose ? id : Nose,
			slot == AvatarSlot.Moustache ? id : Moustache,
			slot == AvatarSlot.Upper ? id : Upper,
			IsWhole ? null : colors);

	/// <summary>
	/// Returns this unchanged for whole or stock looks or an out-of-range slot; otherwise writes
	/// into a fresh copy so this look's array is untouched, and Built then drops the colour again
	/// if the piece is not colourable.
	/// </summary>
	internal HeadLook WithColor(AvatarSlot slot, string hex)
	{
		var index = (int)slot;
		if (IsWhole || IsStock || index < 0 || index >= AvatarSlotsCore.SlotCount)
		{
			return this;
		}

		var updated = new string[AvatarSlotsCore.SlotCount];
		if (colors != null)
		{
			Array.Copy(colors, updated, Math.Min(colors.Length, updated.Length));
		}

		updated[index] = hex;
		return Built(Hat, Face, Bottom, Nose, Moustache, Upper, updated);
	}

	/// <summary>
	/// A clone, so callers cannot alter the look's own array.
	/// </summary>
	internal string[] CopyColors() => colors != null ? (string[])colors.Clone() : null;

	public bool Equals(HeadLook other)
	{
		if (IsWhole != other.IsWhole
			|| !string.Equals(Hat, other.Hat, StringComparison.Ordinal)
			|| !string.Equals(Face, other.Face, StringComparison.Ordinal)
			|| !string.Equals(Bottom, other.Bottom, StringComparison.Ordinal)
			|| !string.Equals(Nose, other.Nose, StringComparison.Ordinal)
			|| !string.Equals(Moustache, other.Moustache, StringComparison.Ordinal)
			|| !string.Equals(Upper, other.Upper, StringComparison.Ordinal))
		{
			return false;
		}

		if (colors == null && other.colors == null)
		{
			return true;
		}

		// Compared per slot through ColorOf, so a null array matches one whose entries are all
		// null.
		for (var i = 0; i < AvatarSlotsCore.SlotCount; i++)
		{
			if (!string.Equals(ColorOf((AvatarSlot)i), other.ColorOf((AvatarSlot)i), StringComparison.Ordinal))
			{
				return false;
			}
		}

		return true;
	}

	public override bool Equals(object obj) => obj is HeadLook other && Equals(other);

	/// <summary>
	/// Hashes the Key alone.
	/// </summary>
	public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Key);

	public static bool operator ==(HeadLook a, HeadLook b) => a.Equals(b);

	public static bool operator !=(HeadLook a, HeadLook b) => !a.Equals(b);

	public override string ToString() => Key;
}
