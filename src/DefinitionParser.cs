using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance;

/// <summary>
/// Reads JSON definition files into OrdnanceDefinitions. By hand against System.Text.Json,
/// deliberately: strict about unknown fields and about the expected type of every value, by design and
/// because a payload parser always takes a JsonElement.
///
/// STRICT JSON RULES:
///   - unknown fields anywhere are REFUSED (never silently ignored);
///   - every value must be of the expected type;
///   - a value outside its allowed range is refused, not clamped.
///
/// READ FAILURES ARE CLEAN: every refusal is ONE message naming the entry and the field
///     ("Ordnance001.json [2] Code: step 3 ..."). Invalid JSON or a wrong top level shape refuses the
///     whole file. Every refusal is collected into ParseResult.Errors, and the host logs them.
///
/// FIELDS are PascalCase. Payload KEYS are parameter names of whichever payload was chosen.
/// </summary>
internal static class DefinitionParser
{
    /// <summary>
    /// Caps the arrow sequence a player types; ParseCode refuses an empty code and any code longer
    /// than this.
    /// </summary>
    public const int MaxCodeLength = 8;
    public const int MaxIdLength = 64;
    public const double MaxCooldown = 3600d;
    public const int MaxUses = 99;
    public const double MaxCallInDelay = 120d;
    public const int MaxDescriptionLength = 400;
    public const int MaxStats = 6;
    public const int MaxStatNameLength = 16;
    public const int MaxStatBoxes = 10;
    public const int DefaultStatBoxes = 5;

    /// <summary>
    /// Comments and trailing commas are allowed because these files are hand-written; anything else
    /// off-standard still fails the parse and refuses the whole file.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly string[] Fields =
    [
        "Id", "Name", "Callable", "Category", "Icon", "Description", "Stats", "Code", "Cooldown",
        "Uses", "CallInDelay", "BeamColour", "Payload",
    ];

    /// <summary>
    /// The fields only a callable entry has. A placeable entry given one of these is not half-working
    /// with the rest ignored, it is contradicting itself ("never callable" next to a code to call it
    /// by), so it is refused.
    /// </summary>
    private static readonly string[] CallerFields =
        ["Category", "Code", "Cooldown", "Uses", "CallInDelay", "Stats", "BeamColour"];

    private static readonly string[] StatFields = ["Name", "Value", "Max"];

    public static ParseResult ParseFile(string fileName, string json, PayloadRegistry payloads, CategoryRegistry categories)
    {
        ParseResult result = new();

        JsonDocument document;
        try
        {
            // JsonDocument.Parse throws JsonException on malformed text, caught below so one bad
            // file costs one message and nothing else.
            document = JsonDocument.Parse(json, Options);
        }
        catch (JsonException exception)
        {
            result.Errors.Add($"{fileName}: invalid JSON: {exception.Message}");
            return result;
        }

        // Every parsed definition gets its Payload cloned before this dispose, because elements of
        // a disposed document can no longer be read.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                result.Errors.Add($"{fileName}: the file must be a JSON array of definitions.");
                return result;
            }

            int index = 0;
            foreach (JsonElement entry in document.RootElement.EnumerateArray())
            {
                // The index counts every array element, rejected ones included, so "[2]" always
                // names the third entry in the file as written.
                string where = $"{fileName} [{index++}]";
                try
                {
                    result.Definitions.Add(ParseEntry(fileName, entry, payloads, categories));
                }
                catch (StrictJsonException exception)
                {
                    // A refused entry only adds an error; the loop goes on, so one file can yield
                    // both definitions and errors.
                    result.Errors.Add($"{where} {exception.Field}: {exception.Message}");
                }
                catch (Exception exception)
                {
                    // Defence in depth: an escaped exception is a bug rather than a diagnosable input
                    // error: a named entry only, never a stack trace into a log.
                    result.Errors.Add($"{where}: could not be read, skipped: {exception.Message}");
                }
            }
        }

        return result;
    }

    public static bool IsNamespacedId(string id) => StrictJson.NamespacedId(id, 2, false);

    private static OrdnanceDefinition ParseEntry(
        string fileName, JsonElement entry, PayloadRegistry payloads, CategoryRegistry categories)
    {
        if (entry.ValueKind != JsonValueKind.Object)
            throw new StrictJsonException("(entry)", "must be an object.");

        // Unknown fields are checked first, so a misspelt field is reported as unknown rather than
        // as a missing required one.
        foreach (JsonProperty property in entry.EnumerateObject())
        {
            if (Array.IndexOf(Fields, property.Name) < 0)
                throw new StrictJsonException(property.Name, "unknown field.");
        }

        string id = StrictJson.String(entry, "", "Id", null)!;
        // Trimming catches leading and trailing whitespace, and the Any check catches inner
        // spaces, tabs and newlines too.
        if (id.Trim() != id || id.Any(char.IsWhiteSpace))
            throw new StrictJsonException("Id", "must not contain spaces.");
        if (id.Length > MaxIdLength)
            throw new StrictJsonException("Id", $"is longer than {MaxIdLength} characters.");
        if (!IsNamespacedId(id))
            throw new StrictJsonException("Id", $"'{id}' must start with the author's namespace: segments of letters, digits, '_' or '-' joined by dots, at least two (author.name).");

        string displayName = StrictJson.String(entry, "", "Name", id)!;

        bool callable = StrictJson.Bool(entry, "", "Callable", true);
        // This runs before any caller field is read, so a placeable entry carrying a Code gets
        // this message rather than a Code error.
        if (!callable)
        {
            foreach (string field in CallerFields)
            {
                if (entry.TryGetProperty(field, out _))
                    throw new StrictJsonException(field,
                        "must not be given when Callable is false: players never call this entry, only a level's Drops or Place do.");
            }
        }

        string category = "";
        uint beamColour = 0;
        if (callable)
        {
            string categoryId = StrictJson.String(entry, "", "Category", null)!;
            if (!categories.TryGet(categoryId, out OrdnanceCategoryInfo categoryInfo))
                throw new StrictJsonException("Category",
                    $"'{categoryId}' is not one of {string.Join(", ", categories.Ordered.Select(c => c.Id))}.");

            // The registry's own Id is stored, not the text from the file, so later lookups use
            // the registry's spelling.
            category = categoryInfo.Id;
            beamColour = categoryInfo.BeamColour;
        }

        // An absent Icon becomes "", but a present one must be a string; null or a number is still
        // refused.
        string icon = entry.TryGetProperty("Icon", out JsonElement _) ? StrictJson.String(entry, "", "Icon", null)! : "";
        if (icon.Length > 0 && !IsIconFileName(icon))
            throw new StrictJsonException("Icon", "must be the file name of a .png next to this definition file, without folders.");

        string description = entry.TryGetProperty("Description", out _) ? StrictJson.String(entry, "", "Description", null)! : "";
        if (description.Length > MaxDescriptionLength)
            throw new StrictJsonException("Description", $"is longer than {MaxDescriptionLength} characters.");

        OrdnanceStat[] stats = ParseStats(entry);

        // A placeable entry gets an empty code and zero cooldown and delay, which is safe because
        // the caller fields were refused above.
        Direction[] code = callable ? ParseCode(entry) : [];
        double cooldown = callable
            ? StrictJson.Number(entry, "", "Cooldown", null, 0, MaxCooldown)
            : 0;
        // Uses is read for both kinds; -1 when absent and otherwise 1..99, so a value of 0 is
        // refused rather than meaning none.
        double uses = StrictJson.Integer(entry, "", "Uses", -1, 1, MaxUses);
        double callInDelay = callable
            ? StrictJson.Number(entry, "", "CallInDelay", null, 0, MaxCallInDelay)
            : 0;

        uint? colour = null;
        // This runs for callable entries only, because a placeable one with BeamColour was already
        // refused; it overrides the category colour and does not replace it.
        if (entry.TryGetProperty("BeamColour", out JsonElement colourValue))
        {
            string colourText = StrictJson.String(entry, "", "BeamColour", null)!;
            if (!TryParseColour(colourText, out uint parsed))
                throw new StrictJsonException("BeamColour", $"'{colourText}' must be a colour written #RRGGBB (six hex digits).");
            colour = parsed;
        }

        if (!entry.TryGetProperty("Payload", out JsonElement payloadElement) || payloadElement.ValueKind != JsonValueKind.Object)
            throw new StrictJsonException("Payload", "is required and must be an object.");

        // The "Payload." prefix makes a missing Type report as "Payload.Type".
        string payloadType = StrictJson.String(payloadElement, "Payload.", "Type", null)!;
        if (!payloads.TryGet(payloadType, out IOrdnancePayloadParser parser))
            throw new StrictJsonException("Payload.Type", $"'{payloadType}' is not a registered payload type (known: {string.Join(", ", payloads.Types.OrderBy(static t => t, StringComparer.Ordinal))}).");

        object parameters;
        try
        {
            parameters = parser.Parse(payloadElement);
        }
        catch (StrictJsonException nested)
        {
            // A payload parser's own reads are strict too: prefix its field names with where they are.
            throw new StrictJsonException("Payload." + nested.Field, nested.Message);
        }

        // A parser that returns null is refused here, so every definition that is built holds
        // non-null Parameters.
        if (parameters == null)
            throw new StrictJsonException("Payload", $"the '{payloadType}' parser returned no parameters.");

        return new OrdnanceDefinition(
            id: id,
            name: displayName,
            category: category,
            categoryBeam: beamColour,
            icon: icon,
            description: description,
            code: code,
            cooldown: cooldown,
            uses: (int)uses,
            callInDelay: callInDelay,
            payloadType: payloadType,
            payload: payloadElement.Clone(),
            parameters: parameters,
            sourceFile: fileName,
            beamColour: colour,
            stats: stats,
            callable: callable);
    }

    private static OrdnanceStat[] ParseStats(JsonElement entry)
    {
        if (!entry.TryGetProperty("Stats", out JsonElement stats))
            return [];

        if (stats.ValueKind != JsonValueKind.Array)
            throw new StrictJsonException("Stats", "must be an array of { \"Name\", \"Value\", \"Max\" } rows.");

        List<OrdnanceStat> parsed = new();
        foreach (JsonElement stat in stats.EnumerateArray())
        {
            // The row index comes from the count of rows accepted so far; any bad row throws, so
            // this always equals the row's position in the array.
            string where = $"Stats[{parsed.Count}]";
            // This check happens before a row is read, so the seventh row is refused even if it is
            // malformed.
            if (parsed.Count == MaxStats)
                throw new StrictJsonException("Stats", $"has more than {MaxStats} rows.");

            if (stat.ValueKind != JsonValueKind.Object)
                throw new StrictJsonException(where, "must be an object.");
            foreach (JsonProperty property in stat.EnumerateObject())
            {
                if (Array.IndexOf(StatFields, property.Name) < 0)
                    throw new StrictJsonException($"{where}.{property.Name}", "unknown field.");
            }

            string prefix = where + ".";
            string name = StrictJson.String(stat, prefix, "Name", null)!;
            if (name.Length > MaxStatNameLength)
                throw new StrictJsonException($"{where}.Name", $"is longer than {MaxStatNameLength} characters.");

            // Max is read before Value because it is Value's upper bound; with Max absent the
            // bound is 5, so a Value of 7 is refused.
            int max = (int)StrictJson.Integer(stat, prefix, "Max", DefaultStatBoxes, 1, MaxStatBoxes);

            // A value past its own Max is refused rather than clamped: the author asked for a value
            // the bar cannot show.
            int value = (int)StrictJson.Integer(stat, prefix, "Value", null, 0, max);

            parsed.Add(new OrdnanceStat(name, value, max));
        }

        return parsed.ToArray();
    }

    public static bool TryParseColour(string text, out uint rgb)
    {
        rgb = 0;
        // The length check plus the hex parse allow exactly six hex digits: "#FF8800" gives
        // 0xFF8800, while "#FFF" or "FF8800" returns false with rgb set to 0.
        return text.Length == 7
               && text[0] == '#'
               && uint.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb);
    }

    /// <summary>
    /// A definition's Icon names a .png next to its own JSON file: the file name only, never a path,
    /// so a mod cannot reach outside its own folder through it.
    /// </summary>
    public static bool IsIconFileName(string icon) =>
        icon.Trim() == icon
        && icon.Length > ".png".Length
        && icon.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
        && icon.IndexOfAny(['/', '\\', ':']) < 0
        && !icon.StartsWith("..", StringComparison.Ordinal);

    private static Direction[] ParseCode(JsonElement entry)
    {
        if (!entry.TryGetProperty("Code", out JsonElement code))
            throw new StrictJsonException("Code", "is required.");

        if (code.ValueKind != JsonValueKind.Array)
            throw new StrictJsonException("Code", "must be an array of Up, Down, Left, Right.");

        List<Direction> directions = [];
        foreach (JsonElement value in code.EnumerateArray())
        {
            switch (value.ValueKind == JsonValueKind.String ? value.GetString() : null)
            {
                case "Up": directions.Add(Direction.Up); break;
                case "Down": directions.Add(Direction.Down); break;
                case "Left": directions.Add(Direction.Left); break;
                case "Right": directions.Add(Direction.Right); break;
                default:
                    // The step number is zero-based; a non-string element such as 3 falls to this
                    // default too.
                    throw new StrictJsonException("Code", $"step {directions.Count} must be exactly Up, Down, Left or Right.");
            }
        }

        // The length is checked only after every step has been read, so a bad step is reported
        // before a wrong length.
        if (directions.Count is 0 or > MaxCodeLength)
            throw new StrictJsonException("Code", $"needs 1..{MaxCodeLength} steps, has {directions.Count}.");

        return directions.ToArray();
    }
}
