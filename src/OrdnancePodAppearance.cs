/*
 * Describes a drop pod's model and the doors and bays inside it, and validates everything at
 * construction. The model is required, along with at least one door and one weapon bay; at most
 * four pickup bays are allowed. Every door and bay path must name a transform under the model
 * prefab, doors need finite motion and bays positive sizes. Arrays are cloned, so later changes to
 * the caller's arrays do not reach the instance.
 */
using System;
using ForgeCore;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// The dynamic part of a drop pod: one model prefab plus the sockets where
/// weapons and pickups are physically placed.
/// </summary>
public sealed class OrdnancePodAppearance
{
    public OrdnancePodAppearance(ModelHandle model, OrdnancePodDoor[] doors,
        OrdnancePodSocket[] weaponBays, OrdnancePodSocket[] pickupBays = null)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        if (doors == null || doors.Length == 0)
            throw new ArgumentException("At least one door is required.", nameof(doors));
        if (weaponBays == null || weaponBays.Length == 0)
            throw new ArgumentException("At least one weapon bay is required.", nameof(weaponBays));
        if (pickupBays != null && pickupBays.Length > 4)
            throw new ArgumentException("At most four pickup bays are supported.", nameof(pickupBays));
        Doors = (OrdnancePodDoor[])doors.Clone();
        WeaponBays = (OrdnancePodSocket[])weaponBays.Clone();
        PickupBays = pickupBays == null ? Array.Empty<OrdnancePodSocket>() : (OrdnancePodSocket[])pickupBays.Clone();
        foreach (var door in Doors)
        {
            Require(door.Path);
            // The axis must be finite with squared length of at least 0.000001, and the angle must
            // be finite; otherwise the whole door list is rejected.
            if (!Vec.Finite(door.Axis) || Vec.SqrLength(door.Axis) < 0.000001f || !float.IsFinite(door.Degrees))
                throw new ArgumentException("Invalid door motion.", nameof(doors));
        }
        foreach (var socket in WeaponBays) Validate(socket);
        foreach (var socket in PickupBays) Validate(socket);
    }

    public ModelHandle Model { get; }
    public int WeaponBayCount => WeaponBays.Length;
    public int PickupBayCount => PickupBays.Length;
    internal OrdnancePodDoor[] Doors { get; }
    internal OrdnancePodSocket[] WeaponBays { get; }
    internal OrdnancePodSocket[] PickupBays { get; }

    private void Require(string path)
    {
        // The path is searched under the prefab's root transform; a null or empty path fails
        // before any lookup.
        if (string.IsNullOrEmpty(path) || Model.Prefab.transform.Find(path) == null)
            throw new ArgumentException($"The pod model lacks transform '{path}'.");
    }
    private void Validate(OrdnancePodSocket socket)
    {
        Require(socket.Path);
        // Each size component must be strictly greater than zero, so a flat bay with zero height
        // fails.
        if (!Vec.Finite(socket.Size) || socket.Size.x <= 0 || socket.Size.y <= 0 || socket.Size.z <= 0)
            throw new ArgumentException("Invalid bay size.");
    }
}
