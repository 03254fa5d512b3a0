// Stand-in for the game's assemblies (host game): input actions read from UnityEngine.Input, focus and game states,
// physics layers, warden events, tagging, projectiles, interactions and lobby bars.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum eFocusState { FPS = 1 }

public static class FocusStateManager
{
    /// <summary>Where the player's input goes (the host changes it).</summary>
    public static eFocusState CurrentState { get; set; } = eFocusState.FPS;
}

public enum InputAction
{
    None = 0, MoveHorizontal, MoveVertical, Fire, Aim, Reload, Use, Interact, Jump, Crouch, Run, Flashlight,
    Ability1, WeaponPrimary, WeaponSecondary, WeaponTertiary, WeaponMelee, SelectResourcePack, SelectConsumable,
    SwitchLocker, SwitchPrev, SwitchNext, SwitchWeapon, Throw,
}

/// <summary>The game's input: actions bound to key names, read from UnityEngine.Input while the focus matches.</summary>
public static class InputMapper
{
    /// <summary>Each action's key (names as UnityEngine.Input knows them); the host may rebind.</summary>
    public static readonly Dictionary<InputAction, string> Keys = new()
    {
        [InputAction.Fire] = "Mouse0", [InputAction.Aim] = "Mouse1", [InputAction.Reload] = "R",
        [InputAction.Use] = "E", [InputAction.Interact] = "E", [InputAction.Jump] = "Space",
        [InputAction.Crouch] = "LeftControl", [InputAction.Run] = "LeftShift",
        [InputAction.Flashlight] = "F", [InputAction.Ability1] = "Q", [InputAction.Throw] = "Mouse0",
        [InputAction.WeaponPrimary] = "Alpha1", [InputAction.WeaponSecondary] = "Alpha2",
        [InputAction.WeaponTertiary] = "Alpha3", [InputAction.SelectResourcePack] = "Alpha4",
        [InputAction.SelectConsumable] = "Alpha5", [InputAction.WeaponMelee] = "Alpha6",
        [InputAction.SwitchLocker] = "X", [InputAction.SwitchPrev] = "ScrollDown", [InputAction.SwitchNext] = "ScrollUp",
    };

    /// <summary>Actions that read as released / zero (input taken by a mod); raw reads ignore it.</summary>
    public static readonly HashSet<InputAction> Blocked = new();
    /// <summary>When set, MoveHorizontal / MoveVertical read these instead of the keys.</summary>
    public static Vector2? Steer;

    public static Func<InputAction, eFocusState, bool> GetButtonDown = (a, f) => Readable(a, f) && GetButtonDownRaw(a);
    public static Func<InputAction, eFocusState, bool> GetButton = (a, f) => Readable(a, f) && GetButtonRaw(a);
    public static Func<InputAction, eFocusState, float> GetAxis = (a, f) =>
    {
        if (FocusStateManager.CurrentState != f) return 0f;
        // A steer replaces the walk axes even where a lease blocks the player's own stick.
        if (Steer is { } s && a == InputAction.MoveHorizontal) return s.x;
        if (Steer is { } t && a == InputAction.MoveVertical) return t.y;
        return Blocked.Contains(a) ? 0f : GetAxisRaw(a);
    };

    /// <summary>The key bound to an action; for the move axes the key of the positive (or negative) direction.</summary>
    public static string? KeyOf(InputAction action, bool negative = false) => action switch
    {
        InputAction.MoveHorizontal => negative ? "A" : "D",
        InputAction.MoveVertical => negative ? "S" : "W",
        InputAction.SwitchWeapon => negative ? "ScrollDown" : "ScrollUp",
        _ => Keys.TryGetValue(action, out var k) ? k : null,
    };

    static bool Readable(InputAction a, eFocusState f) => FocusStateManager.CurrentState == f && !Blocked.Contains(a);
    static bool Key(InputAction a, Func<string, bool> read) => Keys.TryGetValue(a, out var k) && read(k);

    public static bool GetButtonDownRaw(InputAction a) => Key(a, Input.GetKeyDown);
    public static bool GetButtonRaw(InputAction a) => Key(a, Input.GetKey);
    public static float GetAxisRaw(InputAction a) => a switch
    {
        InputAction.MoveHorizontal or InputAction.MoveVertical or InputAction.SwitchWeapon =>
            (Input.GetKey(KeyOf(a)!) ? 1f : 0f) - (Input.GetKey(KeyOf(a, true)!) ? 1f : 0f),
        _ => GetButtonRaw(a) ? 1f : 0f,
    };
}

/// <summary>The physics layers the game puts things on, and the masks it queries with.</summary>
public static class LayerManager
{
    public static int LAYER_DEFAULT = 0;
    public static int LAYER_PLAYER = 8;
    public static int LAYER_PLAYER_MOVER = 9;
    public static int LAYER_PLAYER_SYNCED = 10;
    public static int LAYER_ENEMY = 11;
    public static int LAYER_ENEMY_DAMAGABLE = 12;
    public static int LAYER_DYNAMIC = 13;
    public static int LAYER_INTERACTION = 14;
    public static int MASK_WORLD = (1 << 0) | (1 << 13);
    public static int MASK_ENEMY_DAMAGABLE = 1 << 12;
    public static int MASK_ENEMY_PROJECTILE_COLLIDERS = (1 << 0) | (1 << 13) | (1 << 10);

    /// <summary>World side: the player's mover never collides with the synced body.</summary>
    internal static void Setup() => Physics.IgnoreLayerCollision(LAYER_PLAYER_MOVER, LAYER_PLAYER_SYNCED, true);
}

public enum eGameStateName { NoLobby = 0, Generating = 2, InLevel = 4 }

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; internal set; } = eGameStateName.NoLobby;
}

public static class ElevatorRide
{
    /// <summary>True while the players ride down into the level (the host ends it).</summary>
    public static bool ElevatorRideInProgress { get; internal set; }
}

public static class ToolSyncManager
{
    /// <summary>Marks an enemy for everyone (a tag shows on the HUD).</summary>
    public static void WantToTagEnemy(Enemies.EnemyAgent enemy)
    {
        if (enemy == null || !enemy.Alive) return;
        enemy.IsTagged = true;
        Console.WriteLine($"[hud] {enemy.name} tagged");
    }
}

/// <summary>A projectile an enemy shot at a target: it homes until it hits or its life ends.</summary>
public class ProjectileTargeting : MonoBehaviour
{
    public bool m_active = true;
    public Vector3 m_myPos;
    public float m_endLifeTime;
    public Agents.Agent m_targetAgent;
    public float m_maxDamage = 2f;
    public float m_speed = 8f;
}

public class ProjectileManager : MonoBehaviour
{
    public static ProjectileManager Current { get; internal set; }
    public readonly Il2CppSystem.Collections.Generic.List<ProjectileTargeting> m_projectiles = new();

    /// <summary>A glue blob flies from `pos` with `velocity` and sticks enemies where it lands.</summary>
    public static void WantToFireGlue(Player.PlayerAgent owner, Vector3 pos, Vector3 velocity, float expandVolume, bool isMaster)
        => StandIn.World.FireGlue(owner, pos, velocity);
}

/// <summary>An interaction that needs the key held for a while (picking up, placing).</summary>
public class Interact_Timed : MonoBehaviour
{
    public string InteractionMessage = "";
}

public class WardenObjectiveManager
{
    /// <summary>Runs a warden event when its trigger is the one given (or always, when asked to ignore it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CheckAndExecuteEventsOnTrigger(GameData.WardenObjectiveEventData eventToTrigger,
        GameData.eWardenObjectiveEventTrigger trigger, bool ignoreTrigger, float currentDuration)
    {
        if (eventToTrigger == null) return;
        if (!ignoreTrigger && eventToTrigger.Trigger != trigger) return;
        StandIn.World.After(Math.Max(0f, eventToTrigger.Delay - currentDuration), () =>
            Console.WriteLine($"[world] warden event {eventToTrigger.Type} in dimension {(int)eventToTrigger.DimensionIndex}, zone {(int)eventToTrigger.LocalIndex}"));
    }
}

namespace CellMenu
{
    /// <summary>One player's bar in the lobby.</summary>
    public class CM_PlayerLobbyBar : MonoBehaviour
    {
        public SNetwork.SNet_Player m_player;
        public static readonly List<CM_PlayerLobbyBar> Bars = new();
    }
}
