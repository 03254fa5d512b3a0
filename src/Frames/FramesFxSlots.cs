/*
 * Holds the exosuit effect handles in static fields and fills them by key from the ordnance effect
 * set when Load runs; until Load has run, each field keeps its default value.
 */
using ForgeVisual;

namespace ForgeOrdnance.Frames
{
    /// <summary>
    /// The exosuits' effects, found by key in the ordnance effect set, mostly under the
    /// <c>frame.</c> namespace.
    /// </summary>
    internal static class FramesFxSlots
    {
        internal static FxHandle Explosion, Pulse, ShieldHit, ShieldBreak, Siege, Ram, Kick, Landing;

        internal static FxHandle ChargeDust;

        internal static FxHandle Backblast;

        internal static FxHandle Wreck, WreckSmoke, Eject, Vent, Heat;

        internal static FxHandle RocketMuzzle, GunMuzzle;

        internal static void Load()
        {
            // Every field is reassigned on each call, so running Load again picks up whatever the
            // set holds at that moment, and callers read a field afterwards instead of searching
            // by key.
            FxSlots fx = OrdnanceFxSlots.Set;
            Explosion = fx.Find("frame.explode");
            Pulse = fx.Find("frame.pulse");
            ShieldHit = fx.Find("frame.shield.hit");
            ShieldBreak = fx.Find("frame.shield.break");
            Siege = fx.Find("frame.siege");
            Ram = fx.Find("sirius.ram");
            Kick = fx.Find("frame.kick");
            Landing = fx.Find("frame.landing");
            Backblast = fx.Find("frame.backblast");
            Wreck = fx.Find("frame.wreck");
            WreckSmoke = fx.Find("frame.wreck.smoke");
            ChargeDust = fx.Find("frame.charge.dust");
            Eject = fx.Find("frame.eject");
            Vent = fx.Find("frame.vent");
            Heat = fx.Find("frame.heat");
            RocketMuzzle = fx.Find("frame.rocket.muzzle");
            GunMuzzle = fx.Find("frame.gun.muzzle");
        }
    }
}
