// A stand-in for the Unity engine (the host, not rebuilt here): only what src calls.
// Resources (the game's files as TextAssets) and Debug (log lines to standard error).
using System;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        byte[] m_Bytes;

        internal TextAsset(string name, byte[] bytes)
        {
            this.name = name;
            m_Bytes = bytes;
        }

        public byte[] bytes
        {
            get { return m_Bytes; }
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Stand-in addition for the host: the folder that plays the role of the Resources folder
        /// (the game's files). Null: no assets.
        /// </summary>
        public static string GameFolder { get; set; }

        /// <summary>
        /// For TextAsset: one asset per file in GameFolder/path (sorted by file name), named after the
        /// file with a trailing ".bytes" dropped. Any other type: none.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = GameFolder == null ? null : Path.Combine(GameFolder, path);
            if (typeof(T) != typeof(TextAsset) || folder == null || !Directory.Exists(folder))
            {
                return new T[0];
            }
            string[] files = Directory.GetFiles(folder);
            Array.Sort(files, StringComparer.Ordinal);
            T[] result = new T[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                string name = Path.GetFileName(files[i]);
                if (name.EndsWith(".bytes", StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(0, name.Length - ".bytes".Length);
                }
                result[i] = (T)(Object)new TextAsset(name, File.ReadAllBytes(files[i]));
            }
            return result;
        }
    }

    public class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
