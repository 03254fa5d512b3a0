namespace ForgeOrdnance;

/// <summary>The six sentry tuning fields.</summary>
internal sealed record SentryStrength(float Damage, float FireRate, float Ammo,
    float Range, float Turn, float Acquire);
