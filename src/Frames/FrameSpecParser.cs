/*
 * Turns a JSON payload into a FrameSpec and refuses unknown keys at every level. Parse first
 * checks the special-key conflicts between Boost, Siege, CarryHeavy and Shield.WhileSieged. It
 * then hands each section to its own helper, which checks the keys of its own object and reads
 * bounded numbers through StrictJson. Absent optional sections become null, built-in defaults or
 * an empty Shell. Failures raised here are StrictJsonExceptions naming a dotted path such as
 * "Shell[2].Body", so the first bad field stops the whole parse.
 */
using System;
using System.Globalization;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance.Frames;

/// The payload of a `frames.Exosuit` definition: a suit that changes how the wearer moves, fights
/// and carries.
internal static class FrameSpecParser
{
    public const string TypeName = "frames.Exosuit";

    /// <summary>
    /// Its value also serves as the 64-character limit that Name puts on every name.
    /// </summary>
    public const int MaxOpeningParts = 64;

    public const int MaxShellBones = 24;

    /// <summary>
    /// Type is passed to OnlyKnown beside Fields, so the top-level payload may carry it while no
    /// section may.
    /// </summary>
    private static readonly string[] TypeField = ["Type"];
    private static readonly string[] Fields =
    [
        "Model",
        "Armor",
        "DamageReduction",
        "EyeHeight",
        "Movement",
        "Weapon",
        "Light",
        "Boost",
        "Siege",
        "Scan",
        "Shield",
        "CarryHeavy",
        "Rockets",
        "Opening",
        "Shell",
    ];
    private static readonly string[] WeaponFields =
        ["Gear", "DamageMultiplier", "Magazine", "Reserve", "RecoilMultiplier", "ReloadMultiplier"];
    private static readonly string[] MovementFields =
        ["Walk", "Sprint", "Jump", "SprintSeconds", "SprintRecovery"];
    private static readonly string[] OpeningFields = ["Parts"];
    private static readonly string[] PartFields = ["Node", "Seam"];
    private static readonly string[] ShellFields = ["Bone", "Body"];
    private static readonly string[] LightFields =
        ["RangeMultiplier", "AngleMultiplier", "IntensityMultiplier", "Colour", "Glow"];
    private static readonly string[] BoostFields =
        ["Seconds", "SpeedMultiplier", "Cooldown", "BreachDoors", "Shove"];
    private static readonly string[] SiegeFields =
    [
        "DeploySeconds",
        "DamageMultiplier",
        "DamageReduction",
        "FireRateMultiplier",
        "ReloadMultiplier",
        "RecoilMultiplier",
    ];
    private static readonly string[] ScanFields = ["Radius", "Interval"];
    private static readonly string[] RocketsFields =
        ["Salvo", "Damage", "Radius", "Spread", "Cooldown", "Range", "Speed", "Launcher"];
    private static readonly string[] LauncherFields =
        ["Pod", "Round", "Bone", "Position", "Rotation"];
    private static readonly string[] ShieldFields =
    [
        "Capacity",
        "RegenDelay",
        "RegenRate",
        "Radius",
        "RaiseFraction",
        "WhileSieged",
    ];

    public static FrameSpec Parse(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            throw new StrictJsonException("Payload", "must be an object.");
        }

        StrictJson.OnlyKnown(payload, "", Fields, TypeField);

        var model = Asset(payload, "", "Model");

        // One special key at a time, said in the error rather than half-applied.
        if (payload.TryGetProperty("Boost", out _) && payload.TryGetProperty("Siege", out _))
        {
            throw new StrictJsonException("Siege", "cannot be combined with Boost: both use the special key.");
        }

        // CarryHeavy is read here only to test the conflict; the same read further down gives the
        // stored value. A false or absent CarryHeavy never conflicts, while Boost and Siege
        // conflict by mere presence, even when their value is JSON null.
        if (StrictJson.Bool(payload, "", "CarryHeavy", false)
            && (payload.TryGetProperty("Boost", out _) || payload.TryGetProperty("Siege", out _)))
        {
            throw new StrictJsonException(
                "CarryHeavy", "cannot be combined with Boost or Siege: all three use the special key.");
        }

        // This check runs only when Shield is an object; any other Shield value is left to the
        // Shield parse below.
        if (payload.TryGetProperty("Shield", out var shieldNode)
            && shieldNode.ValueKind == JsonValueKind.Object
            && StrictJson.Bool(shieldNode, "Shield.", "WhileSieged", false)
            && !payload.TryGetProperty("Siege", out _))
        {
            throw new StrictJsonException(
                "Shield.WhileSieged", "needs a Siege: the barrier stands while the suit is planted.");
        }

        // All conflicts are settled before any section is parsed, so a conflict is reported even
        // when those sections also hold bad values. Armor, unlike DamageReduction and EyeHeight,
        // is given no fallback value, and each number is bounded, for example DamageReduction to
        // 0..0.9.
        var armor = (float)StrictJson.Number(payload, "", "Armor", null, 1.0, 100000.0);
        var reduction = (float)StrictJson.Number(payload, "", "DamageReduction", 0.0, 0.0, 0.9);
        var eyeHeight = (float)StrictJson.Number(payload, "", "EyeHeight", 2.0, 1.0, 4.0);
        // An absent Movement is passed as default(JsonElement), whose ValueKind is Undefined, and
        // Movement then returns its built-in values. Light below uses the same signal.
        var movement = Movement(
            payload.TryGetProperty("Movement", out var movementNode) ? movementNode : default);
        // Weapon is always parsed, unlike the sections below, which are skipped when absent.
        var weapon = Weapon(StrictJson.Object(payload, "", "Weapon"));
        var light = Light(
            payload.TryGetProperty("Light", out var lightNode) ? lightNode : default);

        var boost = payload.TryGetProperty("Boost", out var boostNode) ? Boost(boostNode) : null;
        var siege = payload.TryGetProperty("Siege", out var siegeNode) ? Siege(siegeNode) : null;
        var scan = payload.TryGetProperty("Scan", out var scanNode) ? Scan(scanNode) : null;
        // Reuses shieldNode from the WhileSieged check; TryGetProperty overwrites it either way.
        var shield = payload.TryGetProperty("Shield", out shieldNode)
            ? Shield(shieldNode)
            : null;
        var carryHeavy = StrictJson.Bool(payload, "", "CarryHeavy", false);

        var rockets = payload.TryGetProperty("Rockets", out var rocketsNode)
            ? Rockets(rocketsNode)
            : null;
        var opening = payload.TryGetProperty("Opening", out var openingNode)
            ? Opening(openingNode)
            : null;
        // An absent Shell yields an empty array, but a present one must hold at least one bone.
        var shell = payload.TryGetProperty("Shell", out var shellNode)
            ? Shell(shellNode)
            : Array.Empty<ShellBone>();

        return new FrameSpec(
            model,
            armor,
            reduction,
            eyeHeight,
            movement,
            weapon,
            light,
            boost,
            siege,
            scan,
            shield,
            carryHeavy,
            rockets,
            opening,
            shell);
    }

    private static WeaponSpec Weapon(JsonElement w)
    {
        StrictJson.OnlyKnown(w, "Weapon.", WeaponFields);
        // Recoil and reload multipliers top out at 1.0, so a suit can only lower them. Gear spans
        // the full uint range from 1.
        return new WeaponSpec(
            (uint)StrictJson.Integer(w, "Weapon.", "Gear", null, 1, uint.MaxValue),
            (float)StrictJson.Number(w, "Weapon.", "DamageMultiplier", 1.0, 0.1, 20.0),
            (int)StrictJson.Integer(w, "Weapon.", "Magazine", null, 1, 10000),
            (int)StrictJson.Integer(w, "Weapon.", "Reserve", 0, 0, 100000),
            (float)StrictJson.Number(w, "Weapon.", "RecoilMultiplier", 1.0, 0.05, 1.0),
            (float)StrictJson.Number(w, "Weapon.", "ReloadMultiplier", 1.0, 0.2, 1.0));
    }

    private static MovementSpec Movement(JsonElement m)
    {
        // These values match the fallbacks below, so an absent block gives the same movement as a
        // block that sets no field.
        if (m.ValueKind == JsonValueKind.Undefined)
        {
            return new MovementSpec(1.1f, 1.2f, 1.3f, 5f, 8f);
        }

        StrictJson.OnlyKnown(m, "Movement.", MovementFields);
        return new MovementSpec(
            (float)StrictJson.Number(m, "Movement.", "Walk", 1.1, 1.0, 3.0),
            (float)StrictJson.Number(m, "Movement.", "Sprint", 1.2, 1.0, 3.0),
            (float)StrictJson.Number(m, "Movement.", "Jump", 1.3, 1.0, 4.0),
            (float)StrictJson.Number(m, "Movement.", "SprintSeconds", 5.0, 0.5, 120.0),
            (float)StrictJson.Number(m, "Movement.", "SprintRecovery", 8.0, 0.5, 120.0));
    }

    private static OpeningSpec Opening(JsonElement o)
    {
        StrictJson.OnlyKnown(o, "Opening.", OpeningFields);
        // Parts must be present and an array; the count check next allows 1 to 64 parts.
        if (!o.TryGetProperty("Parts", out var parts) || parts.ValueKind != JsonValueKind.Array)
        {
            throw new StrictJsonException("Opening.Parts", "is required and must be an array.");
        }

        var count = parts.GetArrayLength();
        if (count is < 1 or > MaxOpeningParts)
        {
            throw new StrictJsonException(
                "Opening.Parts", $"must list 1..{MaxOpeningParts} parts.");
        }

        var result = new OpeningPart[count];
        var index = 0;
        foreach (var part in parts.EnumerateArray())
        {
            // The names are opaque identities: they are only ever compared, so they carry their
            // case exactly as authored ('WarHead' and 'Warhead' are different parts).
            var prefix = $"Opening.Parts[{index}].";
            StrictJson.OnlyKnown(part, prefix, PartFields);
            var node = Name(part, prefix, "Node");
            // Compares against every earlier entry, at most 2016 comparisons for 64 parts. String
            // == is ordinal and case-sensitive.
            for (var earlier = 0; earlier < index; earlier++)
            {
                if (result[earlier].Node == node)
                {
                    throw new StrictJsonException(prefix + "Node", $"'{node}' is listed twice.");
                }
            }

            var seam = 0;
            if (part.TryGetProperty("Seam", out var seamNode))
            {
                // Only JSON true or false is accepted; the string "true" or the number 1 throws.
                seam = seamNode.ValueKind switch
                {
                    JsonValueKind.True => 1,
                    JsonValueKind.False => 0,
                    _ => throw new StrictJsonException(prefix + "Seam", "must be true or false.")
                };
            }
            result[index++] = new OpeningPart(node, seam != 0);
        }

        return new OpeningSpec(result);
    }

    private static ShellBone[] Shell(JsonElement s)
    {
        if (s.ValueKind != JsonValueKind.Array)
        {
            throw new StrictJsonException("Shell", "must be an array.");
        }

        var count = s.GetArrayLength();
        if (count is < 1 or > MaxShellBones)
        {
            throw new StrictJsonException("Shell", $"must list 1..{MaxShellBones} bones.");
        }

        var result = new ShellBone[count];
        var index = 0;
        foreach (var entry in s.EnumerateArray())
        {
            var prefix = $"Shell[{index}].";
            StrictJson.OnlyKnown(entry, prefix, ShellFields);
            var bone = Name(entry, prefix, "Bone");
            // Body must spell a FrameBodyBone member exactly. TryParse alone would also take
            // numeric text such as "2" and comma lists of names. IsDefined rejects values that are
            // no single member, and the leading-digit test rejects numbers that are. Name has
            // already refused an empty body, so body[0] is safe.
            var body = Name(entry, prefix, "Body");

            // Nothing here invents a body: the list is closed, and a near-miss is answered with
            // the names that are known.
            if (!Enum.TryParse<FrameBodyBone>(body, ignoreCase: false, out var parsed)
                || !Enum.IsDefined(parsed)
                || char.IsDigit(body[0]))
            {
                var known = string.Join(", ", Enum.GetNames<FrameBodyBone>());
                throw new StrictJsonException(prefix + "Body", $"'{body}' is not a body bone (known: {known}).");
            }

            // Both the bone name and its body must be unique, so two entries with the same Body
            // are refused even when their Bone names differ.
            for (var earlier = 0; earlier < index; earlier++)
            {
                if (result[earlier].Bone == bone)
                {
                    throw new StrictJsonException(prefix + "Bone", $"'{bone}' is listed twice.");
                }

                if (result[earlier].Body == parsed)
                {
                    throw new StrictJsonException(prefix + "Body", $"'{body}' is listed twice.");
                }
            }

            result[index++] = new ShellBone(bone, parsed);
        }

        return result;
    }

    private static string Name(JsonElement o, string prefix, string field)
    {
        // A missing field, a non-string value and an empty string all collapse to "" and hit the
        // same error. Length counts UTF-16 code units, and the limit of 64 is MaxOpeningParts's
        // value.
        var raw = o.TryGetProperty(field, out var node) && node.ValueKind == JsonValueKind.String
            ? node.GetString() ?? ""
            : "";
        if (raw.Length is 0 or > MaxOpeningParts)
        {
            throw new StrictJsonException(
                prefix + field, "is required: a name of 1-64 characters.");
        }

        return raw;
    }

    private static string Asset(JsonElement o, string prefix, string field)
    {
        // Model, Pod and Round pass through here. PackItem.TrySplit is the same test
        // FrameModelName.MarkIcon makes, so a parsed Model satisfies it.
        var raw = Name(o, prefix, field);
        if (!PackItem.TrySplit(raw, out _, out _))
        {
            throw new StrictJsonException(prefix + field, $"'{raw}' must be Pack:item, a prefab of a ForgeVisual pack.");
        }

        return raw;
    }

    private static LightSpec Light(JsonElement l)
    {
        if (l.ValueKind == JsonValueKind.Undefined)
        {
            // An absent block is replaced by an empty object, so the single path below fills every
            // field from its fallback.
            l = JsonDocument.Parse("{}").RootElement;
        }

        StrictJson.OnlyKnown(l, "Light.", LightFields);
        var (cr, cg, cb) = Colour(l, "Light.", "Colour", "#FFEBD1");
        var (gr, gg, gb) = Colour(l, "Light.", "Glow", "#22D3FF");
        return new LightSpec(
            (float)StrictJson.Number(l, "Light.", "RangeMultiplier", 2.0, 0.5, 5.0),
            (float)StrictJson.Number(l, "Light.", "AngleMultiplier", 1.4, 0.5, 3.0),
            (float)StrictJson.Number(l, "Light.", "IntensityMultiplier", 1.2, 0.2, 5.0),
            cr,
            cg,
            cb,
            gr,
            gg,
            gb);
    }

    private static (float R, float G, float B) Colour(
        JsonElement o, string prefix, string field, string fallback)
    {
        // The fallback is used only when the field is absent. A present non-string value throws,
        // and a present string is parsed as given.
        var text = fallback;
        if (o.TryGetProperty(field, out var node))
        {
            text = node.ValueKind == JsonValueKind.String
                ? node.GetString() ?? ""
                : throw new StrictJsonException(prefix + field, "must be a colour \"#RRGGBB\".");
        }

        if (!DefinitionParser.TryParseColour(text, out var packed))
        {
            throw new StrictJsonException(prefix + field, "must be a colour \"#RRGGBB\".");
        }
        // Shift binds tighter than &, so each channel is (packed >> n) & 0xFF over 255: packed
        // 0x336699 gives R 51/255 = 0.2, G 102/255 = 0.4 and B 153/255 = 0.6.
        return ((packed >> 16 & 0xFFu) / 255f, (packed >> 8 & 0xFFu) / 255f, (packed & 0xFFu) / 255f);
    }

    private static BoostSpec Boost(JsonElement b)
    {
        StrictJson.OnlyKnown(b, "Boost.", BoostFields);
        // Seconds, SpeedMultiplier and Cooldown carry no fallback; BreachDoors defaults to false
        // and Shove to 0.
        return new BoostSpec(
            (float)StrictJson.Number(b, "Boost.", "Seconds", null, 0.2, 30.0),
            (float)StrictJson.Number(b, "Boost.", "SpeedMultiplier", null, 1.0, 4.0),
            (float)StrictJson.Number(b, "Boost.", "Cooldown", null, 0.0, 600.0),
            StrictJson.Bool(b, "Boost.", "BreachDoors", false),
            (float)StrictJson.Number(b, "Boost.", "Shove", 0.0, 0.0, 100.0));
    }

    private static SiegeSpec Siege(JsonElement s)
    {
        StrictJson.OnlyKnown(s, "Siege.", SiegeFields);
        // The damage and fire-rate multipliers can only rise (1 to 5 and 1 to 3), while reload and
        // recoil can only fall, to at most 1. DeploySeconds may be 0.
        return new SiegeSpec(
            (float)StrictJson.Number(s, "Siege.", "DeploySeconds", 1.0, 0.0, 10.0),
            (float)StrictJson.Number(s, "Siege.", "DamageMultiplier", 1.0, 1.0, 5.0),
            (float)StrictJson.Number(s, "Siege.", "DamageReduction", 0.0, 0.0, 0.9),
            (float)StrictJson.Number(s, "Siege.", "FireRateMultiplier", 1.0, 1.0, 3.0),
            (float)StrictJson.Number(s, "Siege.", "ReloadMultiplier", 1.0, 0.2, 1.0),
            (float)StrictJson.Number(s, "Siege.", "RecoilMultiplier", 1.0, 0.1, 1.0));
    }

    private static ScanSpec Scan(JsonElement s)
    {
        StrictJson.OnlyKnown(s, "Scan.", ScanFields);
        // Radius has no fallback; Interval defaults to 5.
        return new ScanSpec(
            (float)StrictJson.Number(s, "Scan.", "Radius", null, 1.0, 100.0),
            (float)StrictJson.Number(s, "Scan.", "Interval", 5.0, 1.0, 120.0));
    }

    private static ShieldSpec Shield(JsonElement s)
    {
        StrictJson.OnlyKnown(s, "Shield.", ShieldFields);
        // Parse has already tied WhileSieged to a Siege, so here it is read with no further check.
        return new ShieldSpec(
            (float)StrictJson.Number(s, "Shield.", "Capacity", null, 1.0, 100000.0),
            (float)StrictJson.Number(s, "Shield.", "RegenDelay", 6.0, 0.0, 120.0),
            (float)StrictJson.Number(s, "Shield.", "RegenRate", null, 0.01, 10000.0),
            (float)StrictJson.Number(s, "Shield.", "Radius", 2.75, 1.0, 6.0),
            (float)StrictJson.Number(s, "Shield.", "RaiseFraction", 0.5, 0.05, 1.0),
            StrictJson.Bool(s, "Shield.", "WhileSieged", false));
    }

    private static RocketsSpec Rockets(JsonElement s)
    {
        StrictJson.OnlyKnown(s, "Rockets.", RocketsFields);
        // The numbers are read before Launcher is looked up, so a bad number is reported ahead of
        // a missing launcher.
        var salvo = (int)StrictJson.Integer(s, "Rockets.", "Salvo", 4, 1, 8);
        var damage = (float)StrictJson.Number(s, "Rockets.", "Damage", null, 0.1, 1000.0);
        var radius = (float)StrictJson.Number(s, "Rockets.", "Radius", 4.0, 0.5, 15.0);
        var spread = (float)StrictJson.Number(s, "Rockets.", "Spread", 1.5, 0.0, 10.0);
        var cooldown = (float)StrictJson.Number(s, "Rockets.", "Cooldown", 12.0, 1.0, 300.0);
        var range = (float)StrictJson.Number(s, "Rockets.", "Range", 120.0, 5.0, 300.0);
        var speed = (float)StrictJson.Number(s, "Rockets.", "Speed", 45.0, 5.0, 200.0);
        if (!s.TryGetProperty("Launcher", out var launcher) || launcher.ValueKind != JsonValueKind.Object)
        {
            throw new StrictJsonException("Rockets.Launcher", "is required and must be an object.");
        }

        return new RocketsSpec(
            salvo, damage, radius, spread, cooldown, range, speed, Launcher(launcher));
    }

    private static RocketLauncherSpec Launcher(JsonElement l)
    {
        StrictJson.OnlyKnown(l, "Rockets.Launcher.", LauncherFields);
        // Position is bounded to ±4 on each axis and Rotation to ±180. Both are read before the
        // names, so a bad vector is reported first. Bone is a plain name, while Pod and Round must
        // be Pack:item.
        var position = Vector(l, "Rockets.Launcher.", "Position", 4.0);
        var rotation = Vector(l, "Rockets.Launcher.", "Rotation", 180.0);
        return new RocketLauncherSpec(
            Asset(l, "Rockets.Launcher.", "Pod"),
            Asset(l, "Rockets.Launcher.", "Round"),
            Name(l, "Rockets.Launcher.", "Bone"),
            position[0],
            position[1],
            position[2],
            rotation[0],
            rotation[1],
            rotation[2]);
    }

    private static float[] Vector(JsonElement o, string prefix, string field, double limit)
    {
        // Exactly three elements are needed, so a two- or four-element array fails here before any
        // value is read.
        if (!o.TryGetProperty(field, out var node)
            || node.ValueKind != JsonValueKind.Array
            || node.GetArrayLength() != 3)
        {
            throw new StrictJsonException(prefix + field, "is required: three numbers.");
        }

        var result = new float[3];
        var index = 0;
        foreach (var part in node.EnumerateArray())
        {
            // Each element must be finite and within ±limit, and the bound itself is allowed: with
            // limit 4, [0, 4, -4.5] passes the first two and fails on -4.5.
            if (!StrictJson.Finite(part, out var value) || Math.Abs(value) > limit)
            {
                // Invariant culture prints the bound with a dot as decimal separator whatever the
                // current culture.
                throw new StrictJsonException(
                    prefix + field,
                    $"must be three finite numbers within -{limit.ToString(CultureInfo.InvariantCulture)}..{limit.ToString(CultureInfo.InvariantCulture)}.");
            }

            result[index++] = (float)value;
        }

        return result;
    }
}
