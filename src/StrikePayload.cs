/*
 * Connects strikes to the ordnance payload hooks by forwarding each call. A landed beacon and an
 * arrival both admit the beam to StrikeVisuals, and only the host also announces the strike to
 * Strikes. Parsing goes to StrikeSpec, execution goes to Strikes.Start, and incoming payload data
 * goes to StrikeVisuals.
 */
using System.Text.Json;
using ForgeCore;
using ForgeOrdnance.Arsenal;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

/// <summary>
///     The strike payload. It carries only hooks; <see cref="Strikes" /> holds the gameplay and
///     <see cref="StrikeVisuals" /> the presentation.
/// </summary>
internal sealed class StrikePayload : IOrdnancePayload, IOrdnancePayloadParser
{
    internal static RegisteredPayload? Type;

    public void OnBeaconLanded(OrdnancePresentation presentation)
    {
        StrikeVisuals.AdmitBeam(presentation);
        if (Session.IsHost) Strikes.Announce(presentation);
    }

    public void OnArrived(OrdnancePresentation presentation)
    {
        StrikeVisuals.AdmitBeam(presentation);
    }

    public object Parse(JsonElement payload)
    {
        return StrikeSpec.Parse(payload);
    }

    public bool HasOwnArrival => true;
    public bool SupportsDirect => true;

    public void Execute(OrdnanceExecution execution)
    {
        Strikes.Start(execution);
    }

    public void OnData(OrdnancePayloadData data)
    {
        StrikeVisuals.Receive(data);
    }
}
