// Stand-in for the Unity engine: the base object. A destroyed object compares equal to null.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;

        internal readonly int instanceId = ++nextId;
        internal bool destroyed;

        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = a, aliveB = b;
            if (!aliveA || !aliveB)
                return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && !this;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj)
                Engine.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
                Engine.DestroyNow(obj);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is GameObject gameObject)
                return (T)(Object)gameObject.Clone(parent, worldPositionStays);
            // Unity also clones other objects, such as a component, which it clones together with
            // its GameObject. This stub throws instead.
            throw new NotSupportedException("The stand-in copies GameObjects only.");
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAll<T>().FirstOrDefault();

        /// <summary>
        /// sortMode is ignored here. Results come in GameObject creation order, with each object's
        /// components in list order, while Unity sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>().ToArray();

        static IEnumerable<T> FindAll<T>() where T : Object
        {
            for (int i = 0; i < Engine.Objects.Count; i++)
            {
                GameObject gameObject = Engine.Objects[i];
                if (!gameObject || !gameObject.activeInHierarchy)
                    continue;
                if (gameObject is T self)
                    yield return self;
                foreach (Component component in gameObject.components)
                    if (component is T found)
                        yield return found;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
