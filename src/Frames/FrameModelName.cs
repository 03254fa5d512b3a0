using System;
using ForgeCore;

namespace ForgeOrdnance.Frames;

/// The icon name of a pack-authored suit's mark: the model's pack, with `mark-` before its item.
internal static class FrameModelName
{
    /// <summary>
    /// Example: "Forge:titan" gives "Forge:mark-titan". Anything that is not Pack:item throws
    /// ArgumentException rather than a StrictJsonException.
    /// </summary>
    public static string MarkIcon(string model)
    {
        if (!PackItem.TrySplit(model, out var pack, out var item))
        {
            throw new ArgumentException($"'{model}' is not Pack:item.", nameof(model));
        }
        return $"{pack}:mark-{item}";
    }
}
