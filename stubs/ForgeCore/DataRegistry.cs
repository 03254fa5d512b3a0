// Stand-in for ForgeCore (support library): the ForgeCore.Registry namespace, which src imports but uses nothing from.
namespace ForgeCore.Registry
{
    internal static class RegistryNamespace { }
}
