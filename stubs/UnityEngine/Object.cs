// Part of the stand-in for the Unity engine: the base of every engine object, with Unity's "destroyed equals null" rule.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int nextId = 1;
        int id = nextId++;
        internal bool destroyed;

        public string name { get; set; } = "";

        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (ReferenceEquals(b, null) && !Alive(a)) || (ReferenceEquals(a, null) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Releases what the object holds: a component leaves its GameObject, a GameObject takes its components and children along.</summary>
        internal virtual void OnDestroyed() { }

        /// <summary>
        /// Destruction happens at once in this stub, unlike Unity, which waits until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        /// <summary>
        /// This stub does nothing here, unlike Unity, which keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Active GameObjects and the components on them.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                found.AddRange(go.components.OfType<T>());
            }
            return found.ToArray();
        }

        /// <summary>A copy of the object; GameObjects copy their components and children.</summary>
        internal virtual Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = nextId++;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (ReferenceEquals(original, null)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component c)
            {
                var go = Instantiate(c.gameObject);
                return (T)(Object)go.components[c.gameObject.components.IndexOf(c)];
            }
            var copy = original.Copy();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisallowMultipleComponent : Attribute { }
}
