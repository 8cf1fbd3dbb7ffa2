/*
 * Pools that hand out objects, take them back for reuse, and count how many were created and how
 * many are out. ObjectPoolBase subclasses build new objects through an overridden CreateNewObject
 * that takes no arguments. The ObjectPool variants with one to three constructor type arguments
 * look up a matching constructor by reflection when the pool is built, and pass arguments only
 * when a new object has to be made. Every pool keeps free objects in a queue, handed out oldest
 * first, next to a set that decides which queued entries are still available.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityGameEngine.Utilities
{

    /// <summary>
    /// Reflection-based base for the argument-taking pools. Setup problems are logged instead of
    /// thrown; they leave constructor null, so later creation yields default(T).
    /// </summary>
    public class ObjectPoolWithConstructorInternal<T>
    {

        private Type objectType;
        private ConstructorInfo constructor;
        private int numConstructorArgs;
        private Queue<T> availableQueue = new Queue<T>();
        /// <summary>
        /// This set decides availability. The queue can still hold entries that RemoveAvailable(T)
        /// took out of the set, and every dequeue loop skips those entries.
        /// </summary>
        private HashSet<T> availableObjects = new HashSet<T>();

        public ObjectPoolWithConstructorInternal(Type objectType, Type[] constructorParams)
        {
            this.objectType = objectType;
            ConstructorInfo constructor =objectType.GetConstructor(constructorParams);
            // objectType must be T or derive from it, and it must have a public constructor with
            // exactly these parameter types.
            if (!typeof(T).IsAssignableFrom(objectType))
            {
                Debug.LogError("Can't create an ObjectPool<" + typeof(T).Name + "> with a constructor from " + objectType.Name);
            }
            else if (constructor == null)
            {
                string message = "Can't construct an ObjectPool<" + objectType.Name + "> with constructor params (";
                message += string.Join(", ", Array.ConvertAll(constructorParams, t => t.Name));
                message += "): No such constructor exists!";
                Debug.LogError(message);
            }
            else
            {
                this.constructor = constructor;
                this.numConstructorArgs = constructorParams.Length;
            }
        }

        public ObjectPoolWithConstructorInternal(Type[] constructorParams) : this(typeof(T), constructorParams) {}

        public int ObjectsCreated { get; internal set; }

        public int InUse { get; internal set; }

        public int Available { get { return ObjectsCreated - InUse; } }

        protected bool HasAvailableObject { get { return availableObjects.Count > 0; } }

        /// <summary>
        /// Callers check HasAvailableObject first. The loop throws away stale queue entries: with
        /// queue A, B and A already removed from the set, it yields B.
        /// </summary>
        protected T GetObjectIfAvailable()
        {
            InUse++;

            if (availableObjects.Count > 0)
            {
                T obj = availableQueue.Dequeue();
                while (!availableObjects.Remove(obj))
                {
                    obj = availableQueue.Dequeue();
                }
                return obj;
            }

            return default(T);
        }

        protected T GetNewObject(object[] constructorArgs)
        {
            ObjectsCreated++;
            InUse++;

            // The number of arguments must match the parameter list found in the constructor.
            if (constructorArgs.Length != numConstructorArgs)
            {
                Debug.LogError("ObjectPool<" + objectType.Name + ">: not enough arguments provided!");
                return default(T);
            }

            bool success = true;
            object obj = null;

            if (constructor == null) return default(T);

            // An exception from the invoked constructor, or a result that is not a T, is logged as
            // bad parameters and gives default(T).
            try
            {
                obj = constructor.Invoke(constructorArgs);
                if (!(obj is T))
                {
                    success = false;
                }
            }
            catch (Exception)
            {
                success = false;
            }

            if (!success)
            {
                Debug.LogError("ObjectPool<" + objectType.Name + ">: Incorrect constructor parameters passsed!");
                return default(T);
            }

            return (T)obj;
        }

        /// <summary>
        /// An object that is already available is ignored, so two returns with no get in between
        /// lower InUse only once.
        /// </summary>
        public void ReturnObject(T obj)
        {
            if (!availableObjects.Contains(obj))
            {
                availableQueue.Enqueue(obj);
                availableObjects.Add(obj);
                InUse--;
            }
        }

        public int AvailableObjectsRemoved { get; private set; }

        /// <summary>
        /// Takes the oldest available object out of the pool for good and lowers ObjectsCreated.
        /// Returns default(T) when nothing is free.
        /// </summary>
        public T RemoveAvailable()
        {
            if (availableObjects.Count > 0)
            {
                T obj = availableQueue.Dequeue();
                while (!availableObjects.Remove(obj))
                {
                    obj = availableQueue.Dequeue();
                }
                ObjectsCreated--;
                AvailableObjectsRemoved++;
                return obj;
            }
            return default(T);
        }

        /// <summary>
        /// Removes the object only from the set; its queue entry is skipped when it reaches the
        /// front.
        /// </summary>
        public void RemoveAvailable(T obj)
        {
            if (availableObjects.Contains(obj))
            {
                availableObjects.Remove(obj);
                ObjectsCreated--;
                AvailableObjectsRemoved++;
            }
        }
    }

    /// <summary>
    /// Pool whose subclasses decide how a new object is built. Objects come back out in the order
    /// they were returned, oldest first.
    /// </summary>
    public abstract class ObjectPoolBase<T>
    {
        private ConstructorInfo constructor;
        protected abstract T CreateNewObject();

        private Queue<T> availableQueue = new Queue<T>();
        private HashSet<T> availableObjects = new HashSet<T>();

        public ObjectPoolBase(Type newType = null)
        {
            if (newType != null)
            {
                constructor = newType.GetConstructor(Type.EmptyTypes);
            }
        }

        public int ObjectsCreated { get; internal set; }

        public int InUse { get; internal set; }

        public int Available { get { return ObjectsCreated - InUse; } }

        /// <summary>
        /// InUse rises on every call, but ObjectsCreated rises only when nothing is available and
        /// CreateNewObject runs. For example, get, get, return one, get leaves ObjectsCreated 2,
        /// InUse 2 and Available 0.
        /// </summary>
        public T GetNextObject()
        {
            InUse++;
            T obj = default(T);

            if (availableObjects.Count > 0)
            {
                obj = availableQueue.Dequeue();
                while (!availableObjects.Remove(obj))
                {
                    obj = availableQueue.Dequeue();
                }
            }
            else
            {
                ObjectsCreated++;
                obj = CreateNewObject();
            }
            return obj;
        }

        public void ReturnObject(T obj)
        {
            if (!availableObjects.Contains(obj))
            {
                InUse--;
                availableObjects.Add(obj);
                availableQueue.Enqueue(obj);
            }
        }

        /// <summary>
        /// For callers that hold an untyped reference; anything that is not a T is ignored.
        /// </summary>
        public void ReturnObject(object obj)
        {
            if (obj is T && !availableObjects.Contains((T)obj))
            {
                InUse--;
                availableObjects.Add((T)obj);
                availableQueue.Enqueue((T)obj);
            }
        }

        public int AvailableObjectsRemoved { get; private set; }

        public T RemoveAvailable()
        {
            if (availableObjects.Count > 0)
            {
                T obj = availableQueue.Dequeue();
                while (!availableObjects.Remove(obj))
                {
                    obj = availableQueue.Dequeue();
                }
                ObjectsCreated--;
                AvailableObjectsRemoved++;
                return obj;
            }
            return default(T);
        }

        public void RemoveAvailable(T obj)
        {
            if (availableObjects.Contains(obj))
            {
                availableObjects.Remove(obj);
                ObjectsCreated--;
                AvailableObjectsRemoved++;
            }
        }
    }

    /// <summary>
    /// New objects come from T's parameterless constructor.
    /// </summary>
    public class ObjectPool<T> : ObjectPoolBase<T> where T : new()
    {
        public ObjectPool() : base() {}

        protected override T CreateNewObject()
        {
            return new T();
        }
    }

    /// <summary>
    /// Builds objects of a type chosen at run time. That type needs a public parameterless
    /// constructor and must be assignable to T, or the cast in CreateNewObject throws.
    /// </summary>
    public class ObjectPoolBaseType<T> : ObjectPoolBase<T>
    {
        private ConstructorInfo constructor;

        public ObjectPoolBaseType(Type type) : base()
        {
            constructor = type.GetConstructor(Type.EmptyTypes);
        }

        protected override T CreateNewObject()
        {
            return (T)constructor.Invoke(null);
        }
    }


    public class ObjectPool<T, TConstructArg1> : ObjectPoolWithConstructorInternal<T>
    {
        public ObjectPool() : base(new Type[] { typeof(TConstructArg1) }) { }
        /// <summary>
        /// objectType lets the pool build a subtype of T.
        /// </summary>
        public ObjectPool(Type objectType) : base(objectType, new Type[] { typeof(TConstructArg1) })
        {
        }

        /// <summary>
        /// arg1 is used only when a new object is created. A reused object comes back as it was
        /// returned, and arg1 is ignored.
        /// </summary>
        public T GetNextObject(TConstructArg1 arg1)
        {
            if (HasAvailableObject)
            {
                return GetObjectIfAvailable();
            }
            else
            {
                return GetNewObject(new object[] { arg1 });
            }
        }
    }

    public class ObjectPool<T, TConstructArg1, TConstructArg2> : ObjectPoolWithConstructorInternal<T>
    {
        public ObjectPool() : base(new Type[] { typeof(TConstructArg1), typeof(TConstructArg2) })
        {
        }

        public ObjectPool(Type objectType) : base(objectType, new Type[] { typeof(TConstructArg1), typeof(TConstructArg2) }) { }

        /// <summary>
        /// The arguments are used only when a new object is built; reused objects ignore them.
        /// </summary>
        public T GetNextObject(TConstructArg1 arg1, TConstructArg2 arg2)
        {
            if (HasAvailableObject)
            {
                return GetObjectIfAvailable();
            }
            else
            {
                return GetNewObject(new object[] { arg1, arg2 });
            }
        }
    }

    public class ObjectPool<T, TConstructArg1, TConstructArg2, TConstructArg3> : ObjectPoolWithConstructorInternal<T>
    {
        public ObjectPool() : base(new Type[] { typeof(TConstructArg1), typeof(TConstructArg2), typeof(TConstructArg3) }) { }
        public ObjectPool(Type objectType) : base(objectType, new Type[] { typeof(TConstructArg1), typeof(TConstructArg2), typeof(TConstructArg3) })
        {
        }

        /// <summary>
        /// As with the smaller pools, the arguments matter only when nothing is available to reuse.
        /// </summary>
        public T GetNextObject(TConstructArg1 arg1, TConstructArg2 arg2, TConstructArg3 arg3)
        {
            if (HasAvailableObject)
            {
                return GetObjectIfAvailable();
            }
            else
            {
                return GetNewObject(new object[] { arg1, arg2, arg3 });
            }
        }
    }
}
