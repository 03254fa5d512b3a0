/*
 * Connects the exosuit payload to the ordnance system: parsing builds a frame spec, requires its
 * art and registers it with the frame world, then returns the spec as the payload's parameters. A
 * call may override armor, magazine and reserve, each within fixed bounds, and armor and magazine
 * are further capped by the model's own values. Execution, arrival, data and state refresh are
 * handed straight to FrameWorld.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ForgeOrdnance.Frames
{
    /// <summary>The exosuit payload: parses its spec and hands its arrival and data to the frame world.</summary>
    internal sealed class FramesPayload : IOrdnancePayload, IOrdnancePayloadParser
    {
        internal static RegisteredPayload Type = null;

        public object Parse(JsonElement payload)
        {
            FrameSpec spec = FrameSpecParser.Parse(payload);
            FrameAssets.RequireArt(spec);
            FrameWorld.Known(spec);
            return spec;
        }

        public bool HasOwnArrival { get { return true; } }

        public bool SupportsDirect { get { return true; } }

        // The fields a call may override, with their bounds.
        private static readonly OrdnanceOverrideField[] Fields = new OrdnanceOverrideField[]
        {
            new OrdnanceOverrideField("Armor", 1d, 100000d, false),
            new OrdnanceOverrideField("Magazine", 1d, 10000d, true),
            new OrdnanceOverrideField("Reserve", 0d, 100000d, true),
        };

        public IReadOnlyList<OrdnanceOverrideField> OverrideFields { get { return Fields; } }

        public string CheckOverrides(object parameters, IReadOnlyDictionary<string, double> overrides)
        {
            // The cast expects the FrameSpec that Parse returned as the parameters object.
            FrameSpec spec = (FrameSpec)parameters;
            // An override may lower Armor or Magazine but not raise them: for a model with Armor
            // 500, an override of 600 returns this message while 300 passes. Reserve is not
            // checked here.
            if (overrides.TryGetValue("Armor", out double armor) && armor > spec.Armor)
            {
                return "Armor: at most the model's own Armor (" + spec.Armor + ")";
            }
            if (overrides.TryGetValue("Magazine", out double magazine) && magazine > spec.Weapon.Magazine)
            {
                return "Magazine: at most the model's own Magazine (" + spec.Weapon.Magazine + ")";
            }
            // A null return means no override was rejected.
            return null;
        }

        public void Execute(OrdnanceExecution execution)
        {
            FrameWorld.HostArrive(execution);
        }

        /// <summary>Tells the local pilot which suit was called once the beacon has landed.</summary>
        public void OnBeaconLanded(OrdnancePresentation presentation)
        {
            // Parameters of any other type are skipped without telling the pilot.
            if (presentation.Parameters is FrameSpec spec)
            {
                LocalPilot.Called(spec);
            }
        }

        public void OnArrived(OrdnancePresentation presentation) { FrameWorld.Arrived(presentation); }

        public void OnData(OrdnancePayloadData data) { FrameWorld.OnData(data); }

        public byte[] RefreshState(ulong summonerLookup, uint throwId, byte tag, byte[] data) { return FrameWorld.RefreshState(summonerLookup, throwId, tag, data); }
    }
}
