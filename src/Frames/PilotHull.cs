/*
 * Gives an exosuit's pilot a capsule hitbox that carries a player damage limb. Wear copies the
 * layer and trigger flag from the player's first limb collider. It falls back to the synced-player
 * layer only when that layer passes the checks in LocalLayer, and on any refusal it logs once and
 * adds nothing. Remove destroys the capsule, and Wear calls it first, so an instance holds at most
 * one hull.
 */
using ForgeCore;
using UnityEngine;

namespace ForgeOrdnance.Frames;

/// <summary>The hull of the suit's pilot: a capsule on the local player's own limb layer, so shots against a suit hit exactly what they hit against a player.</summary>
internal sealed class PilotHull()
{
	const float HelmetOverEye = 0.3f;
	const float RadiusPerHeight = 0.25f;
	GameObject _node;

	internal void Wear(Player.PlayerAgent agent, float eyeHeight)
	{
		Remove();
		Collider collider = null;
		// The first limb that has a collider supplies the layer and trigger setting, so the hull
		// collides the same way the real body does.
		foreach (var part in agent.GetComponentsInChildren<Dam_PlayerDamageLimb>(true))
		{
			collider = part.GetComponent<Collider>();
			if (collider != null)
				break;
		}
		var damage = agent.Damage;
		var trigger = false;
		var refusal = "";
		int layer;
		if (collider != null)
		{
			layer = collider.gameObject.layer;
			trigger = collider.isTrigger;
		}
		else if (!LocalLayer(out layer, out refusal))
			refusal = $"it has no limb collider and its hull layer was refused: {refusal}";
		// Checked after the layer, so a missing damage base replaces any layer refusal in the log
		// message.
		if (damage == null)
			refusal = "it has no damage base";
		if (refusal.Length > 0)
		{
			Plugin.Logger.ErrorOnce("frames-hull-unavailable",
				$"Exosuit pilot in slot {agent.PlayerSlotIndex}: {refusal}; hits on the suit's shell outside the pilot's body do not count.");
			return;
		}
		// The capsule stands from the feet to the helmet: with an eye height of 1.7 it is 2.0
		// tall, centred at 1.0, with a radius of 0.5.
		var height = eyeHeight + HelmetOverEye;
		_node = new GameObject("ForgeOrdnance.Frames.Hull") { layer = layer };
		var transform = _node.transform;
		transform.SetParent(agent.transform, false);
		transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
		var capsule = _node.AddComponent<CapsuleCollider>();
		capsule.direction = 1;
		capsule.height = height;
		capsule.radius = height * RadiusPerHeight;
		capsule.isTrigger = trigger;
		var limb = _node.AddComponent<Dam_PlayerDamageLimb>();
		limb.SetBaseDamagable(damage);
		limb.m_damageMultiplier = 1;
	}

	// the hull rides the player's synced layer, which enemy projectiles must see and the player's own controller must ignore
	static bool LocalLayer(out int layer, out string refusal)
	{
		layer = LayerManager.LAYER_PLAYER_SYNCED;
		refusal = "";
		if (layer is < 0 or > 31)
			refusal = "the synced-player layer is unset";
		else if ((LayerManager.MASK_ENEMY_PROJECTILE_COLLIDERS & (1 << layer)) == 0)
			refusal = "enemy projectiles do not see the synced-player layer";
		else if (!Physics.GetIgnoreLayerCollision(LayerManager.LAYER_PLAYER_MOVER, layer))
			refusal = "the player's controller would collide with the synced-player layer";
		return refusal.Length == 0;
	}

	internal void Remove()
	{
		if (_node != null && !_node.WasCollected)
			UnityEngine.Object.Destroy(_node);
		_node = null;
	}
}
