using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance;

/// <summary>
/// The Item payload's list: "Items" is an array of { "Item": persistent ID or block name,
/// "Count": 1..4, "AmmoRatio": 0..1 }. A pod has four bays, so the counts add up to at most four
/// pickups.
/// </summary>
internal static class ItemList
{
    internal const int MaxPickups = 4;

    private static readonly string[] EntryFields = { "Item", "Count", "AmmoRatio" };

    /// <summary>One listed item: its block, how many pickups of it and how full each one is.</summary>
    internal sealed record Entry(uint Id, int Count, float AmmoRatio);

    /// <summary>Reads the list; resolve turns an (id, name) reference into a block id, or null
    /// when there is no such item.</summary>
    internal static IReadOnlyList<Entry> Parse(JsonElement payload, Func<uint?, string, uint?> resolve)
    {
        PayloadReader.OnlyKnown(payload, "Items");
        if (!payload.TryGetProperty("Items", out var items) || items.ValueKind != JsonValueKind.Array
            || items.GetArrayLength() == 0)
            throw new StrictJsonException("Items", "is required: an array of 1 to " + MaxPickups + " items.");
        var list = new List<Entry>();
        int index = 0, total = 0;
        foreach (var item in items.EnumerateArray())
        {
            string at = "Items[" + index++ + "].";
            StrictJson.OnlyKnown(item, at, EntryFields);
            var (id, name) = StrictJson.Reference(item, at, "Item");
            uint block = resolve(id, name) ?? throw new StrictJsonException(at + "Item",
                "no item block " + (id is { } n ? n.ToString() : "'" + name + "'") + " in this install.");
            int count = (int)StrictJson.Integer(item, at, "Count", 1, 1, MaxPickups);
            float ratio = (float)StrictJson.Number(item, at, "AmmoRatio", 1, 0, 1);
            total += count;
            if (total > MaxPickups)
                throw new StrictJsonException("Items", "holds " + total + " pickups or more; a pod has room for " + MaxPickups + ".");
            list.Add(new Entry(block, count, ratio));
        }
        return list;
    }

    /// <summary>One id per pickup, in list order, with each pickup's ammo ratio at the same index.</summary>
    internal static uint[] Expand(IReadOnlyList<Entry> items, out float[] ratios)
    {
        var ids = new List<uint>();
        var fill = new List<float>();
        foreach (var item in items)
            for (int i = 0; i < item.Count; i++)
            {
                ids.Add(item.Id);
                fill.Add(item.AmmoRatio);
            }
        ratios = fill.ToArray();
        return ids.ToArray();
    }

    /// <summary>The amount a pickup carries: its block's maximum scaled by the ratio.</summary>
    internal static float AmmoPoints(float max, float ratio) => max * ratio;
}
