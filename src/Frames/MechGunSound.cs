/*
 * Claims the reload, reload-done and dry-fire actions of one gun through the audio kit and plays
 * frame sounds for them instead. Claim releases any earlier claim first, so at most one claim is
 * held at a time.
 */
using System;
using ForgeAudio;
using Gear;

namespace ForgeOrdnance.Frames;

internal static class MechGunSound
{
    private const WeaponAction All = WeaponAction.Reload | WeaponAction.ReloadDone | WeaponAction.DryFire;

    private static readonly Action<WeaponAction> Handler = Play;

    private static WeaponActionClaim _claim;

    internal static void Claim(Item gun)
    {
        Release();
        _claim = AudioKit.ClaimWeaponActions("EvtaNix.ForgeOrdnance", gun, All, Handler);
    }

    internal static void Release()
    {
        _claim?.Dispose();
        _claim = null;
    }

    private static void Play(WeaponAction action)
    {
        switch (action)
        {
            case WeaponAction.Reload: FrameAudio.Local(FrameSound.ReloadStart); break;
            case WeaponAction.ReloadDone: FrameAudio.Local(FrameSound.ReloadDone); break;
            case WeaponAction.DryFire: FrameAudio.Local(FrameSound.DryFire); break;
        }
    }
}
