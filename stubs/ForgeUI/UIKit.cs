// Stand-in for ForgeUI (UI kit): UIKit (the kit's entry: mods, language, icons, gear names, chat notices) and UIKitMod (one mod's handle).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ForgeUI
{
    public static partial class UIKit
    {
        private static readonly Dictionary<string, UIKitMod> Mods = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, Sprite> Icons = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>One handle per mod id; the same id gives the same handle.</summary>
        public static UIKitMod Mod(string id)
        {
            if (!_drawing)
            {
                // The kit draws its HUD once a frame, after the mods' updates.
                _drawing = true;
                ForgeCore.Frame.OnLateUpdate("ForgeUI", DrawHud);
            }
            if (!Mods.TryGetValue(id, out var mod)) Mods[id] = mod = new UIKitMod(id);
            return mod;
        }

        private static bool _drawing;

        /// <summary>Draws every mod's shown HUD pieces (prints the readings that changed); run once a frame.</summary>
        public static void DrawHud()
        {
            foreach (var mod in Mods.Values.ToArray()) mod.DrawHud();
        }

        /// <summary>The game's active language.</summary>
        public static string Language { get; } = UITexts.FallbackLanguage;

        public static event Action? LanguageChanged;

        /// <summary>The language texts in a folder (one file per language).</summary>
        public static UITexts Texts(string folder) => UITexts.Load(folder);

        /// <summary>An icon from a picture file; null when the file is not there.</summary>
        public static Sprite? LoadIcon(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string full = Path.GetFullPath(path);
            if (Icons.TryGetValue(full, out var sprite)) return sprite;
            if (!File.Exists(full))
            {
                HudOut.Error("icon " + path + " is not there.");
                return null;
            }
            Icons[full] = sprite = NewSprite(Path.GetFileNameWithoutExtension(full));
            return sprite;
        }

        /// <summary>A registered pack icon by its full name, Pack:name; null when none is registered.</summary>
        public static Sprite? Icon(string fullName) => fullName != null && IconPack.Registered.TryGetValue(fullName, out var s) ? s : null;

        internal static Sprite NewSprite(string name) => new Sprite { name = name };

        /// <summary>The weapon list leaves out this item id.</summary>
        public static void HideInWeaponList(uint itemId) { }

        /// <summary>The name the game shows for gear carrying this marker, asked each time it is shown.</summary>
        public static void GearName(string marker, Func<string> name) { }

        /// <summary>A line in the game's chat.</summary>
        public static void PostChatNotice(string text) => HudOut.Line("chat: " + text);
    }

    /// <summary>One mod's handle on the kit: its texts and what it adds to the screens.</summary>
    public sealed partial class UIKitMod
    {
        private readonly Dictionary<string, KeyAction> _keys = new(StringComparer.Ordinal);

        internal UIKitMod(string id)
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>The text of an id: the mod has no language texts of its own, so the id itself.</summary>
        public string Text(string key) => key;

        /// <summary>The text of an id filled with the arguments: having no text, the id and the arguments.</summary>
        public string Text(string key, params object[] args)
            => args == null || args.Length == 0 ? key : key + " " + string.Join(" ", args);

        /// <summary>A bindable key; null (with an error line) when it cannot be added.</summary>
        public KeyAction? AddKeyAction(string name, string nameKey, string group, string key, KeyMode mode,
            string context, KeyModes allowed)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            {
                HudOut.Error(Id + ": key action '" + name + "' refused: it needs a name and a key.");
                return null;
            }
            var action = new KeyAction(this, name, nameKey, group, key, mode, context, allowed);
            _keys[name] = action;
            return action;
        }

        /// <summary>Host-facing: a key action by its name; null when there is none.</summary>
        public KeyAction? KeyActionOf(string name) => _keys.TryGetValue(name, out var action) ? action : null;

        /// <summary>The mod's icon pack by name.</summary>
        public IconPack Icons(string pack) => new(pack);
    }

    /// <summary>An icon pack: pictures registered from a folder under the pack's name, Pack:file.</summary>
    public sealed class IconPack
    {
        internal static readonly Dictionary<string, Sprite> Registered = new(StringComparer.OrdinalIgnoreCase);

        internal IconPack(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>Registers every .png in the folder whose name matches one of the names (a name may end in *).</summary>
        public void RegisterFolder(string folder, string[] names)
        {
            if (!Directory.Exists(folder))
            {
                HudOut.Error("icon pack " + Name + ": folder " + folder + " is not there.");
                return;
            }
            foreach (string pattern in names)
            {
                string[] files = Directory.GetFiles(folder, pattern + ".png");
                if (files.Length == 0 && !pattern.Contains('*'))
                    HudOut.Error("icon pack " + Name + ": " + pattern + ".png is not in " + folder + ".");
                foreach (string file in files)
                {
                    string key = Name + ":" + Path.GetFileNameWithoutExtension(file);
                    Registered[key] = UIKit.NewSprite(key);
                }
            }
        }
    }
}
