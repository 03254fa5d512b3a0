/*
 * Plays a brief flare in front of the local player's view. Start finds the eye and keeps one glow
 * spot attached to it at a fixed offset. It plays the hand-pulse effect 0.6 units ahead along the
 * view, then pulses the spot in the beam colour washed 35% toward white, growing from 0.04 to 0.3
 * over 0.3 seconds.
 */
using ForgeCore;
using GameData;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// A short coloured flare just in front of the local player's view.
/// </summary>
internal static class HandPulse
{
    private const float Seconds = 0.3f;
    private const float StartSize = 0.04f;
    private const float EndSize = 0.3f;
    private const float Alpha = 0.85f;
    private static readonly Vector3 Hand = new(0.15f, -0.14f, 0.5f);

    private static ForgeVisual.GlowSpot? _spot;
    private static Transform? _spotEye;
    private static Transform? Eye()
    {
        PlayerAgent local = Players.Local;
        // A missing or collected local player falls through to Camera.main; with neither camera,
        // Start returns without showing anything.
        FPSCamera? camera = local != null && !local.WasCollected ? local.FPSCamera : null;
        if (camera != null)
        {
            return camera.transform;
        }

        Camera? main = Camera.main;
        return main != null ? main.transform : null;
    }

    internal static void Start(uint beamRgb)
    {
        Transform? eye = Eye();
        if (eye == null)
        {
            return;
        }

        // The spot is rebuilt only when it is gone or the eye it follows changed.
        if (_spot == null || !_spot.Alive || _spotEye != eye)
        {
            // The old spot is destroyed before its replacement is made, so only one spot exists at
            // a time.
            _spot?.Destroy();
            _spot = ForgeVisual.GlowSpot.Create(eye, Hand);
            _spotEye = eye;
        }

        ForgeVisual.FxHandle? pulse = OrdnanceFxSlots.HandPulse;
        if (pulse != null)
        {
            Vector3 view = eye.forward;
            ForgeVisual.Fx.Play(pulse, eye.position + view * 0.6f, view);
        }

        _spot?.Pulse(Color.Lerp(Colours.FromRgb(beamRgb), Color.white, 0.35f),
            Seconds, StartSize, EndSize, Alpha);
    }
}
