namespace ForgeOrdnance.Arsenal;

/// <summary>Which mounted weapon a heavy gun uses, if any.</summary>
internal enum HeavyMuzzle { None, Mg, Amr }
