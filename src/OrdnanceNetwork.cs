/*
 * Opens the mod's network channel and creates every request, event, byte stream and synced table
 * on it, binding most of them to handlers on the given session. The static properties stay null
 * until Register runs, so it must be called before anything reads them. The session must already
 * exist, because its methods are bound here as the handlers. Afterwards the mod sends through
 * these properties, while incoming traffic comes back through the session's handlers.
 */
using System.Linq;
using ForgeCore;
using ForgeUI;
using Il2CppInterop.Runtime.Injection;
using SNetwork;
using UnityEngine;
using static ForgeOrdnance.LoadoutValidator;

namespace ForgeOrdnance
{
    /// <summary>
    /// The mod's channel on ForgeCore: its requests, events and synced tables, opened once.
    /// </summary>
    internal static class OrdnanceNetwork
    {
        internal static NetChannel Channel { get; private set; }
        internal static NetRequest Loadout { get; private set; }
        internal static NetRequest Landing { get; private set; }
        internal static NetEvent<ArrivedMessage> Arrived { get; private set; }
        internal static NetEvent<CallKey> Failed { get; private set; }
        internal static NetBytes PayloadData { get; private set; }
        internal static NetEvent<ClaimMessage> Claim { get; private set; }
        internal static NetEvent<ClaimStateMessage> ClaimState { get; private set; }
        internal static NetTable<ulong, LoadoutRow> LoadoutRows { get; private set; }
        internal static NetTable<SlotKey, SlotRow> SlotRows { get; private set; }
        internal static NetTable<ulong, uint> FloorRows { get; private set; }
        internal static NetTable<CallKey, CallRow> CallRows { get; private set; }
        internal static NetTable<DeliveryKey, DeliveryRow> DeliveryRows { get; private set; }
        internal static NetTable<ushort, SentryRow> SentryRows { get; private set; }
        internal static NetByteTable<StateKey> StateRows { get; private set; }
        internal static NetTable<uint, byte> StartedRows { get; private set; }
        internal static NetCheckpointCopy Checkpoint { get; private set; }

        internal static void Register(OrdnanceSession session)
        {
            // Opened first because every request, event and table below is created through this
            // channel.
            Channel = Net.Open("EvtaNix.ForgeOrdnance");
            // A peer that refuses the channel is reported as a mismatch.
            Channel.Refused += (player, _) => session.Mismatch(player);
            // Each peer's sync and silence notices go straight to the session's handlers.
            Channel.PeerSynced += session.PeerSynced;
            Channel.PeerSilent += session.PeerSilent;
            // Answered by the session's ServeLoadout and ServeLanding when a peer asks.
            Loadout = Channel.Request("Loadout", 1, session.ServeLoadout,
                64);
            Landing = Channel.Request("Landing", 1, session.ServeLanding,
                64);
            // Both events go out reliably, and Failed carries only the call's key.
            Arrived = Channel.Event<ArrivedMessage>("Arrived", session.OnArrived, NetDelivery.Reliable);
            Failed = Channel.Event<CallKey>("Failed", session.OnFailed, NetDelivery.Reliable);
            // The payload's bytes, handed over as they arrive.
            PayloadData = Channel.Bytes("PayloadData", 1,
                session.OnPayloadData, NetDelivery.Reliable, 256);
            // The carried call's holder: a judged request from a client, the judged truth out.
            Claim = Channel.Event<ClaimMessage>("Claim", session.OnClaimRequest, NetDelivery.Reliable);
            ClaimState = Channel.Event<ClaimStateMessage>("ClaimState", session.OnClaimState, NetDelivery.Reliable);
            // Synced tables: a peer that joins later sees them as they stand.
            LoadoutRows = Channel.Table<ulong, LoadoutRow>("Loadouts");
            LoadoutRows.Changed += session.OnLoadoutRow;
            SlotRows = Channel.Table<SlotKey, SlotRow>("Slots");
            SlotRows.Changed += session.OnSlotRow;
            // No Changed handler is attached to Floors here, so its changes do not call into the
            // session from this method.
            FloorRows = Channel.Table<ulong, uint>("Floors");
            CallRows = Channel.Table<CallKey, CallRow>("Calls");
            CallRows.Changed += session.OnCallRow;
            DeliveryRows = Channel.Table<DeliveryKey, DeliveryRow>("Deliveries");
            DeliveryRows.Changed += session.OnDeliveryRow;
            SentryRows = Channel.Table<ushort, SentryRow>("Sentries");
            SentryRows.Changed += session.OnSentryRow;
            // States holds bytes under each StateKey rather than a typed row like the other
            // tables.
            StateRows = Channel.Table<StateKey>("States", 1,
                1048576);
            StateRows.Changed += session.OnStateRow;
            // Started, like Floors, gets no Changed handler here.
            StartedRows = Channel.Table<uint, byte>("Started");
            // The checkpoint copy is created last and has no handler bound here.
            Checkpoint = Channel.CheckpointCopy("Checkpoint", 1, 1048576);
        }
    }
}
