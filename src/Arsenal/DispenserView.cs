/*
 * Holds the drawing state of one dispenser: the plates, mounts, column, model and articulation,
 * plus per-slot arrays that Size grows together and Count measures. Destroy destroys each slot's
 * Look object and clears it.
 */
using System;
using ForgeCore;
using ForgeVisual;
using Player;
using UnityEngine;
using Object = UnityEngine.Object;
namespace ForgeOrdnance.Arsenal
{
    // The dispenser's narrative, drawn: the column rises first on its own, and only once it has
    // stopped do the plates turn sideways down the arms that slide out to their stops.
    internal sealed class DispenserView
    {
        internal readonly System.Collections.Generic.List<Transform> Plates = new();
        internal Transform[] Mounts = Array.Empty<Transform>();
        internal GameObject[] Look = Array.Empty<GameObject>();
        /// <summary>
        /// At, From and the flag arrays below run parallel to Look, indexed by slot up to Count.
        /// </summary>
        internal Vector3[] At = Array.Empty<Vector3>(), From = Array.Empty<Vector3>();
        internal bool[] Known = Array.Empty<bool>(), Gone = Array.Empty<bool>();
        internal bool[] Flying = Array.Empty<bool>(), Landed = Array.Empty<bool>(), Armed = Array.Empty<bool>();

        internal bool RiseShown, PlatesOpen;
        internal DeployableSpec Spec, Late;
        internal int Count;
        internal ForgeVisual.ModelHandle Model;
        internal Articulation Art;
        internal Transform Column;

        internal void Size(int count)
        {
            // Size only grows. Array.Resize keeps existing entries and fills new ones with
            // defaults, so growing 2 to 5 adds three null, zero or false slots. Mounts is left as
            // it is.
            if (count <= Count) return;
            Array.Resize(ref Look, count);
            Array.Resize(ref At, count);
            Array.Resize(ref From, count);
            Array.Resize(ref Known, count);
            Array.Resize(ref Gone, count);
            Array.Resize(ref Flying, count);
            Array.Resize(ref Landed, count);
            Array.Resize(ref Armed, count);
            Count = count;
        }

        internal void Destroy()
        {
            for (var i = 0; i < Count; i++)
            {
                if (Look[i] != null && !Look[i].WasCollected) Object.Destroy(Look[i]);
                // The slot is cleared either way, so a second Destroy finds nothing to destroy.
                Look[i] = null;
            }
        }
    }
}
