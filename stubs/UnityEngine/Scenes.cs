// Stand-in for UnityEngine.SceneManagement and UnityEngine.Playables (engine): src only imports these namespaces.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
    }

    public static class SceneManager
    {
        /// <summary>Host: the scene now running.</summary>
        public static Scene Active { get; set; } = new Scene { name = "Main" };
        public static Scene GetActiveScene() => Active;
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1 }

    public class PlayableDirector : Behaviour
    {
        public PlayState state { get; private set; }
        public double time { get; set; }
        public void Play() => state = PlayState.Playing;
        public void Stop() { state = PlayState.Paused; time = 0; }
    }
}
