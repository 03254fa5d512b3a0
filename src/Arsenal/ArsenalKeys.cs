#nullable disable
using ForgeCore;
using ForgeUI;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The heavy pack's key binding: G drops the carried heavy weapon while on foot.
/// </summary>
internal static class ArsenalKeys
{
    internal static KeyAction Drop;

    internal static void Register()
    {
        // G is the default key; the player can rebind it. It is active only on foot.
        Drop = OrdnanceKeys.Add("DropHeavyWeapon", "keys.drop", "keys.group.arsenal",
            "G", "on-foot", KeyModes.All);
    }
}
