/*
 * Lists the call states a 1:1 status frame may carry and checks whether a string is one of them;
 * Voice1on1Local.SetStatus ignores any state this check rejects.
 */
namespace SharePermissions.Players
{
	/// <summary>
	/// The call states a status frame may carry for a 1:1 request.
	/// </summary>
	internal static class Voice1on1States
	{
		/// <summary>
		/// In SetStatus only this state re-arms the wait countdown; every other known state ends
		/// it.
		/// </summary>
		internal const string Pending = "pending";
		internal const string Declined = "declined";
		internal const string Expired = "expired";
		internal const string Busy = "busy";
		internal const string Unsupported = "unsupported";
		internal const string Cancelled = "cancelled";
		internal const string Cooldown = "cooldown";
		internal const string Closed = "closed";

		internal static bool IsKnown(string state)
		{
			// Exact ordinal comparison, so "Pending", padded text or null count as unknown.
			return state == Pending
				|| state == Declined
				|| state == Expired
				|| state == Busy
				|| state == Unsupported
				|| state == Cancelled
				|| state == Cooldown
				|| state == Closed;
		}
	}
}
