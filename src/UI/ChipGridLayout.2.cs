using System;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// The math behind <seealso cref="ChipGrid"/>: cell width from columns, row count from how
/// many cells are showing, and one type size fitted to the widest caption. Kept apart from
/// Unity objects so it can be checked on its own.
/// </summary>
internal static class ChipGridLayout
{
    /// <summary>The width of one of `columns` cells across `width`, separated by `gap`.</summary>
    internal static float CellWidth(float width, int columns, float gap) =>
        columns > 0 ? (width - gap * (columns - 1)) / columns : 0f;

    /// <summary>
    /// Where every cell goes: row-major, the first row at the top, positions measured from
    /// the bottom-left corner of a block `height` tall.
    /// </summary>
    internal static (float X, float Y)[] Cells(int count, int columns, float width, float cellHeight, float gap, out float height)
    {
        // No cells or no columns gives an empty block of height zero.
        if (count <= 0 || columns <= 0) { height = 0f; return Array.Empty<(float, float)>(); }
        int rows = (count + columns - 1) / columns;
        height = rows * cellHeight + (rows - 1) * gap;
        float cell = CellWidth(width, columns, gap);
        (float, float)[] cells = new (float, float)[count];
        for (int i = 0; i < count; i++)
        {
            int column = i % columns;
            int row = i / columns;
            // Y counts down from the top: row 0 sits at height - cellHeight, so the first row is
            // uppermost even though positions are measured from the bottom.
            cells[i] = (column * (cell + gap), height - (row + 1) * cellHeight - row * gap);
        }
        return cells;
    }

    /// <summary>
    /// One type size for the whole grid: the cells must match, and the widest caption is the
    /// one that has to fit inside a cell less its padding.
    /// </summary>
    internal static float FitFont(float baseSize, float widestCaption, float cellWidth, float padding) =>
        baseSize * TabBandLayout.FitScale(widestCaption, cellWidth - 2f * padding);
}
