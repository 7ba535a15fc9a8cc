// Stand-in for UnityEngine.SceneManagement: the program only imports the namespace; no scenes load here.
namespace UnityEngine.SceneManagement {
    public static class SceneManager { }
}
