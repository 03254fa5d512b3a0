namespace ForgeOrdnance;

/// <summary>How a name matches: not at all, by prefix, or exactly.</summary>
internal enum MatchKind { None, Prefix, Exact }
