/*
 * Computes where an item rests at a landing pod. Items outside a pod, or with no bay found, sit at
 * one of four fixed offsets around the landing point, rotated with the pod. In a bay, the item's
 * third-person prefab bounds decide three things: whether it turns a quarter turn, how far forward
 * it moves when longer than the bay, and the offset that rests its base on the bay point.
 */
using System;
using ForgeCore;
using LevelGeneration;
using UnityEngine;

namespace ForgeOrdnance;

internal static class PodPacking
{
    private static readonly Vector3[] Spread =
    {
        new Vector3(0.35f, 0.05f, 0.35f), new Vector3(0.35f, 0.05f, -0.35f),
        new Vector3(-0.35f, 0.05f, 0.35f), new Vector3(-0.35f, 0.05f, -0.35f)
    };

    internal static (Vector3 Position, Quaternion Rotation) Pose(
        uint itemId, Vector3 landing, Quaternion podRotation, int index,
        bool inPod)
    {
        if (!inPod || !OrdnanceAssets.TryBay(landing, podRotation, index,
                false, out OrdnancePodBay bay))
            return (landing + podRotation * Spread[index], podRotation);
        if (!PrefabBounds(itemId, out Bounds bounds))
            return (bay.Position, bay.Rotation);
        // Deep means the item is longer along z than x; turning it 90 degrees about y lays that
        // longer side across the bay.
        bool deep = bounds.size.z > bounds.size.x;
        Quaternion rotation = bay.Rotation * (deep
            ? Quaternion.Euler(0f, 90f, 0f) : Vec.Identity);
        // This is the item extent that ends up along the bay's forward axis. For example, a box of
        // 1.2 along z and 0.4 along x is deep, is turned, and uses 0.4; in a bay 0.3 deep, the
        // setback is 0.05.
        float length = deep ? bounds.size.x : bounds.size.z;
        // An item longer than the bay moves forward by half the overhang;
        // its base centre rests on the bay.
        float setback = Math.Max(0f, (length - bay.Size.z) / 2f);
        Vector3 contact = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        // Subtracting the rotated contact point puts the base centre of the bounds exactly on the
        // bay position shifted forward by the setback.
        return (bay.Position + bay.Rotation * (Vec.Forward * setback) -
                rotation * contact, rotation);
    }

    private static bool PrefabBounds(uint itemId, out Bounds bounds)
    {
        bounds = default;
        var prefabs = ItemSpawnManager.GetItemPrefabs(itemId,
            ItemMode.ThirdPerson);
        if (prefabs == null || prefabs.Count == 0 || prefabs[0] == null)
            return false;
        bool found = false;
        foreach (var prefab in prefabs)
        {
            if (prefab == null) continue;
            // Prefab bounds are local to MeshFilter, not to this root.
            var worldToLocal = prefab.transform.worldToLocalMatrix;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh;
                if (mesh == null || filter.GetComponent<MeshRenderer>() == null) continue;
                var matrix = worldToLocal *
                    filter.transform.localToWorldMatrix;
                var local = mesh.bounds;
                // All eight corners of each mesh box go through the prefab-relative matrix, so
                // rotated or scaled children still lie inside the combined box.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1,
                            (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 point = matrix.MultiplyPoint3x4(corner);
                    if (!found) { bounds = new Bounds(point, Vec.Zero); found = true; }
                    else bounds.Encapsulate(point);
                }
            }
        }
        // Bounds with nearly zero extent count as not found.
        return found && Vec.SqrLength(bounds.size) > 0.000001f;
    }
}
