// Stand-in for UnityEngine.Application: the program runs as a player in play mode, never in the editor
// unless a test says so. Its cache folder is the process's own, emptied when the scene is reset and
// removed when the process ends.
using System;
using System.IO;

namespace UnityEngine {
    public static class Application {
        public static bool isEditor { get; set; }
        public static bool isPlaying => true;
        public static string temporaryCachePath { get; } = Path.Combine(Path.GetTempPath(), "UnityHost-" + Environment.ProcessId);

        static Application() {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => {
                if (Directory.Exists(temporaryCachePath)) {
                    Directory.Delete(temporaryCachePath, true);
                }
            };
        }
    }
}
