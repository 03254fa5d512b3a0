// Stand-in for ForgeCore (support library): Harmony patch sets installed on first need (real Lib.Harmony).
using System;
using HarmonyLib;

namespace ForgeCore
{
    public static class Patches
    {
        /// <summary>A patch set that install puts in place the first time Ensure is called.</summary>
        public static LazyPatches Lazy(string id, Action<Harmony> install) => new(id, install);
    }

    public sealed class LazyPatches
    {
        readonly Action<Harmony> _install;

        internal LazyPatches(string id, Action<Harmony> install)
        {
            Id = id;
            _install = install;
        }

        public string Id { get; }
        public bool Installed { get; private set; }

        /// <summary>Installs the patches once; a failed install undoes its patches and throws, and the next Ensure tries again.</summary>
        public void Ensure()
        {
            if (Installed) return;
            var harmony = new Harmony(Id + ".lazy");
            try { _install(harmony); }
            catch
            {
                harmony.UnpatchAll(harmony.Id);
                throw;
            }
            Installed = true;
        }
    }
}
