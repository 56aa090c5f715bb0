using System;
using SharePermissions.UI.Kit;
using UnityEngine;

namespace SharePermissions.UI
{
    /// <summary>
    /// A second, smaller tab strip inside one tab of the Mod panel (the Members tab's In lobby /
    /// Recent / Bans, the Access tab's sections). It is a row at the top of the page's scroll list,
    /// drawn as a FlatTabBand across the content column; the tab that owns it shows and hides it
    /// with its own rows, and repaints it with the picked cell.
    /// </summary>
    internal sealed class PanelSubBand
    {
        private const float Height = 22f;
        private const float CaptionPad = 6f;

        private readonly FlatTabBand band;
        private readonly KitScrollRow row;

        /// <summary>
        /// Builds the strip as the first row of <paramref name="page"/>'s list, one cell per caption;
        /// <paramref name="onPick"/> gets the clicked cell's index.
        /// </summary>
        internal PanelSubBand(KitPopupPage page, string name, string[] captions, Action<int> onPick)
        {
            FlatTabBand made = null;
            RectTransform holder = null;
            page.AddElementToScrollView(sv =>
            {
                holder = HeadPreview.NewRect(name, sv);
                holder.anchorMin = holder.anchorMax = Vector2.zero;
                holder.pivot = Vector2.zero;
                holder.sizeDelta = new Vector2(page.contentWidth, Height);
                made = FlatTabBand.Create(holder, Vector2.zero, page.contentWidth, Height, captions, onPick, CaptionPad);
                return holder;
            }, 0f, 6f);
            band = made;
            row = holder != null ? holder.GetComponent<KitScrollRow>() : null;
            if (row == null)
                return;
            // The tab's own rows may already be in the list; the strip goes above all of them.
            // Only the owning tab's rows are visible beside it, so the first place is its place.
            row.transform.SetAsFirstSibling();
            page.scrollView.UpdateElements();
        }

        internal void Show(bool visible)
        {
            if (row != null)
                row.visibility = visible;
        }

        /// <summary>Marks <paramref name="active"/> as the picked cell and rewrites every caption.</summary>
        internal void Paint(int active, Func<int, string> caption)
        {
            band?.Paint(active, caption);
        }
    }
}
