using System.Collections.Generic;

namespace ForgeOrdnance;

/// <summary>One ammunition type's parameters. DescriptionValues supplies the numbers
/// inserted into the item description.</summary>
internal sealed record GearParameters(uint GearId, float AmmoRatio, float Lifetime,
    bool Pickable, SentryStrength Strength, string Look) : IOrdnanceDescribed
{
    /// <summary>
    /// Only Lifetime is inserted into the description; the other parameters never appear in it.
    /// </summary>
    public IReadOnlyList<double> DescriptionValues => new[] { (double)Lifetime };
}
