using System.Collections.Generic;

namespace SharePermissions.UI;

///<summary>When to install this mod's own fallback tier into the global TMP font-asset list.</summary>
internal static class FallbackFontRules
{
    internal const string SharedName = "SP-CyrillicFallback";

    /// <summary>
    /// At most one attempt per process, and never a second copy when the global list already holds
    /// an asset named SharedName.
    /// </summary>
    internal static bool ShouldRegister(bool triedThisProcess, IEnumerable<string>? globalFallbackNames)
    {
        if (triedThisProcess) return false;
        // No list yet means no copy can be in it.
        if (globalFallbackNames == null) return true;
        foreach (var name in globalFallbackNames)
            if (string.Equals(name, SharedName, System.StringComparison.Ordinal))
                return false;
        return true;
    }
}
