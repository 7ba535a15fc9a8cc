// Stand-in for UnityEngine.SceneManagement: no scenes load here; every object is in the one scene the
// host runs, which a GameObject's scene names.
namespace UnityEngine.SceneManagement {
    public static class SceneManager { }

    public struct Scene {
        internal Scene(string name) {
            this.name = name;
        }

        public string name { get; }
    }
}
