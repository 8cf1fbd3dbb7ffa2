// Part of the stand-in for the Unity engine: a scene object that keeps its components, children and active flag.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject that has not been destroyed, in creation order.</summary>
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public int layer;
        bool activeSelf { get; set; } = true;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
            foreach (var t in components) AddComponent(t);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and, as Unity does, calls its Awake and OnEnable at once; null when the type allows only one and there is one.</summary>
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) && transform != null) return transform;
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) return null;
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                // These run even when this object or a parent is inactive, while Unity holds back
                // Awake and OnEnable until the object becomes active.
                mb.Call("Awake");
                mb.Call("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>This object's component, else the first found depth-first below it.</summary>
        public T GetComponentInChildren<T>()
        {
            // Active state is not checked here, while Unity's GetComponentInChildren() skips
            // inactive objects.
            var c = GetComponent<T>();
            if (c != null) return c;
            foreach (Transform child in transform)
            {
                c = child.gameObject.GetComponentInChildren<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// This matches the whole name only, while Unity's Find also takes a path such as
        /// "parent/child".
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void OnDestroyed()
        {
            foreach (var c in components.ToArray()) DestroyImmediate(c);
            all.Remove(this);
        }

        internal override Object Copy()
        {
            // The copy keeps the same name, while Unity's Instantiate adds "(Clone)".
            var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            copy.transform.CopyPose(transform);
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var cc = (Component)c.Copy();
                cc.gameObject = copy;
                copy.components.Add(cc);
                // Only Awake runs on copied scripts here, while Unity also calls OnEnable on an
                // active copy.
                if (cc is MonoBehaviour mb) mb.Call("Awake");
            }
            foreach (Transform child in transform.Children.ToArray())
                ((GameObject)child.gameObject.Copy()).transform.SetParent(copy.transform, false);
            return copy;
        }
    }
}
