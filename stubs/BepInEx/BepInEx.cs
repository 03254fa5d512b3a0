// Stand-in for BepInEx (loader): the plug-in attributes, Paths (set by the host) and the IL2CPP BasePlugin.
using System;
using System.IO;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string VersionRange) { this.DependencyGUID = DependencyGUID; this.VersionRange = VersionRange; }
        public string DependencyGUID { get; }
        public string VersionRange { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's root folder (the host sets it).</summary>
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
        /// <summary>The plug-ins folder (the host may set it; by default under the root).</summary>
        public static string PluginPath { get => _pluginPath ?? Path.Combine(BepInExRootPath, "plugins"); set => _pluginPath = value; }
        /// <summary>The config folder, under the root.</summary>
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        static string? _pluginPath;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;

    public abstract class BasePlugin
    {
        ConfigFile? _config;
        /// <summary>The plug-in's config file.</summary>
        public ConfigFile Config => _config ??= new ConfigFile();

        public abstract void Load();
        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    // src only imports this namespace; an empty namespace is not kept in the assembly, so it holds a marker type.
    internal static class NamespaceMarker { }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    // src only imports this namespace; an empty namespace is not kept in the assembly, so it holds a marker type.
    internal static class NamespaceMarker { }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchExtensions
    {
        /// <summary>Removes the patches made by this harmony's Id only.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
