using System.Collections.Generic;

namespace ForgeOrdnance;

/// <summary>An Item payload's parameters: the items it delivers, as parsed by
/// <see cref="ItemList.Parse"/>.</summary>
internal sealed record ItemParameters(IReadOnlyList<ItemList.Entry> Items);
