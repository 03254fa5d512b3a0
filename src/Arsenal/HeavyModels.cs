using System;
using System.Collections.Generic;
using System.Globalization;

namespace ForgeOrdnance.Arsenal;

/// <summary>The heavy pack's model catalogue: the hash each name's <see cref="Marker"/> bundles under, kept to turn a
/// recognised marker back into the ForgeVisual model it stands for.</summary>
internal static class HeavyModels
{
	public const string MarkerPrefix = "Forge Heavy ";

	/// <summary>
	/// The model id's hash is the catalogue key and is written into the marker name, so two ids
	/// with the same hash can't both be kept.
	/// </summary>
	public static uint Hash(string id) => ForgeCore.Fnv.Hash32(id);

	/// <summary>The bundle-marker mesh name for a model hash.</summary>
	public static string Marker(uint hash) => MarkerPrefix + hash.ToString("x8", CultureInfo.InvariantCulture);

	/// <summary>True and the hash when <paramref name="name"/> is a heavy bundle's marker mesh.</summary>
	public static bool TryMarker(string name, out uint hash)
	{
		hash = 0;
		if (name != null && ByMarker.TryGetValue(name, out var bundle))
		{
			hash = bundle.Hash;
			return true;
		}
		return false;
	}

	/// <summary>True and the model id when <paramref name="name"/> is a heavy bundle's marker mesh.</summary>
	public static bool TryMarkerId(string name, out string id)
	{
		id = "";
		if (name != null && ByMarker.TryGetValue(name, out var bundle))
		{
			id = bundle.Id;
			return true;
		}
		return false;
	}
	/// <summary>
	/// Marker names are compared ordinally and must match exactly.
	/// </summary>
	static readonly Dictionary<string, (uint Hash, string Id)> ByMarker = new(StringComparer.Ordinal);

	/// <summary>True when <paramref name="id"/> is a well-formed model id: <c>Pack:item</c>, no spaces.</summary>
	public static bool IsId(string id) => ForgeCore.PackItem.TrySplit(id, out _, out _) && !id.Contains(' ');

	/// <summary>True, with the model id, when <paramref name="hash"/> is a recorded model's; false where none is.</summary>
	public static bool TryId(uint hash, out string id) => Known.TryGetValue(hash, out id);

	static readonly Dictionary<uint, string> Known = [];
	static readonly Dictionary<string, HeavyMuzzle> Muzzles = new(StringComparer.Ordinal);

	/// <summary>The muzzle a heavy model fires with, the machine gun's where none is named.</summary>
	public static HeavyMuzzle MuzzleOf(string id) => Muzzles.TryGetValue(id, out var muzzle) ? muzzle : HeavyMuzzle.Mg;

	/// <summary>Records a model's muzzle, naming the collision where its name's hash is taken; null when it is recorded or already there.</summary>
	public static string Register(string id, HeavyMuzzle muzzle = HeavyMuzzle.Mg)
	{
		var hash = Hash(id);
		// Only the first id to take a hash is recorded. Registering the same id again only updates
		// its muzzle.
		if (Known.TryAdd(hash, id))
		{
			ByMarker[Marker(hash)] = (hash, id);
			Muzzles[id] = muzzle;
			return null;
		}
		if (Known[hash] == id)
		{
			Muzzles[id] = muzzle;
			return null;
		}
		// The colliding id is refused and its muzzle is left unset, so MuzzleOf returns the
		// machine gun for it.
		return $"its hash {hash.ToString("x8", CultureInfo.InvariantCulture)} is the same as the hash of the model {Known[hash]} ({id} is refused; rename one of them).";
	}

	/// <summary>Returns the catalogue to rest.</summary>
	public static void Clear()
	{
		// All three maps are cleared together so they stay in step.
		Known.Clear();
		ByMarker.Clear();
		Muzzles.Clear();
	}
}
