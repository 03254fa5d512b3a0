using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeOrdnance;

/// <summary>
/// One category's identity, display order and beam colour, fixed once registered.
/// </summary>
public sealed class OrdnanceCategoryInfo
{
    internal OrdnanceCategoryInfo(string id, System.Func<string> name, int order, uint beamColour)
    {
        Id = id;
        NameOf = name;
        Order = order;
        BeamColour = beamColour;
    }

    public string Id { get; }
    internal System.Func<string> NameOf { get; }
    /// <summary>Recomputed each call, so a locale loaded after registration still shows in the loadout.</summary>
    public string Name => NameOf();
    public int Order { get; }
    public uint BeamColour { get; }
}

/// <summary>
/// The categories an ordnance can wear. The four built-ins always exist; more
/// may be registered.
/// </summary>
internal sealed class CategoryRegistry
{
    public const string Supply = "Supply";
    public const string Defensive = "Defensive";
    public const string Offensive = "Offensive";
    public const string Weapon = "Weapon";

    private readonly Dictionary<string, OrdnanceCategoryInfo> _all = new(StringComparer.Ordinal);

    public CategoryRegistry(System.Func<string, System.Func<string>> builtinName)
    {
        // Built-ins register before any others, so a later attempt to reuse one of these ids
        // throws.
        Register(Supply, builtinName(Supply), 0, 0x3FA9FF);
        Register(Defensive, builtinName(Defensive), 1, 0x7CFF8A);
        Register(Weapon, builtinName(Weapon), 2, 0xFFFFFF);
        // Order 3 is left free between Weapon and Offensive for a registered category to sit
        // between them.
        Register(Offensive, builtinName(Offensive), 4, UnknownBeamColour);
    }

    public void Register(string id, System.Func<string> name, int order, uint beamColour)
    {
        // Ids must be non-empty letters and digits only; spaces, punctuation and underscores are
        // refused.
        if (string.IsNullOrEmpty(id) || !id.All(char.IsLetterOrDigit))
            throw new ArgumentException("A category id is a plain name of letters and digits.", nameof(id));
        ArgumentNullException.ThrowIfNull(name);
        // The colour is masked to its low 24 bits, so any alpha byte passed in is dropped.
        if (!_all.TryAdd(id, new OrdnanceCategoryInfo(id, name, order, beamColour & 0xFFFFFFu)))
            throw new InvalidOperationException($"Category '{id}' is already registered.");
    }

    public bool TryGet(string id, out OrdnanceCategoryInfo info) => _all.TryGetValue(id, out info!);

    /// <summary>The order the loadout presents them in, then by id for a stable tie.</summary>
    public IEnumerable<OrdnanceCategoryInfo> Ordered =>
        _all.Values.OrderBy(c => c.Order).ThenBy(c => c.Id, StringComparer.Ordinal);

    /// <summary>
    /// The colour an unknown category's beam wears: the Offensive one.
    /// </summary>
    public const uint UnknownBeamColour = 0xFF6A1F;

    /// <summary>
    /// An unregistered id falls back rather than throwing, so a stray category still draws a beam.
    /// </summary>
    public uint BeamColour(string id) =>
        _all.TryGetValue(id, out var c) ? c.BeamColour : UnknownBeamColour;
}
