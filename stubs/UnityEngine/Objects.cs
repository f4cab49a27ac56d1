// Stand-in for the Unity engine's object model (UnityEngine is not available outside the engine):
// objects that read as false once destroyed, game objects with a transform hierarchy and components,
// the Awake/OnDestroy/Update/LateUpdate messages, layers and time. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model: destroyed objects compare equal to null, game objects
    /// hold a transform tree and a component list, and MonoBehaviour messages are looked up by
    /// reflection and sent from Wake, Detach and EngineLoop.Frame. Static Live lists hold the game
    /// objects and components that have not been destroyed, and the frame loop, the physics queries
    /// and Unload all walk these lists.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
        // Copies the object for Instantiate; objects with owned data copy it.
        protected virtual Object Clone() => (Object)MemberwiseClone();
        /// <summary>
        /// Cloning a component copies only that component object here. Unity instead clones the
        /// component's whole game object and returns the matching component on the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => original switch
        {
            GameObject go => (T)(Object)go.CloneTree(null, false, true),
            _ => (T)original.Clone(),
        };
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace) =>
            original.CloneTree(parent, instantiateInWorldSpace, true);
        /// <summary>
        /// Destruction, including the OnDestroy message, happens at once here for both Destroy and
        /// DestroyImmediate. Unity's Destroy waits until after the current Update loop, and only
        /// DestroyImmediate acts at once.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.Detach();
            o.destroyed = true;
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        internal void MarkDestroyed() => destroyed = true;
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        readonly List<Component> components = new();
        bool active = true;
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            Live.Add(this);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(false)) behaviour.Wake();
        }
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Wake();
            return component;
        }
        internal void Remove(Component c) => components.Remove(c);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal GameObject CloneTree(Transform parent, bool worldStays, bool root)
        {
            var copy = new GameObject(root ? name + "(Clone)" : name) { layer = layer, active = false };
            copy.transform.SetLocalPositionAndRotation(transform.localPosition, transform.localRotation);
            copy.transform.localScale = transform.localScale;
            if (parent) copy.transform.SetParent(parent, worldStays);
            foreach (var component in components.Skip(1).ToArray())
            {
                var clone = component.CloneComponent();
                clone.Attach(copy);
                copy.components.Add(clone);
            }
            foreach (var child in transform.Children.ToArray())
                child.gameObject.CloneTree(copy.transform, false, false);
            if (root && worldStays && !parent) copy.transform.SetPositionAndRotation(transform.position, transform.rotation);
            copy.active = active;
            if (root && copy.activeInHierarchy) copy.SetActive(true);
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components.ToArray()) if (component is not Transform) Destroy(component);
            transform.SetParent(null, false);
            transform.MarkDestroyed();
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> Live = new();
        GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }
        internal virtual void Attach(GameObject go) { owner = go; Live.Add(this); }
        internal virtual Component CloneComponent() => (Component)Clone();
        internal void Detach()
        {
            if (this is MonoBehaviour behaviour) behaviour.Send("OnDestroy");
            owner?.Remove(this);
            Live.Remove(this);
        }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(transform, includeInactive, result);
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, result);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag that sends nothing when it changes. Only Awake, Update, LateUpdate
        /// and OnDestroy are ever sent in this stub, while Unity also sends OnEnable, OnDisable and
        /// Start.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        bool awake;
        internal void Wake()
        {
            if (awake) return;
            awake = true;
            Send("Awake");
        }
        // Calls a Unity message (Awake, Update, LateUpdate, OnDestroy) declared by the script.
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (Type t = GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            method?.Invoke(this, null);
        }
    }

    // Stand-in for the engine's player loop: one call runs one frame's Update and LateUpdate messages,
    // then lets each enabled camera cull.
    public static class EngineLoop
    {
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            var behaviours = Component.Live.OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled) b.Send("Update");
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled) b.Send("LateUpdate");
            foreach (var camera in Component.Live.OfType<Camera>().ToArray())
                if (camera && camera.isActiveAndEnabled) Camera.onPreCull?.Invoke(camera);
        }

        // Destroys every object, as unloading a scene does.
        public static void Unload()
        {
            foreach (var go in GameObject.Live.ToArray()) if (go && !go.transform.parent) Object.Destroy(go);
        }
    }

    public static class Time
    {
        /// <summary>
        /// These are plain writable fields set by EngineLoop.Frame, with no time scale applied.
        /// Unity's are read-only properties that the engine updates.
        /// </summary>
        public static float deltaTime, unscaledTime, unscaledDeltaTime;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 and can be written. Unity's values are read-only and
        /// report the actual window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public struct LayerMask
    {
        // The game's named layers; the rest are free.
        static readonly Dictionary<int, string> Names = new()
        {
            [0] = "Default", [1] = "TransparentFX", [2] = "Ignore Raycast", [4] = "Water", [5] = "UI",
            [8] = "effect", [9] = "character", [10] = "piece", [11] = "terrain", [12] = "item",
            [15] = "static_solid", [16] = "piece_nonsolid", [18] = "hitbox", [20] = "Default_small",
            [26] = "character_net", [27] = "character_noenv", [28] = "vehicle", [29] = "tree",
        };
        /// <summary>
        /// Names come from the fixed table above, not from the project's layer settings as in
        /// Unity.
        /// </summary>
        public static string LayerToName(int layer) => Names.TryGetValue(layer, out var n) ? n : "";
        public static int NameToLayer(string name) => Names.FirstOrDefault(p => p.Value == name) is { Value: not null } p ? p.Key : -1;
        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> Children = new();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public System.Collections.IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        /// <summary>
        /// Only a direct child with this exact name matches. Unity's Find also follows
        /// slash-separated paths down the hierarchy.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            parentTransform?.Children.Remove(this);
            parentTransform = p ? p : null;
            parentTransform?.Children.Add(this);
            if (!worldPositionStays) return;
            SetPositionAndRotation(position, rotation);
            Vector3 parentScale = parentTransform ? parentTransform.lossyScale : Vector3.one;
            localScale = new(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
        }
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t; t = t.parent) if (t == other) return true;
            return false;
        }
        public Matrix4x4 localToWorldMatrix => parentTransform
            ? parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale)
            : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = localScale;
                Matrix4x4 inverse = Matrix4x4.Scale(new(1f / s.x, 1f / s.y, 1f / s.z)) * Matrix4x4.Rotate(Quaternion.Inverse(localRotation)) * Matrix4x4.Translate(-localPosition);
                return parentTransform ? inverse * parentTransform.worldToLocalMatrix : inverse;
            }
        }
        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public enum KeyCode { None = 0, C = 99, CapsLock = 301, LeftShift = 304 }
}
