// Stand-in for the Unity engine's scene manager: one scene at a time, and LoadScene, the host's
// call for a new map, replaces it and destroys every root object not kept by DontDestroyOnLoad.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public int handle { get; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene(1);

        public static int sceneCount => 1;

        public static Scene GetSceneAt(int index) => _active;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName)
        {
            _active = new Scene(_active.handle + 1);
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToArray())
                if (go.transform.parent == null && !go.KeptOnLoad) Object.Destroy(go);
        }
    }
}
