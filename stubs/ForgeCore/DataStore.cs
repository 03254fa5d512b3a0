// Stand-in for ForgeCore (support library): a small key-value store, one JSON file per key in a folder the host sets.
using System;
using System.IO;
using System.Text.Json;

namespace ForgeCore
{
    public enum StoreStatus { Ok, Missing, Invalid }

    /// <summary>The result of a read: Value is set when Status is Ok; Detail names the file (and the fault).</summary>
    public readonly struct StoreRead<T>
    {
        public StoreRead(StoreStatus status, T value, string detail) { Status = status; Value = value; Detail = detail; }
        public StoreStatus Status { get; }
        public T Value { get; }
        public string Detail { get; }
    }

    public static class Store
    {
        static readonly JsonSerializerOptions Options = new() { IncludeFields = true, WriteIndented = true };
        static string? _folder;

        /// <summary>Host: the folder the files live in (by default ForgeCore under the loader's config folder).</summary>
        public static string Folder
        {
            get => _folder ?? Path.Combine(BepInEx.Paths.ConfigPath, "ForgeCore");
            set => _folder = value;
        }

        /// <summary>The file a key is kept in.</summary>
        public static string PathOf(string key) => Path.Combine(Folder, key + ".json");

        public static StoreRead<T> Read<T>(string key)
        {
            var path = PathOf(key);
            var shown = "'" + Path.GetFileName(path) + "'";
            if (!File.Exists(path)) return new StoreRead<T>(StoreStatus.Missing, default!, shown + " is missing");
            try
            {
                var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
                if (value is null) return new StoreRead<T>(StoreStatus.Invalid, default!, shown + " holds null");
                return new StoreRead<T>(StoreStatus.Ok, value, shown);
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                return new StoreRead<T>(StoreStatus.Invalid, default!, shown + " could not be read (" + e.Message + ")");
            }
        }

        public static void Write<T>(string key, T value)
        {
            var path = PathOf(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written beside and moved over, so a failed write never leaves half a file.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
            File.Move(temp, path, true);
        }
    }
}
