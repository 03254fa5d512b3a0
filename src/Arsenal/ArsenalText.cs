using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeUI;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The heavy pack's names. It gives a call-in's display name by its id (the id itself when unknown), and one gear name
/// per heavy weapon model. Each model is named only once, even when loaded again.
/// </summary>
internal static class ArsenalText
{
    /// <summary>
    /// An unknown id is shown as the id itself.
    /// </summary>
    internal static string CallIn(string id) => OrdnanceContent.Set.TryGetById(id, out var def) ? OrdnanceContent.Name(def) : id;

    /// <summary>One gear name per heavy model.</summary>
    internal static void NameHeavyWeapons()
    {
        foreach (var definition in OrdnanceContent.Set.Definitions)
        {
            // Only heavy weapon definitions get a gear name.
            if (definition.Parameters is not HeavyParameters heavy) continue;
            var marker = HeavyModels.Marker(heavy.Spec.ModelHash);
            // Add returns false for a marker already named, so loading again never names it twice.
            if (NamedMarkers.Add(marker)) UIKit.GearName(marker, () => OrdnanceContent.Name(definition));
        }
    }

    private static readonly HashSet<string> NamedMarkers = new(StringComparer.Ordinal);
}
