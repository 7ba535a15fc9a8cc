// Stand-in for UnityEngine.Debug: writes the Unity console's messages to standard output.
using System;

namespace UnityEngine {
    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);

        /// <summary>Does nothing: Unity draws the line in the editor's scene view only, and nothing is drawn here.</summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
    }
}
