using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIGraph;
using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>A payload type that ordnance definitions name: executed on the host when a call runs, with optional hooks for each member's presentation, data and kept state.</summary>
public interface IOrdnancePayload : IOrdnancePayloadParser
{
    /// <summary>Runs on the host when a call executes. Must not throw.</summary>
    void Execute(OrdnanceExecution execution);

    /// <summary>Runs on each member when the call's beacon lands. Must not throw.</summary>
    void OnBeaconLanded(OrdnancePresentation presentation) { }

    /// <summary>Runs on each member when the call arrives. Must not throw.</summary>
    void OnArrived(OrdnancePresentation presentation) { }

    /// <summary>Whether this payload presents its own arrival.</summary>
    bool HasOwnArrival => false;

    /// <summary>Whether this payload type supports direct calls.</summary>
    bool SupportsDirect => false;

    /// <summary>The override fields this payload exposes; empty by default.</summary>
    IReadOnlyList<OrdnanceOverrideField> OverrideFields => Array.Empty<OrdnanceOverrideField>();

    /// <summary>Whether a proposed set of override values is allowed for a concrete entry of this type: null allows, otherwise the reason.</summary>
    string CheckOverrides(object parameters, IReadOnlyDictionary<string, double> overrides) => null;

    /// <summary>How one entry of this type looks in its drop pod. Null keeps the pod model's own look.</summary>
    OrdnancePodAppearance GetPodAppearance(OrdnanceDefinition definition) => null;

    /// <summary>The shell appearance of one entry of this type. Null keeps the default.</summary>
    OrdnanceShellAppearance GetShellAppearance(OrdnanceDefinition definition) => null;

    /// <summary>Receives data sent with <see cref="OrdnanceApi.SendData(string,ulong,uint,byte,byte[])"/>. Must not throw.</summary>
    void OnData(OrdnancePayloadData data) { }

    /// <summary>Host only. Lets a payload refresh kept state before it is sent on; returns the bytes to send. Do not retain the array.</summary>
    byte[] RefreshState(ulong summonerLookup, uint throwId, byte tag, byte[] data) => data;
}

/// <summary>Data delivered to a payload: who called, which throw, the tag and the bytes. <see cref="Replayed"/> is set when the data is a replay.</summary>
public sealed class OrdnancePayloadData
{
    internal OrdnancePayloadData(ulong summonerLookup, uint throwId, byte tag, byte[] data,
                                 bool replayed)
    {
        SummonerLookup = summonerLookup;
        ThrowId = throwId;
        Tag = tag;
        // The array is kept as given; SendData passes its own clone here.
        Data = data;
        Replayed = replayed;
    }

    public ulong SummonerLookup { get; }

    public uint ThrowId { get; }

    public byte Tag { get; }

    public byte[] Data { get; }

    public bool Replayed { get; }
}
