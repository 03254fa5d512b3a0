/*
 * Holds one level's ordnance rules as an immutable record; each init-only property has a default:
 * settings constants, multipliers of 1, both menus on, no authored loadouts and no drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeOrdnance;

public sealed record OrdnanceLevelRules
{
    public int LoadoutSize { get; init; } = OrdnanceSettings.DefaultLoadoutSize;
    public IReadOnlyList<string>? Allowed { get; init; }
    public double CooldownMultiplier { get; init; } = 1;
    public double UsesMultiplier { get; init; } = 1;
    public double MaxThrowDistance { get; init; } = OrdnanceSettings.DefaultMaxThrowDistance;
    public bool LobbyPicker { get; init; } = true;
    public bool CallMenu { get; init; } = true;
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Loadouts { get; init; } = AuthoredLoadouts.None;
    public IReadOnlyList<OrdnanceLevelDrop> Drops { get; init; } = Array.Empty<OrdnanceLevelDrop>();

    /// <summary>
    /// A null Allowed list permits every id; otherwise the id must equal an entry exactly,
    /// case-sensitive.
    /// </summary>
    public bool IsAllowed(string id) => Allowed == null || Allowed.Contains(id, StringComparer.Ordinal);
}
