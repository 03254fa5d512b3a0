/*
 * Keeps the local player's loadout as an array of definition ids saved under one store key. Load
 * reads and cleans the saved array once. Get and Slots resolve the ids against the currently
 * loaded content. Set edits the array, saves it and raises Changed. KeysFor turns the slots into
 * the call keys that level rules permit.
 */
using System;
using System.Collections.Generic;
using ForgeCore;

namespace ForgeOrdnance;

/// <summary>
/// The local player's eight slots, remembered as definition ids and resolved
/// against whatever this game session actually contains.
/// </summary>
internal static class LoadoutStore
{
    private const string StoreKey = "EvtaNix.ForgeOrdnance";
    private const int MaximumSlots = OrdnanceId.MaxLoadout;

    internal static event Action Changed;

    internal static void Load()
    {
        var read = Store.Read<LoadoutSave>(StoreKey);
        if (read.Status == StoreStatus.Invalid)
            Plugin.Logger.Error($"Saved loadout {read.Detail}; starting empty.");
        var review = new List<string>();
        // A missing or invalid save yields an empty loadout; a valid one is cleaned, and each
        // issue found is logged.
        _slots = read.Status == StoreStatus.Ok ? LoadoutFile.Clean(read.Value.Slots, review)
            : Array.Empty<string>();
        foreach (var issue in review)
            Plugin.Logger.Error($"Saved loadout {read.Detail}: {issue}");
    }

    /// <summary>
    /// Returns null for an index past the stored array, an empty slot, or an id the current content
    /// lacks.
    /// </summary>
    internal static OrdnanceDefinition Get(int index) =>
        index < _slots.Length && _slots[index] is { } id
        && OrdnanceContent.Set.TryGetById(id, out var definition) ? definition : null;

    internal static OrdnanceDefinition[] Slots(int size)
    {
        var result = new OrdnanceDefinition[size];
        for (int index = 0; index < size; index++) result[index] = Get(index);
        return result;
    }

    internal static void Set(int index, OrdnanceDefinition definition)
    {
        if (index < 0 || index >= MaximumSlots)
            throw new ArgumentOutOfRangeException(nameof(index));
        // Pads with nulls up to index, clears any other slot holding the same id, then trims
        // trailing nulls. For example, setting slot 3 on [a] gives [a, null, null, x], and
        // clearing slot 3 again gives [a].
        var slots = new List<string>(_slots);
        while (slots.Count <= index) slots.Add(null);
        if (definition != null)
            for (int i = 0; i < slots.Count; i++)
                if (slots[i] == definition.Id) slots[i] = null;   // one instance, one slot
        slots[index] = definition?.Id;
        while (slots.Count > 0 && slots[slots.Count - 1] == null) slots.RemoveAt(slots.Count - 1);
        _slots = slots.ToArray();
        Save();
        Changed?.Invoke();
    }

    internal static List<uint> KeysFor(OrdnanceLevelRules rules)
    {
        var keys = new List<uint>();
        // Only the first LoadoutSize slots count; empty, unknown, non-callable or disallowed slots
        // are skipped, so the list can be shorter than count.
        int count = Math.Min(rules.LoadoutSize, _slots.Length);
        for (int i = 0; i < count; i++)
            if (_slots[i] is { } id && OrdnanceContent.Set.TryGetById(id, out var d)
                && d.Callable && rules.IsAllowed(d.Id)) keys.Add(d.Key);
        return keys;
    }

    private static void Save() =>
        Store.Write(StoreKey, new LoadoutSave { Slots = _slots });

    private static string[] _slots = Array.Empty<string>();
}
