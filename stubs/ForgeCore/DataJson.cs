// Stand-in for ForgeCore (support library): strict JSON reads that really check and refuse, naming the field.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ForgeCore
{
    /// <summary>A field that failed a strict read: Field is its path ("Grenade.Radius"), Message what is wrong.</summary>
    public class StrictJsonException : Exception
    {
        public StrictJsonException(string field, string message) : base(message) { Field = field; }
        public string Field { get; }
    }

    /// <summary>
    /// Strict reads over System.Text.Json. A field is named prefix + name. An absent field takes
    /// its fallback; a null fallback makes it required. A present field must have the right kind and
    /// range, or the read throws a StrictJsonException naming it.
    /// </summary>
    public static class StrictJson
    {
        static string Show(double v) => v.ToString("G", CultureInfo.InvariantCulture);

        /// <summary>The owner's member, false when absent (an owner that is not there has no members).</summary>
        static bool Member(JsonElement owner, string prefix, string field, out JsonElement value)
        {
            value = default;
            if (owner.ValueKind == JsonValueKind.Undefined) return false;
            if (owner.ValueKind != JsonValueKind.Object)
                throw new StrictJsonException(prefix.Length > 0 ? prefix.TrimEnd('.') : "(value)", "must be an object.");
            return owner.TryGetProperty(field, out value);
        }

        public static string? String(JsonElement owner, string prefix, string field, string? fallback)
        {
            if (!Member(owner, prefix, field, out var value))
                return fallback ?? throw new StrictJsonException(prefix + field, "is required: a string.");
            if (value.ValueKind != JsonValueKind.String)
                throw new StrictJsonException(prefix + field, "must be a string.");
            return value.GetString();
        }

        public static double Number(JsonElement owner, string prefix, string field, double? fallback, double min, double max)
        {
            if (!Member(owner, prefix, field, out var value))
                return fallback ?? throw new StrictJsonException(prefix + field, $"is required: a number from {Show(min)} to {Show(max)}.");
            if (!Finite(value, out var number))
                throw new StrictJsonException(prefix + field, $"must be a number from {Show(min)} to {Show(max)}.");
            if (number < min || number > max)
                throw new StrictJsonException(prefix + field, $"{Show(number)} is outside {Show(min)} to {Show(max)}.");
            return number;
        }

        public static double Integer(JsonElement owner, string prefix, string field, double? fallback, double min, double max)
        {
            if (!Member(owner, prefix, field, out var value))
                return fallback ?? throw new StrictJsonException(prefix + field, $"is required: a whole number from {Show(min)} to {Show(max)}.");
            if (!Finite(value, out var number) || Math.Floor(number) != number)
                throw new StrictJsonException(prefix + field, $"must be a whole number from {Show(min)} to {Show(max)}.");
            if (number < min || number > max)
                throw new StrictJsonException(prefix + field, $"{Show(number)} is outside {Show(min)} to {Show(max)}.");
            return number;
        }

        public static bool Bool(JsonElement owner, string prefix, string field, bool fallback)
        {
            if (!Member(owner, prefix, field, out var value)) return fallback;
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new StrictJsonException(prefix + field, "must be true or false."),
            };
        }

        /// <summary>A required object member.</summary>
        public static JsonElement Object(JsonElement owner, string prefix, string field)
        {
            if (!Member(owner, prefix, field, out var value))
                throw new StrictJsonException(prefix + field, "is required: an object.");
            if (value.ValueKind != JsonValueKind.Object)
                throw new StrictJsonException(prefix + field, "must be an object.");
            return value;
        }

        /// <summary>A required enum member, written as one of the names exactly.</summary>
        public static T Enum<T>(JsonElement owner, string prefix, string field) where T : struct, Enum
        {
            var names = System.Enum.GetNames<T>();
            if (!Member(owner, prefix, field, out var value))
                throw new StrictJsonException(prefix + field, "is required: one of " + string.Join(", ", names) + ".");
            if (value.ValueKind != JsonValueKind.String || Array.IndexOf(names, value.GetString()) < 0)
                throw new StrictJsonException(prefix + field, "must be one of " + string.Join(", ", names) + ".");
            return System.Enum.Parse<T>(value.GetString()!);
        }

        /// <summary>A required reference to a data block: its persistent id (a whole number) or its name.</summary>
        public static (uint? Id, string? Name) Reference(JsonElement owner, string prefix, string field)
        {
            if (!Member(owner, prefix, field, out var value))
                throw new StrictJsonException(prefix + field, "is required: a block's persistent id or its name.");
            if (value.ValueKind == JsonValueKind.Number)
            {
                if (!value.TryGetUInt32(out var id) || id == 0)
                    throw new StrictJsonException(prefix + field, "must be a persistent id from 1 to " + uint.MaxValue + ", or a block name.");
                return (id, null);
            }
            if (value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
                return (null, value.GetString());
            throw new StrictJsonException(prefix + field, "must be a block's persistent id or its name.");
        }

        /// <summary>
        /// Refuses any member outside known and alsoAllowed, naming the first. An absent element
        /// (default) has no members; anything else that is not an object is refused.
        /// </summary>
        public static void OnlyKnown(JsonElement element, string prefix, string[] known, string[]? alsoAllowed = null, string? what = null)
        {
            if (element.ValueKind == JsonValueKind.Undefined) return;
            if (element.ValueKind != JsonValueKind.Object)
                throw new StrictJsonException(prefix.Length > 0 ? prefix.TrimEnd('.') : "(value)", "must be an object.");
            foreach (var property in element.EnumerateObject())
            {
                if (Array.IndexOf(known, property.Name) >= 0) continue;
                if (alsoAllowed != null && Array.IndexOf(alsoAllowed, property.Name) >= 0) continue;
                throw new StrictJsonException(prefix + property.Name,
                    "unknown field" + (what != null ? " for " + what : "") + "; known: " + string.Join(", ", known) + ".");
            }
        }

        /// <summary>True with the value when the element is a finite number.</summary>
        public static bool Finite(JsonElement value, out double number)
        {
            number = 0;
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var read) || !double.IsFinite(read)) return false;
            number = read;
            return true;
        }

        /// <summary>
        /// True when id is at least minSegments segments of letters, digits, '_' or '-', joined by
        /// single dots; with lowercaseOnly, no capital letters either.
        /// </summary>
        public static bool NamespacedId(string id, int minSegments, bool lowercaseOnly)
        {
            if (string.IsNullOrEmpty(id)) return false;
            var segments = id.Split('.');
            if (segments.Length < minSegments) return false;
            foreach (var segment in segments)
            {
                if (segment.Length == 0) return false;
                foreach (var c in segment)
                {
                    bool ok = c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-'
                        || !lowercaseOnly && c is >= 'A' and <= 'Z';
                    if (!ok) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The element as canonical JSON text: members sorted by name (ordinal), no whitespace,
        /// numbers in their shortest round-trip form, so equal content gives equal text.
        /// </summary>
        public static string Canonical(JsonElement element)
        {
            var text = new StringBuilder();
            Write(element, text);
            return text.ToString();
        }

        static void Write(JsonElement e, StringBuilder text)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    text.Append('{');
                    bool first = true;
                    foreach (var p in e.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                    {
                        if (!first) text.Append(',');
                        first = false;
                        text.Append(JsonSerializer.Serialize(p.Name)).Append(':');
                        Write(p.Value, text);
                    }
                    text.Append('}');
                    break;
                case JsonValueKind.Array:
                    text.Append('[');
                    int i = 0;
                    foreach (var item in e.EnumerateArray())
                    {
                        if (i++ > 0) text.Append(',');
                        Write(item, text);
                    }
                    text.Append(']');
                    break;
                case JsonValueKind.String:
                    text.Append(JsonSerializer.Serialize(e.GetString()));
                    break;
                case JsonValueKind.Number:
                    text.Append(e.GetDouble().ToString("R", CultureInfo.InvariantCulture));
                    break;
                case JsonValueKind.True: text.Append("true"); break;
                case JsonValueKind.False: text.Append("false"); break;
                default: text.Append("null"); break;
            }
        }
    }
}
