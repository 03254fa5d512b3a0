using System;
using ForgeCore;
using Gear;

namespace ForgeOrdnance.Frames;

/// <summary>The reload hook for an exosuit's weapons.</summary>
internal static class PilotReload
{
	/// <summary>The reload factor an exosuit's weapon uses; 1 when there is no pilot or weapon.</summary>
	internal static float Factor(BulletWeapon weapon, float duration)
	{
		// A factor of 1 means the reload is left as it is, so every path that can't ask the suit
		// returns 1.
		if (LocalPilot.Unit == null || weapon == null)
			return 1f;
		try
		{
			var factor = MechGun.Reload(weapon);
			// Every reload is reported, so the shown progress times it from its own duration.
			MechGun.ReloadAsked(weapon, duration, factor);
			return factor;
		}
		catch (Exception e)
		{
			Plugin.Logger.ErrorOnce($"Exosuit reload hook failed: {e}");
			return 1f;
		}
	}
}
