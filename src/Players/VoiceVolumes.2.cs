using System.Collections.Generic;

namespace SharePermissions.Players
{
	/// <summary>
	/// Per-peer remote voice gain chosen by the local listener: a factor per
	/// sender, 1.0 = unchanged, clamped to Min..Max. Local only.
	/// </summary>
	internal static class VoiceVolumes
	{
		internal const float Min = 0f;
		internal const float Max = 2f;

		private static readonly Dictionary<int, float> FactorByActor = new Dictionary<int, float>();

		/// <summary>
		/// The listener's chosen factor for this sender, or 1.0 (unchanged).
		/// </summary>
		internal static float FactorFor(int actorNumber)
		{
			float factor;
			return FactorByActor.TryGetValue(actorNumber, out factor) ? factor : 1f;
		}

		/// <summary>
		/// Sets (and clamps to Min..Max) the factor; exactly 1.0 removes the
		/// entry.
		/// </summary>
		internal static void Set(int actorNumber, float factor)
		{
			// Clamping first means 5 is stored as 2, and NaN fails both compares and is stored
			// unchanged.
			factor = factor < Min ? Min : factor > Max ? Max : factor;
			if (factor == 1f)
			{
				// Leaving out 1.0 keeps the map to real overrides; FactorFor still returns 1.
				FactorByActor.Remove(actorNumber);
			}
			else
			{
				FactorByActor[actorNumber] = factor;
			}
		}

		internal static void Clear()
		{
			FactorByActor.Clear();
		}
	}
}
