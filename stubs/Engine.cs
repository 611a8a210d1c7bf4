/*
 * Stand-in for the Unity engine's object model (Object, GameObject, Component, MonoBehaviour,
 * Transform) and for the engine's part of the host: waking components and stepping frames. Plain
 * behaviour written from the mod's callers; no engine is needed or used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        // Destroyed objects compare equal to null, as engine objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override string ToString() => name;

        /// <summary>
        /// Copies the object with its components, their field values and its children; references
        /// to objects inside the copied tree point at their copies. The copy is woken afterwards.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(original, map);
            clone.name = original.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            foreach (var pair in map)
                if (pair.Key is Component source && !(source is Transform))
                    CopyFields(source, (Component)pair.Value, map);
            Engine.WakeTree(clone);
            return clone;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { asset = true, active = source.active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.ToArray())
                if (!(component is Transform))
                    map[component] = copy.AddComponent(component.GetType());
            foreach (Transform child in source.transform)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            copy.asset = false;
            return copy;
        }

        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(source);
                    if (value is Object obj && map.TryGetValue(obj, out Object mapped))
                        value = mapped;
                    field.SetValue(target, value);
                }
            }
        }

        /// <summary>
        /// Destroys at once: the object, its components and its children compare equal to null
        /// afterwards, and a destroyed object leaves its parent.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                MarkDestroyed(go);
            }
            else if (obj is Component component && !(component is Transform))
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
        }

        private static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (Component component in go.components)
                component.destroyed = true;
            foreach (Transform child in go.transform)
                MarkDestroyed(child.gameObject);
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>
        /// A prefab kept out of the scene: its components are neither woken nor updated.
        /// </summary>
        internal bool asset;
        /// <summary>
        /// An inactive object, and all below it, is out of the scene as a prefab is.
        /// </summary>
        internal bool active = true;

        public Transform transform { get; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        internal bool InScene => active && !asset && (transform.parent == null || transform.parent.gameObject.InScene);

        public void SetActive(bool value)
        {
            active = value;
            Engine.WakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Creates the component and, in the scene, calls its Awake at once as the engine does.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Live.Add(component);
            if (InScene)
                Engine.Wake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(components.OfType<T>());
            foreach (Transform child in transform)
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal bool woken;
        internal bool started;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays)
                return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        /// <summary>
        /// Looks among the direct children only.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    /// <summary>
    /// The engine's part of the host: wakes scene objects and steps frames. Called by the host
    /// side (the example and the tests) as the game's engine would.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Component> Live = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// A prefab: an object outside the scene whose components are not woken or updated until
        /// it is copied with Instantiate or brought into the scene with Wake.
        /// </summary>
        public static GameObject Prefab(string name) => new GameObject(name) { asset = true };

        /// <summary>
        /// Brings an object into the scene, as a scene load does, and wakes its components.
        /// </summary>
        public static void Wake(GameObject go)
        {
            go.asset = false;
            WakeTree(go);
        }

        internal static void WakeTree(GameObject go)
        {
            if (!go.InScene)
                return;
            foreach (Component component in go.components.ToArray())
                Wake(component);
            foreach (Transform child in go.transform)
                WakeTree(child.gameObject);
        }

        internal static void Wake(Component component)
        {
            if (component.woken || component.destroyed)
                return;
            component.woken = true;
            Send(component, "Awake");
        }

        /// <summary>
        /// One frame: time advances by dt, then every live scene component gets Start if it has not
        /// yet, then Update and then LateUpdate.
        /// </summary>
        public static void Step(float dt)
        {
            Time.Advance(dt);
            Live.RemoveAll(c => c.destroyed);
            Component[] frame = Live.Where(c => c.woken && c.gameObject.InScene).ToArray();
            foreach (Component component in frame)
                if (!component.started && !component.destroyed)
                {
                    component.started = true;
                    Send(component, "Start");
                }
            foreach (Component component in frame)
                if (!component.destroyed) Send(component, "Update");
            foreach (Component component in frame)
                if (!component.destroyed) Send(component, "LateUpdate");
        }

        private static void Send(Component component, string message)
        {
            Type type = component.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
            }
        }
    }
}
