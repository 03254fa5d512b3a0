using System;
using System.Collections.Generic;
using System.Globalization;

namespace ForgeOrdnance;

/// <summary>
/// The one place the raw {0}, {1}, ... of a definition's Description are read against a payload's
/// DescriptionValues and the invariant decimal separator, so every consumer gets the same number and
/// a malformed template can never throw.
/// </summary>
internal static class DescriptionText
{
    /// <summary>Invariant formatting with at most one decimal, always written with '.'.</summary>
    internal static string Number(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>The payload's DescriptionValues, empty when it has none or no parameters.</summary>
    internal static IReadOnlyList<double> Values(OrdnanceDefinition definition) =>
        definition.Parameters is IOrdnanceDescribed describable ? describable.DescriptionValues : [];

    /// <summary>
    /// String.Format with {0}, {1}, ... filled with invariant numbers.
    /// False when the text is not a format: a stray brace or an index past the values this definition
    /// carries; the caller then uses it as is.
    /// </summary>
    internal static bool TryFill(string text, IReadOnlyList<double> values, out string filled)
    {
        // Each number is preformatted to a string, so "{0:F2}" gets the "0.#" text instead of a
        // numeric format; 2.25 fills as "2.3".
        object[] numbers = new object[values.Count];
        for (int i = 0; i < numbers.Length; i++)
            numbers[i] = Number(values[i]);

        try
        {
            // A stray brace or an index at or past numbers.Length throws FormatException; for
            // example "{1}" against one value falls back to the raw text.
            filled = string.Format(CultureInfo.InvariantCulture, text, numbers);
            return true;
        }
        catch (FormatException)
        {
            filled = text;
            return false;
        }
    }
}
