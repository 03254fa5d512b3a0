/*
 * Holds a grenade's damage, radius and speed with its flags, and Valid tests each value against
 * the bounds here, such as EdgeShare 0 to 1 and Damage 0 to 20000.
 */
using ForgeCore;

namespace ForgeOrdnance.Arsenal;

internal sealed record GrenadeSpec(float Damage, float Radius, float Speed, bool TrueDamage = false, float EdgeShare = .5f)
{
	internal const double DamageMax = 20000d;
	internal const double RadiusMin = 0.5, RadiusMax = 20d;
	internal const double SpeedMin = 5d, SpeedMax = 150d;

	internal bool Valid => EdgeShare is >= 0f and <= 1f && Damage >= 0f && Damage <= DamageMax && Radius >= RadiusMin && Radius <= RadiusMax && Speed >= SpeedMin && Speed <= SpeedMax;
}
