using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ForgeCore;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>The public surface for other mods: payload registration, data and state sent from the host, level declarations, placement and call blocks.</summary>
public static class OrdnanceApi
{
    /// <summary>Largest <c>data</c> accepted by <see cref="SendData(string,ulong,uint,byte,byte[])"/> and <see cref="SendState(string,ulong,uint,byte,byte[])"/>.</summary>
    public const int MaxDataBytes = 192;

    /// <summary>Retained states across all payload types and throws.</summary>
    public const int MaxKeptStates = 256;

    /// <summary>Parameter sets of one payload type in play this round, each added once: definitions that cannot be called directly, the level's drops and loadouts, and the lobby members' picks.</summary>
    public static void PickedParameters(string payloadType, System.Collections.Generic.List<object> into) =>
        LobbySync.PickedParameters(payloadType, into);

    /// <summary>Fires when <see cref="PickedParameters"/> results may have changed: a lobby member's picks arrive, this device's own picks are published, or the lobby's rules change.</summary>
    public static event Action PickedParametersChanged;

    /// <summary>
    /// Each handler runs in its own try block, so one failing subscriber does not stop the rest
    /// from being notified.
    /// </summary>
    internal static void RaisePickedParametersChanged()
    {
        if (PickedParametersChanged == null) return;

        foreach (Action handler in PickedParametersChanged.GetInvocationList())
        {
            try { handler(); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("A PickedParametersChanged handler failed: " + ex); }
        }
    }

    /// <summary>Whether a lobby member runs a compatible install of this mod.</summary>
    public static bool IsPeerCompatible(ulong playerLookup) => Plugin.Session.IsPeerCompatible(playerLookup);

    /// <summary>Finds a definition by its network key.</summary>
    public static bool TryGetDefinition(uint key, out OrdnanceDefinition definition) =>
        OrdnanceContent.Set.TryGet(key, out definition);

    /// <summary>Finds a declared definition by id; empty and unknown alike return false.</summary>
    public static bool TryGetDefinition(string id, out OrdnanceDefinition definition) =>
        OrdnanceContent.Set.TryGetById(id, out definition);

    /// <summary>The full declared set in authored order.</summary>
    public static IReadOnlyList<OrdnanceDefinition> Definitions => OrdnanceContent.Set.Definitions;

    /// <summary>True once this round's definitions are installed.</summary>
    public static bool DefinitionsLoaded { get; internal set; }

    /// <summary>Fires when the round's definitions are ready.</summary>
    public static event Action DefinitionsReady;

    /// <summary>
    /// Same isolation as RaisePickedParametersChanged: every subscriber is called even if an
    /// earlier one throws.
    /// </summary>
    internal static void RaiseDefinitionsReady()
    {
        if (DefinitionsReady == null) return;

        foreach (Action handler in DefinitionsReady.GetInvocationList())
        {
            try { handler(); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("A DefinitionsReady handler failed: " + ex); }
        }
    }

    /// <summary>Registers a payload type under a namespaced name. Call during plugin Load, before definitions are loaded; false if refused, with the reason logged.</summary>
    public static bool RegisterPayload(string type, IOrdnancePayload payload)
    {
        if (payload == null) throw new ArgumentNullException(nameof(payload));
        // The owner is only used in the refusal log line; it falls back to the type name, then a
        // fixed text.
        var owner = payload.GetType().Assembly.GetName().Name
                    ?? payload.GetType().FullName ?? "unknown plugin";
        return Register(type, payload, owner, namespaced: true) != null;
    }

    // The built-ins' registration path: the same guards without the namespace
    // rule, and a throw instead of a false return.
    internal static RegisteredPayload RegisterBuiltIn(string type, IOrdnancePayload payload) =>
        Register(type, payload, "Forge Ordnance", namespaced: false)
        ?? throw new InvalidOperationException("Built-in payload '" + type + "' could not be registered.");

    private static RegisteredPayload Register(string type, IOrdnancePayload payload, string owner, bool namespaced)
    {
        string refused = null;

        // Only the first reason that applies is reported; the checks run in this order.
        if (DefinitionsLoaded) refused = "definitions are already loaded; register from your plugin's Load";
        else if (string.IsNullOrEmpty(type) || namespaced && !DefinitionParser.IsNamespacedId(type))
            refused = "the type name must be namespaced like author.Type";
        else if (Registry.TryGet(type, out _)) refused = "the name is already registered";
        // Types are addressed by hash on the wire: two names sharing one key
        // would merge unrelated streams.
        else if (Types.ContainsKey(Fnv.Hash32(type)))
            refused = "the name has the same network hash as another registered type; choose another name";

        if (refused != null)
        {
            Plugin.Logger.Error("Payload type '" + type + "' from '" + owner + "' refused: " + refused + ".");
            return null;
        }

        // The key is the 32-bit FNV hash of the name, the same value TryGetType recomputes to look
        // the type up.
        var registered = new RegisteredPayload(type, Fnv.Hash32(type), payload);
        Registry.Register(type, payload);
        Types.Add(registered.Key, registered);
        return registered;
    }

    /// <summary>Adds a summon-menu category with a display name, sort order and beam colour. A refused registration is logged and returns false.</summary>
    public static bool RegisterCategory(string id, Func<string> name, int order, uint beamColour)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));

        try
        {
            if (DefinitionsLoaded) throw new InvalidOperationException("definitions are already loaded; register from your plugin's Load");
            // Categories.Register signals refusal by throwing ArgumentException or
            // InvalidOperationException; only those two become a false return, and any other
            // exception propagates.
            Categories.Register(id, name, order, beamColour);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Plugin.Logger.Error("Category '" + id + "' refused: " + ex.Message.TrimEnd('.') + ".");
            return false;
        }
        return true;
    }

    /// <summary>Sends data to this payload type on every member and delivers it locally. Data is limited to <see cref="MaxDataBytes"/> bytes. Host only.</summary>
    public static void SendData(string payloadType, ulong summonerLookup, uint throwId,
                                byte tag, byte[] data)
    {
        // Checked before the lookup, so a non-host caller gets the host-only error rather than an
        // unknown-type error.
        CheckHostData(data, nameof(SendData));
        SendData(Registered(payloadType), summonerLookup, throwId, tag, data);
    }

    // The built-ins' path, with the type already looked up.
    internal static void SendData(RegisteredPayload type, ulong summonerLookup, uint throwId,
                                  byte tag, byte[] data)
    {
        CheckHostData(data, nameof(SendData));

        // Wire layout: the raw StateKey struct followed by the data. For example, a 10-byte data
        // array with a 24-byte key gives a 34-byte message.
        var bytes = new byte[StateKeyBytes + data.Length];
        var key = new StateKey(type.Key, summonerLookup, throwId, tag);
        MemoryMarshal.Write(bytes, in key);
        data.CopyTo(bytes, StateKeyBytes);

        OrdnanceNetwork.PayloadData.Broadcast(bytes);

        // An own copy: consumers are free to retain it.
        Deliver(type, new OrdnancePayloadData(summonerLookup, throwId, tag, (byte[])data.Clone(), false));
    }

    private static RegisteredPayload Registered(string payloadType)
    {
        if (!TryGetType(payloadType, out var type))
            throw new ArgumentException("Payload type '" + payloadType + "' is not registered.", nameof(payloadType));

        return type;
    }

    private static void CheckHostData(byte[] data, string call)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (data.Length > MaxDataBytes) throw new ArgumentException("Payload data is longer than " + MaxDataBytes + " bytes.", nameof(data));
        if (!Session.IsHost) throw new InvalidOperationException(call + " is host only.");
    }

    /// <summary>Keeps host-held state for one throw and tag; a later call with the same key overwrites it. Returns false, and logs why, when <see cref="MaxKeptStates"/> states are already kept and this key is new. Host only.</summary>
    public static bool SendState(string payloadType, ulong summonerLookup, uint throwId,
                                 byte tag, byte[] data)
    {
        CheckHostData(data, nameof(SendState));
        return SendState(Registered(payloadType), summonerLookup, throwId, tag, data);
    }

    // The built-ins' path (see the matching SendData).
    internal static bool SendState(RegisteredPayload type, ulong summonerLookup, uint throwId,
                                   byte tag, byte[] data)
    {
        CheckHostData(data, nameof(SendState));

        var key = new StateKey(type.Key, summonerLookup, throwId, tag);
        var rows = OrdnanceNetwork.StateRows;

        // The cap only refuses new keys; overwriting an existing key is always allowed, even at
        // MaxKeptStates.
        if (!rows.Rows.ContainsKey(key) && rows.Rows.Count >= MaxKeptStates)
        {
            Plugin.Logger.ErrorOnce("Payload '" + type.Name + "' state for throw " + throwId + " refused: the host already keeps "
                                     + MaxKeptStates + " states; clear finished calls with ClearState. Nothing was dispatched.");
            return false;
        }

        rows.Set(key, data);
        return true;
    }

    /// <summary>Removes every kept state of one payload type for one throw, the counterpart of <see cref="SendState(string,ulong,uint,byte,byte[])"/>. Host only.</summary>
    public static void ClearState(string payloadType, ulong summonerLookup, uint throwId)
    {
        // Hashed directly without a registration check, so an unknown name simply matches no rows.
        ClearState(Fnv.Hash32(payloadType), summonerLookup, throwId);
    }

    internal static void ClearState(RegisteredPayload type, ulong summonerLookup, uint throwId) =>
        ClearState(type.Key, summonerLookup, throwId);

    private static void ClearState(uint type, ulong summonerLookup, uint throwId)
    {
        if (!Session.IsHost) throw new InvalidOperationException(nameof(ClearState) + " is host only.");

        // Collect then remove: the rows' dictionary must not change mid-
        // enumeration.
        Cleared.Clear();

        foreach (var key in OrdnanceNetwork.StateRows.Rows.Keys)
        {
            // Every tag of this throw is removed, not a single StateKey.
            if (key.Type == type && key.Thrower == summonerLookup && key.ThrowId == throwId) Cleared.Add(key);
        }

        foreach (var key in Cleared) OrdnanceNetwork.StateRows.Remove(key);
    }

    private static readonly List<StateKey> Cleared = new();

    /// <summary>
    /// Byte length of the StateKey prefix on the wire; it must match on every member, since the
    /// struct is written raw with MemoryMarshal.
    /// </summary>
    internal static readonly int StateKeyBytes = Unsafe.SizeOf<StateKey>();

    /// <summary>Refunds one call of a definition to a member, with the given cooldown. Host only.</summary>
    public static void RefundCall(ulong summonerLookup, OrdnanceDefinition definition, double cooldownSeconds)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        if (!Session.IsHost) throw new InvalidOperationException(nameof(RefundCall) + " is host only.");
        Plugin.Session.RefundCall(summonerLookup, definition.Key, cooldownSeconds);
    }

    /// <summary>Posts a gameplay notice.</summary>
    public static void PostNotice(string text) => Plugin.Session.PostNotice(text);

    /// <summary>The name a definition is shown by.</summary>
    public static string DisplayName(OrdnanceDefinition definition)
    {
        // The null check comes after the common path, but null still always throws.
        if (definition != null) return OrdnanceContent.Name(definition);

        throw new ArgumentNullException(nameof(definition));
    }

    /// <summary>Declares a modded level's own rules. Call from your plugin's Load, before definitions are loaded. True if declared, false if refused with the reasons logged.</summary>
    public static bool DeclareLevel(string levelKey, OrdnanceLevelRules rules)
    {
        if (rules is null) throw new ArgumentNullException(nameof(rules));

        // Copy the values in, so a caller's arrays or map cannot change the
        // round's rules through their own references afterwards.
        rules = rules with
        {
            Allowed = rules.Allowed?.ToArray(),
            Drops = (rules.Drops ?? System.Array.Empty<OrdnanceLevelDrop>())
                .Select(drop => drop.Overrides is null ? drop
                    : drop with { Overrides = new Dictionary<string, double>(drop.Overrides, StringComparer.Ordinal) }).ToArray(),
            Loadouts = (rules.Loadouts ?? AuthoredLoadouts.None)
                .ToDictionary(e => e.Key, e => (IReadOnlyList<string>)e.Value.ToArray(), StringComparer.Ordinal),
        };

        var refused = new List<string>();
        // The where prefix names the level in every log line, so a caller can find which
        // declaration was refused.
        var where = "DeclareLevel " + levelKey;
        // All applicable reasons from Check are logged, but the earlier guards stop at the first
        // failure.
        if (DefinitionsLoaded) refused.Add(where + ": definitions are already loaded; declare levels from your plugin's Load.");
        else if (string.IsNullOrWhiteSpace(levelKey)) refused.Add("DeclareLevel: the level key must not be empty.");
        else if (DeclaredLevels.ContainsKey(levelKey)) refused.Add(where + ": this level is already declared.");
        else OrdnanceSettings.Check(rules, where, refused);

        foreach (var line in refused) Plugin.Logger.Error(line);
        if (refused.Count > 0) return false;

        DeclaredLevels.Add(levelKey, rules);
        return true;
    }

    internal static readonly Dictionary<string, OrdnanceLevelRules> DeclaredLevels = new(StringComparer.Ordinal);

    /// <summary>Places an ordnance the way the mod's own calls do; false with a reason if refused.</summary>
    public static bool Place(string ordnanceId, Vector3 position, float yaw, OrdnanceArrivalMode arrival,
                             out string reason, int dimension = -1,
                             IReadOnlyDictionary<string, double> overrides = null) =>
        Plugin.Session.Place(ordnanceId, position, yaw, arrival, dimension, overrides, out reason);

    /// <summary>Checks proposed override values for a definition: null if acceptable, otherwise the reason.</summary>
    public static string CheckOverrides(OrdnanceDefinition definition, IReadOnlyDictionary<string, double> overrides)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        if (overrides == null) throw new ArgumentNullException(nameof(overrides));
        if (!TryGetType(definition.PayloadType, out var type)) return "payload type " + definition.PayloadType + " is not registered";

        // The generic field check runs first; the payload's own CheckOverrides is only asked once
        // the values pass it.
        return OverrideCheck.Check(type.Payload.OverrideFields, overrides, definition.PayloadType)
               ?? type.Payload.CheckOverrides(definition.Parameters, overrides);
    }

    /// <summary>Blocks calls while the returned block is alive; dispose it to lift the block.</summary>
    public static OrdnanceCallBlock BlockCalls(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Give a reason: who blocks the calls.", nameof(reason));
        var block = new OrdnanceCallBlock(reason);
        // Blocks live in a set keyed by instance, so each call adds a separate block and disposing
        // one leaves the others active.
        Blocks.Add(block);
        return block;
    }

    /// <summary>True while any block is alive on this device.</summary>
    public static bool CallsBlocked => Blocks.Count > 0;

    internal static readonly HashSet<OrdnanceCallBlock> Blocks = new();

    private static readonly Dictionary<uint, RegisteredPayload> Types
        = new();

    internal static readonly PayloadRegistry Registry = new();

    // Each category's displayed name is looked up in the texts at every read.
    internal static readonly CategoryRegistry Categories = new(id => () => OrdnanceText.T("category." + id));

    /// <summary>
    /// The name is compared after the hash hit so that a different name with a colliding hash is
    /// not mistaken for a registered type.
    /// </summary>
    internal static bool TryGetType(string name, out RegisteredPayload type) =>
        Types.TryGetValue(Fnv.Hash32(name), out type) && type.Name == name;

    internal static bool TryGetType(uint key, out RegisteredPayload type) => Types.TryGetValue(key, out type);

    /// <summary>Registered payload names.</summary>
    internal static IEnumerable<string> TypeNames
    {
        get
        {
            foreach (var type in Types.Values) yield return type.Name;
        }
    }

    internal static bool TryGetPayload(string type, out IOrdnancePayload payload)
    {
        payload = TryGetType(type, out var registered) ? registered.Payload : null;
        // False both for an unregistered type and for a registered entry whose payload is null.
        return payload != null;
    }

    internal static bool SupportsDirect(string type) =>
        TryGetType(type, out var registered) && registered.Payload.SupportsDirect;

    internal static void Deliver(RegisteredPayload type, OrdnancePayloadData data)
    {
        try { type.Payload.OnData(data); }
        // One modder's broken consumer must not break another's.
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("Payload '" + type.Name + "' OnData (tag " + data.Tag + ") failed: " + ex);
        }
    }
}

/// <summary>
/// Key is the FNV hash of Name, used as the type's identity on the wire and in state keys.
/// </summary>
internal sealed record RegisteredPayload(string Name, uint Key, IOrdnancePayload Payload);

/// <summary>One call for a payload to execute on the host: its definition, where it lands, who called it and the chosen overrides.</summary>
public sealed class OrdnanceExecution
{
    internal OrdnanceExecution(OrdnanceDefinition definition, Vector3 position,
                               Quaternion rotation, AIGraph.AIG_CourseNode node,
                               Player.PlayerAgent summoner, ulong summonerLookup, uint throwId,
                               OrdnanceArrivalMode arrival,
                               IReadOnlyDictionary<string, double> overrides = null)
    {
        Definition = definition;
        Position = position;
        Rotation = rotation;
        CourseNode = node;
        Summoner = summoner;
        SummonerLookup = summonerLookup;
        ThrowId = throwId;
        Arrival = arrival;
        // Never handed to payloads null.
        Overrides = overrides ?? OverrideCheck.None;
    }

    /// <summary>The override values chosen for this call; empty when none were chosen.</summary>
    public IReadOnlyDictionary<string, double> Overrides { get; }

    public OrdnanceDefinition Definition { get; }

    public object Parameters => Definition.Parameters;

    public Vector3 Position { get; }
    public Quaternion Rotation { get; }

    public AIGraph.AIG_CourseNode CourseNode { get; }

    public PlayerAgent Summoner { get; }

    public ulong SummonerLookup { get; }

    public OrdnanceArrivalMode Arrival { get; }

    public uint ThrowId { get; }
}

/// <summary>
/// A call as presented on each member.
/// </summary>
public sealed class OrdnancePresentation
{
    internal OrdnancePresentation(OrdnanceDefinition definition, Vector3 position, Quaternion rotation,
                                  ulong summonerLookup, uint throwId, float delay,
                                  OrdnanceArrivalMode arrival)
    {
        Definition = definition;
        Position = position;
        Rotation = rotation;
        SummonerLookup = summonerLookup;
        ThrowId = throwId;
        Delay = delay;
        Arrival = arrival;
    }

    /// <summary>Which arrival the call uses.</summary>
    public OrdnanceArrivalMode Arrival { get; }

    public OrdnanceDefinition Definition { get; }

    public object Parameters => Definition.Parameters;

    public Vector3 Position { get; }
    public Quaternion Rotation { get; }

    public ulong SummonerLookup { get; }

    public uint ThrowId { get; }

    /// <summary>Presentation delay in seconds.</summary>
    public float Delay { get; }
}

/// <summary>A block on calls, lifted when disposed.</summary>
public sealed class OrdnanceCallBlock : IDisposable
{
    internal OrdnanceCallBlock(string reason) => Reason = reason;

    public string Reason { get; }

    /// <summary>False once <see cref="Dispose"/> has been called.</summary>
    public bool Active => OrdnanceApi.Blocks.Contains(this);

    /// <summary>
    /// Disposing twice, or disposing a block already removed, does nothing more.
    /// </summary>
    public void Dispose() => OrdnanceApi.Blocks.Remove(this);
}
