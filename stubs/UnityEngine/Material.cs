// Part of the stand-in for the Unity engine: materials and shaders that keep their settings and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }

        /// <summary>Nothing is compiled here, so every shader name is found.</summary>
        public static Shader Find(string name) => new Shader(name);
    }

    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            name = source.name;
        }

        internal override Object Copy() => new Material(this);

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>The stand-in shaders declare any property a caller asks for.</summary>
        public bool HasProperty(string name) => true;

        T Get<T>(string name) => values.TryGetValue(name, out var v) && v is T t ? t : default;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetInt(string name, int value) => values[name] = (float)value;
        public int GetInt(string name) => (int)Get<float>(name);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public Vector4 GetVector(string name) => Get<Vector4>(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
    }
}
