using System;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The twelve per-weapon tuning axes a heavy weapon declares. Every slot may be NaN,
/// and NaN means "keep the archetype's own figure unchanged".
/// </summary>
internal sealed class ArchetypeTuning
{
    public const int Count = 12;
    internal const double AmmoCostMin = 0.01;
    internal const double AmmoCostMax = 1000;

    // One row per axis; Parse and FromWire read their limits off this table.
    private static readonly (string Name, double Min, double Max, bool IsInt)[] Table =
    {
        ("Damage",              0.01, 20_000, false),
        ("ShotDelay",           0.02, 10,     false),
        ("Cooldown",            0,    30,     false),
        ("Chargeup",            0,    10,     false),
        ("Magazine",            HeavyWeaponSpec.MagazineMin, HeavyWeaponSpec.MagazineMax, true),
        ("Reload",              0.1,  30,     false),
        ("PrecisionMultiplier", 0,    10,     false),
        ("StaggerMultiplier",   0,    20,     false),
        ("Pierce",              0,    20,     true),
        ("AmmoCost",            AmmoCostMin, AmmoCostMax, false),
        // The damage falloff distances: both are set or neither, and FalloffEnd
        // lies beyond FalloffStart.
        ("FalloffStart",        0,    1000,   false),
        ("FalloffEnd",          AmmoCostMin, 1000, false),
    };

    /// <summary>The values joined with commas, for use as a lookup key.</summary>
    public string Key => string.Join(",", _v);

    public ArchetypeTuning(params float[] values)
    {
        if (values.Length != Count)
            throw new ArgumentException($"An archetype tuning has {Count} values.");
        // Copied so the caller cannot change this tuning through its own array later.
        _v = (float[])values.Clone();
    }

    private readonly float[] _v;

    /// <summary>The parameter names, in table order.</summary>
    public static readonly string[] Names = Array.ConvertAll(Table, row => row.Name);

    public float this[int index] => _v[index];

    public float Damage => _v[0];
    public float ShotDelay => _v[1];
    public float Cooldown => _v[2];
    public float Chargeup => _v[3];
    public float Magazine => _v[4];
    public float Reload => _v[5];
    public float Precision => _v[6];
    public float Stagger => _v[7];
    public float Pierce => _v[8];
    public float AmmoCost => _v[9];
    /// <summary>Where full damage ends and falloff begins, in metres; NaN keeps the archetype's own figure.</summary>
    public float FalloffStart => _v[10];
    /// <summary>Where the falloff ends, in metres; NaN keeps the archetype's own figure.</summary>
    public float FalloffEnd => _v[11];
    private static float[] Filled(float value)
    {
        var all = new float[Count];
        Array.Fill(all, value);
        return all;
    }

    /// <summary>
    /// All NaN: laid over a native tuning it keeps every native figure, and IsEmpty is true.
    /// </summary>
    public static readonly ArchetypeTuning None = new(Filled(float.NaN));

    /// <summary>
    /// A copy with the magazine and the ammunition charged per shot restated.
    /// A null figure leaves that axis as it is.
    /// </summary>
    public ArchetypeTuning With(float? magazine, float? ammoCost)
    {
        var values = (float[])_v.Clone();
        // A magazine restated here skips FromWire's range check, so callers supply a figure
        // already in range.
        if (magazine is { } capacity) values[4] = capacity;
        if (ammoCost is { } spent) values[9] = spent;
        return new ArchetypeTuning(values);
    }

    public bool IsEmpty
    {
        get
        {
            foreach (var v in _v)
                if (!float.IsNaN(v)) return false;
            return true;
        }
    }

    /// <summary>
    /// This tuning laid over <paramref name="native"/>: every axis this tuning leaves
    /// NaN takes the native figure.
    /// </summary>
    public ArchetypeTuning Over(ArchetypeTuning native)
    {
        var merged = new float[Count];
        for (var i = 0; i < Count; i++)
            merged[i] = float.IsNaN(_v[i]) ? native._v[i] : _v[i];
        return new ArchetypeTuning(merged);
    }

    /// <summary>Whole rounds the pool share holds at this ammunition cost, plus one magazine.</summary>
    public double Rounds(float ammoRatio, float poolMax) =>
        Math.Floor((double)ammoRatio * poolMax / AmmoCost) + Magazine;

    /// <summary>
    /// True when every axis is finite, the shot delay and ammunition cost are positive
    /// and the magazine holds at least one round.
    /// </summary>
    public bool Valid()
    {
        foreach (var v in _v)
            if (!float.IsFinite(v)) return false;
        // The finite check comes first, so this is meant for a tuning after Over, not a raw
        // declared one.
        return ShotDelay > 0 && AmmoCost > 0 && Magazine >= 1;
    }

    /// <summary>Equal axis by axis, NaN matching NaN.</summary>
    public bool SameAs(ArchetypeTuning other)
    {
        for (var i = 0; i < Count; i++)
            if (_v[i] != other._v[i] && (!float.IsNaN(_v[i]) || !float.IsNaN(other._v[i])))
                return false;
        return true;
    }

    /// <summary>
    /// Validates <paramref name="values"/> against the table's ranges and the falloff order,
    /// returning null on any violation (a wire-invalid payload is rejected, never clamped).
    /// </summary>
    public static ArchetypeTuning? FromWire(float[] values)
    {
        if (values.Length != Count)
            return null;

        for (var i = 0; i < Count; i++)
        {
            var v = values[i];
            if (float.IsNaN(v)) continue;
            var (_, min, max, isInt) = Table[i];
            // The negated range test also rejects infinities. Integer axes must be whole: a
            // magazine of 2.5 fails.
            if (!(v >= min && v <= max) || (isInt && Math.Floor(v) != v))
                return null;
        }

        // Neither threshold or both, and the end beyond the start.
        if (float.IsNaN(values[10]) != float.IsNaN(values[11])
            || !float.IsNaN(values[10]) && values[11] <= values[10])
            return null;

        return new ArchetypeTuning(values);
    }

    public static ArchetypeTuning Parse(JsonElement payload)
    {
        var values = new float[Count];
        for (var i = 0; i < Count; i++)
        {
            var (name, min, max, isInt) = Table[i];
            // Presence is checked first, so the null default is never used and an absent axis
            // stays NaN.
            values[i] = payload.TryGetProperty(name, out var v)
                ? (float)(isInt
                    ? StrictJson.Integer(payload, "", name, null, min, max)
                    : StrictJson.Number(payload, "", name, null, min, max))
                : float.NaN;
        }

        // Neither threshold or both, and the end beyond the start.
        if (float.IsNaN(values[10]) != float.IsNaN(values[11]))
            throw new StrictJsonException("FalloffStart", "is set together with FalloffEnd.");
        if (!float.IsNaN(values[10]) && values[11] <= values[10])
            throw new StrictJsonException("FalloffEnd", "must be greater than FalloffStart.");

        return new ArchetypeTuning(values);
    }
}
