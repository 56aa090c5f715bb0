/*
 * Names an animation by Id and holds its tracks; neither starts null.
 */
using System;

namespace SharePermissions.UI
{
    internal sealed class HeadAnim
    {
        internal string Id = "";
        internal Track[] Tracks = Array.Empty<Track>();
    }
}
