using System.Collections.Generic;
namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The supply and restock interval a round's keys ask for.
/// </summary>
internal sealed record SupplyRule(int Supply, float Restock)
{
    internal const string SupplyField = "Supply";
    internal const string RestockField = "Restock";

    /// <summary>The most supply a round may name.</summary>
    internal const int SupplyMax = 10000;

    /// <summary>
    /// The longest restock interval, in seconds.
    /// </summary>
    internal const double RestockMax = 3600;

    /// <summary>
    /// The restock interval used when the keys name none.
    /// </summary>
    internal const float DefaultRestock = 3;

    /// <summary>
    /// What the keys ask for, or <c>null</c> when they name neither a supply nor a restock.
    /// </summary>
    internal static SupplyRule? From(IReadOnlyDictionary<string, double> overrides)
    {
        var hasSupply = overrides.TryGetValue(SupplyField, out var supply);
        var hasRestock = overrides.TryGetValue(RestockField, out var interval);
        // A named restock alone yields zero supply; a supply alone gets the 3-second default
        // restock.
        return !hasSupply && !hasRestock
            ? null
            : new SupplyRule(hasSupply ? (int)supply : 0, hasRestock ? (float)interval : DefaultRestock);
    }
}
