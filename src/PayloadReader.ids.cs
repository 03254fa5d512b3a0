using System;
using System.Text.Json;

namespace ForgeOrdnance;

internal static partial class PayloadReader
{
    /// The id is used as the replicated prefab id, which the game limits to 16 bits.
    internal static uint ReplicatedPrefabId(uint id, string field)
    {
        // For example, 65535 passes and 65536 is refused with the field name attached.
        if (id <= ushort.MaxValue) return id;
        throw new PayloadParameterException(field,
            $"data block {id} cannot be spawned because the game's replicated prefab ID is limited to {ushort.MaxValue}.");
    }

    /// Absent means the default look (""). A value that is not a look id, or a look id that is
    /// not registered, is refused.
    internal static string Look(JsonElement payload, Func<string, bool> isRegistered)
    {
        if (!payload.TryGetProperty("Look", out var look)) return "";

        // A non-string Look, such as a number or null, becomes a null id and is refused by the
        // format check below.
        var id = look.ValueKind == JsonValueKind.String ? look.GetString() : null;
        if (!TurretLookBook.IsLookId(id))
            throw new PayloadParameterException("Look", "must be a turret look written Pack:item.");
        // Registration is checked only after the format passes, so isRegistered never sees a
        // malformed id.
        if (!isRegistered(id!))
            throw new PayloadParameterException("Look",
                $"'{id}' is not a registered turret look (its package is not installed, or registered it under another name).");
        return id!;
    }
}
