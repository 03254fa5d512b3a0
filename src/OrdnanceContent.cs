/*
 * Loads ordnance definitions from every content folder plus the custom-path folder and publishes
 * the resulting set, icon paths, translation texts and level settings as static state. Load runs
 * in one pass: each folder's .forge files are parsed, entries whose icon file is missing are
 * dropped, the set is built and its hash goes into the network channel tag, and settings are
 * assembled from the custom folder's table plus level blocks lent by other folders. Problems from
 * that pass go into one list and are logged together before lobby rules are invalidated and the
 * ready event is raised. Name, Description and TryGetIconPath read the state that Load published.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ForgeCore;
using ForgeUI;
using MTFO.API;

namespace ForgeOrdnance;

// Gathers every ForgeOrdnance folder, builds Set and Settings, logs what is wrong.
internal static class OrdnanceContent
{
    internal const string FolderName = "ForgeOrdnance";
    internal const string SettingsFile = "Settings.forge";
    internal const string LanguageFolder = "lang";

    internal static DefinitionSet Set { get; private set; } = DefinitionSet.Empty;
    internal static OrdnanceSettings Settings { get; private set; } = OrdnanceSettings.Default;
    /// <summary>
    /// Recomputed on every read from the currently active level key, so it follows level changes
    /// without reloading.
    /// </summary>
    internal static OrdnanceLevelRules Rules => Settings.For(Level.ActiveKey);

    /// <summary>
    /// Keyed by definition Key and replaced with a new dictionary on each Load, along with _texts.
    /// </summary>
    private static Dictionary<uint, string> _iconPaths = [];
    private static Dictionary<uint, Texts> _texts = [];

    // One definition's translation texts and the ids of its name and description.
    private sealed record Texts(UITexts Files, string NameKey, string DescriptionKey);

    /// <summary>
    /// The translated name is used only when the definition's folder had a lang folder and that
    /// folder holds "&lt;Id&gt;.Name"; otherwise the parsed Name is returned.
    /// </summary>
    internal static string Name(OrdnanceDefinition definition) =>
        _texts.TryGetValue(definition.Key, out Texts texts) && texts.Files.TryText(texts.NameKey, out string r)
            ? r : definition.Name;

    // The translated text wins when it has that id; otherwise the loaded description is used.
    // When a placeholder does not resolve, this is logged once and the text is shown unfilled.
    internal static string Description(OrdnanceDefinition definition)
    {
        string template = _texts.TryGetValue(definition.Key, out Texts texts)
                          && texts.Files.TryText(texts.DescriptionKey, out string r)
            ? r : definition.Description;
        // Placeholders are filled from the definition's payload numbers; on success the filled
        // text is returned and nothing is logged.
        if (DescriptionText.TryFill(template, DescriptionText.Values(definition), out string filled))
            return filled;
        Plugin.Logger.ErrorOnce(definition.Id + " description: a placeholder has no number from " +
                                "payload " + definition.PayloadType + " (see DEVELOPERS.md, " +
                                "Description numbers); shown unfilled: " + template);
        return template;
    }

    internal static string CategoryName(OrdnanceDefinition definition) =>
        OrdnanceApi.Categories.TryGet(definition.Category, out OrdnanceCategoryInfo info)
            ? info.Name
            : definition.Category;

    // The definition's icon file in its own folder.
    internal static bool TryGetIconPath(OrdnanceDefinition definition, out string path) =>
        _iconPaths.TryGetValue(definition.Key, out path!);

    internal static void Load()
    {
        // Set before any parsing, so it is already true while files are read and remains true if a
        // later step throws.
        OrdnanceApi.DefinitionsLoaded = true;
        List<string> errors = [];
        List<OrdnanceDefinition> loaded = [];
        // Keyed by the definition object rather than by Key, because only definitions that survive
        // DefinitionSet.Build are carried into the published maps later.
        Dictionary<OrdnanceDefinition, string> iconPaths = [];
        Dictionary<OrdnanceDefinition, UITexts> texts = [];

        // Null when no custom path exists; the folder comparison below then never matches, so
        // every Settings.forge goes to packSettings.
        string custom = MTFOPathAPI.HasCustomPath
            ? Path.GetFullPath(Path.Combine(MTFOPathAPI.CustomPath, FolderName))
            : null;
        // The sorted set drops folders that differ only in letter case and fixes the folder
        // visiting order; the custom folder joins only if it exists.
        SortedSet<string> folders = new(ContentFolders.Find(FolderName, errors), StringComparer.OrdinalIgnoreCase);
        if (custom is not null && Directory.Exists(custom)) folders.Add(custom);
        List<string> packSettings = []; // Settings.forge files outside the custom folder
        foreach (string folder in folders)
        {
            string langFolder = Path.Combine(folder, LanguageFolder);
            // One text table per folder, shared by every definition parsed from it; null when the
            // folder has no lang subfolder.
            UITexts folderTexts = Directory.Exists(langFolder) ? UIKit.Texts(langFolder) : null;
            string[] files;
            // If a folder cannot be listed, it is skipped as a whole and the error is recorded.
            try { files = Directory.GetFiles(folder, "*.forge"); }
            catch (Exception e) { errors.Add(Shown(folder) + ": could not enumerate definition files: " + e); continue; }
            // Ordinal file-name order keeps the parse order within a folder independent of the
            // file system.
            foreach (string file in files.OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal))
            {
                var shownPath = Shown(file);
                // The settings file is matched case-insensitively and is never parsed as
                // definitions.
                if (string.Equals(Path.GetFileName(file), SettingsFile, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.Equals(folder, custom, StringComparison.OrdinalIgnoreCase))
                        packSettings.Add(file); // pack files lend only their level blocks
                    continue;
                }
                try
                {
                    // The shown path is passed so that parser errors name the file relative to the
                    // BepInEx root.
                    ParseResult parsed = DefinitionParser.ParseFile(shownPath, File.ReadAllText(file),
                        OrdnanceApi.Registry, OrdnanceApi.Categories);
                    errors.AddRange(parsed.Errors);
                    foreach (OrdnanceDefinition definition in parsed.Definitions)
                    {
                        // An empty Icon means no icon. A non-empty one is resolved against the
                        // definition's own folder, and a missing file drops that entry only.
                        if (definition.Icon.Length != 0)
                        {
                            string iconFile = Path.Combine(folder, definition.Icon);
                            if (!File.Exists(iconFile))
                            {
                                errors.Add(shownPath + ": '" + definition.Id + "' Icon: " + definition.Icon +
                                           " is not in " + Shown(folder) + "; this entry is skipped.");
                                continue;
                            }
                            iconPaths[definition] = iconFile;
                        }
                        if (folderTexts is not null) texts[definition] = folderTexts;
                        loaded.Add(definition);
                    }
                }
                catch (Exception e) { errors.Add(shownPath + ": could not be read: " + e); }
            }
        }
        // Build receives the same error list, so problems it finds are logged with the rest.
        Set = DefinitionSet.Build(loaded, errors);
        // The channel's content tag: definition set hash, then payload types hash.
        OrdnanceNetwork.Channel.Content = $"{Set.Hash:x16}/{OrdnanceApi.Registry.TypesHash:x16}";
        _iconPaths = [];
        _texts = [];
        // Only definitions kept in Set get icon and text entries; for id "flare", the text ids
        // become "flare.Name" and "flare.Description".
        foreach (OrdnanceDefinition definition in Set.Definitions)
        {
            if (iconPaths.TryGetValue(definition, out string iconPath)) _iconPaths[definition.Key] = iconPath;
            if (texts.TryGetValue(definition, out UITexts fileTexts))
                _texts[definition.Key] = new Texts(fileTexts, definition.Id + ".Name", definition.Id + ".Description");
        }

        // The owner's own table comes from the custom folder; pack Settings.forge files only
        // lend their level blocks. Damage in either is logged and ignored.
        string settingsPath = custom is null ? null : Path.Combine(custom, SettingsFile);
        // The custom file is read in full (levelsOnly false); if it is missing or cannot be
        // parsed, the default settings stand.
        OrdnanceSettings settings = settingsPath is not null && File.Exists(settingsPath)
            ? ReadSettings(settingsPath, false, errors) ?? OrdnanceSettings.Default
            : OrdnanceSettings.Default;
        // Pack files are applied in turn, in folder order and then file-name order, each
        // contributing only its level blocks.
        foreach (string path in packSettings)
        {
            OrdnanceSettings parsed = ReadSettings(path, true, errors);
            if (parsed is not null) settings = settings.WithLevelsOf(parsed, Shown(path), errors);
        }
        // Declared levels are applied next, then usability is checked against the freshly built
        // Set.
        Settings = settings.WithDeclared(OrdnanceApi.DeclaredLevels, errors)
            .WithUsable(Set, OrdnanceApi.SupportsDirect, OrdnanceApi.CheckOverrides, errors);
        foreach (string unknown in Settings.UnknownAllowed(Set))
            errors.Add("Level rules Allowed: '" + unknown + "' is not a loaded definition.");
        // Each collected message is logged separately, and only after all loading steps have run.
        foreach (string message in errors) Plugin.Logger.Error(message);
        // Set and Settings are already published here, so listeners of the ready event see the new
        // state.
        LobbyRules.Invalidate();
        OrdnanceApi.RaiseDefinitionsReady();
    }

    // Reads one settings file; parse errors and read faults go to errors, prefixed with the
    // shown path. Returns null when the file is ignored.
    private static OrdnanceSettings ReadSettings(string path, bool levelsOnly, List<string> errors)
    {
        try
        {
            List<string> found = [];
            // Parse reports into its own list so that each message can be prefixed with the shown
            // path.
            OrdnanceSettings settings = OrdnanceSettings.Parse(File.ReadAllText(path), found, levelsOnly);
            errors.AddRange(found.Select(error => Shown(path) + ": " + error));
            if (settings is null)
                errors.Add(Shown(path) + ": ignored" + (levelsOnly ? "." : "; default rules apply."));
            return settings;
        }
        catch (Exception e)
        {
            errors.Add(Shown(path) + ": could not be read: " + e + (levelsOnly ? "." : "; default rules apply."));
            return null;
        }
    }

    // Paths under the BepInEx folder read relative to it; any other keeps its own.
    private static string Shown(string path)
    {
        // With root "/game/BepInEx", "/game/BepInEx/plugins/a.forge" becomes "plugins/a.forge";
        // "/data/a.forge" yields "../../data/a.forge", which starts with "..", so the full path is
        // kept.
        string shown = Path.GetRelativePath(Paths.BepInExRootPath, path);
        return shown.StartsWith("..", StringComparison.Ordinal) ? path : shown.ToPosix();
    }
}
