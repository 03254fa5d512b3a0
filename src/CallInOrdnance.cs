using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance;

/// <summary>
/// One ordnance drop a level declares: an ordnance delivered when the level starts or when
/// a level-script event fires.
/// </summary>
/// <param name="Name">Unique within its list.</param>
/// <param name="Ordnance">The ordnance id to deliver.</param>
/// <param name="When">When the drop fires: <see cref="DropWhen.LevelStart"/> or <see cref="DropWhen.Event"/>.</param>
/// <param name="Arrival">How it arrives. Default <see cref="OrdnanceArrivalMode.Drop"/>.</param>
/// <param name="Delay">0..<see cref="DeveloperDrops.MaxDelay"/> seconds; an event drop waits for
/// its event's own delay and keeps 0.</param>
/// <param name="Yaw">The drop's facing, 0..360 degrees.</param>
/// <param name="Where">The place: dimension 0..255, layer 0..2, zone 0..255 and either a world
/// position or an area with an optional offset. A level-start drop needs one.</param>
/// <param name="Overrides">Per-drop value overrides: field names and finite numbers.</param>
public sealed record OrdnanceLevelDrop(
	string Name,
	string Ordnance,
	DropWhen When,
	OrdnanceArrivalMode Arrival,
	double Delay,
	float Yaw,
	DropWhere Where,
	IReadOnlyDictionary<string, double> Overrides = null);

/// <summary>Parsing and validation of a level's ordnance drops.</summary>
internal static class DeveloperDrops
{
	private static readonly string[] EntryFields =
		{ "Name", "Ordnance", "When", "Arrival", "Delay", "Yaw", "Where", "Overrides" };

	private static readonly string[] WhereFields =
		{ "DimensionIndex", "Layer", "LocalIndex", "Position", "Area", "Offset" };

	private static readonly string[] VectorFields = { "x", "y", "z" };

	/// <summary>The longest drop delay, seconds: an hour.</summary>
	internal const double MaxDelay = 3600;

	private const int MaxLayer = 2;

	/// <summary>The level-script event type of an ordnance drop.</summary>
	internal const int EventType = 75000;

	/// <summary>A level-start drop's call number: the name's hash with the top bit set, which
	/// no per-stage call sequence (<see cref="NextCall"/>) reaches.</summary>
	internal static uint LevelStartCall(string dropName) =>
		Fnv.Hash32("LevelStart:" + dropName) | 2147483648u;

	/// <summary>
	/// The top bit alone separates the two kinds of call number. SeedCalls and NextCall keep
	/// per-stage numbers below it, and LevelStartCall always sets it.
	/// </summary>
	internal static bool IsLevelStartCall(uint call) => (call & 2147483648u) != 0;

	/// <summary>A per-stage call sequence's seed from a clock: the low 31 bits with the low
	/// bit set.</summary>
	internal static uint SeedCalls(ulong clock) => (uint)(clock & 0x7FFFFFFFUL) | 1u;

	/// <summary>A stage's next drop call: returns the value for this drop and advances the
	/// sequence within 31 bits, skipping zero.</summary>
	internal static uint NextCall(ref uint next)
	{
		uint call = next;
		// The mask keeps the sequence inside 31 bits, so its values never carry the top bit that
		// marks a level-start call. From 0x7FFFFFFF the next value wraps to 0 and is bumped to 1,
		// so zero is never handed out.
		next = (next + 1) & 0x7FFFFFFFu;
		if (next == 0) next = 1u;
		return call;
	}

	/// <summary>True when the name's call number is already taken by another name; the
	/// name is recorded otherwise.</summary>
	private static bool NumberTaken(Dictionary<uint, string> numbers, string name, string at, List<string> errors)
	{
		// The call number comes only from the name's hash, so two different names can clash on it.
		// Such a clash is reported like a duplicate name, because both drops would share one call.
		uint key = LevelStartCall(name);
		if (numbers.TryGetValue(key, out var holder))
		{
			errors.Add(at + " Name: '" + name + "' has the same call number as '" + holder + "'; rename one.");
			return true;
		}
		numbers[key] = name;
		return false;
	}

	/// <summary>A culture-invariant coordinate with up to two decimals.</summary>
	internal static string Format(float x, float y, float z) =>
		"(" + x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
		+ ", " + y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
		+ ", " + z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ")";

	/// <summary>Parses a level's "Drops" array. Entries with errors, repeated names or
	/// clashing call numbers are reported and left out; ids are not resolved here.</summary>
	internal static IReadOnlyList<OrdnanceLevelDrop> Parse(JsonElement array, string where, List<string> errors)
	{
		// An invalid array still returns an empty list, so callers always get a list back.
		var drops = new List<OrdnanceLevelDrop>();
		if (array.ValueKind != JsonValueKind.Array)
		{
			errors.Add(where + " Drops: must be an array of drops.");
			return drops;
		}

		var seenNames = new HashSet<string>(StringComparer.Ordinal);
		var numbers = new Dictionary<uint, string>();
		int index = 0;
		foreach (var entry in array.EnumerateArray())
		{
			string at = where + " Drops[" + (index++) + "]";
			int before = errors.Count;
			var drop = ParseEntry(entry, at, errors);
			// If ParseEntry added any error, the entry is dropped, even when it still returned a
			// drop. This keeps a half-valid drop, such as one with a bad Yaw that was read as 0,
			// out of the list.
			if (drop == null || errors.Count != before) continue;
			// Names are checked before call numbers. A repeated name therefore reports only once,
			// and its later copy is never recorded in the numbers map.
			if (!seenNames.Add(drop.Name))
			{
				errors.Add(at + " Name: '" + drop.Name + "' is used by another drop of this list.");
				continue;
			}
			if (!NumberTaken(numbers, drop.Name, at, errors)) drops.Add(drop);
		}
		return drops;
	}

	private static OrdnanceLevelDrop ParseEntry(JsonElement entry, string at, List<string> errors)
	{
		if (entry.ValueKind != JsonValueKind.Object)
		{
			errors.Add(at + ": must be an object.");
			return null;
		}

		Unknown(entry, EntryFields, at, errors);
		var name = Text(entry, "Name", at, errors);
		var ordnance = Text(entry, "Ordnance", at, errors);
		var when = Text(entry, "When", at, errors);
		// Anything other than "Event", including an absent or invalid When, is treated as
		// LevelStart here. That lets the Delay and Where checks still run and report. A missing
		// When returns null below; an invalid one has already added an error, so Parse drops it.
		var dropWhen = when == "Event" ? DropWhen.Event : DropWhen.LevelStart;
		if (when is not (null or "LevelStart" or "Event")) errors.Add(at + " When: must be \"LevelStart\" or \"Event\".");
		OrdnanceArrivalMode arrival = OrdnanceArrivalMode.Drop;
		if (entry.TryGetProperty("Arrival", out var arrivalValue) && (
				arrivalValue.ValueKind != JsonValueKind.String || !ArrivalPlan.TryParse(arrivalValue.GetString(), out arrival)))
			errors.Add(at + " Arrival: must be \"Drop\" or \"Direct\".");
		double delay = 0;
		// Delay is checked for presence first, so an event drop is rejected even when its value is
		// 0. It keeps the delay of 0 that its event's own delay replaces.
		if (entry.TryGetProperty("Delay", out _))
		{
			if (dropWhen == DropWhen.Event)
				errors.Add(at + " Delay: an event drop waits for its event's own Delay; remove this field.");
			else delay = Read(entry, "Delay", 0, MaxDelay, at, errors);
		}
		double yaw = Read(entry, "Yaw", 0, 360, at, errors);
		DropWhere where = null;
		if (entry.TryGetProperty("Where", out var whereElement)) where = ParseWhere(whereElement, at + " Where", errors);
		else if (dropWhen == DropWhen.LevelStart) errors.Add(at + " Where: a level-start drop needs a place.");
		var overrides = entry.TryGetProperty("Overrides", out var overridesElement)
			? ParseOverrides(overridesElement, at + " Overrides", errors) : null;

		if (name == null || ordnance == null || when == null) return null;
		return new OrdnanceLevelDrop(name, ordnance, dropWhen, arrival, delay, (float)yaw, where, overrides);
	}

	/// <summary>A drop's overrides: an object of field names and finite numbers.</summary>
	private static Dictionary<string, double> ParseOverrides(JsonElement element, string at, List<string> errors)
	{
		if (element.ValueKind != JsonValueKind.Object)
		{
			errors.Add(at + ": must be an object of field names and numbers.");
			return null;
		}
		var result = new Dictionary<string, double>(StringComparer.Ordinal);
		foreach (var property in element.EnumerateObject())
		{
			if (StrictJson.Finite(property.Value, out double number)) result[property.Name] = number;
			else errors.Add(at + "." + property.Name + ": must be a finite number.");
		}
		return result;
	}

	private static DropWhere ParseWhere(JsonElement element, string at, List<string> errors)
	{
		if (element.ValueKind != JsonValueKind.Object)
		{
			errors.Add(at + ": must be an object.");
			return null;
		}

		Unknown(element, WhereFields, at, errors);
		int dimension = Whole(element, "DimensionIndex", 0, 255, at, errors);
		int layer = Whole(element, "Layer", 0, MaxLayer, at, errors);
		int local = Whole(element, "LocalIndex", 0, 255, at, errors);

		bool hasPosition = element.TryGetProperty("Position", out var positionElement);
		bool hasArea = element.TryGetProperty("Area", out var areaElement);
		bool hasOffset = element.TryGetProperty("Offset", out var offsetElement);
		DropPoint point = null;
		// Position and Area are exclusive. Giving both or neither is one error, and point stays
		// null, so the Where is null.
		if (hasPosition == hasArea)
			errors.Add(at + ": give either Position (a world point) or Area (an area of the zone, with an optional Offset).");
		else if (hasPosition)
		{
			if (hasOffset) errors.Add(at + " Offset: only goes with Area.");
			var position = Vector(positionElement, at + " Position", errors);
			// Area -1 marks a world position, since real areas are read as 0 or more.
			if (position.HasValue) point = new DropPoint(-1, position.Value.X, position.Value.Y, position.Value.Z);
		}
		else
		{
			// Collect returns -1 on a failed read, and the area >= 0 test below relies on that.
			int area = StrictRead.Collect(() => (int)StrictJson.Integer(element, "", "Area", default, 0, int.MaxValue), at, errors, -1);
			// With no Offset, the area point sits at the area's origin, at offset (0, 0, 0).
			var offset = hasOffset ? Vector(offsetElement, at + " Offset", errors) : new Vec3(0, 0, 0);
			if (area >= 0 && offset.HasValue) point = new DropPoint(area, offset.Value.X, offset.Value.Y, offset.Value.Z);
		}

		// Whole returns -1 on a bad or out-of-range read. Any failed part then makes the whole
		// place null, and the errors are already recorded.
		if (dimension < 0 || layer < 0 || local < 0 || point == null) return null;
		return new DropWhere(dimension, layer, local, point);
	}

	/// <summary>Shape validation of a whole list: names present, unique and holding one
	/// call number each, numbers in range.</summary>
	internal static void Check(IReadOnlyList<OrdnanceLevelDrop> drops, string where, List<string> errors)
	{
		var names = new HashSet<string>(StringComparer.Ordinal);
		var numbers = new Dictionary<uint, string>();
		for (int i = 0; i < drops.Count; i++)
		{
			var drop = drops[i];
			string at = where + " Drops[" + i + "]";
			if (string.IsNullOrWhiteSpace(drop.Name)) errors.Add(at + " Name: must be a non-empty string.");
			else if (!names.Add(drop.Name)) errors.Add(at + " Name: '" + drop.Name + "' is used by another drop of this list.");
			else NumberTaken(numbers, drop.Name, at, errors);
			if (string.IsNullOrWhiteSpace(drop.Ordnance)) errors.Add(at + " Ordnance: must be a non-empty string.");
			if (!Enum.IsDefined(drop.When)) errors.Add(at + " When: must be LevelStart or Event.");
			if (!Enum.IsDefined(drop.Arrival)) errors.Add(at + " Arrival: must be Drop or Direct.");
			// This repeats the parse-time rules for lists built in code. Event drops must hold
			// exactly 0. Level-start delays must be finite and between 0 and MaxDelay. A NaN fails
			// the IsFinite test.
			if (drop.When == DropWhen.Event ? drop.Delay != 0 : !double.IsFinite(drop.Delay) || drop.Delay < 0 || drop.Delay > MaxDelay)
				errors.Add(at + " Delay: " + (drop.When == DropWhen.Event
					? "an event drop waits for its event's own Delay; leave it 0." : "must be seconds 0.." + MaxDelay + "."));
			if (!float.IsFinite(drop.Yaw) || drop.Yaw < 0 || drop.Yaw > 360) errors.Add(at + " Yaw: must be degrees 0..360.");
			if (drop.Overrides != null && drop.Overrides.Any(pair =>
				string.IsNullOrWhiteSpace(pair.Key) || !double.IsFinite(pair.Value)))
				errors.Add(at + " Overrides: names must be non-empty and values finite numbers.");
			if (drop.Where == null)
			{
				if (drop.When == DropWhen.LevelStart) errors.Add(at + " Where: a level-start drop needs a place.");
			}
			else
			{
				var d = drop.Where;
				if (d.Dimension is < 0 or > 255 || d.LocalIndex is < 0 or > 255 || d.Layer is < 0 or > MaxLayer
					|| d.Point == null || !float.IsFinite(d.Point.X) || !float.IsFinite(d.Point.Y) || !float.IsFinite(d.Point.Z))
					errors.Add(at + " Where: dimension 0..255, layer 0.." + MaxLayer + ", zone 0..255 and a finite point are required.");
			}
		}
	}

	/// <summary>Validation against the loaded definitions: a drop whose ordnance is unknown,
	/// that arrives <see cref="OrdnanceArrivalMode.Direct"/> with a payload type that cannot,
	/// or whose overrides the definition rejects is reported and skipped.</summary>
	internal static IReadOnlyList<OrdnanceLevelDrop> Usable(IReadOnlyList<OrdnanceLevelDrop> drops, DefinitionSet set,
		System.Func<string, bool> supportsDirect, System.Func<OrdnanceDefinition, IReadOnlyDictionary<string, double>, string> checkOverrides, string where, List<string> errors)
	{
		var kept = new List<OrdnanceLevelDrop>(drops.Count);
		foreach (var drop in drops)
		{
			// Ids are resolved only here, against the loaded set. Parse and Check never look up an
			// id.
			if (!set.TryGetById(drop.Ordnance, out var definition))
			{
				errors.Add(where + " drop '" + drop.Name + "' Ordnance: '" + drop.Ordnance + "' is not a loaded call-in; this drop is skipped.");
				continue;
			}
			if (drop.Arrival == OrdnanceArrivalMode.Direct && !supportsDirect(definition.PayloadType))
			{
				errors.Add(where + " drop '" + drop.Name + "' Arrival: '" + drop.Ordnance + "' (payload "
					+ definition.PayloadType + ") cannot arrive Direct; this drop is skipped.");
				continue;
			}
			// The override check runs only when there are overrides. A non-null result is the
			// error text, and it is appended after "Overrides."
			if (drop.Overrides is { Count: > 0 } && checkOverrides(definition, drop.Overrides) is { } problem)
			{
				errors.Add(where + " drop '" + drop.Name + "' Overrides." + problem + "; this drop is skipped.");
				continue;
			}
			kept.Add(drop);
		}
		return kept;
	}

	/// <summary>
	/// Whether a stage event fires an ordnance drop: the drop's event type, a matching
	/// trigger unless the trigger is ignored, and a delay past the stage's current duration
	/// (or no duration yet). <paramref name="wait"/> is the time still to go.
	/// </summary>
	internal static bool Fires(int type, int eventTrigger, int trigger, bool ignoreTrigger,
		float delay, float currentDuration, out float wait)
	{
		wait = 0;
		// Fires only past the current duration, so an event whose delay has already elapsed is not
		// replayed: at currentDuration 12, delay 20 fires with wait 8, while delay 10 does not
		// fire. A duration of 0 means the stage has not started timing, and then wait is the full
		// delay.
		return type == EventType
			&& (ignoreTrigger || eventTrigger == trigger)
			&& (currentDuration == 0 || delay > currentDuration)
			&& (wait = Math.Max(0, delay - currentDuration)) >= 0;
	}

	/// <summary>Unknown members, named, against a known field set.</summary>
	private static void Unknown(JsonElement owner, string[] known, string at, List<string> errors)
	{
		foreach (var member in owner.EnumerateObject())
			if (Array.IndexOf(known, member.Name) < 0) errors.Add(at + " " + member.Name + ": unknown field.");
	}

	/// <summary>A string at a known field; null when absent or invalid.</summary>
	private static string Text(JsonElement owner, string field, string at, List<string> errors)
		=> StrictRead.Collect(() => StrictJson.String(owner, "", field, null), at, errors, null);

	private static int Whole(JsonElement owner, string field, int min, int max, string at, List<string> errors)
		=> StrictRead.Collect(() => (int)StrictJson.Integer(owner, "", field, default, min, max), at, errors, -1);

	/// <summary>A number at a known field, 0 when absent, within the range.</summary>
	private static double Read(JsonElement owner, string field, double min, double max, string at, List<string> errors)
		=> StrictRead.Collect(() => StrictJson.Number(owner, "", field, 0, min, max), at, errors, 0);

	/// <summary>An object of three numbers, unknown members named: an absolute point or an
	/// area's offset. Null (with errors) on a non-object or a bad member.</summary>
	private static Vec3? Vector(JsonElement element, string at, List<string> errors)
	{
		if (element.ValueKind != JsonValueKind.Object)
		{
			errors.Add(at + ": must be an object { \"x\": .., \"y\": .., \"z\": .. }.");
			return null;
		}
		Unknown(element, VectorFields, at, errors);
		var axes = new float[3];
		for (int i = 0; i < 3; i++)
		{
			string field = VectorFields[i];
			// A failed axis comes back as NaN, a value no valid read yields, and that ends the
			// vector as null.
			double value = StrictRead.Collect(() => StrictJson.Number(element, "", field, null, -100000, 100000), at, errors, double.NaN);
			if (double.IsNaN(value)) return null;
			axes[i] = (float)value;
		}
		return new Vec3(axes[0], axes[1], axes[2]);
	}
}

/// <summary>
/// Content hashes of payload type lists and definition sets.
/// </summary>
internal static class Hashing
{
	/// <summary>Source hash: SHA-256 over the UTF-8 JSON array of the ordinal-sorted type
	/// strings, its first eight bytes as a UInt64.</summary>
	internal static ulong TypesHash(IEnumerable<string> types)
	{
		// Sorting by ordinal comparison makes the hash independent of input order and culture, so
		// peers listing the same types agree.
		var ordered = types.OrderBy(t => t, StringComparer.Ordinal).ToArray();
		byte[] json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(ordered);
		return BitConverter.ToUInt64(System.Security.Cryptography.SHA256.HashData(json), 0);
	}

	/// <summary>Set hash: SHA-256 over the UTF-8 JSON of the definitions ordered by id
	/// (ordinal), each with its fields and its payload in canonical form, the first eight
	/// bytes as a UInt64.</summary>
	public static ulong SetHash(IEnumerable<OrdnanceDefinition> definitions)
	{
		// Ordering by id and putting the payload in canonical form means equal definition sets
		// hash equally on every machine, whatever the load order or JSON formatting. Any field
		// added to a definition changes the hash only if it is listed here.
		var items = definitions.OrderBy(d => d.Id, StringComparer.Ordinal).Select(d => new
		{
			d.Id,
			d.Name,
			d.Callable,
			d.Category,
			d.Icon,
			d.Description,
			Stats = d.Stats.Select(s => new { s.Name, s.Value, s.Max }).ToArray(),
			Code = d.Code.Select(c => (int)c).ToArray(),
			d.Cooldown,
			d.Uses,
			d.CallInDelay,
			d.BeamColour,
			d.PayloadType,
			Payload = StrictJson.Canonical(d.Payload),
		}).ToArray();

		byte[] json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(items);
		// Only the first eight digest bytes are used. BitConverter reads them in machine byte
		// order, which is little-endian on the platforms .NET 6 targets.
		return BitConverter.ToUInt64(System.Security.Cryptography.SHA256.HashData(json), 0);
	}
}

/// <summary>
/// The host's rules for a level as shared with clients: the definition set's hash, the
/// loadout size, the allowed ordnance by key, the multipliers, the throw distance and the
/// menu switches.
/// </summary>
internal sealed class HostRulesSnapshot
{
	internal HostRulesSnapshot(string levelKey, ulong definitionHash, int loadoutSize,
		uint[] allowedKeys, double cooldownMultiplier, double usesMultiplier,
		double maxThrowDistance, bool callMenu, bool lobbyPicker = true)
	{
		LevelKey = levelKey;
		DefinitionHash = definitionHash;
		LoadoutSize = loadoutSize;
		AllowedKeys = allowedKeys;
		CooldownMultiplier = cooldownMultiplier;
		UsesMultiplier = usesMultiplier;
		MaxThrowDistance = maxThrowDistance;
		CallMenu = callMenu;
		LobbyPicker = lobbyPicker;
	}

	internal string LevelKey { get; }
	internal ulong DefinitionHash { get; }
	internal int LoadoutSize { get; }
	/// <summary>Null = unrestricted; else the allowed definition keys, ascending.</summary>
	internal uint[] AllowedKeys { get; }
	internal double CooldownMultiplier { get; }
	internal double UsesMultiplier { get; }
	internal double MaxThrowDistance { get; }
	internal bool CallMenu { get; }
	internal bool LobbyPicker { get; }
	internal static HostRulesSnapshot From(string levelKey, DefinitionSet set, OrdnanceLevelRules rules)
	{
		uint[] allowed = null;
		if (rules.Allowed != null)
		{
			// Ids that are not in the set are dropped silently. Keys are deduplicated and sorted
			// ascending, so the same rules always give the same array.
			allowed = rules.Allowed.Select(id => set.TryGetById(id, out var d) ? (uint?)d.Key : null)
				.Where(key => key != null).Select(key => key.Value).Distinct().OrderBy(key => key).ToArray();
		}
		// A null level key becomes empty, so the snapshot always holds a string.
		return new HostRulesSnapshot(levelKey ?? "", set.Hash, rules.LoadoutSize, allowed,
			rules.CooldownMultiplier, rules.UsesMultiplier, rules.MaxThrowDistance, rules.CallMenu, rules.LobbyPicker);
	}
	internal OrdnanceLevelRules ToSettings(DefinitionSet set)
	{
		IReadOnlyList<string> allowed = null;
		if (AllowedKeys != null)
		{
			var list = new List<string>(AllowedKeys.Length);
			// Keys the local set does not hold are skipped. A client whose definitions differ
			// therefore gets a shorter allowed list rather than an error; DefinitionHash shows the
			// mismatch.
			foreach (uint key in AllowedKeys) if (set.TryGet(key, out var d)) list.Add(d.Id);
			allowed = list;
		}
		return new OrdnanceLevelRules
		{
			LoadoutSize = LoadoutSize,
			Allowed = allowed,
			CooldownMultiplier = CooldownMultiplier,
			UsesMultiplier = UsesMultiplier,
			MaxThrowDistance = MaxThrowDistance,
			CallMenu = CallMenu,
			LobbyPicker = LobbyPicker,
		};
	}
}
