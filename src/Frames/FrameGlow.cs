using System;
using System.Runtime.CompilerServices;

namespace ForgeOrdnance.Frames;

/// <summary>
/// The glow-light choreography — which state a frame's lights are in and what colour they show. Pure and side-effect free.
/// </summary>
internal static class FrameGlow
{
    /// <summary>Below this remaining-armor share the glow turns red.</summary>
    public const float DamagedShare = 0.25f;

    /// <summary>Output strength at full brightness.</summary>
    public const float Strength = 1.35f;

    /// <summary>In-suit strip level.</summary>
    public const float StripLevel = 0.8f;

    /// <summary>Standby breathes faintly between these levels.</summary>
    public const float StandbyLow = 0.12f;
    /// <summary>
    /// The breath spans 0.12 to 0.22: a low of 0.12 plus an amplitude of 0.1, hardcoded in Breath.
    /// </summary>
    public const float StandbyHigh = 0.22f;
    /// <summary>
    /// This is one breath per 3.33 s, about 0.3 Hz.
    /// </summary>
    public const float BreathSeconds = 3.3333333f;

    /// <summary>Overheat's pulse floor and speed ("pulsing rapidly").</summary>
    public const float PulseLow = 0.30f;
    /// <summary>
    /// The pulse runs from 0.30 to 1.0: 0.3 plus 0.7 times a 0–1 cosine, twice a second.
    /// </summary>
    public const float PulseHz = 2.0f;

    /// <summary>Power-on's run-up: start from ~4%, hesitate, brighten to full.</summary>
    public const float BootSeconds = 0.9f;

    /// <summary>Collapse's flicker window.</summary>
    public const float WreckFlickerSeconds = 0.5f;

    /// <summary>The damaged-hit flash's length.</summary>
    public const float DamageFlashSeconds = 0.15f;

    /// <summary>
    /// These colours are only hues; Scale renormalises them by their brightest channel, so only the
    /// ratios matter.
    /// </summary>
    public static readonly (float R, float G, float B) DamagedColour = (1f, 0.06f, 0.08f);
    public static readonly (float R, float G, float B) OverheatColour = (1f, 0.30f, 0.02f);

    /// <summary>While opening, the normal colour is blended this far toward white.</summary>
    public const float OpeningWhite = 0.25f;

    /// <summary>
    /// The state a frame's lights should be in right now. Armor at or below 25% of the frame's own maximum reads as
    /// damaged, on standby or in use alike.
    /// </summary>
    public static GlowLook Look(FrameRecord r, bool overheated)
    {
        // The comparison is inclusive, so exactly 25% of the maximum counts as damaged.
        bool damaged = r.Armor <= r.Spec.Armor * DamagedShare;
        return r.State switch
        {
            FrameState.Destroyed => GlowLook.Off,
            FrameState.Entering or FrameState.Exiting => GlowLook.Opening,
            FrameState.Piloted => overheated ? GlowLook.Overheat : damaged ? GlowLook.Damaged : GlowLook.Normal,
            _ => damaged ? GlowLook.StandbyDamaged : GlowLook.Standby,
        };
    }

    /// <summary>Whether a fixed look is animating from its own start moment rather than holding still.</summary>
    public static bool Moving(GlowLook look, GlowLook from, float age) => look switch
    {
        GlowLook.Standby or GlowLook.StandbyDamaged or GlowLook.Overheat => true,
        GlowLook.Normal => from == GlowLook.Opening && age < BootSeconds,
        GlowLook.Damaged => Flashes(from) && age < DamageFlashSeconds,
        GlowLook.Off => from != GlowLook.Off && age < WreckFlickerSeconds,
        _ => false,
    };

    /// <summary>The colour a frame's lights show at this age of a look, coming from the look before it.</summary>
    public static (float R, float G, float B) Colour(LightSpec light, GlowLook look, GlowLook from, float age, float now)
    {
        (float R, float G, float B) normal = (light.GlowR, light.GlowG, light.GlowB);
        switch (look)
        {
            case GlowLook.Off:
                // A flicker only plays when coming from a lit look; after 0.5 s, or from Off, the
                // lights are black.
                if (from == GlowLook.Off || age >= WreckFlickerSeconds)
                {
                    return (0f, 0f, 0f);
                }
                // At 24 steps a second, every third step is dim. Lit steps fade from 1 down to 0.5
                // across the window.
                bool lit = (int)(age * 24f) % 3 != 1;
                // The flicker keeps the hue of the look it came from, so a damaged frame flickers
                // red.
                return Scale(Hue(light, from), lit ? 1f - age / WreckFlickerSeconds * 0.5f : 0.05f);
            case GlowLook.Standby:
                // Standby uses the shared clock, not the look's age, so all standby frames breathe
                // in step.
                return Scale(normal, Breath(now));
            case GlowLook.StandbyDamaged:
                return Scale(DamagedColour, Breath(now));
            case GlowLook.Overheat:
                // This uses age, so the pulse restarts at its peak, 1.0, each time overheat
                // begins.
                return Scale(OverheatColour, PulseLow + 0.7f * (0.5f + 0.5f * MathF.Cos(2f * MathF.PI * PulseHz * age)));
            case GlowLook.Opening:
                return Scale(Toward(normal, (1f, 1f, 1f), OpeningWhite), 1f);
            case GlowLook.Damaged:
                // The white flash only plays when damage arrives from Normal, not on entry from
                // standby or opening.
                return Scale(Flashes(from) && age < DamageFlashSeconds ? Toward(DamagedColour, (1f, 1f, 1f), 0.45f) : DamagedColour, 1f);
            default:
                // Normal only runs the boot ramp when it follows Opening; otherwise it is at full
                // brightness straight away.
                return Scale(normal, from == GlowLook.Opening ? Boot(age) : 1f);
        }
    }

    /// <summary>
    /// Power-on's erratic hesitation — the 4% glimmer, two brief full flashes, then a climb to full.
    /// </summary>
    public static float Boot(float age)
    {
        if (age >= BootSeconds)
        {
            return 1.0f;
        }
        // These are the two 0.08 s full flashes, at 0.25 and 0.45.
        if ((age >= 0.25f && age < 0.33f) || (age >= 0.45f && age < 0.53f))
        {
            return 1.0f;
        }
        // After 0.6 s the level climbs linearly: at 0.75 it is 0.04 + 0.96 × 0.5 = 0.52.
        return age < 0.6f ? 0.04f : 0.04f + 0.96f * (age - 0.6f) / (BootSeconds - 0.6f);
    }

    /// <summary>Standby's slow sine breath between <see cref="StandbyLow"/> and <see cref="StandbyHigh"/>.</summary>
    public static float Breath(float now) => StandbyLow + 0.1f * (0.5f + 0.5f * MathF.Sin(2f * MathF.PI * now / BreathSeconds));

    /// <summary>
    /// Only a fall from Normal flashes; StandbyDamaged into Damaged does not.
    /// </summary>
    private static bool Flashes(GlowLook from) => from == GlowLook.Normal;

    /// <summary>
    /// Unknown looks, including Opening, fall back to the light's own colour.
    /// </summary>
    private static (float R, float G, float B) Hue(LightSpec light, GlowLook look) => look switch
    {
        GlowLook.StandbyDamaged or GlowLook.Damaged => DamagedColour,
        GlowLook.Overheat => OverheatColour,
        _ => (light.GlowR, light.GlowG, light.GlowB),
    };

    /// <summary>
    /// t = 0 keeps a and t = 1 gives b. For example, 0.25 toward white moves each channel a quarter
    /// of the way to 1.
    /// </summary>
    private static (float R, float G, float B) Toward((float R, float G, float B) a, (float R, float G, float B) b, float t) =>
        (a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    /// <summary>Normalises a colour to its brightest channel before applying the output strength.</summary>
    private static (float R, float G, float B) Scale((float R, float G, float B) c, float k)
    {
        // After normalising, the brightest channel always equals Strength × k. Black stays black
        // instead of dividing by zero.
        float max = Math.Max(c.R, Math.Max(c.G, c.B));
        float scale = max > 0f ? Strength * k / max : 0f;
        return (c.R * scale, c.G * scale, c.B * scale);
    }
}
