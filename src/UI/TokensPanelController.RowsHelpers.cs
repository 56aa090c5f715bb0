/*
 * Builds the scroll-view elements the Access tab reuses and rewrites the text of labels after
 * creation. BuildRowPool creates a numbered set of clickable rows whose callbacks pass back their
 * slot index, optionally adding a caption label after each row. MakeLabel and Relabel create and
 * re-wrap rich-text labels at a 250-wide layout, and the status setters store a section's status
 * text for Refresh's visibility checks before restyling its label. Every element is looked up
 * through its KitScrollRow, which Refresh and SetTabVisible use to show or hide it.
 */
namespace SharePermissions.UI
{
    using System;
    using SharePermissions.Core;
    using SharePermissions.Net;
    using SharePermissions.Players;
    using SharePermissions.UI.Kit;
    using TMPro;
    using UnityEngine;

    internal sealed partial class TokensPanelController
    {
        private (KitButton[] rows, KitScrollRow[] elems) BuildRowPool(int count, Action<int> onClick, Action<int> afterRow = null)
        {
            KitButton[] rows = new KitButton[count];
            KitScrollRow[] elems = new KitScrollRow[count];
            for (int i = 0; i < count; i++)
            {
                // A per-iteration copy, so each row's click reports its own slot instead of the
                // loop's final value.
                int slot = i;
                page.AddElementToScrollView((Transform sv) =>
                {
                    KitButton rowBtn = MenuKit.CreateREPOButton("", () => onClick(slot), sv);
                    rowBtn.labelTMP.richText = true;
                    rowBtn.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(rowBtn, new Vector2(250f, 24f));
                    rows[slot] = rowBtn;
                    return rowBtn.rectTransform;
                }, 0f, 2f);
                // Read right after the builder call; if the builder did not run, the slot stays
                // null, which Refresh's null checks skip.
                elems[i] = rows[i] != null ? rows[i].GetComponent<KitScrollRow>() : null;
                // Runs after the row is added, so a caption label follows its row in the scroll
                // view.
                afterRow?.Invoke(slot);
            }
            return (rows, elems);
        }

        private void AddStaticLabel(string richText)
        {
            KitScrollRow elem = ElemOf(MakeLabel(richText));
            // Only elements that exist are tracked for SetTabVisible.
            if (elem != null) { staticElems.Add(elem); }
        }

        private KitLabel MakeLabel(string richText)
        {
            KitLabel made = null;
            page.AddElementToScrollView((Transform sv) =>
            {
                KitLabel label = MenuKit.CreateREPOLabel(richText, sv);
                label.labelTMP.richText = true;
                label.labelTMP.fontSize = 14f;
                MenuUiHelpers.SizeWrappedLabel(label, richText, 250f);
                made = label;
                return label.rectTransform;
            }, 0f, 6f);
            // Null if the builder did not run; ElemOf and Relabel both accept null.
            return made;
        }

        private static string Hint(string text)
        {
            return $"<size=75%><color=#6f7d88>{text}</color></size>";
        }

        /// <summary>
        /// The scroll-row component is what visibility is set on.
        /// </summary>
        private static KitScrollRow ElemOf(KitLabel label) => label != null ? label.GetComponent<KitScrollRow>() : null;

        // Re-wrap after a text change, so a swapped caption's height matches
        private static void Relabel(KitLabel label, string text)
        {
            if (label == null) { return; }
            label.labelTMP.text = text;
            MenuUiHelpers.SizeWrappedLabel(label, text, 250f);
        }

        private void SetIssuedStatus(string text)
        {
            issuedStatusText = text;
            // Stores the plain text for Refresh's length check and shows the styled copy; empty
            // text clears the label.
            Relabel(issuedStatus, text.Length == 0 ? "" : $"<size=75%><color=#ffa726>{text}</color></size>");
        }

        private void SetProtectedStatus(string text)
        {
            protectedStatusText = text;
            Relabel(protectedStatus, text.Length == 0 ? "" : $"<size=75%><color=#ffa726>{text}</color></size>");
        }

        private void SetHeldStatus(string text)
        {
            heldStatusText = text;
            // Held-grant status uses the grey #6f7d88 rather than the #ffa726 of the other
            // sections.
            Relabel(heldStatus, text.Length == 0 ? "" : $"<size=75%><color=#6f7d88>{text}</color></size>");
        }

        private void SetBanStatus(string text)
        {
            banStatusText = text;
            Relabel(banStatus, text.Length == 0 ? "" : $"<size=75%><color=#ffa726>{text}</color></size>");
        }
    }
}
