/*
 * Immutable records, compared by value and holding no logic, each bundle one feature's tuning
 * numbers: light, boost, siege mode, shield and scan settings.
 */
namespace ForgeOrdnance.Frames;

/// <summary>
/// Colour is stored as separate R, G, B floats, with a second set for the glow.
/// </summary>
internal sealed record LightSpec(float RangeMultiplier, float AngleMultiplier, float IntensityMultiplier, float R, float G, float B, float GlowR, float GlowG, float GlowB);
internal sealed record BoostSpec(float Seconds, float SpeedMultiplier, float Cooldown, bool BreachDoors, float Shove);
internal sealed record SiegeSpec(float DeploySeconds, float DamageMultiplier, float DamageReduction, float FireRateMultiplier, float ReloadMultiplier, float RecoilMultiplier);
internal sealed record ShieldSpec(float Capacity, float RegenDelay, float RegenRate, float Radius, float RaiseFraction, bool WhileSieged);
internal sealed record ScanSpec(float Radius, float Interval);
