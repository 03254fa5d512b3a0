// Stand-in for ForgeVisual (renderer): art packs read from plain bundle files (model names, node paths, texture names).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>One registered art pack: its models and textures by name.</summary>
    public sealed class BundleHandle
    {
        private readonly Dictionary<string, ModelHandle> _models = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Texture2D> _textures = new(StringComparer.Ordinal);

        internal BundleHandle(string owner, string pack, string file)
        {
            Owner = owner;
            Pack = pack;
            File = file;
        }

        public string Owner { get; }
        public string Pack { get; }
        public string File { get; }

        public bool TryModel(string name, out ModelHandle model) =>
            _models.TryGetValue(name ?? "", out model!);

        public bool TryTexture(string name, out Texture2D texture) =>
            _textures.TryGetValue(name ?? "", out texture!);

        /// <summary>
        /// Reads a bundle file: <c>{"models": {"name": {"node/path": [x, y, z] or {"at": [x, y, z],
        /// "renderer": "mesh"|"skinned", "material": "name", "skin": {"bone/path": [[x, y, z], ...], ...},
        /// "animation": {"clip": seconds}}, ...}}, "textures": ["name", ...]}</c>. A skin lists the renderer's bones
        /// (paths from the model's root), each with the vertices (in the renderer's space) it alone carries.
        /// </summary>
        internal static BundleHandle Read(string owner, string pack, string file)
        {
            var bundle = new BundleHandle(owner, pack, file);
            using var document = JsonDocument.Parse(System.IO.File.ReadAllText(file));
            var root = document.RootElement;
            if (root.TryGetProperty("models", out var models))
                foreach (var model in models.EnumerateObject())
                {
                    var nodes = new List<ModelNode>();
                    foreach (var node in model.Value.EnumerateObject())
                        nodes.Add(ModelNode.Read(node.Name, node.Value));
                    bundle._models[model.Name] = new ModelHandle(pack, model.Name, nodes);
                }
            if (root.TryGetProperty("textures", out var textures))
                foreach (var texture in textures.EnumerateArray())
                {
                    var name = texture.GetString() ?? "";
                    bundle._textures[name] = new Texture2D(1, 1) { name = name };
                }
            return bundle;
        }
    }

    /// <summary>The registered art packs, by pack name.</summary>
    public static class Bundles
    {
        private static readonly Dictionary<string, BundleHandle> Packs = new(StringComparer.Ordinal);

        /// <summary>
        /// Registers a mod's bundle under a pack name. A relative path is read from the calling mod's
        /// own folder. Null, with the reason logged, when the file is missing or unreadable or the
        /// pack is taken by another file.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BundleHandle? Register(string owner, string pack, string path)
        {
            var file = Resolve(Assembly.GetCallingAssembly(), path);
            if (Packs.TryGetValue(pack, out var existing))
            {
                if (existing.File == file) return existing;
                Log.Error($"pack '{pack}' is already registered from {existing.File}; {file} is refused.");
                return null;
            }
            try
            {
                var bundle = BundleHandle.Read(owner, pack, file);
                Packs[pack] = bundle;
                return bundle;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
                                              or InvalidOperationException or KeyNotFoundException)
            {
                Log.Error($"the bundle {file} for pack '{pack}' could not be read: {error.Message}");
                return null;
            }
        }

        public static bool TryGet(string pack, out BundleHandle bundle) =>
            Packs.TryGetValue(pack ?? "", out bundle!);

        /// <summary>A path as the mod gave it: relative paths are under the calling mod's folder.</summary>
        internal static string Resolve(Assembly caller, string path)
        {
            if (Path.IsPathRooted(path)) return Path.GetFullPath(path);
            var folder = Path.GetDirectoryName(caller.Location);
            return Path.GetFullPath(Path.Combine(string.IsNullOrEmpty(folder) ? "." : folder, path));
        }
    }

    /// <summary>One node of a model: its path, local position and what it carries.</summary>
    internal sealed class ModelNode
    {
        internal string Path = "";
        internal Vector3 At;
        internal string? Renderer;
        internal string? Material;
        internal readonly List<(string Bone, Vector3[] Vertices)> Skin = new();
        internal readonly Dictionary<string, float> Clips = new(StringComparer.Ordinal);

        internal static ModelNode Read(string path, JsonElement value)
        {
            var node = new ModelNode { Path = path };
            var at = value;
            if (value.ValueKind == JsonValueKind.Object)
            {
                value.TryGetProperty("at", out at);
                if (value.TryGetProperty("renderer", out var renderer)) node.Renderer = renderer.GetString();
                if (value.TryGetProperty("material", out var material)) node.Material = material.GetString();
                if (value.TryGetProperty("skin", out var skin))
                    foreach (var bone in skin.EnumerateObject())
                    {
                        var vertices = new List<Vector3>();
                        foreach (var v in bone.Value.EnumerateArray())
                            vertices.Add(new Vector3(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle()));
                        node.Skin.Add((bone.Name, vertices.ToArray()));
                    }
                if (value.TryGetProperty("animation", out var animation))
                    foreach (var clip in animation.EnumerateObject()) node.Clips[clip.Name] = clip.Value.GetSingle();
            }
            if (at.ValueKind == JsonValueKind.Array && at.GetArrayLength() == 3)
                node.At = new Vector3(at[0].GetSingle(), at[1].GetSingle(), at[2].GetSingle());
            return node;
        }
    }

    internal static class Log
    {
        internal static void Error(string message) => Console.WriteLine("[error] ForgeVisual: " + message);
        internal static string Where(Vector3 p) => $"({p.x:0.##}, {p.y:0.##}, {p.z:0.##})";
    }
}
