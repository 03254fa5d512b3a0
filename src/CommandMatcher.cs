using System.Collections.Generic;

namespace ForgeOrdnance;

/// <summary>Matches the arrows typed so far against the codes of a loadout.</summary>
internal static class CommandMatcher
{
    /// <summary>How the typed arrows match, and for Exact the loadout index they name.</summary>
    internal readonly record struct Result(MatchKind Kind, int Index);

    /// <summary>
    /// Exact when the typed arrows are a whole code (the first such slot), Prefix when they start
    /// one or more codes, else None. Empty slots are skipped.
    /// </summary>
    internal static Result Match(IReadOnlyList<OrdnanceDefinition?> loadout, IReadOnlyList<Direction> typed)
    {
        bool prefix = false;
        for (int i = 0; i < loadout.Count; i++)
        {
            var code = loadout[i]?.Code;
            if (code == null || !Starts(code, typed)) continue;
            if (code.Count == typed.Count) return new Result(MatchKind.Exact, i);
            prefix = true;
        }
        return new Result(prefix ? MatchKind.Prefix : MatchKind.None, -1);
    }

    /// <summary>Whether code begins with the given steps (a code begins with itself).</summary>
    internal static bool Starts(IReadOnlyList<Direction> code, IReadOnlyList<Direction> steps)
    {
        if (steps.Count > code.Count) return false;
        for (int i = 0; i < steps.Count; i++)
            if (code[i] != steps[i]) return false;
        return true;
    }
}
