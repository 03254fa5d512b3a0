/*
 * Checks a payload's property names against the known names through StrictJson, always passing
 * Type as an extra field.
 */
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance;

internal static partial class PayloadReader
{
    static readonly string[] TypeField = { "Type" };

    internal static void OnlyKnown(JsonElement payload, params string[] known)
        => StrictJson.OnlyKnown(payload, "", known, TypeField);
}
