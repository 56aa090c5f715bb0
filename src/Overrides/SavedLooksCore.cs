using System;
using System.Linq;

namespace SharePermissions.Overrides
{
    // Five local save slots for your own head looks. Order is the stored order; saving fills the first free slot
    // and is refused once all slots are taken. A whole-avatar look never belongs here.
    internal static class SavedLooksCore
    {
        internal const int SlotCount = 5;
        internal const char Separator = '|';

        // Lenient load of the persisted form: always exactly 5 slots; a short or empty string yields empty slots.
        // Every slot goes through AvatarSlotsCore's parser, and a whole-avatar look lands as stock.
        internal static HeadLook[] Parse(string raw)
        {
            // A fresh array holds default looks, which the other methods treat as empty slots.
            var slots = new HeadLook[SlotCount];
            if (string.IsNullOrEmpty(raw)) return slots;
            var parts = raw.Split(Separator);
            // Extra '|' parts beyond five are ignored.
            for (var i = 0; i < SlotCount && i < parts.Length; i++)
            {
                var look = AvatarSlotsCore.ParseConfig(parts[i]);
                // A whole-avatar look is stored as empty, so it frees its slot rather than being
                // kept.
                slots[i] = look.IsWhole ? HeadLook.Stock : look;
            }
            return slots;
        }

        // Wire/disk form: the five slot codes joined by '|'; an all-empty list serializes as "" (the absent form).
        internal static string ToConfig(HeadLook[] slots)
        {
            // Slots past the array's length serialize as empty, so a shorter array still yields
            // five fields.
            if (slots.All(delegate (HeadLook s) { return s.IsStock; })) return "";
            return string.Join(Separator.ToString(),
                Enumerable.Range(0, SlotCount).Select(delegate (int i) { return i < slots.Length ? AvatarSlotsCore.ToConfig(slots[i]) : ""; }));
        }

        // Slot holding this look, or -1.
        internal static int IndexOf(HeadLook[] slots, HeadLook look)
        {
            // Stock marks an empty slot, so it is never reported as saved.
            if (look.IsStock) return -1;
            for (var i = 0; i < slots.Length; i++) if (slots[i] == look) return i;
            return -1;
        }

        // First free (empty) slot, or -1 when full.
        internal static int FirstFree(HeadLook[] slots)
        {
            for (var i = 0; i < slots.Length; i++) if (slots[i].IsStock) return i;
            return -1;
        }

        // Save = append to the first free slot. Refused for stock, whole-avatar, a duplicate, or when full.
        internal static bool TrySave(HeadLook[] slots, HeadLook look)
        {
            // Duplicate check first, so the same look never takes two slots.
            if (look.IsStock || look.IsWhole || IndexOf(slots, look) >= 0) return false;
            var free = FirstFree(slots);
            if (free < 0) return false;
            slots[free] = look;
            return true;
        }

        // Remove the saved look in local slot `index`, leaving the others in place. False when the slot's stock.
        internal static bool Remove(HeadLook[] slots, int index)
        {
            if (index < 0 || index >= slots.Length || slots[index].IsStock) return false;
            // Later slots are not shifted; the freed slot is the next one TrySave fills.
            slots[index] = HeadLook.Stock;
            return true;
        }
    }
}
