using System;
using ForgeCore;
using UnityEngine;

namespace ForgeOrdnance.Frames;

// The mech's other half: the pilot's lamp as the suit's light, and its hands laid out after the
// game's arm IK.
internal sealed partial class FrameVisual
{
    // The lamp's spot sits this far ahead of the head bone, on the helmet's face.
    private const float LampAhead = .3f;

    // While worn, the pilot's flashlight is the suit's lamp: its range, angle and brightness scaled
    // by the suit's Light, in the suit's beam colour, with a lit spot on the helmet for everyone
    // else to see. Otherwise the flashlight is given back as it was.
    private void TickLight(bool worn)
    {
        Light light = worn && _pilot != null ? _pilot.Inventory?.m_flashlight : null;
        if (light == null || light.WasCollected)
        {
            RestoreLight();
            Glow(false);
            return;
        }
        if (_light == null || _light.Pointer != light.Pointer)
        {
            // A flashlight newly taken keeps its own settings to be given back.
            RestoreLight();
            _light = light;
            _lightRange = light.range;
            _lightAngle = light.spotAngle;
            _lightIntensity = light.intensity;
            _lightColour = light.color;
            _appliedRange = _appliedAngle = _appliedIntensity = float.NaN;
        }
        LightSpec spec = _unit.Record.Spec.Light;
        // A value other than the one last applied was set by the game, and is the new base.
        if (light.range != _appliedRange)
        {
            _lightRange = light.range;
            light.range = _appliedRange = _lightRange * spec.RangeMultiplier;
        }
        if (light.spotAngle != _appliedAngle)
        {
            _lightAngle = light.spotAngle;
            light.spotAngle = _appliedAngle = Math.Min(179f, _lightAngle * spec.AngleMultiplier);
        }
        if (light.intensity != _appliedIntensity)
        {
            _lightIntensity = light.intensity;
            light.intensity = _appliedIntensity = _lightIntensity * spec.IntensityMultiplier;
        }
        light.color = new Color(spec.R, spec.G, spec.B, _lightColour.a);
        // The spot shows only while the lamp is lit, and never before the wearer's own eyes.
        Glow(light.enabled && !_pilotLocal, HeadPosition + _transform.forward * LampAhead);
    }

    // The game's IK has placed the pilot's hands after this frame's pose was copied: the copy is
    // taken again over them, with the lean already worked out this frame, and the held gun placed.
    internal void HandsSolved(IntPtr syncIK)
    {
        if (syncIK == IntPtr.Zero || syncIK != _syncIK || _wornFrame != Time.frameCount) return;
        float lean = _lean;
        PoseFromPilot(Time.time);
        _lean = lean;
    }
}
