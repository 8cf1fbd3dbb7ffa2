// Part of the stand-in for the Unity engine: loading assets by name from the Resources folder beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal TextAsset(byte[] bytes) { this.bytes = bytes; }

        public byte[] bytes { get; }
        public string text => new StreamReader(new MemoryStream(bytes), Encoding.UTF8).ReadToEnd();
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> art = new Dictionary<(string, Type), Object>();

        /// <summary>The folder the data files ship in (the output folder's Resources).</summary>
        static string Root { get; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));

        /// <summary>
        /// A data file (path plus any extension) comes back as a TextAsset. Art that is not shipped comes back
        /// as a blank placeholder named after the path, the same one for each load as with a real asset; sounds
        /// and videos come back null as when Unity finds nothing (their callers check for that). Data files are
        /// read afresh on each load.
        /// </summary>
        public static Object Load(string path, Type type)
        {
            if (type == typeof(Object) || type == typeof(TextAsset))
            {
                var dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
                var file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").OrderBy(f => f).FirstOrDefault() : null;
                return file == null ? null : new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
            }
            if (type == typeof(Shader)) return Shader.Find(path);
            if (art.TryGetValue((path, type), out var loaded) && loaded) return loaded;
            Object placeholder;
            if (type == typeof(Texture2D) || type == typeof(Texture)) placeholder = new Texture2D(2, 2);
            else if (type == typeof(Material)) placeholder = new Material(Shader.Find(path));
            else if (type == typeof(GameObject)) GameObject.all.Remove((GameObject)(placeholder = new GameObject(path)));
            else return null;
            placeholder.name = Path.GetFileName(path);
            return art[(path, type)] = placeholder;
        }
    }
}
