// Stand-in for ForgeUI (UI kit): key actions read from the host's input (UnityEngine.Input, by key name), and their modes.
using System;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>How a key action acts when its key goes down.</summary>
    public enum KeyMode { Press, Hold }

    /// <summary>The modes and player states a key action may be used in.</summary>
    [Flags]
    public enum KeyModes
    {
        Hold = 1,
        Toggle = 2,
        Exosuit = 4,
        DriveExosuit = 8,
        CarryExosuit = 16,
        CarryDrive = 32,
        CarryExosan = 64,
        Press = 128,
        AllModes = Press | Hold | Toggle | Exosuit | DriveExosuit | CarryExosuit | CarryDrive | CarryExosan,
        All = AllModes,
    }

    /// <summary>
    /// One bindable key of a mod. Pressed/Held read UnityEngine.Input by the bound key's name this frame.
    /// </summary>
    public sealed class KeyAction
    {
        internal KeyAction(UIKitMod mod, string id, string nameKey, string group, string key, KeyMode mode,
            string context, KeyModes allowed)
        {
            Mod = mod;
            Id = id;
            NameKey = nameKey;
            Group = group;
            DefaultKey = key;
            Key = key;
            Mode = mode;
            Context = context;
            Allowed = allowed;
        }

        public UIKitMod Mod { get; }
        /// <summary>The action's name as the mod registered it ("Summon").</summary>
        public string Id { get; }
        public string NameKey { get; }
        public string Group { get; }
        public string Context { get; }
        public KeyMode Mode { get; }
        public KeyModes Allowed { get; }
        public string DefaultKey { get; }
        /// <summary>The key bound now.</summary>
        public string Key { get; private set; }

        /// <summary>The bound key's name, as shown in hints.</summary>
        public string Name => Key;

        public bool Pressed => Input.GetKeyDown(Key);
        public bool Held => Input.GetKey(Key);

        /// <summary>Host-facing: the player rebinds the action in the key settings.</summary>
        public void Rebind(string key)
        {
            Key = string.IsNullOrEmpty(key) ? DefaultKey : key;
            HudOut.Line("keys: " + Mod.Text(NameKey) + " bound to " + Key);
        }

        public override string ToString() => Id + " [" + Key + "]";
    }
}
