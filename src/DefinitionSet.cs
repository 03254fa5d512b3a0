using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeOrdnance;

/// <summary>
/// Every ordnance definition from every loaded mod data folder, after cross mod validation: no two
/// definitions share an Id (or, vanishingly unlikely, a network key), the checks a single folder can
/// do are already done by DefinitionParser.
/// </summary>
internal sealed class DefinitionSet
{
    /// <summary>
    /// _byId and _byKey are filled together, so each definition is reachable by both its Id and its
    /// network key, or by neither.
    /// </summary>
    private readonly Dictionary<uint, OrdnanceDefinition> _byKey = new();
    private readonly Dictionary<string, OrdnanceDefinition> _byId = new(StringComparer.Ordinal);

    private DefinitionSet()
    {
    }

    public IReadOnlyList<OrdnanceDefinition> Definitions { get; private set; } = [];

    /// <summary>A hash over every definition in the set.</summary>
    public ulong Hash { get; private set; }

    public bool TryGet(uint key, out OrdnanceDefinition definition) => _byKey.TryGetValue(key, out definition);
    public bool TryGetById(string id, out OrdnanceDefinition definition) => _byId.TryGetValue(id, out definition);

    /// <summary>
    /// Builds the set from parsed definitions. On a duplicate Id or network key the first definition
    /// is kept and the later one is skipped with an error.
    /// </summary>
    public static DefinitionSet Build(IEnumerable<OrdnanceDefinition> definitions, List<string> errors)
    {
        DefinitionSet set = new();

        foreach (OrdnanceDefinition definition in definitions)
        {
            // The Id is checked before the key, so a true duplicate is reported as a duplicate Id
            // and not as a hash collision; the first one in input order wins.
            if (set._byId.TryGetValue(definition.Id, out OrdnanceDefinition existing))
            {
                errors.Add($"{definition.SourceFile}: Id '{definition.Id}' is already defined in {existing.SourceFile}; this entry is skipped.");
                continue;
            }

            if (set._byKey.TryGetValue(definition.Key, out OrdnanceDefinition colliding))
            {
                errors.Add($"{definition.SourceFile}: Id '{definition.Id}' has the same network hash as '{colliding.Id}' ({colliding.SourceFile}); rename one. This entry is skipped.");
                continue;
            }

            set._byId.Add(definition.Id, definition);
            set._byKey.Add(definition.Key, definition);
        }

        // Ordinal order by Id makes Definitions, and so Hash, independent of file and load order.
        set.Definitions = set._byId.Values.OrderBy(d => d.Id, StringComparer.Ordinal).ToArray();
        set.Hash = Hashing.SetHash(set.Definitions);
        return set;
    }

    /// <summary>
    /// This is built through Build so that Hash here is whatever SetHash gives for no definitions,
    /// matching an empty load.
    /// </summary>
    public static DefinitionSet Empty { get; } = Build([], new List<string>());
}
