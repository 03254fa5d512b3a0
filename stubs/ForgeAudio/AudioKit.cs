// Stand-in for ForgeAudio (sound): loading banks, the game's own sound events, and claims on body and weapon sounds.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeAudio
{
    [Flags]
    public enum BodySound { None = 0, Footstep = 1, Land = 2 }

    [Flags]
    public enum WeaponAction { None = 0, Reload = 1, ReloadDone = 2, DryFire = 4 }

    /// <summary>A mod's hold on one body's footstep and landing sounds; disposing gives them back.</summary>
    public sealed class BodySoundClaim : IDisposable
    {
        internal readonly GameObject Body;
        internal readonly BodySound Kinds;
        internal readonly Func<BodySound, Vector3, bool> Handler;
        internal readonly int Order;

        internal BodySoundClaim(GameObject body, BodySound kinds, Func<BodySound, Vector3, bool> handler, int order)
        {
            Body = body;
            Kinds = kinds;
            Handler = handler;
            Order = order;
        }

        public void Dispose() => AudioKit.BodyClaims.Remove(this);
    }

    /// <summary>A mod's hold on one gun's reload and dry-fire sounds; disposing gives them back.</summary>
    public sealed class WeaponActionClaim : IDisposable
    {
        internal readonly object Gun;
        internal readonly WeaponAction Actions;
        internal readonly Action<WeaponAction> Handler;

        internal WeaponActionClaim(object gun, WeaponAction actions, Action<WeaponAction> handler)
        {
            Gun = gun;
            Actions = actions;
            Handler = handler;
        }

        public void Dispose() => AudioKit.WeaponClaims.Remove(this);
    }

    public static class AudioKit
    {
        internal static readonly List<BodySoundClaim> BodyClaims = new();
        internal static readonly List<WeaponActionClaim> WeaponClaims = new();

        static AudioKit()
        {
            // The game asks before it plays a body's or a gun's own sound; a claim answers instead.
            StandIn.World.BodySound += (agent, sound, at) =>
                Enum.TryParse<BodySound>(sound, out var kind) && agent != null && BodySoundMade(agent.gameObject, kind, at);
            StandIn.World.WeaponSound += (gun, sound) =>
                Enum.TryParse<WeaponAction>(sound, out var action) && WeaponActionMade(gun, action);
        }

        /// <summary>A mod's sound bank from a folder (its bank file lists the cues); a folder without one plays nothing.</summary>
        public static AudioLibrary Load(string id, string folder) => new(id, AudioLibrary.ReadBank(folder));

        /// <summary>The dimension a point lies in (the one of the area under it). For a point in no area: the local
        /// player's dimension when <paramref name="orLocal"/>, else reality (0).</summary>
        public static int DimensionAt(Vector3 position, bool orLocal = false)
        {
            var area = StandIn.World.AreaAt(position);
            if (area != null && area.m_zone != null) return (int)area.m_zone.DimensionIndex;
            var local = StandIn.World.Local;
            return orLocal && local != null ? (int)local.DimensionIndex : 0;
        }

        /// <summary>Posts one of the game's own sound events at a point.</summary>
        public static void PostGameEvent(string soundEvent, Vector3 position) =>
            Console.WriteLine("[sound] " + soundEvent + " at " + Where(position));

        /// <summary>Takes over a body's footstep and landing sounds: the handler plays them instead and
        /// answers whether the body's own sound is silenced.</summary>
        public static BodySoundClaim ClaimBodySounds(string owner, GameObject body, BodySound kinds,
            Func<BodySound, Vector3, bool> handler, int order)
        {
            var claim = new BodySoundClaim(body, kinds, handler, order);
            BodyClaims.Add(claim);
            BodyClaims.Sort((a, b) => b.Order.CompareTo(a.Order));
            return claim;
        }

        /// <summary>Takes over a gun's reload and dry-fire sounds: the handler plays them instead.</summary>
        public static WeaponActionClaim ClaimWeaponActions(string owner, Item gun, WeaponAction actions, Action<WeaponAction> handler)
        {
            var claim = new WeaponActionClaim(gun, actions, handler);
            WeaponClaims.Add(claim);
            return claim;
        }

        /// <summary>A body makes a footstep or a landing; true when a claim silenced its own sound.</summary>
        internal static bool BodySoundMade(GameObject body, BodySound kind, Vector3 position)
        {
            foreach (var claim in BodyClaims.ToArray())
                if (claim.Body == body && (claim.Kinds & kind) != 0 && claim.Handler(kind, position))
                    return true;
            return false;
        }

        /// <summary>A gun reloads, finishes reloading or dry-fires; true when a claim played it instead.</summary>
        internal static bool WeaponActionMade(Item gun, WeaponAction action)
        {
            foreach (var claim in WeaponClaims.ToArray())
                if (ReferenceEquals(claim.Gun, gun) && (claim.Actions & action) != 0)
                {
                    claim.Handler(action);
                    return true;
                }
            return false;
        }

        internal static string Where(Vector3 p) => $"({p.x:0.##}, {p.y:0.##}, {p.z:0.##})";
    }
}
