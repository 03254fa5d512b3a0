// Stand-in for Il2CppInterop (loader): the class-injection namespace, which src only imports.
namespace Il2CppInterop.Runtime.Injection
{
    // src only imports this namespace; an empty namespace is not kept in the assembly, so it holds a marker type.
    internal static class NamespaceMarker { }
}
