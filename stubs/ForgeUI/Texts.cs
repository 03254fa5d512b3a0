// Stand-in for ForgeUI (UI kit): texts. UIText (a text id or a plain text) and UITexts (a folder of language files).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ForgeUI
{
    /// <summary>A text shown by the kit: a text id resolved in the mod's language, or a plain text.</summary>
    public readonly struct UIText
    {
        private readonly string _value;
        private readonly bool _isKey;

        private UIText(string value, bool isKey)
        {
            _value = value ?? "";
            _isKey = isKey;
        }

        public static UIText Key(string id) => new(id, true);
        public static UIText Plain(string text) => new(text, false);
        public static readonly UIText Empty = new("", false);

        public static explicit operator UIText(string plain) => Plain(plain);

        /// <summary>The shown text: an id looks itself up in the mod's texts (the id when it has none).</summary>
        public string Resolve(UIKitMod? mod) => _isKey ? (mod != null ? mod.Text(_value) : _value) : _value ?? "";

        public override string ToString() => _value ?? "";
    }

    /// <summary>
    /// Language texts read from a folder: one file per language, named after it (English.json, French.json, ...),
    /// each a flat JSON object of text id → text. Lookups use the active language, then English.
    /// </summary>
    public sealed class UITexts
    {
        /// <summary>Counts language changes, so callers can rebuild what they cached.</summary>
        public static int Version { get; }

        public const string FallbackLanguage = "English";

        private readonly Dictionary<string, Dictionary<string, string>> _byLanguage = new(StringComparer.OrdinalIgnoreCase);

        public string Folder { get; }

        internal UITexts(string folder)
        {
            Folder = folder;
        }

        internal static UITexts Load(string folder)
        {
            var texts = new UITexts(folder);
            string[] files;
            try { files = Directory.GetFiles(folder, "*.json"); }
            catch (Exception e)
            {
                HudOut.Error("texts in " + folder + " could not be listed: " + e.Message);
                return texts;
            }
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        HudOut.Error("texts " + file + ": not a JSON object; skipped.");
                        continue;
                    }
                    var table = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var property in doc.RootElement.EnumerateObject())
                    {
                        if (property.Value.ValueKind == JsonValueKind.String) table[property.Name] = property.Value.GetString()!;
                        else HudOut.Error("texts " + file + ": '" + property.Name + "' is not a string; skipped.");
                    }
                    texts._byLanguage[Path.GetFileNameWithoutExtension(file)] = table;
                }
                catch (Exception e)
                {
                    HudOut.Error("texts " + file + " could not be read: " + e.Message);
                }
            }
            return texts;
        }

        public bool TryText(string id, out string text)
        {
            if (id != null
                && (_byLanguage.TryGetValue(UIKit.Language, out var table) && table.TryGetValue(id, out text!)
                    || _byLanguage.TryGetValue(FallbackLanguage, out table) && table.TryGetValue(id, out text!)))
                return true;
            text = null!;
            return false;
        }
    }
}
