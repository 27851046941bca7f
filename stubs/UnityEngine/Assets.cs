// Stand-in for the Unity engine's assets: ScriptableObject and Resources.
// Resources.FindObjectsOfTypeAll answers like Unity's: every loaded object of the type, active or not,
// scene object or asset (prefab), not destroyed: GameObjects and their components from the engine's
// object list (prefabs included), other objects (materials, textures, meshes, sprites, scriptable objects
// such as the game's status effects, ...) from a registry that every such object joins when made and
// leaves when destroyed or collected. Resources.Load answers from what a caller added with Resources.Add.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public ScriptableObject() { }

        /// <summary>A new instance; its Awake and OnEnable run, as in Unity.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            o.name = "";
            foreach (var m in new[] { "Awake", "OnEnable" })
            {
                for (var t = type; t != null && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    var mi = t.GetMethod(m, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi != null)
                    {
                        mi.Invoke(o, null);
                        break;
                    }
                }
            }
            return o;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).FirstOrDefault(t => t != null);
            return type == null ? null : CreateInstance(type);
        }

    }

    public static class Resources
    {
        private static readonly List<WeakReference<Object>> Assets = new();
        private static readonly Dictionary<string, Object> Loadable = new(StringComparer.OrdinalIgnoreCase);
        private static int _sinceCompact;

        /// <summary>Called for every object that is neither a GameObject nor a component.</summary>
        internal static void Track(Object o)
        {
            Assets.Add(new WeakReference<Object>(o));
            if (++_sinceCompact > 4096)
            {
                _sinceCompact = 0;
                Assets.RemoveAll(w => !w.TryGetTarget(out var x) || x._destroyed);
            }
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var found = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object))
            {
                foreach (var g in Engine.Objects.ToArray())
                {
                    if (g._destroyed)
                    {
                        continue;
                    }
                    if (type.IsInstanceOfType(g))
                    {
                        found.Add(g);
                    }
                    found.AddRange(g.Components.Where(c => !c._destroyed && type.IsInstanceOfType(c)));
                }
            }
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
            {
                foreach (var w in Assets.ToArray())
                {
                    if (w.TryGetTarget(out var o) && !o._destroyed && type.IsInstanceOfType(o))
                    {
                        found.Add(o);
                    }
                }
            }
            return found.ToArray();
        }

        /// <summary>Stand-in: makes an object loadable by path.</summary>
        public static void Add(string path, Object o) => Loadable[path] = o;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static Object Load(string path) => Loadable.TryGetValue(path, out var o) && o ? o : null;
        public static Object Load(string path, Type type) => Load(path) is { } o && type.IsInstanceOfType(o) ? o : null;
        public static T[] LoadAll<T>(string path) where T : Object =>
            Loadable.Where(kv => kv.Key.StartsWith(path, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).OfType<T>().ToArray();
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);
    }

    public class AsyncOperation : YieldInstruction
    {
        public float progress => 1f;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed { add => value?.Invoke(this); remove { } }
    }
}
