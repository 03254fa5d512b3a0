using System;
using ForgeCore;
using Il2CppInterop.Runtime.InteropTypes;
using Gear;
using Player;
using UnityEngine;
using static ForgeCore.Vec;

namespace ForgeOrdnance.Frames;

/// <summary>Hangs the item in the bearer's backpack slot on the worn suit, remembering where it came from.</summary>
internal sealed class FrameCarry
{
    private ItemEquippable? _item;
    private Renderer[] _renderers = System.Array.Empty<Renderer>();

    /// <summary>Whether this instance has moved the item off its own place.</summary>
    private bool _displaced;
    /// <summary>Whether it was inactive when taken, and so was woken.</summary>
    private bool _woken;
    private IntPtr _parent;
    private Vector3 _localPosition;
    private Quaternion _localRotation;

    /// <summary>
    /// Whether its place relative to the chest has been recorded.
    /// </summary>
    private bool _hung;
    private Vector3 _hungAt;
    /// <summary>How it turns relative to the same chest.</summary>
    private Quaternion _hungTurn;

    /// <summary>
    /// Hangs the pilot's item on the suit: a wielded one in the suit's hands, a stowed one (when
    /// stows) across its back at backZ. With nothing to hang, the last item is given back.
    /// </summary>
    internal void Show(PlayerAgent pilot, Transform suit, float backZ, Transform? chest, Vector3 hands, bool stows)
    {
        var inventory = pilot.Inventory;
        var item = Carried(pilot, inventory, stows);
        var inHands = item != null && inventory!.WieldedSlot == InventorySlot.InLevelCarry;
        // A back not yet measured has nowhere to hang a stowed item.
        if (item != null && !inHands && float.IsNaN(backZ)) item = null;
        if (_item != null && (item == null || item.Pointer != _item.Pointer)) Release();
        if (item == null || item.WasCollected) return;
        if (_item == null) Take(item);
        Place(suit, backZ, chest, inHands ? hands : null);
    }

    /// <summary>
    /// Gives the item back: its local pose under the parent it was taken from, if it is still there,
    /// and asleep again if it was woken.
    /// </summary>
    internal void Release()
    {
        var item = _item;
        if (item == null) return;
        _item = null;
        _renderers = System.Array.Empty<Renderer>();
        _hung = false;
        if (!item.WasCollected)
        {
            var transform = item.transform;
            if (_displaced && (transform.parent?.Pointer ?? IntPtr.Zero) == _parent)
            {
                transform.localPosition = _localPosition;
                transform.localRotation = _localRotation;
            }
            if (_woken) item.gameObject.SetActive(false);
        }
        _displaced = _woken = false;
    }

    /// <summary>The item in the bearer's backpack slot that hangs from the suit, or null.</summary>
    private ItemEquippable? Carried(PlayerAgent pilot, PlayerInventoryBase? inventory, bool stows)
    {
        if (inventory == null) return null;
        // A wielded item in that slot is the one carried.
        if (inventory.WieldedSlot == InventorySlot.InLevelCarry) return inventory.WieldedItem;
        // A stowed one only counts when asked for.
        if (!stows) return null;
        var owner = pilot.Owner;
        if (owner == null || !PlayerBackpackManager.TryGetBackpack(owner, out var bag)
            || bag == null
            || !bag.TryGetBackpackItem(InventorySlot.InLevelCarry, out var item)
            || item == null || !item.IsLoaded) return null;
        var instance = item.Instance;
        if (instance == null) return null;
        // The item already held keeps its wrapper.
        return _item != null && instance.Pointer == _item.Pointer ? _item : instance.TryCast<ItemEquippable>();
    }

    /// <summary>Whether this renderer is one of the carried item's, rather than the suit's.</summary>
    internal bool Shows(Renderer renderer)
    {
        if (_item == null) return false;
        for (var i = 0; i < _renderers.Length; i++)
        {
            // Renderers are matched by native pointer, since separate wrappers of one renderer are
            // distinct managed objects.
            if (_renderers[i] != null && _renderers[i].Pointer == renderer.Pointer) return true;
        }
        return false;
    }

    /// <summary>
    /// Takes hold of the item: records its parent and local pose, and wakes it if it was inactive.
    /// </summary>
    private void Take(ItemEquippable item)
    {
        _item = item;
        var transform = item.transform;
        // A root item records IntPtr.Zero as its parent.
        _parent = transform.parent?.Pointer ?? IntPtr.Zero;
        _localPosition = transform.localPosition;
        _localRotation = transform.localRotation;

        var go = item.gameObject;
        // The item is woken only when it was inactive itself; _woken records this so the wake is
        // attributable to this instance.
        if (!go.activeSelf) { go.SetActive(true); _woken = true; }
        // Inactive children are included, so renderers under hidden parts are shown and matched
        // too.
        _renderers = item.GetComponentsInChildren<Renderer>(true);
    }

    /// <summary>
    /// Places the item on the suit: in the hands when given, else at the recorded place on the chest, else measured
    /// across the back from the suit and the size of the item.
    /// </summary>
    private void Place(Transform suit, float backZ, Transform? chest, Vector3? hands)
    {
        var transform = _item!.transform;
        // Shown, whatever hid it.
        foreach (var renderer in _renderers)
        {
            if (renderer == null || renderer.WasCollected) continue;
            renderer.enabled = true;
            renderer.forceRenderingOff = false;
        }

        // The recorded chest pose is used only when not in the hands, a chest exists and a pose
        // was recorded, so the item follows the chest once hung.
        bool follows = hands == null && chest != null && _hung;
        // The turn is set before the bounds are measured, so the measured offset and depth belong
        // to the final orientation.
        transform.rotation = follows ? chest!.rotation * _hungTurn : suit.rotation;
        var centreOffset = Zero;
        var depthExtent = 0.0f;
        if (Extent(out var bounds))
        {
            // Offsetting by the bounds centre puts the visual middle, not the pivot, on the
            // anchor.
            centreOffset = bounds.center - transform.position;
            var fwd = suit.forward;
            var size = bounds.size;
            // Projected depth along the suit's forward: a 0.4 by 0.6 by 0.2 box with forward along
            // z gives 0.2; turned 45 degrees about y it gives about 0.42.
            depthExtent = MathF.Abs(fwd.x) * size.x + MathF.Abs(fwd.y) * size.y + MathF.Abs(fwd.z) * size.z;
        }

        Vector3 anchor;
        if (hands != null) anchor = hands.GetValueOrDefault();
        else if (follows) anchor = chest!.TransformPoint(_hungAt);
        else
        {
            // Without a chest, a fixed height above the suit's root.
            var torsoY = chest != null ? suit.InverseTransformPoint(chest.position).y : 1.6f;
            var (tx, ty, tz) = CarrySocket.Centre(backZ, torsoY, depthExtent);
            anchor = suit.TransformPoint(new Vector3(tx, ty, tz));

            // Recorded only when there is a chest to follow.
            if (chest != null)
            {
                _hungAt = chest.InverseTransformPoint(anchor);
                // Stored relative to the chest, so later frames rebuild the turn from the chest's
                // own rotation.
                _hungTurn = Quaternion.Inverse(chest.rotation) * suit.rotation;
                _hung = true;
            }
        }

        transform.position = anchor - centreOffset;
        _displaced = true;
    }

    /// <summary>
    /// The world bounds of the item's renderers; false when they have no size.
    /// </summary>
    private bool Extent(out Bounds bounds) =>
        ForgeVisual.Models.WorldBounds(_renderers, out bounds) && bounds.size.SqrLength() > 1e-6f;
}
