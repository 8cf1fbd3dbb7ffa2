// Part of the stand-in for the Unity engine: components, behaviours and the script base class MonoBehaviour.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UnityPlayer")]

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        internal override void OnDestroyed() => gameObject.components.Remove(this);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>Calls the message method (Awake, Start, Update, OnGUI, …) that this script or a base class declares, public or not; false if there is none.</summary>
        internal bool Call(string message, params object[] args)
        {
            var key = (GetType(), message, args.Length);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Array.ConvertAll(args, a => a.GetType()), null);
                messages[key] = m;
            }
            if (m == null) return false;
            try { m.Invoke(this, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            return true;
        }
    }
}
