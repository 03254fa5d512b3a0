using System;
using System.Collections.Generic;
using UnityEngine;
using ForgeAudio;
using ForgeCore;
using ForgeVisual;

namespace ForgeOrdnance;

/// <summary>How hard an arrival's touchdown hits: its sounds, its camera shake and its noise.</summary>
public sealed class OrdnanceImpact
{
    /// <summary>How hard the arrival shakes the camera.</summary>
    public float Strength { get; set; }

    /// <summary>How wide the shake reaches.</summary>
    public float Range { get; set; } = 40f;

    /// <summary>How long the shake lasts.</summary>
    public float Seconds { get; set; } = 0.7f;

    /// <summary>How fast the shake vibrates.</summary>
    public float Frequency { get; set; } = 18f;

    /// <summary>When set and false, the camera does not shake.</summary>
    public Func<bool>? ShakeIf { get; set; }

    /// <summary>The radius of the noise the arrival makes.</summary>
    public float NoiseRadius { get; set; }

    /// <summary>
    /// Every part plays unless the caller limits them; the noise is made whatever the parts.
    /// </summary>
    public OrdnanceImpactParts Parts { get; set; } = OrdnanceImpactParts.All;
}

/// <summary>How a plain drop arrives: its fall height, its touchdown and its callbacks.</summary>
public sealed class OrdnanceDropStyle
{
    public float FallHeight { get; set; } = 40f;
    public OrdnanceImpact Impact { get; set; } = new() { Strength = 0.2f };

    /// <summary>Called each frame with the fall's progress between 0 and 1 while it falls.</summary>
    public Action<float>? OnFall { get; set; }

    /// <summary>Called once after the touchdown's impact.</summary>
    public Action? OnLanded { get; set; }
}

/// <summary>One air-dropped load on its way down; it can be <see cref="Cancel"/>led.</summary>
public sealed class OrdnanceDrop
{
    private readonly Transform _body;
    private readonly Vector3 _landing;
    private readonly float _seconds;
    private readonly OrdnanceDropStyle _style;
    private readonly bool _quiet;
    private readonly float _start;

    internal OrdnanceDrop(Transform body, Vector3 landing, float seconds, OrdnanceDropStyle style,
        float elapsed, bool replayed, float now)
    {
        _body = body;
        _landing = landing;
        _seconds = seconds;
        _style = style;
        _start = now - elapsed;

        // A replayed drop whose fall is already over has nothing left to report.
        _quiet = replayed && elapsed >= seconds;
    }

    public bool Landed { get; private set; }
    public bool Done { get; private set; }

    public void Cancel() => Done = true;

    internal void Start(bool replayed, float now)
    {
        // The incoming sound follows the falling body.
        if (!replayed)
            OrdnanceArrivalSounds.Play(OrdnanceArrivalSound.Incoming, _body,
                AudioKit.DimensionAt(_landing, false));
        Tick(now);
    }

    internal void Tick(float now)
    {
        if (Done) return;

        // A body the engine destroyed is simply gone.
        if (_body == null || _body.WasCollected)
        {
            Done = true;
            return;
        }

        // A zero or negative duration lands on the first tick.
        var t = _seconds <= 0f ? 1f : Mathf.Clamp01((now - _start) / _seconds);
        // Quadratic fall, accelerating: at half time the body is still at three quarters of the
        // height.
        _body.position = _landing + Vec.Up * (_style.FallHeight * (1f - t * t));
        if (t < 1f)
        {
            // A failing callback is logged and the fall goes on.
            try { _style.OnFall?.Invoke(t); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce($"A drop's fall callback failed: {ex}"); }
            return;
        }

        Landed = Done = true;

        // A replayed drop that had already landed makes no impact and calls no landing callback.
        if (_quiet) return;

        OrdnanceArrival.Impact(_body, _landing, _style.Impact);
        try { _style.OnLanded?.Invoke(); }
        catch (Exception ex) { Plugin.Logger.ErrorOnce($"A drop's landing callback failed: {ex}"); }
    }
}

/// <summary>Arrival touchdowns and the running air drops.</summary>
public static class OrdnanceArrival
{
    private static readonly List<OrdnanceDrop> Drops = new();

    /// <summary>Plays a touchdown: its sounds on <paramref name="owner"/>, the camera shake at
    /// <paramref name="ground"/> and the noise there, as <paramref name="impact"/> asks.</summary>
    public static void Impact(Transform owner, Vector3 ground, OrdnanceImpact impact)
    {
        if (owner == null) throw new ArgumentNullException(nameof(owner));
        if (impact == null) throw new ArgumentNullException(nameof(impact));

        if (impact.Parts.HasFlag(OrdnanceImpactParts.Thud) ||
            impact.Parts.HasFlag(OrdnanceImpactParts.Debris))
        {
            var dimension = AudioKit.DimensionAt(ground);
            if (impact.Parts.HasFlag(OrdnanceImpactParts.Thud))
                OrdnanceArrivalSounds.Play(OrdnanceArrivalSound.Impact, owner, dimension);
            if (impact.Parts.HasFlag(OrdnanceImpactParts.Debris))
                OrdnanceArrivalSounds.Play(OrdnanceArrivalSound.Debris, owner, dimension);
        }

        if (impact.Parts.HasFlag(OrdnanceImpactParts.Shake) &&
            (impact.ShakeIf?.Invoke() ?? true))
        {
            CameraShake.Shake(ground, new ShakeSpec(impact.Strength, impact.Range,
                impact.Seconds, impact.Frequency));
        }

        OrdnanceImpactNoise.Make(ground, impact.NoiseRadius);
    }

    public static OrdnanceDrop Drop(
        Transform body, Vector3 landing, float seconds, OrdnanceDropStyle style,
        float elapsed = 0f, bool replayed = false)
    {
        if (body == null) throw new ArgumentNullException(nameof(body));
        if (style == null) throw new ArgumentNullException(nameof(style));

        var now = Time.time;
        var drop = new OrdnanceDrop(body, landing, seconds, style, elapsed, replayed, now);
        Drops.Add(drop);
        // Start ticks at once, so a replayed drop that is already over is on the ground straight
        // away.
        drop.Start(replayed, now);
        return drop;
    }

    internal static void Tick(float now)
    {
        // Walks backwards so that RemoveAt does not skip the next drop.
        for (var i = Drops.Count - 1; i >= 0; i--)
        {
            var drop = Drops[i];
            try
            {
                drop.Tick(now);
            }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce($"A drop failed and was removed: {ex}");
                // A drop that throws is cancelled so that it is removed below instead of failing
                // again each frame.
                drop.Cancel();
            }
            if (drop.Done) Drops.RemoveAt(i);
        }
    }

    internal static void Clear()
    {
        foreach (var drop in Drops) drop.Cancel();
        Drops.Clear();
    }
}
