// Stand-in for the Unity engine: game objects, their components and their hierarchy.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only Cube exists here, while Unity's PrimitiveType also has Sphere, Capsule, Cylinder, Plane
    /// and Quad.
    /// </summary>
    public enum PrimitiveType { Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.activeScene;
            transform = new Transform(this);
            components.Add(transform);
            Engine.Objects.Add(this);
        }

        public Transform transform { get; }
        public Scene scene { get; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when you set a tag that is not defined
        /// in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy)
                Engine.ActivityChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(require.m_Type0) == null)
                    AddComponent(require.m_Type0);
            var component = (Component)Activator.CreateInstance(type, nonPublic: true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                Engine.Register(behaviour);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public T GetComponentInChildren<T>()
        {
            T[] found = GetComponentsInChildren<T>();
            return found.Length > 0 ? found[0] : default;
        }

        /// <summary>Depth first over this object and its children that are active in the hierarchy.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform node, List<T> found)
        {
            if (!node.gameObject.activeInHierarchy)
                return;
            foreach (Component component in node.gameObject.components)
                if (component is T match)
                    found.Add(match);
            for (int i = 0; i < node.childCount; i++)
                Collect(node.GetChild(i), found);
        }

        /// <summary>
        /// The type argument is not read, so every call builds a cube, which is the only
        /// PrimitiveType value in this stub.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var cube = new GameObject("Cube");
            cube.AddComponent<MeshFilter>().sharedMesh = Mesh.UnitCube;
            cube.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            cube.AddComponent<BoxCollider>();
            return cube;
        }

        /// <summary>A copy with its children and built-in components, under <paramref name="parent"/>.</summary>
        internal GameObject Clone(Transform parent, bool worldPositionStays)
        {
            GameObject copy = Copy(this, name + "(Clone)");
            copy.active = false;
            copy.transform.SetParent(parent, worldPositionStays);
            copy.SetActive(active);
            return copy;
        }

        static GameObject Copy(GameObject original, string name)
        {
            var copy = new GameObject(name) { tag = original.tag, active = original.active };
            copy.transform.CopyLocal(original.transform);
            // Unlike Unity's Instantiate, MonoBehaviour components are not copied. Other
            // components go through CopyTo, whose base version adds a fresh component without any
            // of the original's settings.
            foreach (Component component in original.components)
                if (component is not Transform && component is not MonoBehaviour)
                    component.CopyTo(copy);
            for (int i = 0; i < original.transform.childCount; i++)
            {
                GameObject child = original.transform.GetChild(i).gameObject;
                Copy(child, child.name).transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? ""; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        /// <summary>Adds a copy of this built-in component to <paramref name="target"/>.</summary>
        internal virtual void CopyTo(GameObject target) => target.AddComponent(GetType());
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value)
                    return;
                enabledValue = value;
                if (this is MonoBehaviour behaviour)
                    Engine.EnabledChanged(behaviour);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal int creationIndex;
        internal bool awoken, started, live;
    }
}
