// Stand-in for ForgeUI (UI kit): what the kit reads from the game for its HUD (vitals, held magazine, location, bearings) and key bindings (UIKitKeys).
using System;
using System.Globalization;
using Player;
using UnityEngine;

namespace ForgeUI
{
    public static partial class UIKit
    {
        public static PlayerVitals Vitals { get; } = new();
        public static HeldInventory Inventory { get; } = new();
        public static PlayerLocation Location { get; } = new();

        internal static PlayerAgent? LocalPlayer => StandIn.World.Local;

        /// <summary>
        /// Degrees from where the local player faces to a world point, clockwise seen from above (-180..180);
        /// NaN with no local player or at its very position.
        /// </summary>
        public static float Bearing(Vector3 world)
        {
            var local = LocalPlayer;
            if (local == null) return float.NaN;
            Vector3 to = world - local.Position;
            if (Math.Abs(to.x) < 1e-5f && Math.Abs(to.z) < 1e-5f) return float.NaN;
            Vector3 facing = local.Rotation * Vector3.forward;
            float angle = (float)((Math.Atan2(to.x, to.z) - Math.Atan2(facing.x, facing.z)) * 180.0 / Math.PI);
            while (angle > 180f) angle -= 360f;
            while (angle <= -180f) angle += 360f;
            return angle;
        }
    }

    /// <summary>The local player's health, infection and hold, as the HUD reads them.</summary>
    public sealed class PlayerVitals
    {
        internal PlayerVitals() { }

        /// <summary>Health as a fraction of its maximum; 0 with no player.</summary>
        public float Health
        {
            get
            {
                var damage = UIKit.LocalPlayer?.Damage;
                return damage == null || damage.HealthMax <= 0f ? 0f : Math.Clamp(damage.Health / damage.HealthMax, 0f, 1f);
            }
        }

        public float Infection => Math.Clamp(UIKit.LocalPlayer?.Damage?.Infection ?? 0f, 0f, 1f);

        public PlayerHold Held => UIKit.LocalPlayer?.Locomotion?.m_currentStateEnum switch
        {
            PlayerLocomotion.PLOC_State.Grabbed or PlayerLocomotion.PLOC_State.Pinned => PlayerHold.Grabbed,
            PlayerLocomotion.PLOC_State.Stagger => PlayerHold.Stunned,
            _ => PlayerHold.None,
        };
    }

    /// <summary>The wielded weapon's magazine.</summary>
    public readonly struct HeldMagazine
    {
        public HeldMagazine(int clip, int size)
        {
            Clip = clip;
            Size = size;
        }

        public int Clip { get; }
        public int Size { get; }
        /// <summary>Whether the magazine holds a limited count (a gun with a clip).</summary>
        public bool Limited => Size > 0;
        public float Fraction => Size > 0 ? Math.Clamp((float)Clip / Size, 0f, 1f) : 0f;
    }

    public sealed class HeldInventory
    {
        internal HeldInventory() { }

        public HeldMagazine Held
        {
            get
            {
                var item = UIKit.LocalPlayer?.Inventory?.WieldedItem;
                return item == null ? default : new HeldMagazine(item.GetCurrentClip(), item.GetMaxClip());
            }
        }

        /// <summary>The wielded weapon's clip and the pack's bullets for it, "clip/reserve"; empty with none.</summary>
        public string HeldText
        {
            get
            {
                var local = UIKit.LocalPlayer;
                var item = local?.Inventory?.WieldedItem;
                if (item == null) return "";
                int reserve = PlayerBackpackManager.TryGetBackpack(local!.Owner, out var bag)
                    ? bag.AmmoStorage.Get(item.AmmoType).BulletsInPack
                    : 0;
                return item.GetCurrentClip() + "/" + reserve;
            }
        }
    }

    /// <summary>Where the local player is: zone, compass heading, height above the floor.</summary>
    public sealed class PlayerLocation
    {
        internal PlayerLocation() { }

        public string Zone
        {
            get
            {
                var local = UIKit.LocalPlayer;
                return local == null ? "" : StandIn.World.AreaAt(local.Position)?.m_zone?.AliasName ?? "";
            }
        }

        /// <summary>The facing as a compass heading, 0 = +z (north), clockwise.</summary>
        public string Heading
        {
            get
            {
                var local = UIKit.LocalPlayer;
                if (local == null) return "";
                Vector3 facing = local.Rotation * Vector3.forward;
                double degrees = Math.Atan2(facing.x, facing.z) * 180.0 / Math.PI;
                if (degrees < 0) degrees += 360.0;
                return "HDG " + ((int)Math.Round(degrees) % 360).ToString("000", CultureInfo.InvariantCulture);
            }
        }

        public string Altitude
        {
            get
            {
                var local = UIKit.LocalPlayer;
                if (local == null) return "";
                float floor = StandIn.World.FloorAt(local.Position);
                float height = float.IsInfinity(floor) ? local.Position.y : local.Position.y - floor;
                return "ALT " + height.ToString("0.0", CultureInfo.InvariantCulture) + " m";
            }
        }
    }

    /// <summary>The game's key bindings, as the kit shows and reads them.</summary>
    public static class UIKitKeys
    {
        /// <summary>The key the game binds to an action; the fallback when it binds none.</summary>
        public static string Binding(InputAction action, string fallback) => InputMapper.KeyOf(action) ?? fallback;

        /// <summary>
        /// Whether the game key of an action (of one direction of a move axis) went down this frame; read raw, so a
        /// mod that took the action from the game can still read its key.
        /// </summary>
        public static bool GameKeyDown(InputAction action, bool negative)
        {
            string? key = InputMapper.KeyOf(action, negative);
            return key != null && Input.GetKeyDown(key);
        }
    }
}
