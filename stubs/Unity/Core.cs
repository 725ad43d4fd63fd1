// Plain stand-in for the game engine's object model (UnityEngine): only the members the add-on uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();

        private int _id;
        private string _name = "";
        internal bool _destroyed;

        public Object()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }

        // Objects made by `new` get positive ids, clones from Instantiate negative ones.
        public int GetInstanceID() { return _id; }

        internal static bool IsNull(Object o) { return ReferenceEquals(o, null) || o._destroyed; }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object o) { return o is Object ? this == (Object)o : o == null && IsNull(this); }
        public override int GetHashCode() { return _id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, false); }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            Component comp = original as Component;
            GameObject go = original as GameObject ?? (comp != null ? comp.gameObject : null);
            if (go == null)
            {
                // The copy is a shallow member copy, so fields holding lists, arrays or other
                // reference types are shared with the original; Unity instead copies the object's
                // serialized data into the new instance.
                Object copy = (Object)original.MemberwiseClone();
                copy.Register(true);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject clone = go.CloneTree(parent, worldPositionStays);
            clone.name = go.name + "(Clone)";
            if (clone.activeInHierarchy) GameObject.Activate(clone, true);
            if (comp == null) return (T)(Object)clone;
            return (T)(Object)clone._components[go._components.IndexOf(comp)];
        }

        private void Register(bool clone)
        {
            _id = clone ? -(++_nextId) : ++_nextId;
            _destroyed = false;
            Live.Add(this);
        }

        internal static Object CloneOf(Object o)
        {
            Object c = (Object)o.MemberwiseClone();
            c.Register(true);
            return c;
        }

        // Destruction takes effect at once here (the engine defers it to the end of the frame).
        public static void Destroy(Object obj) { DestroyImmediate(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            GameObject go = obj as GameObject;
            if (go != null) { go.DestroyTree(); return; }
            Component c = obj as Component;
            if (c != null)
            {
                // Destroying a Transform is silently ignored here; Unity also refuses to remove it
                // but logs an error.
                if (c is Transform) return;
                c.gameObject.RemoveComponent(c);
                return;
            }
            obj.Kill();
        }

        internal void Kill()
        {
            _destroyed = true;
            Live.Remove(this);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        private Transform _transform;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get { return _transform; } }
        public int layer { get; set; }
        public bool activeSelf { get { return _activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf || _destroyed) return false;
                Transform p = _transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) Activate(this, !was);
        }

        // Sends Awake/OnEnable or OnDisable through a subtree whose active-in-hierarchy state flipped.
        internal static void Activate(GameObject go, bool active)
        {
            foreach (Component c in go._components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null || IsNull(mb)) continue;
                if (active) mb.Wake();
                else if (mb.enabled && mb._awake) { mb.StopAllCoroutines(); Lifecycle.Call(mb, "OnDisable"); }
            }
            foreach (Transform child in go._transform._children.ToArray())
                if (child.gameObject._activeSelf) Activate(child.gameObject, active);
        }

        private void Attach(Component c)
        {
            c._go = this;
            if (c is Transform) { _transform = (Transform)c; _components.Insert(0, c); }
            else _components.Add(c);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(_transform)) return _transform;
                Transform old = _transform, nt = (Transform)Activator.CreateInstance(type, true);
                nt.CopyFrom(old);
                _components.Remove(old);
                old.Kill();
                Attach(nt);
                return nt;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                Lifecycle.Register(mb);
                if (activeInHierarchy) mb.Wake();
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null && mb._awake)
            {
                if (mb.enabled && activeInHierarchy) Lifecycle.Call(mb, "OnDisable");
                Lifecycle.Call(mb, "OnDestroy");
            }
            _components.Remove(c);
            c.Kill();
        }

        internal void DestroyTree()
        {
            if (activeInHierarchy)
                foreach (Component c in _components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !IsNull(mb) && mb._awake && mb.enabled) Lifecycle.Call(mb, "OnDisable");
                }
            foreach (Component c in _components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null && !IsNull(mb) && mb._awake) Lifecycle.Call(mb, "OnDestroy");
            }
            foreach (Transform child in _transform._children.ToArray())
                if (!IsNull(child)) child.gameObject.DestroyTree();
            if (_transform._parent != null) _transform._parent._children.Remove(_transform);
            _transform._parent = null;
            foreach (Component c in _components) c.Kill();
            Kill();
        }

        internal GameObject CloneTree(Transform parent, bool worldPositionStays)
        {
            GameObject g = (GameObject)CloneOf(this);
            typeof(GameObject).GetField("_components", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(g, new List<Component>());
            g._transform = null;
            foreach (Component c in _components)
            {
                // Each component is a shallow member copy, so a field that points at an object
                // inside the original hierarchy still points at the original after cloning; Unity
                // remaps such references to the matching objects in the clone.
                Component k = (Component)CloneOf(c);
                if (k is Transform)
                {
                    Transform t = (Transform)k;
                    t.ResetLinks();
                }
                g.Attach(k);
                if (k is MonoBehaviour)
                {
                    ((MonoBehaviour)k).ResetState();
                    Lifecycle.Register((MonoBehaviour)k);
                }
            }
            if (parent != null) g._transform.SetParentQuiet(parent, worldPositionStays);
            foreach (Transform child in _transform._children)
            {
                GameObject cc = child.gameObject.CloneTree(null, false);
                cc._transform.SetParentQuiet(g._transform, false);
            }
            return g;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components) if (c is T && !IsNull(c)) return (T)(object)c;
            return default(T);
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in _components) if (c.GetType().Name == type && !IsNull(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in _components) if (c is T && !IsNull(c)) list.Add((T)(object)c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (Component c in g._components) if (c is T && !IsNull(c)) list.Add((T)(object)c);
            foreach (Transform child in g._transform._children) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;

        public GameObject gameObject { get { return _go; } }
        public Transform transform { get { return _go != null ? _go.transform : null; } }

        public override string name
        {
            get { return _go != null ? _go.name : base.name; }
            set { if (_go != null) _go.name = value; else base.name = value; }
        }

        public T GetComponent<T>() { return _go.GetComponent<T>(); }
        public Component GetComponent(string type) { return _go.GetComponent(type); }
        public T[] GetComponents<T>() { return _go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return _go.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return _go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return _go.GetComponentInParent<T>(false); }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                MonoBehaviour mb = this as MonoBehaviour;
                if (mb == null || !mb._awake || _go == null || !_go.activeInHierarchy) return;
                Lifecycle.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled { get { return _enabled && _go != null && _go.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awake, _started;
        internal List<Coroutine> _routines = new List<Coroutine>();

        internal void ResetState()
        {
            _awake = _started = false;
            _routines = new List<Coroutine>();
        }

        internal void Wake()
        {
            if (!_awake)
            {
                _awake = true;
                Lifecycle.Call(this, "Awake");
            }
            if (enabled && !IsNull(this)) Lifecycle.Call(this, "OnEnable");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine);
            if (c.MoveNext()) _routines.Add(c);
            return c;
        }

        public void StopAllCoroutines() { _routines.Clear(); }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator _routine;
        private float _wakeAt;

        internal Coroutine(IEnumerator routine) { _routine = routine; }

        internal bool Ready { get { return Time.time >= _wakeAt; } }

        internal bool MoveNext()
        {
            if (!_routine.MoveNext()) return false;
            WaitForSeconds w = _routine.Current as WaitForSeconds;
            // Only WaitForSeconds delays the next step; any other yielded value, a nested
            // Coroutine included, resumes on the next frame, whereas Unity waits for a yielded
            // Coroutine to finish first.
            _wakeAt = w != null ? Time.time + w.Seconds : 0f;
            return true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        internal Vector3 _lp;
        internal Quaternion _lr = Quaternion.identity;
        internal Vector3 _ls = Vector3.one;

        internal void ResetLinks()
        {
            _parent = null;
            _children = new List<Transform>();
        }

        internal virtual void CopyFrom(Transform o)
        {
            _lp = o._lp; _lr = o._lr; _ls = o._ls;
            _parent = o._parent;
            _children = o._children;
            if (_parent != null) _parent._children[_parent._children.IndexOf(o)] = this;
            foreach (Transform c in _children) c._parent = this;
        }

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public int childCount { get { return _children.Count; } }

        public Transform GetChild(int index) { return _children[index]; }

        public IEnumerator GetEnumerator() { return _children.ToArray().GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            SetParentQuiet(p, worldPositionStays);
            if (was != gameObject.activeInHierarchy) GameObject.Activate(gameObject, !was);
        }

        internal void SetParentQuiet(Transform p, bool worldPositionStays)
        {
            for (Transform t = p; t != null; t = t._parent)
                if (t == this) throw new InvalidOperationException("Cannot parent a transform under itself.");
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            if (_parent != null) _parent._children.Remove(this);
            _parent = p;
            if (p != null) p._children.Add(this);
            if (!worldPositionStays) return;
            position = wp;
            rotation = wr;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            _ls = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
        }

        /// <summary>
        /// Root transforms always report index 0 here, and SetSiblingIndex leaves them untouched,
        /// unlike Unity, which keeps and reorders the roots of a scene.
        /// </summary>
        public int GetSiblingIndex() { return _parent != null ? _parent._children.IndexOf(this) : 0; }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            List<Transform> list = _parent._children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }


        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t._children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public virtual Vector3 localPosition { get { return _lp; } set { _lp = value; } }
        public Quaternion localRotation { get { return _lr; } set { _lr = Quaternion.Normalize(value); } }
        public Vector3 localScale { get { return _ls; } set { _ls = value; } }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? _lr : _parent.rotation * _lr; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls); }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, _lr, _ls);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
    }

    // localPosition follows the anchors: the pivot sits at anchoredPosition from the anchor point
    // inside the parent's rect.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        internal override void CopyFrom(Transform o)
        {
            base.CopyFrom(o);
            anchoredPosition = (Vector2)o._lp - AnchorRef();
        }

        private Rect ParentRect()
        {
            RectTransform p = _parent as RectTransform;
            return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        private Vector2 AnchorRef()
        {
            Rect pr = ParentRect();
            return new Vector2(pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                               pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }

        public override Vector3 localPosition
        {
            get { Vector2 a = AnchorRef() + anchoredPosition; return new Vector3(a.x, a.y, _lp.z); }
            set { anchoredPosition = (Vector2)value - AnchorRef(); _lp = new Vector3(0f, 0f, value.z); }
        }

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect();
                Vector2 size = new Vector2(pr.width * (anchorMax.x - anchorMin.x), pr.height * (anchorMax.y - anchorMin.y)) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in Object.Live) if (o is T && !Object.IsNull(o)) list.Add((T)o);
            return list.ToArray();
        }
    }

    // Registry of live MonoBehaviours and the reflective calls of their messages.
    internal static class Lifecycle
    {
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> Methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        internal static void Register(MonoBehaviour mb) { All.Add(mb); }

        internal static void Call(MonoBehaviour mb, string message)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(mb.GetType(), message);
            MethodInfo m;
            if (!Methods.TryGetValue(key, out m))
            {
                for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
