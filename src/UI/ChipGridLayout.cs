/*
 * Arithmetic for a grid of equal cells: cell width from the total width and gaps, cell origins row
 * by row from the top, and a font size scaled to the widest caption.
 */
namespace SharePermissions.UI
{
    /// <summary>
    /// Fixed-cell grid for same-size picks.
    /// </summary>
    internal static class ChipGridLayout
    {
        internal static float CellWidth(float width, int columns, float gap) =>
            columns > 0 ? (width - gap * (columns - 1)) / columns : 0f;

        /// <summary>Cell origins under a bottom-left anchor.</summary>
        internal static (float x, float y)[] Cells(
            int count, int columns, float width,
            float cellHeight, float gap, out float height)
        {
            if (count <= 0 || columns <= 0)
            {
                height = 0f;
                return new (float x, float y)[0];
            }
            var rows = (count + columns - 1) / columns;
            // For example, 5 items in 3 columns with cell height 20 and gap 6 give 2 rows and
            // height 46. At width 300 the cells are 96 wide, item 0 sits at (0, 26) and item 4 at
            // (102, 0).
            height = rows * cellHeight + (rows - 1) * gap;
            var cellWidth = CellWidth(width, columns, gap);
            var cells = new (float x, float y)[count];
            for (var index = 0; index < count; index++)
            {
                var column = index % columns;
                var row = index / columns;
                cells[index] = (
                    column * (cellWidth + gap),
                    height - (row + 1) * cellHeight - row * gap);
            }
            return cells;
        }

        internal static float FitFont(
            float baseSize, float widestCaption, float cellWidth, float padding) =>
            baseSize * TabBandLayout.FitScale(widestCaption, cellWidth - 2f * padding);
    }
}
