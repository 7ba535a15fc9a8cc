// Stand-in for UnityEngine.Assertions: the program only imports the namespace; a failed assertion logs.
namespace UnityEngine.Assertions {
    public static class Assert {
        public static void IsTrue(bool condition) {
            if (!condition) {
                Debug.LogError("Assertion failed. Value was False");
            }
        }
    }
}
