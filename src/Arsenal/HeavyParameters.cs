namespace ForgeOrdnance.Arsenal;

/// <summary>A heavy weapon's spec together with the gear it is fitted to.</summary>
internal sealed record HeavyParameters(HeavyWeaponSpec Spec, uint GearId) : IOrdnanceDescribed
{
    /// <summary>The description reads the spec's figures.</summary>
    public System.Collections.Generic.IReadOnlyList<double> DescriptionValues => Spec.DescriptionValues;
}
