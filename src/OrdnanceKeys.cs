using ForgeUI;

namespace ForgeOrdnance
{
    /// <summary>
    /// The keys a player can rebind in the settings: the summon key and the four code arrows.
    /// </summary>
    internal static class OrdnanceKeys
    {
        internal static KeyAction Summon;
        internal static KeyAction Up;
        internal static KeyAction Down;
        internal static KeyAction Left;
        internal static KeyAction Right;

        private const string Group = "keys.group";
        // Up, Down, Left and Right code a call while its code is being entered. Scoped to that
        // moment, they do not clash with moving in the normal game.
        private const string EntryContext = "ordnance-code";

        internal static void Register()
        {
            // The mouse's thumb button by default.
            Summon = Add("Summon", "keys.summon", Group, "Mouse3", "",
                KeyModes.Hold | KeyModes.Toggle);
            Up = Add("CodeUp", "keys.codeUp", Group, "UpArrow", EntryContext, KeyModes.AllModes);
            Down = Add("CodeDown", "keys.codeDown", Group, "DownArrow", EntryContext, KeyModes.AllModes);
            Left = Add("CodeLeft", "keys.codeLeft", Group, "LeftArrow", EntryContext, KeyModes.AllModes);
            Right = Add("CodeRight", "keys.codeRight", Group, "RightArrow", EntryContext, KeyModes.AllModes);
        }

        /// <summary>
        /// Throws instead of returning null, so every KeyAction field is non-null once Register
        /// returns.
        /// </summary>
        internal static KeyAction Add(string name, string nameKey, string group, string key,
                                      string context, KeyModes allowed = KeyModes.AllModes)
            => UIKit.Mod("EvtaNix.ForgeOrdnance").AddKeyAction(name, nameKey, group, key,
                (allowed & (KeyModes.Press | KeyModes.Hold)) == KeyModes.Hold ? KeyMode.Hold : KeyMode.Press, context, allowed)
                ?? throw new System.InvalidOperationException(
                "ForgeUI refused the key action " + name + "; see its error.");
    }
}
