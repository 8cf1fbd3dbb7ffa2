// Part of the stand-in for the Unity engine: materials and shaders that keep their settings and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        Shader(string name) { this.name = name; }

        /// <summary>Nothing is compiled here, so every shader name is found; the same name gives the same shader.</summary>
        public static Shader Find(string name) => found.TryGetValue(name, out var s) && s ? s : found[name] = new Shader(name);
    }

    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();

        public Shader shader { get; set; }

        internal Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        Material(Material source)
        {
            shader = source.shader;
            values = new Dictionary<string, object>(source.values);
            name = source.name;
        }

        internal override Object Copy() => new Material(this);

        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => SetTexture("_MainTex", value); }

        /// <summary>The stand-in shaders declare any property a caller asks for.</summary>
        public bool HasProperty(string name) => true;

        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
    }
}
