using System;

namespace SharePermissions.UI;

/// <summary>
/// A microphone icon drawn from a distance field into RGBA32 texture data, with
/// every mip level rendered at its own resolution so the icon stays smooth at any
/// drawn size.
/// </summary>
internal static class MicGlyph
{
	/// <summary>Width of the icon's box, in design units.</summary>
	internal const float BoxWidth = 10f;

	/// <summary>Height of the icon's box, in design units.</summary>
	internal const float BoxHeight = 14f;

	/// <summary>Empty space kept round the art.</summary>
	internal const float Padding = 1f;

	/// <summary>The texture's width, in texels.</summary>
	internal const int TextureWidth = 64;

	/// <summary>The texture's height, in texels.</summary>
	internal const int TextureHeight = 64;

	/// <summary>Texels per design unit, both axes.</summary>
	internal const float TexelsPerUnit = 4f;

	/// <summary>Width of the rect the icon is drawn into.</summary>
	internal const float RectWidth = 16f;

	/// <inheritdoc cref="RectWidth"/>
	internal const float RectHeight = 16f;

	/// <summary>The mip bias used when sampling the texture.</summary>
	internal const float MipBias = -0.5f;

	// Geometry of the microphone, in design units.
	private const float Margin = 0.15f;
	private const float Stroke = 1.6f;
	private const float HeadRadius = 2.15f;
	private const float Gap = 1.1f;
	private const float StemLength = 1.4f;
	private const float ArmRise = 1.6f;
	private const float BaseHalfWidth = 3.7f;
	private const float HalfStroke = 0.8f;
	private const float CradleRadius = 4.05f;
	/// <summary>
	/// Derived constants, kept as exact float results; BaseY is Margin plus HalfStroke and HeadTopY
	/// is CentreY plus Gap plus HeadRadius plus HalfStroke, with single-precision rounding.
	/// </summary>
	private const float BaseY = 0.95000005f;
	private const float CentreY = 8f;
	private const float HeadTopY = 11.700001f;
	private const float ArmTopY = 9.6f;
	private const float BaseReach = 2.9f;
	private const float StemTopY = 3.9499998f;

	/// <summary>
	/// Signed distance from the microphone to the point <paramref name="x"/> units
	/// across and <paramref name="y"/> up, negative inside.
	/// </summary>
	internal static float Distance(float x, float y)
	{
		// Folding about the box's vertical centre lets the mirrored shape be measured on one side
		// only.
		float u = MathF.Abs(x - BoxWidth / 2f);
		return FoldedDistance(u, y);
	}

	/// <summary>
	/// The largest texels-per-unit at which the 12 by 16 unit design fits into
	/// <paramref name="width"/> by <paramref name="height"/> texels.
	/// </summary>
	internal static float FitTexelsPerUnit(int width, int height) =>
		MathF.Min(width / 12f, height / 16f);

	/// <summary>
	/// White pixels with the coverage in alpha, four bytes each, bottom row first ---
	/// the layout <c>Texture2D.LoadRawTextureData(byte[])</c> expects --- drawn at
	/// <paramref name="texelsPerUnit"/>.
	/// </summary>
	internal static byte[] Rgba32(int width, int height, float texelsPerUnit)
	{
		if (width < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(width));
		}

		if (height < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(height));
		}

		// Written as a negated comparison so NaN is rejected as well as zero and negatives.
		if (!(texelsPerUnit > 0f))
		{
			throw new ArgumentOutOfRangeException(nameof(texelsPerUnit));
		}

		return Render(width, height, texelsPerUnit, texelsPerUnit, texelsPerUnit);
	}

	/// <summary>
	/// One whole microphone flattened at the base size and at each halving, each flattened at the density
	/// its own cell spans.
	/// </summary>
	internal static byte[][] MipChain(int width, int height)
	{
		if (width < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(width));
		}

		if (height < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(height));
		}

		int levels = 1;
		// Level count is halvings of the longest side down to 1, plus one; 64 gives 7 levels.
		for (int longest = Math.Max(width, height); longest > 1; longest >>= 1)
		{
			levels++;
		}

		float texelsPerUnit = FitTexelsPerUnit(width, height);
		byte[][] mips = new byte[levels][];
		for (int level = 0; level < levels; level++)
		{
			int w = Math.Max(1, width >> level);
			int h = Math.Max(1, height >> level);
			// Each level keeps the whole icon, so density shrinks with size; level 1 of 64 wide at
			// 4 texels per unit draws at 2.
			float densityX = texelsPerUnit * w / width;
			float densityY = texelsPerUnit * h / height;
			// The edge ramp uses the sparser axis so non-square levels do not sharpen along one
			// axis.
			mips[level] = Render(w, h, densityX, densityY, MathF.Min(densityX, densityY));
		}

		return mips;
	}

	private static byte[] Render(int width, int height, float densityX, float densityY, float ramp)
	{
		byte[] pixels = new byte[width * height * 4];
		int o = 0;
		for (int row = 0; row < height; row++)
		{
			// Sample at texel centres, with the texture centre mapped to the box's centre height.
			float y = (row + 0.5f - height * 0.5f) / densityY + BoxHeight / 2f;
			for (int column = 0; column < width; column++)
			{
				float u = MathF.Abs(column + 0.5f - width * 0.5f) / densityX;
				// The distance is scaled to texels, so coverage ramps over one texel across the
				// edge, half each side.
				float coverage = 0.5f - FoldedDistance(u, y) * ramp;
				if (coverage < 0f)
				{
					coverage = 0f;
				}
				else if (coverage > 1f)
				{
					coverage = 1f;
				}

				pixels[o] = 255;
				pixels[o + 1] = 255;
				pixels[o + 2] = 255;
				// Adding 0.5 rounds to nearest; coverage is already clamped to 0..1, so the byte
				// cannot overflow.
				pixels[o + 3] = (byte)(coverage * 255f + 0.5f);
				o += 4;
			}
		}

		return pixels;
	}

	// The distance field with x folded onto one side of the vertical axis.
	private static float FoldedDistance(float u, float y)
	{
		// Clamping y makes the head a capsule: a vertical segment from CentreY to HeadTopY,
		// widened by HeadRadius.
		float head = Length(u, y - Math.Clamp(y, CentreY, HeadTopY)) - HeadRadius;
		// Below the centre the cradle is a ring of radius CradleRadius; above it, two straight
		// arms rise to ArmTopY.
		float cradle = y <= CentreY
			? MathF.Abs(Length(u, y - CentreY) - CradleRadius) - HalfStroke
			: Length(u - CradleRadius, y - Math.Clamp(y, CentreY, ArmTopY)) - HalfStroke;
		float stem = Length(u, y - Math.Clamp(y, BaseY, StemTopY)) - HalfStroke;
		// The base is a horizontal bar from the axis out to BaseReach at BaseY.
		float tip = Length(u - MathF.Min(u, BaseReach), y - BaseY) - HalfStroke;
		// The union of the parts is the minimum of their distances.
		return MathF.Min(MathF.Min(head, cradle), MathF.Min(stem, tip));
	}

	private static float Length(float a, float b) => MathF.Sqrt(a * a + b * b);
}
