// Stand-in for the game's assemblies (host game): the level (dimensions, zones, areas on a flat floor, course nodes),
// weak doors, and pickups in the level with their replicated state.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace AIGraph
{
    /// <summary>The navigation node of one area: where enemies and items belong.</summary>
    public class AIG_CourseNode : Il2CppObjectBase
    {
        public int NodeID;
        public LevelGeneration.LG_Area m_area;
        public LevelGeneration.LG_Zone m_zone;
        public LevelGeneration.Dimension m_dimension;
        /// <summary>The node's point: its area's centre on the floor.</summary>
        public Vector3 Position;
        public override string ToString() => "node " + NodeID;
    }
}

namespace LevelGeneration
{
    public class Dimension : Il2CppObjectBase
    {
        public eDimensionIndex DimensionIndex;
        public readonly List<LG_Zone> Zones = new();

        /// <summary>Objects the dimension warps along with the players (sentries, ...).</summary>
        public static readonly List<IWarpableObject> Warpables = new();
        public static void AddWarpable(IWarpableObject item) { if (!Warpables.Contains(item)) Warpables.Add(item); }
        public static void RemoveWarpable(IWarpableObject item) => Warpables.Remove(item);
    }

    public class LG_Layer : Il2CppObjectBase
    {
        public LG_LayerType m_type;
    }

    public class LG_Zone : Il2CppObjectBase
    {
        public Dimension m_dimension;
        public eDimensionIndex DimensionIndex;
        public LG_Layer m_layer;
        public eLocalZoneIndex LocalIndex;
        /// <summary>The zone's number as players read it (e.g. 49 for ZONE 49).</summary>
        public int Alias;
        public readonly List<LG_Area> m_areas = new();
        /// <summary>The zone's name as players read it.</summary>
        public string AliasName => "ZONE " + Alias;
        public override string ToString() => AliasName;
    }

    /// <summary>One area of a zone: a square of floor with its course node.</summary>
    public class LG_Area : MonoBehaviour
    {
        public LG_Zone m_zone;
        public AIGraph.AIG_CourseNode m_courseNode;
        /// <summary>The floor the area stands on (its top is the floor's height).</summary>
        public BoxCollider m_floor;
        /// <summary>The area's box, from the floor up to its roof.</summary>
        public Bounds m_bounds;
        public bool Contains(Vector3 p) => p.x >= m_bounds.min.x && p.x <= m_bounds.max.x && p.z >= m_bounds.min.z && p.z <= m_bounds.max.z;
    }

    public enum eDoorStatus { Closed = 0, Open = 1, Opening = 2, Destroyed = 3 }
    public enum eDoorDamageType { Bullet = 0, Explosion = 1, EnemyHeavy = 2, EnemyLight = 3 }

    /// <summary>A weak door: it takes damage and breaks at zero health.</summary>
    public class LG_WeakDoor : MonoBehaviour
    {
        public eDoorStatus LastStatus = eDoorStatus.Closed;
        public float m_health = 30f;

        public void AttemptDamage(eDoorDamageType type, Vector3 position, Agents.Agent source)
        {
            if (LastStatus is eDoorStatus.Destroyed or eDoorStatus.Open) return;
            var amount = type == eDoorDamageType.EnemyHeavy ? 10f : type == eDoorDamageType.Explosion ? 15f : 2f;
            m_health = Math.Max(0f, m_health - amount);
            Console.WriteLine($"[world] door {name} takes {amount:0.#} damage ({type}), {m_health:0.#} left");
            if (m_health > 0f) return;
            LastStatus = eDoorStatus.Destroyed;
            foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = false;
            Console.WriteLine($"[world] door {name} breaks");
        }
    }

    public enum ePickupItemStatus { PlacedInLevel = 0, PickedUp = 1 }
    public enum ePickupItemInteractionType { Place = 1, Pickup = 2 }

    public struct pPickupPlacement
    {
        public Vector3 position;
        public Quaternion rotation;
        public bool droppedOnFloor;
        public int nodeId;
    }

    /// <summary>A pickup's replicated state: placed or taken, its ammo, where it lies.</summary>
    public struct pPickupItemState
    {
        public ePickupItemStatus status;
        public Player.pItemData_Custom custom;
        public pPickupPlacement placement;
        public SNetwork.SNetStructs.pPlayer pPlayer;
    }

    /// <summary>An item that lies in the level and can be picked up.</summary>
    public class ItemInLevel : Item
    {
        public AIGraph.AIG_CourseNode CourseNode;
        internal LG_PickupItem_Sync m_sync;
        public LG_PickupItem_Sync GetSyncComponent() => m_sync;
    }

    /// <summary>The replicated pickup state of one item in the level.</summary>
    public class LG_PickupItem_Sync : MonoBehaviour
    {
        pPickupItemState _state;
        public ItemInLevel item;

        public pPickupItemState GetCurrentState() => _state;

        /// <summary>Places or takes the item, as the player asks; the new state reaches every peer.</summary>
        public void AttemptPickupInteraction(ePickupItemInteractionType type, SNetwork.SNet_Player player,
            Player.pItemData_Custom custom, Vector3 position, Quaternion rotation, AIGraph.AIG_CourseNode node,
            bool droppedOnFloor, bool forceUpdate)
        {
            var next = _state;
            next.custom = custom;
            next.pPlayer.SetPlayer(player);
            switch (type)
            {
                case ePickupItemInteractionType.Place:
                    next.status = ePickupItemStatus.PlacedInLevel;
                    next.placement = new pPickupPlacement { position = position, rotation = rotation, droppedOnFloor = droppedOnFloor, nodeId = node?.NodeID ?? -1 };
                    break;
                case ePickupItemInteractionType.Pickup:
                    next.status = ePickupItemStatus.PickedUp;
                    break;
                default:
                    return;
            }
            SetState(next, false);
            if (type == ePickupItemInteractionType.Place && item != null)
            {
                item.CourseNode = node ?? item.CourseNode;
                item.transform.SetPositionAndRotation(position, rotation);
                item.gameObject.SetActive(true);
            }
        }

        /// <summary>World side: the state changes (isRecall when a checkpoint puts it back).</summary>
        internal void SetState(pPickupItemState next, bool isRecall)
        {
            var old = _state;
            StandIn.World.PickupState.Run((this, old, next, isRecall), a =>
            {
                _state = a.Item3;
                if (item != null) item.gameObject.SetActive(a.Item3.status == ePickupItemStatus.PlacedInLevel);
                Console.WriteLine($"[world] pickup {(item != null ? item.PublicName : name)} is {a.Item3.status} (ammo {a.Item3.custom.ammo:0.##})");
            });
        }

        internal void InitState(pPickupItemState state) => _state = state;
    }
}
