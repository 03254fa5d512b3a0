using System;
using ForgeUI;

namespace ForgeOrdnance.Arsenal;

/// <summary>A dispenser's motion: the posture a launch reads at any instant, and where each mine lands, as timing alone.</summary>
internal static class DispenserPlan
{
	/// <summary>The rack's posture <paramref name="t"/> seconds in: open, spin, the stop, close, and reload.</summary>
	public static DispenserPose Pose(DeployableSpec spec, float t)
	{
		// Before the start the rack is shut, raised and unspun.
		if (t < 0)
			return new(0, 1, 0);
		// past the last round the rack keeps the last round's posture
		var round = Math.Min(spec.Rounds - 1, (int)(t / spec.CycleSeconds));
		var at = t - round * spec.CycleSeconds;
		// SpinTurns is an integer, so the full spin ends at a whole number of turns and the rack
		// looks the same as when it began.
		var turns = spec.SpinTurns * 360;
		var half = spec.ReloadSeconds * 0.5f;
		if (at < spec.OpenSeconds)
			return new(Ease.Smoothstep(at / spec.OpenSeconds), 1, 0);
		at -= spec.OpenSeconds;
		if (at < spec.SpinSeconds)
			return new(1, 1, turns * Ease.Smoothstep(at / spec.SpinSeconds));
		// the stop holds the full turn
		at -= spec.SpinSeconds + DeployableSpec.StopSeconds;
		if (at < 0)
			return new(1, 1, turns);
		if (at < spec.OpenSeconds)
			return new(1 - Ease.Smoothstep(at / spec.OpenSeconds), 1, turns);
		at -= spec.OpenSeconds;
		// the last round has no reload: the rack stays shut
		if (round == spec.Rounds - 1)
			return new(0, 1, turns);
		// the reload lowers the rack over its first half and raises it over its second
		if (at < half)
			return new(0, 1 - Ease.Smoothstep(at / half), turns);
		// The second half of the reload raises the rack from 0 back to 1, ready for the next
		// round's open.
		return new(0, Ease.Smoothstep((at - half) / half), turns);
	}

	/// <summary>When mine <paramref name="index"/> leaves the rack: the round's mines launch spread across the spin.</summary>
	public static float LaunchAt(DeployableSpec spec, int index)
	{
		// Mines are numbered round by round: with Count 6, index 7 is the second mine of round 1.
		var round = index / spec.Count;
		var offset = index % spec.Count;
		// Launches sit between 8% and 92% of the spin. The (round + .5) / Rounds term shifts each
		// round by a fraction of a slot, so the rounds' launch angles don't repeat.
		return round * spec.CycleSeconds + spec.OpenSeconds
			+ spec.SpinSeconds * (.08f + .84f * (offset + (round + .5f) / spec.Rounds) / spec.Count);
	}

	/// <summary>When mine <paramref name="index"/> lands, its flight after its launch.</summary>
	public static float LandAt(DeployableSpec spec, int index) => LaunchAt(spec, index) + spec.FlightSeconds;

	/// <summary>When round <paramref name="round"/> is loaded: halfway through the reload before it; the first is loaded from the start.</summary>
	public static float LoadedAt(DeployableSpec spec, int round) => round == 0 ? float.NegativeInfinity : round * spec.CycleSeconds - spec.ReloadSeconds * .5f;

	/// <summary>The rack's spin, degrees, at the launch of mine <paramref name="index"/>.</summary>
	public static float LaunchSpin(DeployableSpec spec, int index) => Pose(spec, LaunchAt(spec, index)).SpinDegrees;

	/// <summary>Where a chamber's mine sits around the barrel, degrees.</summary>
	public static float SlotDegrees(DeployableSpec spec, int index) => index % spec.Plates * 360f / spec.Plates;
}

/// <summary>A dispenser rack's posture as posed by <see cref="DispenserPlan"/>: how far it is open, its lift, and its spin in degrees.</summary>
internal readonly record struct DispenserPose(float Open, float Lift, float SpinDegrees);
