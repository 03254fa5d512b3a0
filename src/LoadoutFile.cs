using System;
using System.Collections.Generic;

namespace ForgeOrdnance;

/// <summary>Cleans a saved loadout's slots before they are used, noting each thing it changed.</summary>
internal static class LoadoutFile
{
    internal static string[] Clean(string[] slots, List<string> review)
    {
        if (slots == null)
        {
            review.Add("has no slots.");
            return Array.Empty<string>();
        }
        if (slots.Length > OrdnanceId.MaxLoadout)
            review.Add("has " + slots.Length + " slots; only the first " + OrdnanceId.MaxLoadout + " are kept.");
        var clean = new List<string>(Math.Min(slots.Length, OrdnanceId.MaxLoadout));
        for (int i = 0; i < slots.Length && i < OrdnanceId.MaxLoadout; i++)
        {
            var id = string.IsNullOrWhiteSpace(slots[i]) ? null : slots[i];
            // One instance, one slot, as LoadoutStore.Set keeps it.
            if (id != null && clean.Contains(id))
            {
                review.Add("slot " + (i + 1) + " repeats '" + id + "'; it is emptied.");
                id = null;
            }
            clean.Add(id);
        }
        // The store never ends in an empty slot.
        while (clean.Count > 0 && clean[clean.Count - 1] == null) clean.RemoveAt(clean.Count - 1);
        return clean.ToArray();
    }
}
