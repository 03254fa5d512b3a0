/*
 * Folds every field of a FrameSpec, in a fixed order, into one 64-bit FNV hash, so two specs share
 * a key when all their stored values match bit for bit. Numbers go in as raw bytes, strings behind
 * a length prefix, and each optional block behind a presence byte, all through local helpers that
 * update one running value. Reordering or adding a step changes the key of every spec.
 */
using System;
using ForgeCore;

namespace ForgeOrdnance.Frames;

/// A 64-bit FNV key over every field of a suit definition.
internal static class FrameSpecKey
{
    public static ulong Of(FrameSpec s)
    {
        // The standard FNV 64-bit offset basis; every helper below updates this captured variable
        // in place.
        ulong h = 14695981039346656037;

        void Mix(byte b) => h = Fnv.Mix64(h, b);

        void U32(uint v)
        {
            // Bytes go in low first: 0x01020304 mixes 04, 03, 02, 01.
            for (var shift = 0; shift < 32; shift += 8)
            {
                Mix((byte)(v >> shift));
            }
        }

        // Hashes the float's bit pattern, not its value, so 0.0 and -0.0 give different keys.
        void F(float v) => U32(BitConverter.SingleToUInt32Bits(v));

        void B(bool v) => Mix(v ? (byte)1 : (byte)0);

        void Text(string v)
        {
            // The length prefix keeps neighbouring strings apart: Pod "ab" with Round "c" cannot
            // hash like Pod "a" with Round "bc".
            U32((uint)v.Length);
            foreach (var c in v)
            {
                // Each UTF-16 code unit contributes both of its bytes, low then high.
                Mix((byte)c);
                Mix((byte)(c >> 8));
            }
        }

        Text(s.Model);
        F(s.Armor);
        F(s.DamageReduction);
        F(s.EyeHeight);
        var m = s.Movement;
        F(m.Walk);
        F(m.Sprint);
        F(m.Jump);
        F(m.SprintSeconds);
        F(m.SprintRecovery);
        var w = s.Weapon;
        U32(w.Gear);
        F(w.DamageMultiplier);
        U32((uint)w.Magazine);
        U32((uint)w.Reserve);
        F(w.RecoilMultiplier);
        F(w.ReloadMultiplier);
        var l = s.Light;
        F(l.RangeMultiplier);
        F(l.AngleMultiplier);
        F(l.IntensityMultiplier);
        F(l.R);
        F(l.G);
        F(l.B);
        F(l.GlowR);
        F(l.GlowG);
        F(l.GlowB);
        // The presence byte keeps an absent block apart from a present one whose bytes happen to
        // match what follows.
        B(s.Boost is not null);
        if (s.Boost is { } b)
        {
            F(b.Seconds);
            F(b.SpeedMultiplier);
            F(b.Cooldown);
            B(b.BreachDoors);
            F(b.Shove);
        }
        B(s.Siege is not null);
        if (s.Siege is { } si)
        {
            F(si.DeploySeconds);
            F(si.DamageMultiplier);
            F(si.DamageReduction);
            F(si.FireRateMultiplier);
            F(si.ReloadMultiplier);
            F(si.RecoilMultiplier);
        }

        B(s.Scan is not null);
        if (s.Scan is { } sc)
        {
            F(sc.Radius);
            F(sc.Interval);
        }

        B(s.Shield is not null);
        if (s.Shield is { } sh)
        {
            F(sh.Capacity);
            F(sh.RegenDelay);
            F(sh.RegenRate);
            F(sh.Radius);
            F(sh.RaiseFraction);
            B(sh.WhileSieged);
        }

        B(s.CarryHeavy);
        B(s.Rockets is not null);
        if (s.Rockets is { } rk)
        {
            U32((uint)rk.Salvo);
            F(rk.Damage);
            F(rk.Radius);
            F(rk.Spread);
            F(rk.Cooldown);
            F(rk.Range);
            F(rk.Speed);
        }

        // No second presence byte is needed here, because the flag mixed for Rockets above already
        // marks whether these launcher fields follow.
        if (s.Rockets is { } rockets)
        {
            var launcher = rockets.Launcher;
            Text(launcher.Pod);
            Text(launcher.Round);
            Text(launcher.Bone);
            F(launcher.X);
            F(launcher.Y);
            F(launcher.Z);
            F(launcher.Pitch);
            F(launcher.Yaw);
            F(launcher.Roll);
        }
        B(s.Opening is not null);
        if (s.Opening is { } o)
        {
            U32((uint)o.Parts.Length);
            foreach (var part in o.Parts)
            {
                Text(part.Node);
                B(part.Seam);
            }
        }

        U32((uint)s.Shell.Length);
        foreach (var bone in s.Shell)
        {
            Text(bone.Bone);
            U32((uint)bone.Body);
        }

        return h;
    }
}
