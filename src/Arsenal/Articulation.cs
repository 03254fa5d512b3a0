/*
 * Finds a model's descendants by name prefix and turns them relative to a rest pose. That rest
 * pose is recorded the first time each part is turned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

// Moves the parts of a model relative to the pose they had the first time they were touched.
internal sealed class Articulation
{
    private readonly Transform _root;
    private readonly Dictionary<Transform, (Vector3 Position, Quaternion Rotation)> _rest = new();

    public Articulation(GameObject model)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        _root = model.transform;
    }

    public Transform Root => _root;

    // Every descendant whose name starts with `prefix`.
    public List<Transform> Named(string prefix)
    {
        var found = new List<Transform>();
        Collect(_root, prefix, found);
        return found;
    }

    private static void Collect(Transform node, string prefix, List<Transform> into)
    {
        for (var i = 0; i < node.childCount; i++)
        {
            var child = node.GetChild(i);
            // Matching is case-sensitive. The walk is depth-first and pre-order, and the root
            // itself is never included.
            if (child.name.StartsWith(prefix, StringComparison.Ordinal)) into.Add(child);
            Collect(child, prefix, into);
        }
    }

    public void Turn(Transform part, Vector3 axis, float degrees)
    {
        var rest = Rest(part);
        // The angle replaces the previous one instead of adding to it, so two calls with 30° leave
        // the part at 30°. The axis is in the part's rest frame.
        part.localRotation = rest.Rotation * Quaternion.AngleAxis(degrees, axis);
    }

    private (Vector3 Position, Quaternion Rotation) Rest(Transform part)
    {
        // Whatever pose the part has at its first turn becomes its rest pose.
        if (!_rest.TryGetValue(part, out var rest))
        {
            rest = (part.localPosition, part.localRotation);
            _rest[part] = rest;
        }
        return rest;
    }
}
