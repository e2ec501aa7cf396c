// Stand-in for the Unity engine: objects, game objects, components, behaviours and the transform
// hierarchy. Destroy is immediate here (Unity waits for the end of the frame).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public int GetInstanceID() { return id; }

        // A destroyed object reads as null, as Unity's own equality does.
        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Plain reference equality here, so a destroyed object's Equals(null) is false; Unity's
        /// Equals applies the same destroyed-reads-as-null test that == uses.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Component component)
            {
                component.gameObject.RemoveComponent(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        // Live objects only: components of active game objects, or the active game objects.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T self)
                {
                    found.Add(self);
                }
                foreach (Component c in go.Components)
                {
                    if (c is T match)
                    {
                        found.Add(match);
                    }
                }
            }
            return found.ToArray();
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        // Every game object not yet destroyed, in creation order.
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool selfActive = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            Live.Add(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        public bool activeInHierarchy { get { return selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // The collider Unity gives each primitive, in the primitive's own unit size.
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                // Unity gives Plane and Quad a MeshCollider; this stub fits a flat BoxCollider
                // instead, 10 by 10 for the plane and 1 by 1 for the quad, with zero thickness.
                case PrimitiveType.Plane:
                    go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f);
                    break;
                default:
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
                    break;
            }
            return go;
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            // A behaviour wakes at once when its object is active, else when it is activated.
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.Wake();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (c is T match)
                {
                    return match;
                }
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in Components)
            {
                if (c is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too here; Unity's GetComponentInParent without
            // includeInactive returns only components on active game objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(GetComponents<T>());
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        public void SetActive(bool value)
        {
            if (selfActive == value)
            {
                return;
            }
            var behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            var wasOn = Array.ConvertAll(behaviours, b => b.isActiveAndEnabled);
            selfActive = value;
            // Behaviours that change state with the hierarchy get Awake, OnEnable or OnDisable.
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour b = behaviours[i];
                if (b.gameObject.activeInHierarchy && !b.Awoken)
                {
                    b.Wake();
                }
                else if (b.Awoken && b.isActiveAndEnabled != wasOn[i])
                {
                    b.Send(wasOn[i] ? "OnDisable" : "OnEnable");
                }
            }
        }

        internal void RemoveComponent(Component component)
        {
            if (component is Transform)
            {
                return; // Unity refuses to destroy a transform on its own.
            }
            if (component is MonoBehaviour behaviour)
            {
                behaviour.Farewell();
            }
            Components.Remove(component);
            component.destroyed = true;
        }

        // Children go first; every behaviour gets its messages before anything reads as null.
        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component c in Components)
            {
                if (c is MonoBehaviour behaviour)
                {
                    behaviour.Farewell();
                }
            }
            foreach (Component c in Components)
            {
                c.destroyed = true;
            }
            transform.Detach();
            Live.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get { return on; }
            set
            {
                if (on == value)
                {
                    return;
                }
                on = value;
                if (this is MonoBehaviour b && b.Awoken && gameObject.activeInHierarchy)
                {
                    b.Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled { get { return on && !destroyed && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        // Message methods by type and name; null where the type chain has none.
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool Awoken, Started;

        internal void Wake()
        {
            Send("Awake");
            // Marked after Awake, so disabling itself there sends no OnDisable (nor OnEnable).
            Awoken = true;
            if (enabled && !destroyed)
            {
                Send("OnEnable");
            }
        }

        // Before destruction: OnDisable if it was running, then OnDestroy if it ever woke.
        internal void Farewell()
        {
            if (!Awoken)
            {
                return;
            }
            if (isActiveAndEnabled)
            {
                Send("OnDisable");
            }
            Send("OnDestroy");
        }

        // Calls the parameterless instance method of that name, private or public, anywhere in the
        // type chain. An exception is logged and the caller goes on, as in Unity.
        internal void Send(string message)
        {
            MethodInfo method = Find(GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException error)
            {
                Console.Error.WriteLine("[Error : Unity] " + GetType().Name + "." + message + ": " + error.InnerException);
            }
        }

        static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo method))
            {
                return method;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
            }
            messages[(type, message)] = method;
            return method;
        }
    }

    // Local position, rotation and scale relative to the parent; world values are composed on
    // every read, so a moved parent carries its children at once.
    public sealed class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        // Exact for uniform scales; with non-uniform scale under rotation Unity's is approximate too.
        public Vector3 lossyScale { get { return parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); } }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? p : parentTransform.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
        }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        // Keeping the world pose recomputes the locals under the new parent; otherwise the locals
        // stay and the world pose follows the new parent.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            Detach();
            parentTransform = newParent;
            if (newParent != null)
            {
                newParent.Children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = newParent == null ? worldScale : Divide(worldScale, newParent.lossyScale);
            }
        }

        // True for the transform itself too, as in Unity.
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        internal void Detach()
        {
            parentTransform?.Children.Remove(this);
            parentTransform = null;
        }

        // A zero scale axis maps everything to 0 there, so dividing by it gives 0, not infinity.
        static Vector3 Divide(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);
        }
    }
}
