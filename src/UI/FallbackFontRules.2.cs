using System.Collections.Generic;

namespace SharePermissions.UI
{
    /// <summary>Registration policy for the shared fallback font.</summary>
    internal static class FallbackFontRules
    {
        /// <summary>Global fallback entry name.</summary>
        internal const string SharedName = "SP-CyrillicFallback";

        /// <summary>
        /// Whether the shared fallback should be registered: not if it was already tried in
        /// this process, nor if a global entry named <see cref="SharedName"/> already exists.
        /// </summary>
        internal static bool ShouldRegister(bool triedThisProcess,
                                            IEnumerable<string> globalFallbackNames)
        {
            // One attempt per process, even if it failed, so a failure is not retried every call.
            if (triedThisProcess) return false;
            // A null list counts as no existing entries.
            if (globalFallbackNames != null)
            {
                foreach (var name in globalFallbackNames)
                {
                    // Ordinal, case-sensitive match on the shared name.
                    if (name == SharedName) return false;
                }
            }
            return true;
        }
    }
}
