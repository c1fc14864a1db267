// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and
// the messages the engine sends them. The life cycle is computed for real; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1 }

    public partial class Object
    {
        static int s_nextId;
        readonly int _id = ++s_nextId;
        internal bool _destroyed;
        string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public override string ToString() => name;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj._destroyed) return;
            Lifecycle.QueueDestroy(obj, t);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._keepOnLoad = true;
        }

        // Called when the object is destroyed; components and game objects tear down here.
        internal virtual void OnObjectDestroyed() { }

        /// <summary>
        /// Only GameObjects can be cloned in this stub: passing a component hands Clone a null
        /// source, which throws when its name is read. Unity instead clones the component's whole
        /// GameObject and returns the matching component on the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        // The game only instantiates prefab GameObjects.
        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)(Object)Lifecycle.Clone(original as GameObject, parent);

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var o in AllLive<T>())
                if (IsActiveObject(o)) return o;
            return null;
        }
        static bool IsActiveObject(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
            return true;
        }

        // Every live game object or component of type T, active or not, in creation order.
        internal static IEnumerable<T> AllLive<T>() where T : Object
        {
            var gos = Lifecycle.GameObjects.ToArray();
            foreach (var go in gos)
            {
                if (go._destroyed) continue;
                if (go is T tg) yield return tg;
                foreach (var c in go.ComponentsSnapshot())
                    if (!c._destroyed && c is T tc) yield return tc;
            }
        }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _keepOnLoad;
        bool _activeSelf = true;
        Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type tt = typeof(Transform);
            if (components != null)
                foreach (var t in components)
                    if (typeof(Transform).IsAssignableFrom(t)) tt = t;
            _transform = (Transform)Lifecycle.Create(tt);
            _transform._gameObject = this;
            _components.Add(_transform);
            Lifecycle.GameObjects.Add(this);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public Transform transform => _transform;
        /// <summary>
        /// Any string is accepted as a tag in this stub, while Unity throws when a tag not defined
        /// in the project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_destroyed && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Lifecycle.ActiveChanged(this, now);
        }

        internal Component[] ComponentsSnapshot() => _components.ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(_transform)) return _transform;
                var nt = (Transform)Lifecycle.Create(type);
                nt._gameObject = this;
                nt.TakeOver(_transform);
                _transform._destroyed = true;
                _transform = nt;
                _components[0] = nt;
                return nt;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            var c = (Component)Lifecycle.Create(type);
            c._gameObject = this;
            _components.Add(c);
            Lifecycle.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components)
                if (!c._destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components)
                if (!c._destroyed && c is T t) list.Add(t);
            foreach (var child in go._transform._children.ToArray())
                Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = _transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only the object's own name is compared in this stub, while Unity also accepts a path
        /// with '/' separators through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in Lifecycle.GameObjects.ToArray())
                if (!go._destroyed && go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        internal override void OnObjectDestroyed()
        {
            foreach (var child in _transform._children.ToArray())
                Lifecycle.DestroyNow(child.gameObject);
            foreach (var c in _components.ToArray())
                if (!(c is Transform)) Lifecycle.DestroyNow(c);
            _transform.SetParentRaw(null);
            _transform._destroyed = true;
            Lifecycle.GameObjects.Remove(this);
        }
    }

    public partial class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; } }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        internal override void OnObjectDestroyed()
        {
            Lifecycle.Removed(this);
            _gameObject?._components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && !_destroyed && gameObject.activeInHierarchy) Lifecycle.EnabledChanged(mb, value);
            }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started, _startQueued, _onEnableCalled;
        internal int _order;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        /// <summary>
        /// The routine is started whatever the object's state, while Unity refuses to start a
        /// coroutine on an inactive GameObject and logs an error instead.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            co.Advance();
            return co;
        }
        public void StopAllCoroutines()
        {
            foreach (var co in _coroutines) co._done = true;
            _coroutines.Clear();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only the one-type form exists in this stub, while Unity's RequireComponent also takes
        /// two or three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    /// <summary>
    /// Only two load types exist in this stub, while Unity's enum has more, such as
    /// AfterAssembliesLoaded and SubsystemRegistration.
    /// </summary>
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    // Inspector attributes: kept for the compiler, they change nothing at run time.
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    // The engine side of the life cycle: creation, messages, destruction and the per-frame passes.
    internal static class Lifecycle
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> s_pendingDestroy = new List<(Object, float)>();
        static readonly List<MonoBehaviour> s_deferredAwake = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_startQueue = new List<MonoBehaviour>();
        static readonly Dictionary<Type, Messages> s_messages = new Dictionary<Type, Messages>();
        internal static bool DeferAwake;
        internal static readonly List<Exception> Errors = new List<Exception>();

        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
            public int Order;
        }

        internal static Messages For(Type t)
        {
            if (s_messages.TryGetValue(t, out var m)) return m;
            m = new Messages
            {
                Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"),
                Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"), OnGUI = Find(t, "OnGUI"),
                OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"),
                OnApplicationQuit = Find(t, "OnApplicationQuit"),
            };
            var order = t.GetCustomAttribute<DefaultExecutionOrder>(true);
            m.Order = order != null ? order.order : 0;
            s_messages[t] = m;
            return m;
        }

        static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == 0) return mi;
            }
            return null;
        }

        internal static object Send(MonoBehaviour mb, MethodInfo mi)
        {
            if (mi == null) return null;
            try { return mi.Invoke(mb, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            return null;
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Console.WriteLine($"Exception: {e}");
        }

        internal static object Create(Type t) => Activator.CreateInstance(t, true);

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            mb._order = For(mb.GetType()).Order;
            // Kept in execution order: by [DefaultExecutionOrder], then creation.
            int at = Behaviours.FindLastIndex(b => b._order <= mb._order) + 1;
            Behaviours.Insert(at, mb);
            if (!mb.gameObject.activeInHierarchy) return;
            if (DeferAwake) { s_deferredAwake.Add(mb); return; }
            Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (mb._destroyed || mb._awoken) return;
            mb._awoken = true;
            Send(mb, For(mb.GetType()).Awake);
            if (!mb._destroyed && mb.enabled && mb.gameObject.activeInHierarchy) Enable(mb);
        }

        static void Enable(MonoBehaviour mb)
        {
            if (mb._onEnableCalled) return;
            mb._onEnableCalled = true;
            Send(mb, For(mb.GetType()).OnEnable);
            if (!mb._started && !mb._startQueued) { mb._startQueued = true; s_startQueue.Add(mb); }
        }

        static void Disable(MonoBehaviour mb)
        {
            if (!mb._onEnableCalled) return;
            mb._onEnableCalled = false;
            Send(mb, For(mb.GetType()).OnDisable);
        }

        // Runs the Awake/OnEnable held back while a scene was being built, in creation order.
        internal static void FlushDeferred()
        {
            var list = s_deferredAwake.ToArray();
            s_deferredAwake.Clear();
            foreach (var mb in list)
                if (!mb._destroyed && mb.gameObject.activeInHierarchy) Wake(mb);
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool on)
        {
            if (!mb._awoken) { if (on) Wake(mb); return; }
            if (on) Enable(mb); else Disable(mb);
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (var c in go.ComponentsSnapshot())
            {
                if (!(c is MonoBehaviour mb) || mb._destroyed) continue;
                if (active)
                {
                    if (!mb._awoken) { if (DeferAwake) s_deferredAwake.Add(mb); else Wake(mb); }
                    else if (mb.enabled) Enable(mb);
                }
                else
                {
                    Disable(mb);
                    mb.StopAllCoroutines();
                }
            }
            foreach (var child in go.transform._children.ToArray())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, active);
        }

        internal static void Removed(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            if (mb._onEnableCalled) Disable(mb);
            if (mb._awoken) Send(mb, For(mb.GetType()).OnDestroy);
            mb.StopAllCoroutines();
            Behaviours.Remove(mb);
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            s_pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            if (obj is GameObject go)
            {
                // The object's own behaviours get OnDisable before its children are torn down.
                foreach (var c in go.ComponentsSnapshot())
                    if (c is MonoBehaviour mb && mb._onEnableCalled) Disable(mb);
            }
            // Destroying a Transform here destroys its whole GameObject, while Unity refuses to
            // destroy a Transform component and logs an error.
            if (obj is Transform tr) { DestroyNow(tr.gameObject); return; }
            obj.OnObjectDestroyed();
            obj._destroyed = true;
        }

        // Start on every behaviour enabled since the last pass.
        internal static void RunStarts()
        {
            while (s_startQueue.Count > 0)
            {
                var list = s_startQueue.ToArray();
                s_startQueue.Clear();
                Array.Sort(list, CompareOrder);
                foreach (var mb in list)
                {
                    mb._startQueued = false;
                    // A behaviour disabled before its Start gets it when next enabled.
                    if (mb._destroyed || mb._started || !mb.isActiveAndEnabled) continue;
                    mb._started = true;
                    var r = Send(mb, For(mb.GetType()).Start);
                    if (r is IEnumerator e && !mb._destroyed) mb.StartCoroutine(e);
                }
            }
        }

        static int CompareOrder(MonoBehaviour a, MonoBehaviour b)
        {
            int c = a._order.CompareTo(b._order);
            return c != 0 ? c : a.GetInstanceID().CompareTo(b.GetInstanceID());
        }

        internal static void Broadcast(Func<Messages, MethodInfo> pick, bool startedOnly = true)
        {
            foreach (var mb in Behaviours.ToArray())
            {
                if (mb._destroyed || !mb.isActiveAndEnabled || (startedOnly && !mb._started)) continue;
                var mi = pick(For(mb.GetType()));
                if (mi != null) Send(mb, mi);
            }
        }

        internal static void RunCoroutines()
        {
            foreach (var mb in Behaviours.ToArray())
            {
                if (mb._destroyed || mb._coroutines.Count == 0) continue;
                foreach (var co in mb._coroutines.ToArray())
                {
                    if (co._done || mb._destroyed) continue;
                    if (co.Ready()) co.Advance();
                }
            }
        }

        internal static void EndOfFrame()
        {
            if (s_pendingDestroy.Count == 0) return;
            var due = new List<Object>();
            for (int i = 0; i < s_pendingDestroy.Count; i++)
                if (s_pendingDestroy[i].at <= Time.time) { due.Add(s_pendingDestroy[i].obj); s_pendingDestroy.RemoveAt(i); i--; }
            foreach (var o in due) DestroyNow(o);
        }

        // Destroys every root object, or only those not kept across scene loads.
        internal static void DestroyScene(bool all)
        {
            foreach (var go in GameObjects.ToArray())
                if (!go._destroyed && go.transform.parent == null && (all || !go._keepOnLoad)) DestroyNow(go);
            if (all) { s_pendingDestroy.Clear(); s_startQueue.Clear(); s_deferredAwake.Clear(); }
        }

        /// <summary>
        /// The clone keeps the source's name, while Unity appends "(Clone)". Components are added
        /// fresh through AddComponent, so their field values are not copied, unlike Unity, which
        /// copies serialized fields.
        /// </summary>
        internal static GameObject Clone(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name);
            go.tag = src.tag;
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.ComponentsSnapshot())
                if (!(c is Transform)) go.AddComponent(c.GetType());
            foreach (var child in src.transform._children.ToArray())
                Clone(child.gameObject, go.transform);
            // The copy is built active and only then given the source's activeSelf. So when its
            // parent is active and Awake is not deferred, components of an inactive source still
            // get Awake and OnEnable, then OnDisable. Unity leaves them unawakened until the clone
            // is activated.
            go.SetActive(src.activeSelf);
            return go;
        }
    }
}
