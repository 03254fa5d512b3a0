// Stand-in for UnityEngine.SceneManagement and UnityEngine.Playables (engine): src only imports these namespaces.
namespace UnityEngine.SceneManagement
{
    // An empty namespace is not kept in the assembly, so it holds a marker type.
    internal static class NamespaceMarker { }
}

namespace UnityEngine.Playables
{
    // An empty namespace is not kept in the assembly, so it holds a marker type.
    internal static class NamespaceMarker { }
}
