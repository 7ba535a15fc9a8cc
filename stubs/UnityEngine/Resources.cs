// Stand-in for UnityEngine's Resources and TextAsset: Load reads the Resources folder that ships beside
// the program.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine {
    public class TextAsset : Object {
        public string text { get; internal set; }
    }

    public static class Resources {
        /// <summary>The file under AppContext.BaseDirectory/Resources whose path without extension is path
        /// (".meta" files aside), as a TextAsset of that name; null when none or when T cannot hold a TextAsset.</summary>
        public static T Load<T>(string path) where T : Object {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? ""), name = Path.GetFileName(path);
            string file = !Directory.Exists(dir) ? null : Directory.EnumerateFiles(dir)
                .Where(f => Path.GetFileNameWithoutExtension(f) == name && Path.GetExtension(f) != ".meta")
                .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            return file == null ? null : new TextAsset { name = name, text = File.ReadAllText(file) } as T;
        }
    }
}
