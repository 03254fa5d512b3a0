namespace ForgeOrdnance;

/// One field a prefab accepts from a level's Overrides.
public sealed record OrdnanceOverrideField(string Name, double Min, double Max, bool Whole = false);
