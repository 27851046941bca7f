// Stand-in for the Unity engine's object model: named objects, GameObject hierarchies, components,
// Instantiate (a copy of the whole hierarchy with its components' field values), Destroy with Unity's
// fake null, active flags and the per-frame calls (Awake, Start, Update, LateUpdate, FixedUpdate, OnDestroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    /// <summary>AddComponent adds the required components first when the object lacks them, as in Unity.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t0, Type t1) { m_Type0 = t0; m_Type1 = t1; }
        public RequireComponent(Type t0, Type t1, Type t2) { m_Type0 = t0; m_Type1 = t1; m_Type2 = t2; }
    }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool _destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            if (this is not GameObject && this is not Component)
            {
                Resources.Track(this);
            }
        }

        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            var an = ReferenceEquals(a, null) || a._destroyed;
            var bn = ReferenceEquals(b, null) || b._destroyed;
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && _destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, null, null);
        /// <summary>
        /// worldPositionStays is ignored in this stub: the copy is parented with its local position
        /// kept, while Unity, when it is true, keeps the original's world position instead.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, position, rotation);
        public static Object Instantiate(Object original) => Engine.Clone(original, null, null, null);

        public static void Destroy(Object o) => Engine.DestroyAtEndOfFrame(o);
        public static void Destroy(Object o, float t) => Engine.DestroyLater(o, t);
        public static void DestroyImmediate(Object o) => Engine.Destroy(o);
        /// <summary>
        /// allowAssets is ignored in this stub, which destroys any object the same way, whereas
        /// Unity refuses to destroy an asset with DestroyImmediate unless allowAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowAssets) => Engine.Destroy(o);
        /// <summary>
        /// Empty body in this stub, so Engine.Reset destroys such an object along with all the
        /// rest; Unity instead keeps the object's root alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// Only components are searched in this stub, so FindObjectsOfType&lt;GameObject&gt; gives
        /// an empty array, unlike Unity, which returns the active game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        // Shallow copy used by Instantiate for non-GameObject assets (materials, meshes, ...).
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            Engine.Renumber(copy);
            copy.name = name + "(Clone)";
            Resources.Track(copy);
            return copy;
        }
        internal void SetId(int id) => typeof(Object).GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, id);
        internal static int NewId() => _nextId++;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform among the components takes the Transform's place, as in Unity.
            var rect = Array.Find(components, t => typeof(RectTransform).IsAssignableFrom(t));
            Components.Add(rect != null ? (Transform)Activator.CreateInstance(rect, true) : new Transform());
            Components[0]._gameObject = this;
            Components[0].name = name;
            Engine.Objects.Add(this);
            foreach (var t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Fixed value in this stub: every object reports the same Scene, named "main" and always
        /// valid, while Unity returns the scene the object actually belongs to.
        /// </summary>
        public Scene scene => default;

        public void SetActive(bool value)
        {
            if (_active == value)
            {
                return;
            }
            _active = value;
            // SetActive(false) calls no OnDisable here, and SetActive(true) wakes only components
            // never awoken, so OnEnable does not run again on reactivation; Unity calls OnDisable
            // and OnEnable on the enabled behaviours every time the object is deactivated and
            // reactivated.
            if (value)
            {
                Engine.AwakeTree(this);
            }
        }

        public bool CompareTag(string t) => tag == t;

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // One transform per object: a RectTransform replaces a plain Transform, else nothing is added.
                if (type.IsInstanceOfType(transform))
                {
                    return null;
                }
                var rt = (Transform)Activator.CreateInstance(type, true);
                rt._gameObject = this;
                transform.MoveInto(rt);
                Components[0] = rt;
                return rt;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (t != null && t != type && GetComponent(t) == null && !(typeof(Transform).IsAssignableFrom(t) && t.IsInstanceOfType(transform)))
                    {
                        AddComponent(t);
                    }
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            c.name = name;
            Components.Add(c);
            if (activeInHierarchy)
            {
                Engine.Awake(c);
            }
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type t) => Components.FirstOrDefault(c => !c._destroyed && t.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => Components.Where(c => !c._destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> list) { list.Clear(); list.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type t) => Engine.Tree(this, false).SelectMany(g => g.Components).FirstOrDefault(c => !c._destroyed && t.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Engine.Tree(this, includeInactive).SelectMany(g => g.Components).Where(c => !c._destroyed).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> list) { list.Clear(); list.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> list) => GetComponentsInChildren(false, list);
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o._destroyed))
                {
                    return c;
                }
            }
            return default;
        }
        /// <summary>
        /// includeInactive is ignored in this stub, and neither overload checks whether the objects
        /// on the way up are active, while Unity's overload without includeInactive skips
        /// components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentInParent<T>();
        /// <summary>
        /// includeInactive is ignored in this stub: components on inactive parents are always
        /// included, while Unity leaves them out when it is false.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
            {
                list.AddRange(t.gameObject.GetComponents<T>());
            }
            return list.ToArray();
        }

        /// <summary>
        /// Only whole names are compared in this stub; Unity also accepts a path separated by '/'
        /// to find a child under a named parent.
        /// </summary>
        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(g => g && g.name == name && g.activeInHierarchy);

        /// <summary>
        /// options is ignored in this stub, so a message that no component receives passes
        /// silently, whereas Unity logs an error for it under RequireReceiver.
        /// </summary>
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in Components.ToArray())
            {
                c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, value == null ? null : new[] { value });
            }
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public struct Scene { public string name => "main"; public bool IsValid() => true; }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public new string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);
        public Component GetComponent(Type t) => _gameObject.GetComponent(t);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T c) => _gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> list) => _gameObject.GetComponents(list);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> list) => _gameObject.GetComponentsInChildren(includeInactive, list);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => _gameObject.SendMessage(method, value, options);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (value && gameObject != null && gameObject.activeInHierarchy)
                {
                    Engine.Awake(this);
                    Engine.Call(this, "OnEnable");
                }
                else if (!value)
                {
                    // OnDisable runs here on any disable, even for a behaviour on an inactive
                    // object or one never awoken; Unity calls it only on a behaviour that was
                    // active and enabled.
                    Engine.Call(this, "OnDisable");
                }
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private readonly List<(IEnumerator it, float wait)> _routines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Routine = routine };
            if (Engine.Advance(routine, out var wait))
            {
                _routines.Add((routine, wait));
            }
            return c;
        }
        public void StopCoroutine(Coroutine c) => _routines.RemoveAll(r => r.it == c?.Routine);
        public void StopCoroutine(IEnumerator c) => _routines.RemoveAll(r => r.it == c);
        public void Invoke(string method, float time) => Engine.Later(time, this, () => Engine.Call(this, method));
        public void InvokeRepeating(string method, float time, float rate) => Engine.Repeat(time, rate, this, () => Engine.Call(this, method));
        public void CancelInvoke() => Engine.CancelFor(this);
        /// <summary>
        /// The method name is ignored in this stub: every pending Invoke and InvokeRepeating of
        /// this behaviour is cancelled, unlike Unity, which cancels only the calls of the named
        /// method.
        /// </summary>
        public void CancelInvoke(string method) => Engine.CancelFor(this);

        internal void StepRoutines()
        {
            foreach (var r in _routines.ToArray())
            {
                if (Time.time < r.wait)
                {
                    continue;
                }
                _routines.Remove(r);
                if (Engine.Advance(r.it, out var wait))
                {
                    _routines.Add((r.it, wait));
                }
            }
        }
    }

    public class Coroutine { internal IEnumerator Routine; }
    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float s) { Seconds = s; } }
    public class WaitForFixedUpdate : YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This stub has no time scale, so the unscaled delta is always the same as deltaTime.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error] " + m);
    }

    public static class Application
    {
        /// <summary>
        /// Fixed values in this stub; Unity reports whether the player is really running, the
        /// version set for the application and whether its window really has focus.
        /// </summary>
        public static bool isPlaying => true;
        public static string version => "0.221.4";
        public static bool isFocused => true;
    }

    /// <summary>
    /// The stand-in's own engine loop: the host (the example, the tests) calls Step to run a frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        private static readonly HashSet<Component> Awoken = new();
        private static readonly HashSet<Component> Started = new();
        private static readonly List<(float at, float rate, Object owner, Action act)> Timers = new();

        /// <summary>Runs one frame of dt seconds: Start, FixedUpdate, Update, LateUpdate, timers.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (var b in Live())
            {
                if (Started.Add(b))
                {
                    Call(b, "Start");
                }
            }
            // fixedDeltaTime is overwritten with the frame's dt and FixedUpdate runs exactly once
            // per Step, whereas Unity keeps its own fixed timestep and runs FixedUpdate zero or
            // more times a frame to keep up with it.
            Time.deltaTime = Time.fixedDeltaTime = dt;
            foreach (var b in Live()) Call(b, "FixedUpdate");
            Physics.Step(dt);
            Time.deltaTime = dt;
            foreach (var b in Live()) Call(b, "Update");
            foreach (var b in Live()) b.StepRoutines();
            foreach (var b in Live()) Call(b, "LateUpdate");
            foreach (var t in Timers.ToArray())
            {
                if (t.owner is not null && !t.owner)
                {
                    Timers.Remove(t);
                    continue;
                }
                if (Time.time >= t.at)
                {
                    Timers.Remove(t);
                    if (t.rate > 0)
                    {
                        Timers.Add((t.at + t.rate, t.rate, t.owner, t.act));
                    }
                    t.act();
                }
            }
            FlushDestroyed();
            Objects.RemoveAll(g => g._destroyed);
            Input.EndFrame();
        }

        /// <summary>Runs frames for the given seconds.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (var t = 0f; t < seconds - 1e-4f; t += dt)
            {
                Step(dt);
            }
        }

        /// <summary>Every live root object (no parent), for a host that looks around the scene.</summary>
        public static IEnumerable<GameObject> Roots => Objects.Where(g => g && g.transform.parent == null).ToArray();

        private static MonoBehaviour[] Live() =>
            Objects.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.Components.ToArray())
                   .OfType<MonoBehaviour>().Where(b => b && b.enabled).ToArray();

        internal static void Later(float t, Object owner, Action a) => Timers.Add((Time.time + t, 0, owner, a));
        internal static void Repeat(float t, float rate, Object owner, Action a) => Timers.Add((Time.time + t, rate, owner, a));
        internal static void CancelFor(Object owner) => Timers.RemoveAll(t => ReferenceEquals(t.owner, owner));

        internal static bool Advance(IEnumerator it, out float wait)
        {
            wait = Time.time;
            if (!it.MoveNext())
            {
                return false;
            }
            // Only WaitForSeconds delays a coroutine in this stub; any other yielded value, such
            // as a nested IEnumerator, a Coroutine, WaitForFixedUpdate or WaitForEndOfFrame,
            // resumes it at the next frame's step, whereas Unity waits for a nested coroutine to
            // finish and for the others to reach their point in the frame.
            if (it.Current is WaitForSeconds w)
            {
                wait = Time.time + w.Seconds;
            }
            return true;
        }

        internal static void Call(Component c, string method)
        {
            for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    if (m.ReturnType == typeof(IEnumerator) && c is MonoBehaviour mb)
                    {
                        mb.StartCoroutine((IEnumerator)m.Invoke(c, null));
                        return;
                    }
                    try
                    {
                        m.Invoke(c, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Console.WriteLine($"[Error] {c.GetType().Name}.{method}: {e.InnerException}");
                    }
                    return;
                }
            }
        }

        internal static void Awake(Component c)
        {
            // Awake once, disabled or not; OnEnable only for one enabled before and after its Awake.
            if (c is MonoBehaviour b && Awoken.Add(c))
            {
                var enabled = b.enabled && !c._destroyed;
                Call(c, "Awake");
                if (enabled && b.enabled && !c._destroyed)
                {
                    Call(c, "OnEnable");
                }
            }
        }

        internal static void AwakeTree(GameObject g)
        {
            foreach (var o in Tree(g, false).ToArray())
            {
                foreach (var c in o.Components.ToArray())
                {
                    Awake(c);
                }
            }
        }

        internal static IEnumerable<GameObject> Tree(GameObject g, bool includeInactive)
        {
            if (g == null || (!includeInactive && !g.activeSelf))
            {
                yield break;
            }
            yield return g;
            foreach (var child in g.transform.Children.ToArray())
            {
                foreach (var x in Tree(child.gameObject, includeInactive))
                {
                    yield return x;
                }
            }
        }

        // Unity destroys at the end of the frame: until then the object still answers.
        private static readonly List<Object> Doomed = new();
        internal static void DestroyAtEndOfFrame(Object o)
        {
            if (!ReferenceEquals(o, null))
            {
                Doomed.Add(o);
            }
        }

        private static void FlushDestroyed()
        {
            while (Doomed.Count > 0)
            {
                var batch = Doomed.ToArray();
                Doomed.Clear();
                foreach (var o in batch)
                {
                    Destroy(o);
                }
            }
        }

        internal static void DestroyLater(Object o, float t)
        {
            if (t <= 0)
            {
                DestroyAtEndOfFrame(o);
            }
            else
            {
                Later(t, null, () => Destroy(o));
            }
        }

        internal static void Destroy(Object o)
        {
            if (ReferenceEquals(o, null) || o._destroyed)
            {
                return;
            }
            if (o is GameObject g)
            {
                foreach (var child in g.transform.Children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (var c in g.Components.ToArray().Reverse())
                {
                    DestroyComponent(c);
                }
                g._destroyed = true;
                g.transform.SetParent(null);
                return;
            }
            if (o is Transform tr)
            {
                Destroy(tr.gameObject);
                return;
            }
            if (o is Component comp)
            {
                DestroyComponent(comp);
                comp.gameObject?.Components.Remove(comp);
                return;
            }
            o._destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c._destroyed)
            {
                return;
            }
            if (c is MonoBehaviour && Awoken.Contains(c))
            {
                if (((Behaviour)c).enabled)
                {
                    Call(c, "OnDisable");
                }
                Call(c, "OnDestroy");
            }
            c._destroyed = true;
            Awoken.Remove(c);
            Started.Remove(c);
            CancelFor(c);
        }

        internal static void Renumber(Object o) => o.SetId(Object.NewId());

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original is Component comp)
            {
                var go = (GameObject)Clone(comp.gameObject, parent, position, rotation);
                var index = comp.gameObject.Components.IndexOf(comp);
                return go.Components[index];
            }
            if (original is not GameObject src)
            {
                return original.CloneAsset();
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(src, map);
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component c && c is not Transform)
                {
                    CopyFields(c, (Component)pair.Value, c.GetType(), map);
                }
            }
            copy.name = src.name + "(Clone)";
            var t = copy.transform;
            t.SetParent(parent, false);
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent == null)
            {
                t.position = src.transform.position;
                t.rotation = src.transform.rotation;
            }
            if (copy.activeInHierarchy)
            {
                AwakeTree(copy);
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var dst = src.transform is RectTransform
                ? new GameObject(src.name, src.transform.GetType()) { layer = src.layer, tag = src.tag }
                : new GameObject(src.name) { layer = src.layer, tag = src.tag };
            if (src.transform is RectTransform srt)
            {
                ((RectTransform)dst.transform).CopyLayout(srt);
            }
            dst.SetActiveSilently(src.activeSelf);
            map[src] = dst;
            map[src.transform] = dst.transform;
            var st = src.transform;
            dst.transform.localPosition = st.localPosition;
            dst.transform.localRotation = st.localRotation;
            dst.transform.localScale = st.localScale;
            foreach (var c in src.Components.Skip(1))
            {
                if (c._destroyed)
                {
                    continue;
                }
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc._gameObject = dst;
                if (nc is Behaviour nb && !((Behaviour)c).enabled)
                {
                    nb.SetEnabledSilently(false);
                }
                dst.Components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in st.Children.ToArray())
            {
                if (!child.gameObject._destroyed)
                {
                    CopyTree(child.gameObject, map).transform.SetParent(dst.transform, false);
                }
            }
            return dst;
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();

        private static FieldInfo[] Fields(Type t)
        {
            if (!FieldCache.TryGetValue(t, out var f))
            {
                var list = new List<FieldInfo>();
                for (var x = t; x != null && x != typeof(Component) && x != typeof(object); x = x.BaseType)
                {
                    list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                }
                FieldCache[t] = f = list.Where(fi => !fi.Name.StartsWith("_routines") && !typeof(Delegate).IsAssignableFrom(fi.FieldType)).ToArray();
            }
            return f;
        }

        private static void CopyFields(object src, object dst, Type t, Dictionary<object, object> map)
        {
            foreach (var f in Fields(t))
            {
                var ns = f.DeclaringType.Namespace;
                var engine = ns == null || ns.StartsWith("UnityEngine") || ns == "TMPro";
                var serialized = (f.IsPublic && !f.IsNotSerialized) || f.IsDefined(typeof(SerializeField));
                // The engine's and the game stand-in's components copy all their state; a plug-in's script only what Unity serializes.
                if (engine ? (f.IsInitOnly && ns != null) : !serialized)
                {
                    continue;
                }
                f.SetValue(dst, CopyValue(f.GetValue(src), map, serialized));
            }
        }

        // Unity serializes public fields: references inside the hierarchy point at the copy,
        // [Serializable] classes and lists are copied, everything else is shared.
        private static object CopyValue(object v, Dictionary<object, object> map, bool serialized)
        {
            if (v == null)
            {
                return null;
            }
            if (map.TryGetValue(v, out var mapped))
            {
                return mapped;
            }
            var type = v.GetType();
            if (v is Object || type.IsPrimitive || v is string || type.IsEnum || !serialized)
            {
                return v;
            }
            if (v is Array arr)
            {
                var na = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (var i = 0; i < arr.Length; i++)
                {
                    na.SetValue(CopyValue(arr.GetValue(i), map, true), i);
                }
                return na;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var x in (IList)v)
                {
                    nl.Add(CopyValue(x, map, true));
                }
                return nl;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System"))
            {
                var copy = type.IsValueType ? v : Activator.CreateInstance(type, true);
                if (type.IsValueType)
                {
                    var boxed = v;
                    foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        f.SetValue(boxed, CopyValue(f.GetValue(v), map, true));
                    }
                    return boxed;
                }
                map[v] = copy;
                foreach (var f in AllFields(type))
                {
                    f.SetValue(copy, CopyValue(f.GetValue(v), map, true));
                }
                return copy;
            }
            return v;
        }

        private static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (var x = t; x != null && x != typeof(object); x = x.BaseType)
            {
                foreach (var f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return f;
                }
            }
        }

        /// <summary>Removes every object: a fresh, empty scene.</summary>
        public static void Reset()
        {
            foreach (var g in Objects.ToArray())
            {
                Destroy(g);
            }
            Objects.Clear();
            Timers.Clear();
            Doomed.Clear();
            Input.Reset();
            Physics.ResetState();
        }
    }

    internal static class EngineExtensions
    {
        internal static void SetActiveSilently(this GameObject g, bool v) =>
            typeof(GameObject).GetField("_active", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(g, v);
        internal static void SetEnabledSilently(this Behaviour b, bool v) =>
            typeof(Behaviour).GetField("_enabled", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(b, v);
    }
}
