/*
 * Validates a level's override values against the fields a payload type accepts, returning the
 * first error message found, or null when every value passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ForgeOrdnance;

internal static class OverrideCheck
{
    internal static readonly IReadOnlyDictionary<string, double> None = new Dictionary<string, double>();

    internal static string? Check(IReadOnlyList<OrdnanceOverrideField> fields,
        IReadOnlyDictionary<string, double> values, string payloadType)
    {
        // Scanning stops at the first failing value, so at most one message is reported.
        foreach (var (name, number) in values)
        {
            OrdnanceOverrideField? field = null;
            foreach (var candidate in fields)
            {
                if (candidate.Name != name) continue;
                field = candidate;
                break;
            }
            // An unknown name gets a message that lists the accepted names, or says that none are
            // accepted when the list is empty.
            if (field == null)
                return $"{name}: payload {payloadType} does not accept this field"
                    + (fields.Count == 0 ? " (it accepts no Overrides)" : $" (it accepts {string.Join(", ", Names(fields))})");

            // NaN and infinities fail; with Min 0, Max 10 and Whole set, 2.5 fails the floor test
            // and 10 passes, since both bounds are inclusive.
            if (!double.IsFinite(number) || number < field.Min || number > field.Max
                || field.Whole && number != Math.Floor(number))
                return $"{name}: must be {(field.Whole ? "a whole number " : "a number ")}"
                    + $"{field.Min.ToString(CultureInfo.InvariantCulture)}..{field.Max.ToString(CultureInfo.InvariantCulture)}";
        }
        return null;
    }

    static IEnumerable<string> Names(IReadOnlyList<OrdnanceOverrideField> fields)
    {
        foreach (var field in fields) yield return field.Name;
    }
}
