/*
 * Draws the look of each strike: warning rings, drop streaks, blasts, scorch decals, beam burns
 * and strafe hits. It does this by emitting sprites into the shared sprite pool and by firing
 * lights, camera shakes and effect slots. Init must store the sprite sheets before most entry
 * points run, because they dereference _sheets with a null-forgiving operator; Ready reports
 * whether that has happened. Entry points usually Settle the given point to get a landing and its
 * surface normal. They then either build SpriteSpawn values through the Quad, Line, Ring, Smoke
 * and Flipbook helpers, or hand a cached ImpactLook to Impacts.Play. Beam marks use their own
 * decal ring, and other scorches use the shared one.
 */
using ForgeCore;
using ForgeVisual;
using UnityEngine;
using Color = UnityEngine.Color;

namespace ForgeOrdnance.Arsenal;

/// <summary>
///     The strikes' own look: warning rings, blasts, scorch decals and beam or strafe marks. They are built from
///     the arsenal's sprite sheets and the shared impact looks.
/// </summary>
internal static class StrikeFx
{
    /// <summary>
    /// Degrees-to-radians factor for the random spins given in degrees; for example Range(-30, 30)
    /// * Deg spans about -0.52 to 0.52.
    /// </summary>
    private const float Deg = 0.01745329f;
    /// <summary>
    /// Smoke multiplies both start and end alpha by this, so Dust0's 0.75 alpha is passed on as
    /// 1.8.
    /// </summary>
    private const float SmokeGain = 2.4f;
    /// <summary>
    /// Capacity of the separate decal ring that holds beam marks.
    /// </summary>
    private const int MarkCount = 48;

    /// <summary>
    ///     The fraction of a reach ring's footprint that its authored falloff covers. Rings are sized as
    ///     radius * 2 / RingRim so that the visible edge sits on the reach.
    /// </summary>
    private const float RingRim = 0.84f;

    /// <summary>
    /// Shared reach of all three shake specs below.
    /// </summary>
    private const float ShakeRange = 35f;

    /// <summary>
    /// Dust puff colours for bomblets; the end colour has zero alpha, so each puff fades out as it
    /// grows.
    /// </summary>
    private static readonly Color Dust0 = new(0.70f, 0.62f, 0.50f, 0.75f);
    private static readonly Color Dust1 = new(0.72f, 0.65f, 0.54f, 0f);
    /// <summary>
    /// Spark colours, going from pale yellow to a transparent deep orange.
    /// </summary>
    private static readonly Color Hot0 = new(1f, 0.85f, 0.55f, 1f);
    private static readonly Color Hot1 = new(1f, 0.40f, 0.08f, 0f);
    /// <summary>
    /// Scorch colours for decals; Scorch0 is also the DecalColour of every ImpactLook built by
    /// Look.
    /// </summary>
    private static readonly Color Scorch0 = new(0.035f, 0.030f, 0.028f, 0.82f);
    private static readonly Color Scorch1 = new(0.05f, 0.045f, 0.04f, 0f);
    /// <summary>
    /// Used for the thin white core of the impact column.
    /// </summary>
    private static readonly Color White = new(1f, 1f, 1f, 1f);

    /// <summary>
    /// Stays null until Init, and Ready tests exactly this.
    /// </summary>
    private static ArsenalSheets? _sheets;
    /// <summary>
    /// Created lazily by Rings, either from Prepare or on the first beam mark.
    /// </summary>
    private static DecalRing? _marks;

    // Where each landing looks, forged once on first use and cached after - see ImpactLook / Impacts.
    private static readonly ShakeSpec BigShake = new(Intensity: 0.6f, Range: ShakeRange, Life: 0.6f, Min: 20f);
    private static readonly ShakeSpec ShellShake = new(Intensity: 0.35f, Range: ShakeRange, Life: 0.6f, Min: 20f);
    private static readonly ShakeSpec ClusterShake = new(Intensity: 0.2f, Range: ShakeRange, Life: 0.6f, Min: 20f);
    /// <summary>
    /// Cache slots passed by ref to Look, one for each landing kind: big blast, small blast, fire
    /// splash and gas burst.
    /// </summary>
    private static ImpactLook? _big, _small, _fire, _gas;

    internal static bool Ready => _sheets is not null;

    /// <summary>
    /// Stretches one sprite from `from` to `to`. It sits at `to`, points along the span, and has an
    /// aspect of length over width; for example a 10-unit span at width 0.14 gives an aspect of
    /// about 71.4.
    /// </summary>
    private static void Line(SpriteSheet sheet, Vector3 from, Vector3 to,
        float width, float life, Color colour0, Color colour1, float hold = 0f)
    {
        var span = to - from;
        var length = Vec.Length(span);
        // Skips near-zero spans, which would divide by almost nothing below, and skips
        // non-positive widths.
        if (length < 0.001f || width <= 0f) return;
        var spawn = SpriteSpawn.Of(sheet, SpriteFace.Free, to, life, width, width, colour0, colour1);
        // Normalises the span to a speed of 0.01 so it only gives the free-facing sprite a
        // direction; a span of (0, 0, 10) becomes (0, 0, 0.01).
        spawn.Velocity = span * (0.01f / length);
        spawn.Aspect = length / width;
        // The callers pass holds of 0.85 and 0.0 here.
        spawn.Hold = hold;
        spawn.FadeIn = 0.03f;
        SpritePool.Emit(ref spawn);
    }

    /// <summary>
    /// Must run before any effect method that reads _sheets.
    /// </summary>
    internal static void Init(ArsenalSheets sheets)
    {
        _sheets = sheets;
    }

    private static float Rnd()
    {
        return SpritePool.Rnd();
    }

    private static float Range(float low, float high)
    {
        return SpritePool.Range(low, high);
    }

    /// <summary>Unit direction in the horizontal plane at the given angle.</summary>
    private static Vector3 Radial(float angle)
    {
        return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
    }

    /// <summary>
    /// Builds a spawn without emitting it, so callers can set Normal, Hold, Flip or Stretch before
    /// calling SpritePool.Emit themselves.
    /// </summary>
    private static SpriteSpawn Quad(SpriteSheet sheet, SpriteFace face, Vector3 pos, Vector3 vel,
        float life, float size0, float size1, Color c0, Color c1,
        float delay = 0f, float drag = 0f, float gravity = 0f, float spin = 0f)
    {
        var spawn = SpriteSpawn.Of(sheet, face, pos, life, size0, size1, c0, c1);
        spawn.Velocity = vel;
        spawn.Delay = delay;
        spawn.Drag = drag;
        spawn.Gravity = gravity;
        spawn.Spin = spin;
        return spawn;
    }

    /// <summary>
    /// Emits one billboarded, flipping smoke sprite with gravity forced to zero, after scaling both
    /// alphas by SmokeGain.
    /// </summary>
    private static void Smoke(Vector3 pos, Vector3 vel, float life, float size0, float size1,
        Color c0, Color c1, float delay = 0f, float drag = 0f, float spin = 0f)
    {
        c0.a *= SmokeGain;
        c1.a *= SmokeGain;
        var spawn = Quad(_sheets!.Smoke, SpriteFace.Billboard, pos, vel, life, size0, size1, c0, c1,
            delay, drag, 0f, spin);
        spawn.Flip = true;
        SpritePool.Emit(ref spawn);
    }

    /// <summary>
    /// Emits a billboarded sprite that flips; frames is passed straight to FlipFrames and defaults
    /// to 0.
    /// </summary>
    private static void Flipbook(SpriteSheet sheet, Vector3 pos, Vector3 vel, float life,
        float size0, float size1, Color c0, Color c1,
        float delay = 0f, float drag = 0f, float spin = 0f, int frames = 0)
    {
        var spawn = Quad(sheet, SpriteFace.Billboard, pos, vel, life, size0, size1, c0, c1,
            delay, drag, 0f, spin);
        spawn.Flip = true;
        spawn.FlipFrames = frames;
        SpritePool.Emit(ref spawn);
    }

    /// <summary>
    /// Emits a non-moving horizontal sprite from the ring sheet, turned to the given surface
    /// normal, with a 0.02 s fade-in.
    /// </summary>
    private static void Ring(Vector3 pos, Vector3 normal, float life, float size0, float size1, Color c0, Color c1)
    {
        var spawn = Quad(_sheets!.Ring, SpriteFace.Horizontal, pos, Vec.Zero, life, size0, size1, c0, c1);
        spawn.Normal = normal;
        spawn.FadeIn = 0.02f;
        SpritePool.Emit(ref spawn);
    }

    /// <summary>
    /// Wraps the values in a PointLightSpec and passes 1f as the last argument to
    /// PointLights.Flash.
    /// </summary>
    private static void Flash(Vector3 at, Color colour, float range, float peak, float life, float now)
    {
        var light = new PointLightSpec(colour, range, peak, life);
        PointLights.Flash(at, in light, now, 1f);
    }

    /// <summary>
    ///     The look a landing arrives with, built on first use and reused while its effect stays the same. A
    ///     different effect builds a fresh look.
    /// </summary>
    private static ImpactLook Look(ref ImpactLook? look, FxHandle fx, float fxSize, in PointLightSpec light,
        float lift, ShakeSpec shake, float decalSize = 0f, float decalLife = 0f, float decalHold = 0f)
    {
        // Only the effect handle decides reuse. While the handle stays the same, every other
        // argument is ignored, so changing a size, light or shake at a call site has no effect
        // once the look is cached.
        if (look is not null && look.Fx == fx) return look;
        look = new ImpactLook
        {
            Fx = fx, FxSize = fxSize, Light = light, LightLift = lift,
            Shake = shake
        };
        // A decalSize of zero, the default, leaves Decal null; FireSplash and GasBurst pass no
        // decal values and so get no scorch sheet.
        look.Decal = decalSize > 0f ? _sheets!.Scorch : null;
        look.DecalSize = decalSize;
        look.DecalLife = decalLife;
        // The fade is the part of the life after the hold; BigBlast's 24 s life with 0.65 hold
        // gives 24 * 0.35 = 8.4 s.
        look.DecalFade = decalLife * (1f - decalHold);
        look.DecalColour = Scorch0;
        return look;
    }

    /// <summary>
    /// Places a horizontal scorch sprite through a DecalRing rather than the sprite pool, using the
    /// beam-mark ring when beamMark is true and Decals.Shared otherwise.
    /// </summary>
    private static void Decal(bool beamMark, Vector3 pos, Vector3 normal, float life, float size,
        Color c0, Color c1, float hold)
    {
        var ring = beamMark ? Rings(ref _marks, MarkCount) : Decals.Shared;
        // Rings always returns a ring, so only a null Decals.Shared stops placement here.
        if (ring is null) return;
        var spawn = SpriteSpawn.Of(_sheets!.Scorch, SpriteFace.Horizontal, pos, life, size, size, c0, c1);
        spawn.Normal = normal;
        spawn.Hold = hold;
        spawn.FadeIn = 0.15f;
        ring.Place(ref spawn);
    }

    /// <summary>
    /// Creates the beam-mark ring ahead of time so the first beam mark finds it ready.
    /// </summary>
    internal static void Prepare()
    {
        Rings(ref _marks, MarkCount);
    }

    /// <summary>
    /// Builds a fresh ring when the field is null or its Alive flag is false, and stores it back
    /// through the ref.
    /// </summary>
    private static DecalRing Rings(ref DecalRing? ring, int capacity)
    {
        if (ring is not { Alive: true })
        {
            ring = SpritePool.CreateDecals(capacity);
            return ring;
        }

        return ring;
    }

    /// <summary>
    /// Passes the full sheet set to SpritePool.Warm at the given point.
    /// </summary>
    internal static void Warm(Vector3 at)
    {
        SpritePool.Warm(at, _sheets!.All);
    }

    /// <summary>Rests a landing point on whatever it struck. Runs on every path, so it stays cheap.</summary>
    private static Vector3 Settle(Vector3 at, out Vector3 normal)
    {
        return SpritePool.Settle(at, out normal);
    }

    internal static Color WarnColour(StrikeKind kind)
    {
        // Stasis pulses reuse this blue, and kinds not listed fall back to orange.
        return kind switch
        {
            StrikeKind.Gas => new Color(0.55f, 1f, 0.3f, 1f),
            StrikeKind.Stasis => new Color(0.4f, 0.8f, 1f, 1f),
            StrikeKind.Incendiary => new Color(1f, 0.45f, 0.1f, 1f),
            StrikeKind.Precision => new Color(1f, 0.16f, 0.1f, 1f),
            _ => new Color(1f, 0.6f, 0.15f, 1f)
        };
    }

    // --- Warning ---------------------------------------------------------------------------------------------

    /// <summary>
    ///     The warning across a strike's wait: a reach ring, a glow unless the strike is incendiary, and for the
    ///     other strikes a streak back toward where the strike comes from.
    /// </summary>
    internal static void Warn(StrikeKind kind, Vector3 at, Vector3 from, float radius, float seconds)
    {
        // The ring's size puts its visible edge on the reach; radius 5 gives 5 * 2 / 0.84 ≈ 11.9,
        // and any radius below 0.5 is raised to 0.5, giving about 1.19.
        var landing = Settle(at, out var normal);
        var colour = WarnColour(kind);
        var clear = new Color(colour.r, colour.g, colour.b, 0f);
        var size = Mathf.Max(radius, 0.5f) * 2f / RingRim;
        // The ring is lifted 0.05 along the normal and the glow 0.07, so the glow draws just above
        // the ring. Both last exactly the wait in seconds.
        var ring = Quad(_sheets!.Ring, SpriteFace.Horizontal, landing + normal * 0.05f, Vec.Zero, seconds,
            size, size, colour, clear);
        ring.Normal = normal;
        ring.Hold = 0.9f;
        ring.FadeIn = 0.04f;
        SpritePool.Emit(ref ring);
        if (kind != StrikeKind.Incendiary)
        {
            // The glow grows from 10% to 95% of the ring size over the wait while its alpha drops
            // from 0.55 to 0.2.
            var glow = Quad(_sheets.Glow, SpriteFace.Horizontal, landing + normal * 0.07f, Vec.Zero, seconds,
                size * 0.1f, size * 0.95f,
                new Color(colour.r, colour.g, colour.b, 0.55f), new Color(colour.r, colour.g, colour.b, 0.2f));
            glow.Normal = normal;
            SpritePool.Emit(ref glow);
        }

        // Gas, stasis and incendiary strikes stop here without the streak.
        if (kind is StrikeKind.Gas or StrikeKind.Stasis or StrikeKind.Incendiary) return;
        Line(_sheets.Streak, landing, from, 0.14f, seconds, new Color(colour.r, colour.g, colour.b, 0.8f), clear,
            0.85f);
    }

    // --- Drop ----------------------------------------------------------------------------------------

    internal static ForgeVisual.TrailStyle DropTrail(Color colour)
    {
        // Tints a drop trail with the strike colour: a glow at 0.7 alpha and a nine-point additive
        // ribbon fading from full alpha at the head to zero at the tail.
        return new ForgeVisual.TrailStyle
        {
            Glow = _sheets!.Glow, GlowSize = 0.9f,
            GlowColour = new Color(colour.r, colour.g, colour.b, 0.7f),
            HeadBack = 0.1f, Flicker = 0.1f,
            RibbonPoints = 9, RibbonWidth = 0.22f,
            RibbonHead = new Color(colour.r, colour.g, colour.b, 1f),
            RibbonTail = new Color(colour.r, colour.g, colour.b, 0f),
            RibbonBlend = FxBlend.Additive
        };
    }

    /// <summary>A flash of heat along the drop, from the landing back to where the strike came from.</summary>
    internal static void ImpactColumn(Vector3 at, Vector3 from, float radius)
    {
        // The width follows the clamped radius; radius 5 gives 1.75, and radius 20 clamps to 9,
        // giving 3.15. A wide warm line lasting 0.28 s is laid first, then a white core at 30%
        // width lasting 0.16 s.
        var landing = Settle(at, out _);
        var width = Mathf.Clamp(radius, 2f, 9f) * 0.35f;
        Line(_sheets!.Streak, landing, from, width, 0.28f,
            new Color(1f, 0.92f, 0.75f, 1f), new Color(1f, 0.50f, 0.20f, 0f));
        Line(_sheets.Streak, landing, from, width * 0.3f, 0.16f, White, new Color(1f, 1f, 1f, 0f));
    }

    // --- Blasts --------------------------------------------------------------------------------------

    internal static void BigBlast(Vector3 at, float radius)
    {
        // Size is clamped to 2..9. The last argument to Play is size / 5 clamped to 0.5..1.8, so
        // size 9 gives 1.8 and size 2 gives 0.5.
        var landing = Settle(at, out var normal);
        var size = Mathf.Clamp(radius, 2f, 9f);
        var look = Look(ref _big, ArsenalFxSlots.BigBlast, 1.6f,
            new PointLightSpec(new Color(1f, 0.70f, 0.35f), 13f, 7f, 0.5f),
            1.2f, BigShake, 1.7f, 24f, 0.65f);
        Impacts.Play(look, landing, normal, size, Mathf.Clamp(size / 5f, 0.5f, 1.8f));
        // The reach ring uses the unclamped radius, so it can exceed the clamped blast.
        ReachRing(landing, normal, radius);
    }

    private static void ReachRing(Vector3 ground, Vector3 normal, float radius)
    {
        // The ring grows from 1 to the RingRim-corrected diameter in 0.45 s; radius 5 ends at
        // about 11.9.
        Ring(ground + normal * 0.05f, normal, 0.45f, 1f, radius * 2f / RingRim,
            new Color(1f, 0.92f, 0.78f, 0.75f), new Color(1f, 0.85f, 0.65f, 0f));
    }

    internal static void SmallBlast(Vector3 at, float radius)
    {
        var landing = Settle(at, out var normal);
        // Scale is 1.35 at radius 4.5, 1.8 at the 6 cap and 0.45 at the 1.5 floor.
        var scale = Mathf.Clamp(radius, 1.5f, 6f) / 4.5f * 1.35f;
        var look = Look(ref _small, ArsenalFxSlots.SmallBlast, 4.5f,
            new PointLightSpec(new Color(1f, 0.72f, 0.4f), 6f, 5f, 0.35f),
            0.8f, ShellShake, 1.9f, 12f, 0.6f);
        Impacts.Play(look, landing, normal, scale, 1f);
        ReachRing(landing, normal, radius);
    }

    /// <summary>A bomblet's own beat: a shake, a ring, a fireball, two dust puffs and a few sparks thrown outward.</summary>
    internal static void BombletBlast(Vector3 at, float radius)
    {
        var landing = Settle(at, out var normal);
        // Scale is 1 at radius 4.5 and ranges from about 0.33 to 1.33 across the clamp.
        var scale = Mathf.Clamp(radius, 1.5f, 6f) / 4.5f;
        CameraShake.Shake(landing, ClusterShake);
        Ring(landing, normal, 0.3f, 0.6f, 3.5f * scale,
            new Color(1f, 0.95f, 0.85f, 0.9f), new Color(1f, 0.9f, 0.8f, 0f));
        Flipbook(_sheets!.Fireball, landing + Vec.Up * 1.2f * scale, Vec.Up * 0.5f, 0.8f,
            2.6f * scale, 4.2f * scale, new Color(1f, 0.85f, 0.6f, 1f), new Color(1f, 0.5f, 0.2f, 0f),
            drag: 0.5f, spin: Range(-30f, 30f) * Deg);
        // Two dust puffs are thrown to opposite sides, at angles 0 and π, each with up to ±0.25
        // rad of jitter.
        for (var i = 0; i < 2; i++)
        {
            var angle = i * 3.1416f + Range(-0.25f, 0.25f);
            Smoke(landing + Radial(angle) * (0.3f * scale) + Vec.Up * 0.25f,
                Radial(angle) * (3.4f * scale * Range(0.8f, 1.2f)), Range(0.9f, 1.2f),
                0.5f * scale, 1.5f * scale, Dust0, Dust1, drag: 2.3f, spin: Range(-20f, 20f) * Deg);
        }

        // Three sparks fly in fully random horizontal directions with an upward kick.
        for (var i = 0; i < 3; i++)
        {
            var theta = Rnd() * 6.2832f;
            Spark(landing + Vec.Up * 0.15f,
                Radial(theta) * Range(3f, 7f) * scale + Vec.Up * Range(2.5f, 6f), Range(0.35f, 0.6f));
        }
    }

    /// <summary>The centre of a clustered strike: its effect, a flash of light and a scorch mark on the floor.</summary>
    internal static void ClusterCentre(Vector3 at, float radius, float now)
    {
        var landing = Settle(at, out var normal);
        // Effect size is the clamped radius doubled; radius 3 gives 6.
        ArsenalFxSlots.Play(ArsenalFxSlots.Cluster, landing, normal, Mathf.Clamp(radius, 1.5f, 6f) * 2f);
        // The flash sits above the raw point, not the settled landing.
        Flash(at + Vec.Up * 1.2f, new Color(1f, 0.72f, 0.4f), 9f, 4f, 0.4f, now);
        Decal(false, landing, normal, 12f, Mathf.Clamp(radius, 1.5f, 6f) * 1.6f, Scorch0, Scorch1, 0.6f);
    }

    /// <summary>
    /// Emits a small streak sprite that falls under 9.8 gravity with light drag and is stretched by
    /// its motion factor.
    /// </summary>
    private static void Spark(Vector3 pos, Vector3 vel, float life)
    {
        var spawn = Quad(_sheets!.Streak, SpriteFace.Free, pos, vel, life,
            0.08f, 0.04f, Hot0, Hot1, drag: 0.4f, gravity: 9.8f);
        spawn.Stretch = 0.05f;
        SpritePool.Emit(ref spawn);
    }

    /// <summary>The cluster effect where a shell bursts open.</summary>
    internal static void ClusterBurst(Vector3 burst)
    {
        // Ignores the surface, using an up normal and a fixed size of 2.
        ArsenalFxSlots.Play(ArsenalFxSlots.Cluster, burst, Vec.Up, 2f);
    }

    // --- Control -------------------------------------------------------------------------------

    internal static void FireSplash(Vector3 at, float reach)
    {
        var landing = Settle(at, out var normal);
        // Reach is clamped to 2..10 and passed as the impact size; this look has no scorch.
        var size = Mathf.Clamp(reach, 2f, 10f);
        var look = Look(ref _fire, ArsenalFxSlots.Incendiary, 2f,
            new PointLightSpec(new Color(1f, 0.45f, 0.1f), 7.5f, 6f, 0.6f), 0.8f, ShellShake);
        Impacts.Play(look, landing, normal, size, 1f);
    }

    internal static void GasBurst(Vector3 at, float radius)
    {
        var landing = Settle(at, out var normal);
        // Radius is clamped to 2..14, which is a wider range than the blasts use.
        var size = Mathf.Clamp(radius, 2f, 14f);
        var look = Look(ref _gas, ArsenalFxSlots.GasBurst, 2f,
            new PointLightSpec(new Color(0.5f, 1f, 0.3f), 8.4f, 3.5f, 0.35f), 0.5f, ClusterShake);
        Impacts.Play(look, landing, normal, size, 1f);
    }

    internal static void StasisBeat(Vector3 centre, float radius)
    {
        var landing = Settle(centre, out var normal);
        // The ring grows from 0.8 to radius * 2.1 over 1 s, using the raw radius without the
        // RingRim correction.
        Ring(landing, normal, 1f, 0.8f, radius * 2.1f,
            new Color(0.6f, 0.88f, 1f, 0.55f), new Color(0.45f, 0.75f, 1f, 0f));
    }

    internal static void StasisPulse(Vector3 centre, float radius, float now)
    {
        var landing = Settle(centre, out var normal);
        var size = Mathf.Clamp(radius, 2f, 14f);
        // The light range follows the clamped size; radius 10 gives 14.
        Flash(centre + Vec.Up * 0.6f, new Color(0.35f, 0.7f, 1f), size * 1.4f, 4f, 0.7f, now);
        var fx = ArsenalFxSlots.StasisPulse;
        // When the stasis pulse slot is null the effect is skipped, but the flash and shake still
        // fire.
        if (fx is not null)
            Fx.Play(fx, landing, normal, size * 2f, WarnColour(StrikeKind.Stasis));
        CameraShake.Shake(landing, ClusterShake);
    }

    // --- Beam ----------------------------------------------------------------------------------------------

    internal static void BeamCharge(Vector3 at)
    {
        // Plays at the point as given, without settling it onto a surface.
        ArsenalFxSlots.Play(ArsenalFxSlots.BeamCharge, at, Vec.Up);
    }

    internal static void BeamMark(Vector3 at, Color colour)
    {
        var landing = Settle(at, out var normal);
        ArsenalFxSlots.Play(ArsenalFxSlots.BeamBurn, landing, normal);
        // Pulls the beam colour toward orange; pure blue (0, 0, 1) becomes (0.35, 0.3, 0.625) at
        // 0.8 alpha.
        var heat = new Color(Mathf.Lerp(colour.r, 1f, 0.35f), Mathf.Lerp(colour.g, 0.6f, 0.5f),
            Mathf.Lerp(colour.b, 0.25f, 0.5f), 0.8f);
        // Uses the beam-mark ring with a 4.5 s life and a random size of 1.1..1.5, fading to a
        // near-black clear colour.
        Decal(true, landing, normal, 4.5f, Range(1.1f, 1.5f), heat, new Color(0.03f, 0.028f, 0.026f, 0f), 0.2f);
    }

    // --- Hitscan ------------------------------------------------------------------------------------------

    internal static void RunHit(Vector3 at, Vector3 direction, Color colour)
    {
        var landing = Settle(at, out _);
        // The streak colour lies halfway between the given colour and white.
        var streak = new Color(Mathf.Lerp(colour.r, 1f, 0.5f), Mathf.Lerp(colour.g, 1f, 0.5f),
            Mathf.Lerp(colour.b, 1f, 0.5f), 1f);
        // The streak starts 7 units back against the direction and 5 up, ends at the landing, and
        // lasts only 0.09 s.
        Line(_sheets!.Streak, landing - direction * 7f + Vec.Up * 5f, landing, 0.1f, 0.09f,
            streak, new Color(streak.r, streak.g, streak.b, 0f));
        var hit = ArsenalFxSlots.StrafeHit;
        // The hit effect plays with an up normal and the given colour only when the slot is set.
        if (hit is not null)
            Fx.Play(hit, landing, Vec.Up, 1f, colour);
    }

    // --- Delivery -----------------------------------------------------------------------------------------

    internal static void ReturnGlow(Vector3 at)
    {
        // Plays at the point as given, with an up normal.
        ArsenalFxSlots.Play(ArsenalFxSlots.StrikeReturn, at, Vec.Up);
    }
}
