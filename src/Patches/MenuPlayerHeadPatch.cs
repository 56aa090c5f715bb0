using SharePermissions.UI;

namespace SharePermissions.Patches
{
    // The lobby heads drawn on the menu's player heads: which toppers sit on the face.
    internal static class MenuPlayerHeadPatch
    {
        /// <summary>
        /// Topper ink that tops out below this row count (of 384) stays on the face: the highest
        /// face item (goggles) tops out at 253 rows, the lowest hat (pharaoh) at 254.
        /// </summary>
        private const int FaceLevelRows = 254;

        /// <summary>True when the piece's topper sits at face level rather than on or above the
        /// head. A topper the ink tables do not know fills the whole sheet and is not face level.</summary>
        internal static bool IsFaceLevel(string id)
        {
            return id != null && HeadArtInk.TopperInkRows.TryGetValue(id, out int rows) && rows < FaceLevelRows;
        }
    }
}
