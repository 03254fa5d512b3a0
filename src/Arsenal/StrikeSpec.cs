/*
 * Builds a strike from a JSON object: the kind comes first, and it selects that kind's table of
 * fields. The payload's keys are then checked against the table's names plus the two kind keys.
 * Each field is read with its own fallback and bounds and stored through its setter. Properties
 * missing from a kind's table keep their zero default. DescriptionValues later reports every
 * property in one fixed order, whichever kind set them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// One parsed strike: the kind and the knobs the file may move.
/// </summary>
internal sealed class StrikeSpec : IOrdnanceDescribed
{
    public const string TypeName = "arsenal.Strike";

    /// <summary>
    /// The bounds are doubles because Field takes double limits. A creeping barrage plans Rows ×
    /// Shells shells, so at most 12 × 32 = 384.
    /// </summary>
    private const double MaximumShells = 32;
    private const double MaximumRows = 12;

    /// <summary>
    /// The values a description fills in, in a fixed order; the slow is given as a percentage.
    /// </summary>
    public IReadOnlyList<double> DescriptionValues => [Damage, BlastRadius, Force, Shells, Spread,
        Duration, Rows, Length, Width, RowInterval, Tick, TickDamage, ZoneRadius, Speed, Slow * 100];

    public StrikeKind Kind { get; internal set; }

    /// <summary>
    /// Each kind writes only the properties in its table. For example, a Precision strike leaves
    /// Shells, Spread and Duration at 0.
    /// </summary>
    public float Damage { get; internal set; }
    public float BlastRadius { get; internal set; }
    public float Force { get; internal set; }
    public int Shells { get; internal set; }
    public float Spread { get; internal set; }
    public float Duration { get; internal set; }
    public int Rows { get; internal set; }
    public float Length { get; internal set; }
    public float Width { get; internal set; }
    public float RowInterval { get; internal set; }
    public float Tick { get; internal set; }
    public float TickDamage { get; internal set; }
    public float ZoneRadius { get; internal set; }
    public float Speed { get; internal set; }
    /// <summary>
    /// Slow is a fraction between 0.05 and 0.95. DescriptionValues multiplies it by 100, so the
    /// default 0.2 is described as 20.
    /// </summary>
    public float Slow { get; internal set; }

    /// <summary>
    /// Describes one key a kind may carry. Parse passes the fallback and bounds to StrictJson.
    /// Integer chooses StrictJson.Integer over StrictJson.Number, and Set writes the result into
    /// the spec.
    /// </summary>
    private readonly struct Field(
        string name,
        double fallback,
        double min,
        double max,
        Action<StrikeSpec, double> set,
        bool integer = false)
    {
        internal readonly string Name = name;
        internal readonly double Fallback = fallback;
        internal readonly double Min = min;
        internal readonly double Max = max;
        internal readonly Action<StrikeSpec, double> Set = set;
        internal readonly bool Integer = integer;
    }

    /// <summary>
    /// Hunter raises the ceiling to 50000; every other kind keeps 20000.
    /// </summary>
    private static Field DamageField(double d, double max = 20000)
        => new("Damage", d, 0, max, (s, v) => s.Damage = (float)v);

    /// <summary>
    /// Every kind with a blast shares the 0.5 to 30 range and differs only in its fallback.
    /// </summary>
    private static Field Blast(double d)
        => new("BlastRadius", d, 0.5, 30, (s, v) => s.BlastRadius = (float)v);

    private static Field ForceField(double d)
        => new("Force", d, 0, 5000, (s, v) => s.Force = (float)v);

    private static Field ShellsField(double d)
        => new("Shells", d, 1, MaximumShells, (s, v) => s.Shells = (int)v, integer: true);

    private static Field SpreadField(double d)
        => new("Spread", d, 0, 60, (s, v) => s.Spread = (float)v);

    /// <summary>
    /// The zone kinds and Beam pass a minimum of 1. Area and Cluster keep 0.
    /// </summary>
    private static Field DurationField(double d, double min = 0)
        => new("Duration", d, min, 120, (s, v) => s.Duration = (float)v);

    private static Field TickField(double d)
        => new("Tick", d, 0.1, 5, (s, v) => s.Tick = (float)v);

    private static Field TickDamageField(double d)
        => new("TickDamage", d, 0, 2000, (s, v) => s.TickDamage = (float)v);

    /// <summary>
    /// Only Beam uses this range of 0.5 to 20. Strafe declares its own Speed of 5 to 80, which
    /// StrikeFootprint divides the lane by: the default 30 over 30 gives 1 second on top of the
    /// 1.2-second lead.
    /// </summary>
    private static Field SpeedField(double d)
        => new("Speed", d, 0.5, 20, (s, v) => s.Speed = (float)v);

    private static Field Zone(double d)
        => new("ZoneRadius", d, 0.5, 30, (s, v) => s.ZoneRadius = (float)v);

    // The keys each kind may carry, with their defaults and ranges.
    private static readonly Dictionary<StrikeKind, Field[]> Fields = new()
    {
        [StrikeKind.Precision] = [DamageField(600), Blast(5), ForceField(800)],

        [StrikeKind.Area] =
        [
            DamageField(180), Blast(4.5), ForceField(500),
            ShellsField(7), SpreadField(15), DurationField(3.5),
        ],

        [StrikeKind.Creeping] =
        [
            DamageField(160), Blast(4.5), ForceField(500),
            ShellsField(3), new Field("Rows", 5, 1, MaximumRows, (s, v) => s.Rows = (int)v, integer: true),
            new Field("Length", 5, 1, 20, (s, v) => s.Length = (float)v),
            new Field("Width", 10, 0, 30, (s, v) => s.Width = (float)v),
            new Field("RowInterval", 0.8, 0.2, 10, (s, v) => s.RowInterval = (float)v),
        ],

        [StrikeKind.Cluster] =
        [
            DamageField(90), Blast(3.5), ForceField(300), ShellsField(10),
            DurationField(1.5), new Field("Length", 20, 1, 60, (s, v) => s.Length = (float)v),
        ],

        [StrikeKind.Incendiary] = [DamageField(80), Blast(3.5), ForceField(300), DurationField(10, 1),
            TickField(0.5), TickDamageField(3), Zone(6)],

        [StrikeKind.Gas] = [DurationField(12, 1), TickField(0.5), TickDamageField(2.5), Zone(7)],

        [StrikeKind.Stasis] =
        [
            DurationField(20, 1), Zone(8), new Field("Slow", 0.2, 0.05, 0.95, (s, v) => s.Slow = (float)v),
        ],

        [StrikeKind.Beam] =
        [
            DurationField(10, 1), TickField(0.2), TickDamageField(6), SpreadField(18), SpeedField(4),
        ],

        [StrikeKind.Strafe] =
        [
            DamageField(150), TickField(0.1),
            new Field("Length", 30, 5, 100, (s, v) => s.Length = (float)v),
            new Field("Width", 4, 1, 20, (s, v) => s.Width = (float)v),
            new Field("Speed", 30, 5, 80, (s, v) => s.Speed = (float)v),
        ],

        [StrikeKind.Hunter] =
        [
            DamageField(1050, 50000), Blast(3), ForceField(800), SpreadField(25),
            TickDamageField(60),
        ],
    };

    /// <summary>
    /// These names are allowed alongside the kind's fields in the known-keys check.
    /// </summary>
    private static readonly string[] KindFields = ["Type", "Kind"];

    public static StrikeSpec Parse(JsonElement payload)
    {
        // The object check comes before any property read.
        if (payload.ValueKind != JsonValueKind.Object)
            throw new StrictJsonException("Payload", "must be an object.");
        var kind = StrictJson.Enum<StrikeKind>(payload, "", "Kind");
        // The dictionary indexer throws KeyNotFoundException for a kind that has no table.
        var fields = Fields[kind];
        // The kind's name is passed as context to the check.
        StrictJson.OnlyKnown(payload, "", Array.ConvertAll(fields, f => f.Name), KindFields, kind.ToString());

        // The spec starts from defaults, so only the kind's own fields become non-zero.
        var spec = new StrikeSpec { Kind = kind };
        foreach (var field in fields)
        {
            // Fields are read in table order, and each read gets the field's fallback and its Min
            // and Max.
            var value = field.Integer
                ? StrictJson.Integer(payload, "", field.Name, field.Fallback, field.Min, field.Max)
                : StrictJson.Number(payload, "", field.Name, field.Fallback, field.Min, field.Max);
            // The setter narrows the double to float, or to int for integer fields.
            field.Set(spec, value);
        }
        return spec;
    }
}
