// Stand-in for the game's assemblies (host game): items (in the level, held, thrown), their replicators, and the
// managers that build item prefabs, spawn items and throw them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

/// <summary>An item that is replicated (what spawn callbacks hand back).</summary>
public interface ISyncedItem
{
    T? TryCast<T>() where T : class;
}

/// <summary>Objects a dimension warp carries along.</summary>
public interface IWarpableObject { }

/// <summary>The ways an item exists: a pickup in the level, a placed instance, held in first or third person.</summary>
public enum ItemMode { Pickup = 0, Instance = 1, FirstPerson = 2, ThirdPerson = 3 }

public class Item : MonoBehaviour, ISyncedItem
{
    public GameData.ItemDataBlock ItemDataBlock;
    public Player.pItemData pItemData;
    public ItemMode Mode;
    public ItemReplicator ReplicationWrapper;
    /// <summary>The player that holds or threw it (null when none).</summary>
    public Player.PlayerAgent Owner;
    string _publicName;
    /// <summary>The name players read (the block's public name unless set on this item).</summary>
    public string PublicName
    {
        get => _publicName ?? (ItemDataBlock != null && ItemDataBlock.publicName.Length > 0 ? ItemDataBlock.publicName : name);
        set => _publicName = value;
    }
}

/// <summary>The replicator of one item in the level (its key names it on every peer).</summary>
public class ItemReplicator : Il2CppObjectBase, SNetwork.IReplicator
{
    public ushort Key { get; internal set; }
    public Item Item { get; internal set; }
    public SNetwork.IReplicator Replicator => this;
}

/// <summary>The replicator of one gear item in the level (a placed sentry).</summary>
public class GearReplicator : Il2CppObjectBase, SNetwork.IReplicator
{
    public ushort Key { get; internal set; }
    public Gear.ItemEquippable Item { get; internal set; }
}

/// <summary>What a spawned item is, who made it, where it is.</summary>
public struct pItemSpawnData
{
    public Player.pItemData itemData;
    public SNetwork.SNetStructs.pPlayer owner;
    public ItemMode mode;
    public Vector3 Position;
    public Quaternion Rotation;
    public int nodeId;
    public bool isThrown;
}

public class ItemSpawnManager
{
    static readonly Dictionary<(uint, ItemMode), Il2CppSystem.Collections.Generic.List<GameObject>> Prefabs = new();

    /// <summary>True once Setup and SetupItemPrefabs ran (items can be spawned).</summary>
    public static bool ReadyToSpawnItems { get; private set; }

    /// <summary>Readies item spawning: builds the prefabs of every item block.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Setup()
    {
        SetupItemPrefabs();
        ReadyToSpawnItems = true;
    }

    /// <summary>Builds one prefab per item block and mode: a root with a model child (mesh box of the block's size).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetupItemPrefabs()
    {
        foreach (var list in Prefabs.Values) foreach (var p in list) UnityEngine.Object.Destroy(p);
        Prefabs.Clear();
        foreach (var block in GameData.ItemDataBlock.GetAllBlocks())
        {
            if (!block.internalEnabled) continue;
            foreach (var mode in block.Modes)
            {
                var root = new GameObject(block.name + "_" + mode);
                root.SetActive(false);
                var model = new GameObject("model");
                model.transform.SetParent(root.transform, false);
                var size = Vector3.one * block.ModelSize;
                model.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
                var mesh = new Mesh { name = block.name };
                var h = size * 0.5f;
                mesh.vertices = new[] { -h, h };
                model.AddComponent<MeshFilter>().sharedMesh = mesh;
                model.AddComponent<MeshRenderer>();
                UnityEngine.Object.DontDestroyOnLoad(root);
                Prefabs[(block.persistentID, mode)] = new Il2CppSystem.Collections.Generic.List<GameObject>(new[] { root });
            }
        }
    }

    public static bool ItemHasMode(uint itemID, ItemMode mode) => Prefabs.ContainsKey((itemID, mode));

    public static Il2CppSystem.Collections.Generic.List<GameObject> GetItemPrefabs(uint itemID, ItemMode mode)
        => Prefabs.TryGetValue((itemID, mode), out var list) ? list : null!;

    /// <summary>World side: a copy of the item's prefab for that mode (inactive prefab, active copy).</summary>
    internal static GameObject Instantiate(uint itemID, ItemMode mode, string name)
    {
        var go = new GameObject(name);
        var prefabs = GetItemPrefabs(itemID, mode);
        if (prefabs == null || prefabs.Count == 0) return go;
        foreach (var filter in prefabs[0].GetComponentsInChildren<MeshFilter>(true))
        {
            var model = new GameObject(filter.gameObject.name);
            model.transform.SetParent(go.transform, false);
            model.transform.localPosition = filter.transform.localPosition;
            model.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            model.AddComponent<MeshRenderer>();
        }
        return go;
    }

    internal static void Reset()
    {
        ReadyToSpawnItems = false;
        Prefabs.Clear();
    }
}

public class ItemReplicationManager
{
    /// <summary>Called once a replicated item exists: the item and the player it was made for.</summary>
    public sealed class delItemCallback : Il2CppObjectBase
    {
        readonly Action<ISyncedItem, Player.PlayerAgent> _call;
        public delItemCallback(Action<ISyncedItem, Player.PlayerAgent> call) => _call = call;
        public void Invoke(ISyncedItem item, Player.PlayerAgent player) => _call(item, player);
        public static implicit operator delItemCallback(Action<ISyncedItem, Player.PlayerAgent> call) => call is null ? null! : new delItemCallback(call);
    }

    /// <summary>Spawns a replicated item (a pickup or a placed instance) and calls back with it.</summary>
    public static ItemReplicator SpawnItem(Player.pItemData data, delItemCallback callback, ItemMode mode, Vector3 position,
        Quaternion rotation, AIGraph.AIG_CourseNode node, Player.PlayerAgent player)
        => StandIn.World.SpawnReplicated(data, callback, mode, position, rotation, node, player, Vector3.zero, false);

    /// <summary>A thrown item leaves the hand: it is spawned at `position` flying with `velocity`.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ThrowItem(Player.pItemData data, ItemMode mode, Vector3 position, Quaternion rotation, Vector3 velocity,
        AIGraph.AIG_CourseNode node, Player.PlayerAgent player, delItemCallback callback)
    {
        StandIn.World.SpawnReplicated(data, callback, mode, position, rotation, node, player, velocity, true);
    }

    /// <summary>Removes a replicated item (or gear) from every peer.</summary>
    public static void DeSpawn(SNetwork.IReplicator replicator) => StandIn.World.Despawn(replicator);
}
