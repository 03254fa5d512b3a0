/*
 * Builds the ground-level strike visuals from the arsenal art sheets: the target laser, timed
 * danger markings, ground-burn clouds and the bombarder's beam. The factory methods create markers
 * or sprites fully transparent or at origin. The returned Danger, Beam and Cloud objects then set
 * opacity, position and size each frame from the time the caller passes in, and must be released
 * by the caller. Creation returns null, or a holder with no marker, when art or a marker is
 * unavailable, and the per-frame methods tolerate that.
 */
using ForgeCore;
using ForgeVisual;
using UnityEngine;
using Sprite = ForgeVisual.Sprite;

namespace ForgeOrdnance.Arsenal;

/// <summary>The strikes' ground art: warning shapes, the target laser, ground-burn clouds,
/// and the bombarder's beam.</summary>
internal static class StrikeEffects
{
    /// <summary>
    /// Degrees-to-radians factor, used to turn the sprite angles in Beam.Show.
    /// </summary>
    private const float Deg = 0.01745329f;
    internal static readonly Color BeamColour = new(1f, 0.22f, 0.12f, 1f);
    internal static readonly Color LaserColour = new(1f, 0.08f, 0.05f, 1f);

    /// <summary>The targeting laser and the player's own strike reticle. Null when art is absent.</summary>
    internal static TargetLaser? CreateLaser()
    {
        var sheets = ArsenalArt.Sheets;
        if (sheets is null) { Plugin.Logger.ErrorOnce("Strike beams and clouds are not drawn: " + ArsenalArt.Failure); return null; }
        return TargetLaser.Create(LaserColour,
            new TargetLaserStyle { Dot = sheets.Flare, Ring = sheets.Ring, LightRange = 5f });
    }

    private const float ReticleRadius = 0.75f;

    /// <summary>Places and removes a reticle once. False when art is absent.</summary>
    internal static bool Prepare()
    {
        // A failed Place returns null, which the null-conditional skips, so this still returns
        // true whenever the sheets exist.
        if (ArsenalArt.Sheets is null) return false;
        GroundMarker.Place(Vec.Zero, ReticleRadius, BeamColour, GroundMarkerStyle.Reticle)?.Remove();
        return true;
    }

    /// <summary>Draws a declared shape: a circle when it has a radius, otherwise a strip along its heading.</summary>
    internal static Danger? PlaceDanger(in DangerRecord r, float now)
    {
        Vector3 at = new(r.X, r.Y, r.Z);
        // A positive radius gives a circle, with stasis drawn as a ring. Otherwise the strip is
        // centred halfway between Back and Front along the flat X/Z heading, with half-length
        // (Front - Back) / 2. For example, Back -2 and Front 10 centre it 4 units ahead with
        // half-length 6. Creeping and strafe strikes pass true as the final strip flag.
        var foot = r.Footprint;
        Vector3 direction = new(r.DirX, 0f, r.DirZ);
        GroundMarker? mark = foot.Radius > 0f
            ? GroundMarker.Place(at, foot.Radius, StrikeFx.WarnColour(r.Kind),
                r.Kind == StrikeKind.Stasis ? GroundMarkerStyle.Ring : GroundMarkerStyle.Marking)
            : GroundMarker.PlaceStrip(at + direction * ((foot.Back + foot.Front) * 0.5f), direction,
                foot.HalfWidth, (foot.Front - foot.Back) * 0.5f,
                StrikeFx.WarnColour(r.Kind), GroundMarkerStyle.Marking,
                r.Kind is StrikeKind.Creeping or StrikeKind.Strafe);
        // Starts invisible so Danger.Tick fades it in. A Danger is returned even when no marker
        // was placed.
        if (mark is not null) { mark.Opacity = 0f; }
        return new Danger(mark, now, r.Footprint.Seconds);
    }

    /// <summary>The bombarder's held beam, reticle, flare and sparks. Null when art is absent.</summary>
    internal static Beam? CreateBeam(Color colour, float now)
    {
        var sheets = ArsenalArt.Sheets;
        if (sheets is null) { Plugin.Logger.ErrorOnce("Strike beams and clouds are not drawn: " + ArsenalArt.Failure); return null; }
        var line = Beams.Create(colour, BeamLook);
        if (line is null) return null;
        // Flare colour lies halfway between the beam colour and white, at alpha 0.85.
        Color hot = new(Mathf.Lerp(colour.r, 1f, 0.5f), Mathf.Lerp(colour.g, 1f, 0.5f), Mathf.Lerp(colour.b, 1f, 0.5f), 0.85f);
        var flare = Attached(sheets.Flare, hot);
        var spark = Attached(sheets.Spark, colour);
        return new Beam(line, flare, spark, colour, now);
    }

    /// <summary>
    /// Creates an additive, camera-facing sprite at the origin with no fade-in. Beam.Show moves,
    /// sizes and turns it every frame.
    /// </summary>
    private static Sprite Attached(SpriteSheet sheet, Color colour)
    {
        var spawn = SpriteSpawn.Of(sheet, SpriteFace.Camera, Vec.Zero, 1f, 1f, 0f, colour, colour);
        spawn.Blend = FxBlend.Additive;
        spawn.FadeIn = 0f;
        spawn.Cell = 0;
        spawn.Rotation = 0f;
        return SpritePool.Attach(ref spawn);
    }

    private const int Deterministic = 0;
    private static readonly BeamStyle BeamLook = new()
    {
        CoreWidth = 0.07f, GlowWidth = 0.45f, CorePerMetre = Deterministic,
        CoreOpacity = 1f, GlowOpacity = 0.4f, Column = false,
    };

    private const float UrgentSeconds = 1.2f;
    private const float FadeSeconds = 0.3f;

    /// <summary>A held impact shape that fades in and pulses in its last moments.</summary>
    internal sealed class Danger
    {
        private readonly GroundMarker? _mark;
        private readonly float _born, _ends;
        internal Danger(GroundMarker? mark, float now, float seconds)
        { _mark = mark; _born = now; _ends = now + seconds; }

        /// <summary>Runs one frame. Returns false when its fade tail is spent.</summary>
        internal bool Tick(float now)
        {
            // The marker is removed once the 0.3 s tail after _ends has passed.
            if (now >= _ends + FadeSeconds) { Release(); return false; }
            if (_mark is null || !_mark.Alive) return true;
            float left = _ends - now;
            float warn = left < UrgentSeconds ? 0.5f * Mathf.Abs(Mathf.Sin(now * 11f)) : 0f;
            // Fades in over 0.25 s from a base level of 0.75. In the last 1.2 s, |sin(11t)| adds
            // up to 0.5, giving a pulse of about 0.29 s. After _ends the second factor falls from
            // 1 to 0 across the tail; 0.15 s past the end it is 0.5.
            _mark.Opacity = Mathf.Clamp01((now - _born) / 0.25f)
                          * Mathf.Clamp01((left + FadeSeconds) / FadeSeconds) * (ReticleRadius + warn);
            return true;
        }

        internal void Release() => _mark?.Remove();
    }

    /// <summary>The bombarder's beam: a held line, two attached bulbs, and the reticle it points at.</summary>
    internal sealed class Beam
    {
        private readonly ForgeVisual.Beam _line;
        private readonly Sprite _flare, _spark;
        private readonly Color _colour;
        private readonly float _born;
        private GroundMarker? _reticle;

        internal Beam(ForgeVisual.Beam line, Sprite flare, Sprite spark, Color colour, float born)
        { _line = line; _flare = flare; _spark = spark; _colour = colour; _born = born; }

        /// <summary>Holds the line between the shooter and the impact, with reticle and bulbs on it.</summary>
        internal void Show(Vector3 from, Vector3 to, float now)
        {
            // The line grows to full width over 0.12 s. The flicker factor stays between 0.74 and
            // 1.26 because it is 1 ± 0.18 ± 0.08.
            float age = now - _born;
            float grow = Mathf.Clamp01(age / 0.12f);
            float flick = 1f + 0.18f * Mathf.Sin(age * 19f) + 0.08f * Mathf.Sin(age * 47f);

            _line.Width = grow;
            _line.CoreScale = 0.9f + 0.1f * flick;
            _line.GlowWidthScale = flick;
            _line.Show(from, to);

            // The reticle is placed again if it is missing or has died, and otherwise only moved.
            if (_reticle is null || !_reticle.Alive) _reticle = GroundMarker.Place(to, ReticleRadius, _colour, GroundMarkerStyle.Reticle);
            else _reticle.Move(to);
            if (_reticle is not null) _reticle.Opacity = grow;

            Color bulb = new(Mathf.Lerp(_colour.r, 1f, 0.65f), Mathf.Lerp(_colour.g, 1f, 0.65f), Mathf.Lerp(_colour.b, 1f, 0.65f), 1f);
            Vector3 at = to + Vec.Up * 0.15f;

            // The phase steps 12 times per second. Multiplying by 0.61803 and taking the
            // fractional part spreads successive steps: 0.618, 0.236, 0.854. This sets the spark's
            // size to 0.9–1.5 times grow and its angle to 0–360°. The separate 0.3819 sequence
            // varies its alpha between 0.65 and 1.
            int phase = (int)(age * 12f);
            float fanning = ((phase * 0.61803f) % 1f);
            SpritePool.Move(_flare, at, Vec.Zero);
            SpritePool.Resize(_flare, 1.1f * grow * flick, 1f);
            // The flare spins at 140° per second of age.
            SpritePool.Turn(_flare, age * 140f * Deg);
            SpritePool.Move(_spark, at, Vec.Zero);
            SpritePool.Resize(_spark, grow * (0.9f + 0.6f * fanning), 1f);
            SpritePool.Turn(_spark, fanning * 360f * Deg);
            SpritePool.Recolour(_spark, new Color(bulb.r, bulb.g, bulb.b, 0.65f + 0.35f * ((phase * 0.3819f) % 1f)));
        }

        internal void Release()
        {
            _line.Release();
            _reticle?.Remove(); _reticle = null;
            SpritePool.Kill(_flare);
            SpritePool.Kill(_spark);
        }
    }

    /// <summary>A ground-burn cloud: it fades in from its start and fades out before it ends.</summary>
    internal sealed class Cloud
    {
        internal GroundMarker? Mark;
        internal float Start, Ends;

        internal void Release() { Mark?.Remove(); Mark = null; }

        /// <summary>Presentation only; the caller owns the expiry time.</summary>
        internal void Tick(float now)
        {
            // Fades in over 0.4 s and out over the final 1.5 s. With Start 0 and Ends 10, it is at
            // half opacity at 9.25.
            if (Mark is not null && Mark.Alive)
                Mark.Opacity = Mathf.Clamp01((now - Start) / 0.4f) * Mathf.Clamp01((Ends - now) / 1.5f);
        }
    }

    internal static Cloud CreateCloud(StrikeKind kind, Vector3 centre, float radius,
        Color colour, float start, float ends)
    {
        Cloud cloud = new() { Start = start, Ends = ends };
        // Stasis and every unlisted kind both use the ring style.
        var style = kind switch
        {
            StrikeKind.Incendiary => GroundMarkerStyle.Burn,
            StrikeKind.Gas => GroundMarkerStyle.Marking,
            StrikeKind.Stasis => GroundMarkerStyle.Ring,
            _ => GroundMarkerStyle.Ring,
        };
        cloud.Mark = GroundMarker.Place(centre, radius, colour, style);
        // Opacity starts at 0 so Cloud.Tick fades it in, and SweepSeconds is set to 0.
        if (cloud.Mark is not null) { cloud.Mark.Opacity = 0f; cloud.Mark.SweepSeconds = 0f; }
        return cloud;
    }
}
