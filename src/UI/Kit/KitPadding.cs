/*
 * An immutable set of four edge insets (left, top, right, bottom), fixed at construction because
 * the struct and its fields are readonly.
 */
using UnityEngine;

namespace SharePermissions.UI.Kit;

internal readonly struct KitPadding
{
    public readonly float left;
    public readonly float top;
    public readonly float right;
    public readonly float bottom;
    public KitPadding(float left, float top, float right, float bottom)
    {
        this.left = left;
        this.top = top;
        this.right = right;
        this.bottom = bottom;
    }
}
