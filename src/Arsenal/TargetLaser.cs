using System;
using ForgeVisual;
using UnityEngine;
using Sprite = ForgeVisual.Sprite;

namespace ForgeOrdnance.Arsenal;

// A target marking: a beam comes down onto the body being pointed at, a pair of sprites (bright core +
// ring that pulls in as the lock tightens) sit on it, a ground mark catches the eye, and a soft point light
// makes it readable in the dark. It follows the body, so it stays right as it moves; it is pure Fx.
internal sealed class TargetLaserStyle
{
    public BeamStyle Beam { get; set; } = new()
    {
        CoreWidth = 0.05f, CorePerMetre = 0.0016f, GlowWidth = 0.55f,
        CoreOpacity = 1f, GlowOpacity = 0.55f, Column = false
    };
    public SpriteSheet? Dot { get; set; }      // the point the beam lands on
    public SpriteSheet? Ring { get; set; }     // a ring around it on the floor
    public float DotSize { get; set; } = 0.55f;
    public float RingFrom { get; set; } = 7f;                                  // wide while searching,
    public float RingTo { get; set; } = 1.6f;                                  // tight on lock
    public float MarkRadius { get; set; } = 0.9f;                              // the marking on the ground
    public float LightRange { get; set; } = 5f;                                // a faint pool of its own colour
    public float LightStrength { get; set; } = 1.6f;
    public float Follow { get; set; } = 22f;                     // how fast the marking is allowed to move to the body
    /// <summary>
    /// Caps how far the marking is carried forward along the body's velocity after the last report:
    /// 0.15 s at 4 m/s is 0.6 m.
    /// </summary>
    public float CarrySeconds { get; set; } = 0.15f;             // and how far it is allowed to run ahead of it
}

// One marking; re-aimed every frame it is wanted; torn down with Release, which frees every handle it holds.
internal sealed class TargetLaser
{
    private readonly Beam _line;
    private readonly TargetLaserStyle _style;
    private readonly Color _colour;
    private readonly Sprite _dot, _ring;
    private readonly PointLightSpec _lightSpec;
    private GroundMarker? _mark;
    private int _light;
    private Vector3 _point, _velocity, _shown;
    /// <summary>
    /// Flare time starts at negative infinity so the flash term is zero until Flare is first
    /// called.
    /// </summary>
    private float _top, _floor, _reported, _last, _flareAt = float.NegativeInfinity;
    private bool _aimed;

    public float Opacity { get; set; } = 1f;

    private TargetLaser(Beam line, Color colour, TargetLaserStyle style, Sprite dot, Sprite ring)
    {
        _line = line; _colour = colour; _style = style; _dot = dot; _ring = ring;
        _lightSpec = new PointLightSpec(colour, style.LightRange, style.LightStrength, 0f, 0f);
    }

    public float Lock { get; set; }

    public Vector3 Shown => _shown;

    public static TargetLaser? Create(Color colour, TargetLaserStyle style)
    {
        // A null style fails at once instead of on the first draw.
        if (style == null) throw new ArgumentNullException(nameof(style));
        var line = Beams.Create(colour, style.Beam);
        // Without a beam no laser is made, and the sprites below are never spawned.
        if (line == null) return null;
        var dot = SpriteSpawn.Of(style.Dot ?? SpriteSheet.SoftDot, SpriteFace.Billboard, ForgeCore.Vec.Zero, 1f, 0f, 0f, colour, colour);
        dot.FadeIn = 0f; dot.Cell = 0;
        // With no ring sheet the ring stays None; the draw skips it and Release kills None.
        var ring = Sprite.None;
        if (style.Ring != null)
        {
            var ringSpawn = SpriteSpawn.Of(style.Ring, SpriteFace.Galaxy, ForgeCore.Vec.Zero, 1f, 0f, 0f, colour, colour);
            ringSpawn.FadeIn = 0f; ringSpawn.Cell = 0;
            ring = SpritePool.Attach(ref ringSpawn);
        }
        return new TargetLaser(line, colour, style, SpritePool.Attach(ref dot), ring);
    }

    // `point` is where the body is, `floor` where it is standing (the ring goes down there, not at its chest),
    // `velocity` how fast it is moving — so the marking can run on from the last reported position between
    // updates.
    public void Aim(float top, Vector3 point, float floor, Vector3 velocity)
    {
        _top = top; _point = point; _floor = floor; _velocity = velocity; _reported = Time.time;
        // Only the first Aim snaps the shown position; later ones are chased smoothly in Draw.
        if (_aimed) return;
        _aimed = true; _shown = point; _last = _reported;
    }

    public void Flare() => _flareAt = Time.time;          // the lock brightening on the body

    public void Draw(float now)
    {
        if (!_aimed) return;
        // The step is capped at 0.1 s so a hitch cannot throw the marking far; a clock going
        // backwards gives zero.
        var dt = Mathf.Clamp(now - _last, 0f, 0.1f); _last = now;
        // The marking chases the body's estimated position (the last report, carried forward at the body's
        // own velocity) — but only that far ahead. Smoothing alone would cap it at Follow/s and let a fast
        // body run clean away from its marking.
        var ahead = _point + _velocity * Math.Min(now - _reported, _style.CarrySeconds);
        // The blend is capped at 1 so a large dt times Follow never overshoots; at 60 fps it
        // closes about 37% of the gap per frame.
        _shown += (ahead - _shown) * Math.Min(1f, dt * _style.Follow);

        var lock01 = Mathf.Clamp01(Lock);
        // The flash fades linearly over 0.25 s after Flare.
        var ping = Mathf.Clamp01(1f - (now - _flareAt) / 0.25f);
        // Shimmer varies between 0.7 and 1.0 and runs faster as the lock tightens, 10 rad/s up to
        // 44 rad/s.
        var shimmer = 0.85f + 0.15f * Mathf.Sin(now * (10f + 34f * lock01));
        var intensity = (0.55f + 0.45f * lock01) * shimmer * Opacity;
        _line.Opacity = intensity + 1.5f * ping;
        _line.Width = (1.15f - 0.35f * lock01) * (1f + 3.5f * ping);
        _line.Hot = Color.Lerp(_colour, Color.white, 0.55f + 0.45f * ping);
        // The beam comes down from above — from `top`, but at least 2 m over the marking.
        _line.Show(new Vector3(_shown.x, Math.Max(_top, _shown.y + 2f), _shown.z), _shown);

        var dotSize = _style.DotSize * (0.8f + 0.5f * lock01) * shimmer * (1f + 2f * ping);
        SpritePool.Move(_dot, _shown, ForgeCore.Vec.Zero);
        SpritePool.Resize(_dot, dotSize, 1f);
        SpritePool.Recolour(_dot, new Color(_colour.r, _colour.g, _colour.b, Mathf.Clamp01(intensity + ping)));
        // The floor marks sit 6 cm above the floor height, so they are not drawn inside the
        // ground.
        var at = new Vector3(_shown.x, _floor + 0.06f, _shown.z);
        if (_style.Ring != null)
        {
            // At half lock this gives 0.75, so the ring has already gone three quarters of the way
            // from 7 to 1.6.
            var eased = 1f - (1f - lock01) * (1f - lock01);   // ease out — it pulls in brisker on a close lock
            SpritePool.Move(_ring, at, ForgeCore.Vec.Zero);
            SpritePool.Resize(_ring, Mathf.Lerp(_style.RingFrom, _style.RingTo, eased), 1f);
            SpritePool.Turn(_ring, now * (0.8f + 3f * lock01));
            SpritePool.Recolour(_ring, new Color(_colour.r, _colour.g, _colour.b, (0.3f + 0.65f * lock01) * Opacity));
        }
        if (_style.MarkRadius > 0f)
        {
            // A marker that died elsewhere is placed again rather than moved.
            if (_mark == null || !_mark.Alive) _mark = GroundMarker.Place(at, _style.MarkRadius, _colour, GroundMarkerStyle.Focus);
            else _mark.Move(at);
            if (_mark != null) _mark.Opacity = intensity;
        }
        // The dot lighting the ground for real, so the target reads in a dark chamber.
        if (_style.LightRange > 0f) PointLights.Hold(ref _light, _shown + ForgeCore.Vec.Up * 0.3f, _lightSpec, now, intensity + 2f * ping);
    }

    public void Release()                                // every one of its handles
    {
        _line.Release();
        SpritePool.Kill(_dot);
        SpritePool.Kill(_ring);
        _mark?.Remove();
        _mark = null;
        PointLights.Release(ref _light);
    }
}
