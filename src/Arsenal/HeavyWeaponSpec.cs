using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// One heavy weapon: a ForgeVisual asset model plus the <see cref="ArchetypeTuning"/>
/// it fires with.
///
/// <para>A <see cref="Grenade"/> rides along when the weapon names one, and
/// <see cref="Homing"/> when its shells steer.</para>
/// </summary>
internal sealed class HeavyWeaponSpec : IOrdnanceDescribed
{
    public const string TypeName = "arsenal.HeavyWeapon";
    public const int MaxCount = 2;
    internal const double RecoilScaleMin = 0.1;
    internal const double RecoilScaleMax = 5;
    internal const double MagazineMin = 1;
    internal const double MagazineMax = 1000;

    /// <summary>The asset model: a ForgeVisual id written Pack:item.</summary>
    public string Model { get; private set; } = "";

    /// <summary>The marker derived from the model's hash.</summary>
    public string Marker { get; private set; } = "";

    /// <summary>The hash of <see cref="Model"/>.</summary>
    public uint ModelHash { get; private set; }

    /// <summary>The gear ID this weapon refers to, when given as a number.</summary>
    public uint? GearId { get; private set; }
    /// <summary>The gear name this weapon refers to, when given by name.</summary>
    public string? GearName { get; private set; }

    /// <summary>How many of this weapon one player holds.</summary>
    public int Count { get; private set; } = 1;

    /// <summary>The share of the ammunition pool this weapon takes, from 0 to 1.</summary>
    public float AmmoRatio { get; private set; }

    /// <summary>Which of CE's real firing pipelines this model drives.</summary>
    public HeavyMuzzle Muzzle { get; private set; } = HeavyMuzzle.Mg;

    /// <summary>Scales the native recoil kick; 1 keeps the gun as designed.</summary>
    public float RecoilScale { get; private set; } = 1f;

    /// <summary>The tuning this weapon is made with. <see cref="ArchetypeTuning.None"/> changes nothing.</summary>
    public ArchetypeTuning Tuning { get; private set; } = ArchetypeTuning.None;

    /// <summary>The launcher this weapon's muzzle fires, or null when it fires none.</summary>
    public GrenadeSpec? Grenade { get; private set; }

    /// <summary>
    /// The figures the description reads: the count, the launcher's damage, radius and
    /// edge share in percent, and the homing range; zero where there is none.
    /// </summary>
    public IReadOnlyList<double> DescriptionValues => new[]
    {
        (double)Count, Grenade?.Damage ?? 0, Grenade?.Radius ?? 0,
        (Grenade?.EdgeShare ?? 0) * 100d,
        Homing?.Range ?? 0,
    };

    /// <summary>The target the launcher steers toward, or null for a plain shell.</summary>
    public HomingSpec? Homing { get; private set; }

    /// <summary>
    /// Tuning axis names sit at the top level of the payload beside the weapon's own fields, so
    /// they count as known keys here.
    /// </summary>
    private static readonly string[] Known =
        Concat(new[] { "Model", "Gear", "Count", "AmmoRatio", "RecoilScale", "Muzzle", "Grenade", "Homing" },
               ArchetypeTuning.Names);

    private static readonly string[] HomingFields = { "Angle", "Range" };

    private static readonly string[] GrenadeFields =
        { "Damage", "Radius", "Speed", "TrueDamage", "EdgeShare" };

    private static readonly string[] TypeField = { "Type" };

    public static HeavyWeaponSpec Parse(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
            throw new StrictJsonException("Payload", "must be an object.");

        // Any key outside Known is rejected; "Type" is let through because it selects this parser.
        StrictJson.OnlyKnown(payload, "", Known, TypeField, "a heavy weapon");

        if (!payload.TryGetProperty("Model", out var model)
            || model.ValueKind != JsonValueKind.String
            || !HeavyModels.IsId(model.GetString()))
            throw new StrictJsonException("Model", "is required: a ForgeVisual model id written Pack:item.");

        // Model, hash and marker are set together in WithModel, so the marker always matches the
        // hash of this model.
        var spec = WithModel(model.GetString()!);
        (spec.GearId, spec.GearName) = StrictJson.Reference(payload, "", "Gear");
        // An absent AmmoRatio gives the weapon the whole pool (1).
        spec.AmmoRatio = (float)StrictJson.Number(payload, "", "AmmoRatio", 1, 0, 1);
        spec.Count = (int)StrictJson.Integer(payload, "", "Count", 1, 1, MaxCount);
        spec.RecoilScale = (float)StrictJson.Number(payload, "", "RecoilScale", 1, RecoilScaleMin, RecoilScaleMax);
        spec.Tuning = ArchetypeTuning.Parse(payload);

        if (payload.TryGetProperty("Muzzle", out var muzzle))
        {
            // Only these three lowercase spellings pass, so the ignore-case parse below only has
            // to turn "mg" into Mg and so on.
            if (muzzle.ValueKind != JsonValueKind.String
                || muzzle.GetString() is not ("none" or "mg" or "amr"))
                throw new StrictJsonException("Muzzle", "must be \"none\", \"mg\" or \"amr\".");

            spec.Muzzle = Enum.Parse<HeavyMuzzle>(muzzle.GetString()!, ignoreCase: true);
        }

        if (payload.TryGetProperty("Grenade", out var nade))
        {
            StrictJson.OnlyKnown(nade, "Grenade.", GrenadeFields);

            // Unlisted grenade fields take these defaults: 140 damage, radius 4, speed 32, no true
            // damage, half damage at the edge.
            spec.Grenade = new GrenadeSpec(
                (float)StrictJson.Number(nade, "Grenade.", "Damage", 140, 0, GrenadeSpec.DamageMax),
                (float)StrictJson.Number(nade, "Grenade.", "Radius", 4, GrenadeSpec.RadiusMin, GrenadeSpec.RadiusMax),
                (float)StrictJson.Number(nade, "Grenade.", "Speed", 32, GrenadeSpec.SpeedMin, GrenadeSpec.SpeedMax),
                StrictJson.Bool(nade, "Grenade.", "TrueDamage", false),
                (float)StrictJson.Number(nade, "Grenade.", "EdgeShare", 0.5, 0, 1));
        }

        if (payload.TryGetProperty("Homing", out var homing))
        {
            StrictJson.OnlyKnown(homing, "Homing.", HomingFields);

            // An empty Homing object still turns homing on, with a 12 degree cone and 60 m range.
            spec.Homing = new HomingSpec(
                (float)StrictJson.Number(homing, "Homing.", "Angle", 12, 1, HomingSpec.AngleMax),
                (float)StrictJson.Number(homing, "Homing.", "Range", 60, 5, HomingSpec.RangeMax));
        }

        return spec;
    }

    /// <summary>Rebuilds a catalog entry, or null when its stored values do not belong together.</summary>
    public static HeavyWeaponSpec? Restore(string model, uint gearId, float ammoRatio, GrenadeSpec? grenade,
        ArchetypeTuning tuning, HomingSpec? homing = null, float recoilScale = 1f, float count = 1)
    {
        // Written as !(x >= min) so that NaN, which fails every comparison, is rejected too. Count
        // arrives as a float and must be whole: 1.5 is refused.
        if (!HeavyModels.IsId(model) || gearId == 0
            || !(ammoRatio >= 0) || !(ammoRatio <= 1)
            || tuning == null || (grenade != null && !grenade.Valid) || (homing != null && !homing.Valid)
            || !(recoilScale >= RecoilScaleMin) || !(recoilScale <= RecoilScaleMax)
            || !(count >= 1) || !(count <= MaxCount) || count != MathF.Floor(count))
            return null;

        var spec = WithModel(model);
        spec.GearId = gearId;
        // The muzzle is not stored but worked out again from the model id.
        spec.Muzzle = HeavyModels.MuzzleOf(model);
        spec.AmmoRatio = ammoRatio;
        spec.Grenade = grenade;
        spec.Homing = homing;
        spec.RecoilScale = recoilScale;
        spec.Tuning = tuning;
        // Only reached with a whole count from 1 to MaxCount, so the cast loses nothing.
        spec.Count = (int)count;
        return spec;
    }

    /// <summary>
    /// A copy with the given figures replaced. A null figure leaves that part untouched;
    /// <paramref name="magazine"/> and <paramref name="ammoCost"/> restate the tuning's
    /// capacity and firing cost.
    /// </summary>
    public HeavyWeaponSpec Placed(float? ammoRatio, float? magazine, float? ammoCost, int? count = null)
    {
        // A shallow copy: the Grenade and Homing records are shared, and Tuning is replaced below,
        // so the original spec is never changed.
        var copy = (HeavyWeaponSpec)MemberwiseClone();
        if (ammoRatio is { } kept) copy.AmmoRatio = kept;
        if (count is { } held) copy.Count = held;
        copy.Tuning = Tuning.With(magazine, ammoCost);
        return copy;
    }

    private static HeavyWeaponSpec WithModel(string model)
    {
        var hash = HeavyModels.Hash(model);
        return new()
        {
            Model = model,
            ModelHash = hash,
            Marker = HeavyModels.Marker(hash),
        };
    }

    private static string[] Concat(string[] a, string[] b)
    {
        var all = new string[a.Length + b.Length];
        a.CopyTo(all, 0);
        b.CopyTo(all, a.Length);
        return all;
    }
}
