// Stand-in for Il2CppInterop (loader): ClassInjector, here a plain registry of the types the plug-in registers.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<Type> _registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registered.Add(typeof(T));
        public static void RegisterTypeInIl2Cpp(Type type) => _registered.Add(type);
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => _registered.Contains(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type type) => _registered.Contains(type);
    }
}
