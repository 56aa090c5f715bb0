using System.Collections.Generic;

namespace SharePermissions.Net;

// Which live keys a host change clears: every live key that is neither carried nor
// listed as do-not-save.
internal static class HandoverCategories
{
    internal static List<string> ToClear(
        IEnumerable<string> live, IEnumerable<string> carried, IEnumerable<string> doNotSave)
    {
        // Example: live {a,b,c}, carried {a}, doNotSave {c} clears [b]. A key repeated in live is
        // listed once per occurrence.
        var keep = new HashSet<string>(carried);
        keep.UnionWith(doNotSave);

        var clear = new List<string>();
        foreach (var key in live)
        {
            if (!keep.Contains(key)) clear.Add(key);
        }

        return clear;
    }
}
