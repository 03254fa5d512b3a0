/*
 * Reads a deployable's JSON payload into a typed spec and derives its timing. Parse reads Kind
 * first, because the kind picks which field names are allowed beyond the shared ones. It then
 * requires a Head model id, reads the shared numbers and burrow settings, and fills only the
 * kind's own group of properties, leaving the other groups at zero. Cross-field rules are checked
 * after the single fields: the mine total, the need for damage or spray, and the range order. The
 * derived timing members turn a dispenser's open, spin, stop and reload seconds into round, cycle
 * and work lengths.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ForgeCore;
using ForgeUI;

namespace ForgeOrdnance.Arsenal;

/// <summary>What a deployed dispenser lands each round, how its mines detonate, and how its fire spreads over its life.</summary>
internal sealed class DeployableSpec : IOrdnanceDescribed
{
	public const string TypeName = "arsenal.Deployable";
	public IReadOnlyList<double> DescriptionValues =>
		[Lifetime, Rounds, Count, MinRange, MaxRange, Damage, BlastRadius, TriggerRadius, Range, Scan, LightRadius, FogRadius];
	/// <summary>
	/// Cap on all the mines a dispenser lays over its life: Count times Rounds is checked against
	/// it, not just each value alone.
	/// </summary>
	public const int MaxMines = 36;
	/// <summary>
	/// Part of RoundSeconds. With OpenSeconds 0.9, SpinSeconds 2.6 and this 0.35, a round is 1.8 +
	/// 2.6 + 0.35 = 4.75 s. With ReloadSeconds 3, a cycle is 7.75 s, and two rounds work for 7.75 +
	/// 4.75 = 12.5 s.
	/// </summary>
	public const float StopSeconds = 0.35f; // the pause between the spin and the closing

	/// <summary>
	/// Field names that every kind accepts, including each one BurrowSpec reads.
	/// </summary>
	static readonly string[] Common = [.. new[] { "Head", "Scale", "Lifetime" }.Concat(BurrowSpec.Fields)];
	/// <summary>
	/// Passed to OnlyKnown as a list separate from the field names, so Type and Kind are not in the
	/// per-kind lists.
	/// </summary>
	static readonly string[] KindFields = ["Type", "Kind"];
	/// <summary>
	/// Field names that only one kind accepts; Parse adds the chosen kind's list to Common, so a
	/// field of another kind is not in the known list.
	/// </summary>
	static readonly Dictionary<DeployableKind, string[]> Own = new()
	{
		[DeployableKind.Dispenser] =
		[
			// Munition is optional
			"Count", "Rounds", "MinRange", "MaxRange", "Munition", "FlightSeconds", "Plates", "SeatScale", "OpenSeconds",
			"SpinSeconds", "SpinTurns", "ReloadSeconds", "Damage", "BlastRadius", "Force", "TriggerRadius", "ArmSeconds",
			"Spray", "SpraySpeed",
		],
		[DeployableKind.Scanner] = ["Range", "Scan", "UnfoldSeconds"],
		[DeployableKind.Floodlight] = ["LightRadius", "FogRadius", "Intensity"],
	};

	public DeployableKind Kind { get; private set; }
	/// <summary>The exact ForgeVisual model, written <c>Pack:item</c>.</summary>
	public string Head { get; private set; } = "";
	public float Scale { get; private set; }

	/// <summary>Seconds the placed thing stays: a floodlight's life, or the field after the last round lands.</summary>
	public float Lifetime { get; private set; }
	public BurrowSpec Burrow { get; private set; } = new();

	// dispenser
	public int Count { get; private set; }
	public int Rounds { get; private set; }
	public float MinRange { get; private set; }
	public float MaxRange { get; private set; }

	/// <summary>The optional munition model, written <c>Pack:item</c>.</summary>
	public string Munition { get; private set; } = "";

	/// <summary>Launch to landing.</summary>
	public float FlightSeconds { get; private set; }
	public int Plates { get; private set; }

	/// <summary>The chamber's scale, a fraction of full.</summary>
	public float SeatScale { get; private set; }
	public float OpenSeconds { get; private set; }
	public float SpinSeconds { get; private set; }
	public int SpinTurns { get; private set; }
	public float ReloadSeconds { get; private set; }
	public float Damage { get; private set; }
	public float BlastRadius { get; private set; }
	public float Force { get; private set; }
	public float TriggerRadius { get; private set; }
	public float ArmSeconds { get; private set; }
	public int Spray { get; private set; }
	public float SpraySpeed { get; private set; }

	// scanner
	public float Range { get; private set; }
	public float Scan { get; private set; }
	public float UnfoldSeconds { get; private set; }

	// floodlight
	public float LightRadius { get; private set; }
	public float FogRadius { get; private set; }
	public float Intensity { get; private set; }
	public static DeployableSpec Parse(JsonElement payload)
	{
		if (payload.ValueKind != JsonValueKind.Object)
			throw new StrictJsonException("Payload", "must be an object.");
		// Kind is read before anything else because the accepted field list depends on it.
		var kind = StrictJson.Enum<DeployableKind>(payload, "", "Kind");
		var known = new List<string>(Common);
		known.AddRange(Own[kind]);
		StrictJson.OnlyKnown(payload, "", [.. known], KindFields, kind.ToString());
		// Head has no fallback: if it is missing, not a string, or not Pack:item without spaces,
		// it throws.
		if (!payload.TryGetProperty("Head", out var head) || head.ValueKind != JsonValueKind.String || !HeavyModels.IsId(head.GetString()))
			throw new StrictJsonException("Head", "is required: a ForgeVisual model id written Pack:item.");
		var spec = new DeployableSpec
		{
			Kind = kind,
			Head = head.GetString(),
			Scale = (float)StrictJson.Number(payload, "", "Scale", 1, 0.3, 4),
			Lifetime = (float)StrictJson.Number(payload, "", "Lifetime", 120, 10, 900),
			Burrow = BurrowSpec.Parse(payload, new BurrowSpec { RiseSeconds = 1.5f }),
		};
		// Only the chosen kind's group is filled; the properties of the other kinds keep zero or,
		// for Munition, the empty string, and they still appear as zeros in DescriptionValues.
		switch (kind)
		{
			case DeployableKind.Dispenser:
				spec.Count = (int)StrictJson.Integer(payload, "", "Count", 6, 1, MaxMines);
				spec.Rounds = (int)StrictJson.Integer(payload, "", "Rounds", 2, 1, MaxMines);
				// Each bound holds on its own, so the product is checked too: Count 6 with Rounds
				// 2 gives 12 and passes, while Count 6 with Rounds 7 gives 42 and throws.
				if (spec.Count * spec.Rounds > MaxMines)
					throw new StrictJsonException("Rounds", $"times Count must not exceed {MaxMines}.");
				spec.MinRange = (float)StrictJson.Number(payload, "", "MinRange", 3, 0, 30);
				spec.MaxRange = (float)StrictJson.Number(payload, "", "MaxRange", 11, 1, 40);
				// Munition is optional; when absent it stays the empty string, but when present it
				// must be a valid model id.
				if (payload.TryGetProperty("Munition", out var munition))
				{
					if (munition.ValueKind != JsonValueKind.String || !HeavyModels.IsId(munition.GetString()))
						throw new StrictJsonException("Munition", "must be a ForgeVisual model id written Pack:item.");
					spec.Munition = munition.GetString();
				}
				spec.FlightSeconds = (float)StrictJson.Number(payload, "", "FlightSeconds", 0.8, 0.2, 3);
				spec.Plates = (int)StrictJson.Integer(payload, "", "Plates", 6, 1, 12);
				spec.SeatScale = (float)StrictJson.Number(payload, "", "SeatScale", 1, 0.05, 1);
				spec.OpenSeconds = (float)StrictJson.Number(payload, "", "OpenSeconds", 0.9, 0.2, 3);
				spec.SpinSeconds = (float)StrictJson.Number(payload, "", "SpinSeconds", 2.6, 0.5, 10);
				spec.SpinTurns = (int)StrictJson.Integer(payload, "", "SpinTurns", 3, 1, 8);
				spec.ReloadSeconds = (float)StrictJson.Number(payload, "", "ReloadSeconds", 3, 0.4, 10);
				spec.Damage = (float)StrictJson.Number(payload, "", "Damage", 0, 0, 20000);
				spec.BlastRadius = (float)StrictJson.Number(payload, "", "BlastRadius", 7, 0.5, 30);
				spec.Force = (float)StrictJson.Number(payload, "", "Force", 400, 0, 5000);
				spec.TriggerRadius = (float)StrictJson.Number(payload, "", "TriggerRadius", 0.9, 0.5, 10);
				spec.ArmSeconds = (float)StrictJson.Number(payload, "", "ArmSeconds", 1.5, 0, 30);
				spec.Spray = (int)StrictJson.Integer(payload, "", "Spray", 0, 0, 60);
				spec.SpraySpeed = (float)StrictJson.Number(payload, "", "SpraySpeed", 7, 2, 20);
				// A dispenser must hurt or spray: Damage 0 with Spray 0 is refused, while Damage 0
				// with Spray 5 passes.
				if (spec.Damage <= 0 && spec.Spray == 0)
					throw new StrictJsonException("Damage", "or Spray must be set: a munition that does nothing is refused.");
				break;
			case DeployableKind.Scanner:
				spec.Range = (float)StrictJson.Number(payload, "", "Range", 35, 1, 100);
				spec.Scan = (float)StrictJson.Number(payload, "", "Scan", 2, 0.5, 30);
				spec.UnfoldSeconds = (float)StrictJson.Number(payload, "", "UnfoldSeconds", 1.2, 0, 5);
				break;
			case DeployableKind.Floodlight:
				spec.LightRadius = (float)StrictJson.Number(payload, "", "LightRadius", 30, 5, 80);
				spec.FogRadius = (float)StrictJson.Number(payload, "", "FogRadius", 22, 3, 80);
				spec.Intensity = (float)StrictJson.Number(payload, "", "Intensity", 1.6, 0.2, 8);
				break;
		}
		// Runs for every kind; a scanner or floodlight leaves both ranges at 0, so only a
		// dispenser can fail it, for example MinRange 12 with MaxRange 10.
		if (spec.MaxRange < spec.MinRange)
			throw new StrictJsonException("MaxRange", "must not be below MinRange.");
		return spec;
	}

	/// <summary>Seconds one round takes: two opens, the spin, and the stop.</summary>
	public float RoundSeconds => 2 * OpenSeconds + SpinSeconds + StopSeconds;

	/// <summary>One full round: open, spin, the stop, close, reload.</summary>
	public float CycleSeconds => RoundSeconds + ReloadSeconds;

	/// <summary>How long the deployable works: for a dispenser every cycle but the last round's reload, otherwise its lifetime.</summary>
	public float WorkSeconds => Kind == DeployableKind.Dispenser
		? (Rounds - 1) * CycleSeconds + RoundSeconds
		: Lifetime;

	/// <summary>The time between being set down and starting to work: a scanner's unfold.</summary>
	public float WorkDelay => Kind == DeployableKind.Scanner ? UnfoldSeconds : 0;

	/// <summary>Seconds the field is down once the last round has landed.</summary>
	public float FieldSeconds => Kind == DeployableKind.Dispenser ? Lifetime : 0;
}
