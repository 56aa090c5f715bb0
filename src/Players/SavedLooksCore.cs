using System;
using System.Linq;

namespace SharePermissions.Players
{
    /// <summary>
    /// The saved-look slot file's parse and serialize, a UI-free and
    /// persistence-free core: the characters page keeps the slots, the
    /// panel, and the BepInEx config.
    /// </summary>
    internal static class SavedLooksCore
    {
        /// <summary>How many head looks the file holds.</summary>
        internal const int SlotCount = 5;

        /// <summary>The file's separator.</summary>
        internal const char Separator = '|';

        /// <summary>
        /// Parses the file's text: split on '|', each part through the
        /// slots parser. Missing parts or an empty file read as stock.
        /// </summary>
        internal static HeadLook[] Parse(string raw)
        {
            // Slots without a matching part keep HeadLook's default value.
            HeadLook[] slots = new HeadLook[SlotCount];
            if (string.IsNullOrEmpty(raw))
            {
                return slots;
            }
            // Parts beyond SlotCount are ignored.
            string[] parts = raw.Split(Separator);
            for (int i = 0; i < SlotCount && i < parts.Length; i++)
            {
                HeadLook look = AvatarSlotsCore.ParseConfig(parts[i]);
                // Whole looks are never kept in a slot, matching TrySave's refusal.
                slots[i] = look.IsWhole ? HeadLook.Stock : look;
            }
            return slots;
        }

        /// <summary>The file's text; an all-stock list serializes to nothing.</summary>
        internal static string ToConfig(HeadLook[] slots)
        {
            // An all-stock list writes "", which Parse reads back as stock.
            if (slots.All(s => s.IsStock))
            {
                return "";
            }
            // Always SlotCount parts. A shorter array is padded with empty parts and a longer one
            // is cut.
            return string.Join(
                Separator.ToString(),
                Enumerable.Range(0, SlotCount).Select(i => i < slots.Length ? AvatarSlotsCore.ToConfig(slots[i]) : ""));
        }

        /// <summary>
        /// The saved index of a look, -1 for stock or no match.
        /// </summary>
        internal static int IndexOf(HeadLook[] slots, HeadLook look)
        {
            if (look.IsStock)
            {
                return -1;
            }
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == look)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The first stock slot index, -1 when every slot is saved.</summary>
        internal static int FirstFree(HeadLook[] slots)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i].IsStock)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Saves the look into the first stock slot. False when refused
        /// (stock, already saved, whole, or slots full).
        /// </summary>
        internal static bool TrySave(HeadLook[] slots, HeadLook look)
        {
            // Stock and whole looks and duplicates are refused before searching for room.
            if (look.IsStock || look.IsWhole || IndexOf(slots, look) >= 0)
            {
                return false;
            }
            int free = FirstFree(slots);
            if (free < 0)
            {
                return false;
            }
            // Takes the lowest free index, so after a Remove saved slots need not be contiguous.
            slots[free] = look;
            return true;
        }

        /// <summary>
        /// Clears one slot; false for an index out of range or a stock slot.
        /// </summary>
        internal static bool Remove(HeadLook[] slots, int index)
        {
            // Clearing an already stock slot reports no change.
            if (index < 0 || index >= slots.Length || slots[index].IsStock)
            {
                return false;
            }
            slots[index] = HeadLook.Stock;
            return true;
        }
    }
}
