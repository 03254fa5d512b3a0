using System.Collections.Generic;

namespace ForgeOrdnance;

/// <summary>The host's verdict on a loadout: why it was refused, in words, or the definitions it
/// accepted in slot order.</summary>
internal readonly record struct LoadoutResult(Rejection Reason, string Detail, IReadOnlyList<OrdnanceDefinition> Accepted)
{
    internal bool Ok => Reason == Rejection.None;
}

/// <summary>Checks a loadout, as definition keys in slot order, against the loaded set and the
/// level's rules.</summary>
internal static class LoadoutValidator
{
    internal static LoadoutResult Validate(IReadOnlyList<uint> keys, DefinitionSet set, OrdnanceLevelRules rules)
    {
        if (keys.Count > rules.LoadoutSize)
            return Refused(Rejection.LoadoutInvalid, "holds " + keys.Count + " call-ins; this level allows at most " + rules.LoadoutSize + ".");
        var accepted = new List<OrdnanceDefinition>(keys.Count);
        foreach (var key in keys)
        {
            if (!set.TryGet(key, out var definition))
                return Refused(Rejection.UnknownDefinition, "call-in key " + key + " is not loaded.");
            if (accepted.Contains(definition))
                return Refused(Rejection.LoadoutInvalid, "'" + definition.Id + "' is in the loadout twice.");
            if (!definition.Callable)
                return Refused(Rejection.LoadoutInvalid, "'" + definition.Id + "' cannot be called.");
            if (!rules.IsAllowed(definition.Id))
                return Refused(Rejection.LoadoutInvalid, "'" + definition.Id + "' is not allowed in this level.");
            // Checked against the slots before it, as if it were added to the end.
            if (CodeConflict(accepted, accepted.Count, definition) is { } clash)
                return Refused(Rejection.LoadoutInvalid, "'" + definition.Id + "' has a code that clashes with '" + clash.Id + "'.");
            accepted.Add(definition);
        }
        return new LoadoutResult(Rejection.None, "", accepted);
    }

    /// <summary>
    /// The first definition in another slot whose code starts the chosen one's, or is started by
    /// it; typing the shorter would always name it first. Empty slots and the chosen definition
    /// itself do not clash.
    /// </summary>
    internal static OrdnanceDefinition? CodeConflict(IReadOnlyList<OrdnanceDefinition?> slots, int slot, OrdnanceDefinition chosen)
    {
        for (int i = 0; i < slots.Count; i++)
        {
            var other = slots[i];
            if (i == slot || other == null || other.Id == chosen.Id) continue;
            if (CommandMatcher.Starts(other.Code, chosen.Code) || CommandMatcher.Starts(chosen.Code, other.Code))
                return other;
        }
        return null;
    }

    private static LoadoutResult Refused(Rejection reason, string detail) =>
        new LoadoutResult(reason, detail, System.Array.Empty<OrdnanceDefinition>());
}
