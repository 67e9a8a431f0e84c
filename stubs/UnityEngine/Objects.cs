// Stand-in for UnityEngine's object model: Object (live-object registry, destroyed objects compare
// equal to null), GameObject with components, Transform tree with world and local terms,
// Behaviour/MonoBehaviour, ScriptableObject and Resources. Destroy acts at once rather than at
// the end of the frame. UnloadScene is the stand-in's own call for the host: it destroys every
// root object not kept by DontDestroyOnLoad, as a scene change does.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId = 1;
        private int _id = _nextId++;
        internal bool Destroyed;
        public HideFlags hideFlags;
        public virtual string name { get; set; } = "";

        protected Object() { Live.Add(this); }

        public int GetInstanceID() => _id;
        /// <summary>Gives a memberwise copy its own id and registers it.</summary>
        internal void Renew() { _id = _nextId++; Destroyed = false; Live.Add(this); }
        public override string ToString() => name;

        private static bool Dead(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        /// <summary>
        /// Equals compares references only, so a destroyed object's Equals(null) is false here.
        /// Unity's Equals, like its == operator, counts a destroyed object as equal to null.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        internal virtual void OnDestroyed() { }

        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            o.Destroyed = true;
            Live.Remove(o);
            o.OnDestroyed();
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.Kept = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // The copy keeps the original's name, whereas Unity's Instantiate appends "(Clone)" to
            // it.
            var go = (original as GameObject ?? (original as Component)?.gameObject).Clone(null);
            go.transform.position = position;
            go.transform.rotation = rotation;
            return original is GameObject ? go as T : go.GetComponent(original.GetType()) as T;
        }

        /// <summary>For the host: ends the scene, destroying every root object that is not kept.</summary>
        public static void UnloadScene()
        {
            foreach (var go in Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.Kept).ToList()) Destroy(go);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        internal bool Kept;
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        private void Attach(Component c) { c.gameObject = this; _components.Add(c); c.OnAdded(); }
        internal void Detach(Component c) => _components.Remove(c);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => _components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() where T : class => _components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool inactive, List<T> into) where T : class
        {
            if (!inactive && !go.activeSelf) return;
            into.AddRange(go._components.OfType<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, inactive, into);
        }
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>A primitive with a mesh, a renderer and, for every shape, a box collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            // Unlike Unity, which gives a sphere a SphereCollider, a capsule or cylinder a
            // CapsuleCollider, and a plane or quad a MeshCollider, this stub adds a box collider
            // to every shape.
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, activeSelf = activeSelf };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in _components)
                if (!(c is Transform)) copy.Attach(c.CloneFor());
            foreach (var child in transform.Children.ToList()) child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToList()) Destroy(child.gameObject);
            foreach (var c in _components.ToList()) Destroy(c);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }

        /// <summary>Called when the component is added, where Unity would call Awake.</summary>
        internal virtual void OnAdded() { }
        internal virtual Component CloneFor()
        {
            var c = (Component)MemberwiseClone();
            c.Renew();
            return c;
        }

        internal override void OnDestroyed() { gameObject?.Detach(this); if (!(this is Transform)) OnRemoved(); }
        /// <summary>Called when the component is destroyed, where Unity would call OnDestroy.</summary>
        internal virtual void OnRemoved() { }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p != null && p.Destroyed) p = null;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, other)) return true;
            return false;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        /// <summary>The parents' scales multiplied axis by axis, ignoring skew from rotated parents.</summary>
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    }
}
