// Stand-in for ForgeCore (support library): settings adoption, content folder search, paths, pools, Pack:item names, native identity.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.InteropTypes;

namespace ForgeCore
{
    public static class Settings
    {
        /// <summary>ForgeCore takes a mod's config file under its id; the stand-in keeps nothing of it.</summary>
        public static void Adopt(string id, ConfigFile config) { }
    }

    public static class ContentFolders
    {
        /// <summary>
        /// Every folder named name (any case) under the loader's plug-in folder, as full paths.
        /// A folder that can't be searched adds a line to errors and is skipped.
        /// </summary>
        public static List<string> Find(string name, List<string> errors)
        {
            var found = new List<string>();
            var root = BepInEx.Paths.PluginPath;
            if (!Directory.Exists(root)) return found;
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var folder = pending.Pop();
                string[] children;
                try { children = Directory.GetDirectories(folder); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    errors.Add(folder.ToPosix() + ": could not be searched for '" + name + "' folders: " + e.Message);
                    continue;
                }
                Array.Sort(children, StringComparer.Ordinal);
                foreach (var child in children)
                {
                    if (string.Equals(Path.GetFileName(child), name, StringComparison.OrdinalIgnoreCase))
                        found.Add(Path.GetFullPath(child));
                    pending.Push(child);
                }
            }
            return found;
        }
    }

    public static class PathText
    {
        /// <summary>The path with forward slashes.</summary>
        public static string ToPosix(this string path) => path.Replace('\\', '/');
    }

    public static class Pool
    {
        public static Pool<T> Create<T>(int capacity, Func<T> make, Action<T>? onTake = null, Action<T>? onReturn = null)
            => new(capacity, make, onTake, onReturn);
    }

    /// <summary>
    /// At most Capacity objects, made on demand: TryTake hands out a spare (or makes one while
    /// under capacity), Return puts one back, Discard forgets one so a fresh one may be made.
    /// </summary>
    public sealed class Pool<T>
    {
        readonly Func<T> _make;
        readonly Action<T>? _onTake, _onReturn;
        readonly Stack<T> _spare = new();
        int _made;

        internal Pool(int capacity, Func<T> make, Action<T>? onTake, Action<T>? onReturn)
        {
            Capacity = capacity;
            _make = make;
            _onTake = onTake;
            _onReturn = onReturn;
        }

        public int Capacity { get; }

        public bool TryTake(out T item)
        {
            if (_spare.Count > 0) item = _spare.Pop();
            else if (_made < Capacity) { item = _make(); _made++; }
            else { item = default!; return false; }
            _onTake?.Invoke(item);
            return true;
        }

        public void Return(T item)
        {
            _onReturn?.Invoke(item);
            _spare.Push(item);
        }

        public void Discard(T item)
        {
            if (_made > 0) _made--;
        }

        /// <summary>Hands every spare to dispose and forgets them.</summary>
        public void Drain(Action<T> dispose)
        {
            while (_spare.Count > 0)
            {
                var item = _spare.Pop();
                _made--;
                dispose(item);
            }
        }
    }

    public static class PackItem
    {
        /// <summary>Splits "Pack:item" at its one colon; both parts must be non-empty.</summary>
        public static bool TrySplit(string? id, out string pack, out string item)
        {
            pack = item = "";
            if (string.IsNullOrEmpty(id)) return false;
            int colon = id.IndexOf(':');
            if (colon <= 0 || colon == id.Length - 1 || id.IndexOf(':', colon + 1) >= 0) return false;
            pack = id[..colon];
            item = id[(colon + 1)..];
            return true;
        }
    }

    public static class NativeObjects
    {
        /// <summary>True when both are the same native object (or both are null).</summary>
        public static bool Same(Il2CppObjectBase? a, Il2CppObjectBase? b)
        {
            if (a is null || b is null) return a is null && b is null;
            return a.Pointer == b.Pointer;
        }
    }
}
