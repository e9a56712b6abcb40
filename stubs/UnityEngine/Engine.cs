// Stand-in for Unity's player loop: the frame loop that the host calls (Engine.Step), life-cycle
// messages, coroutines, deferred destruction, Time and Input (whose state the host sets).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly HashSet<Object> Kept = new HashSet<Object>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => Objects.Add(go);
        internal static IEnumerable<GameObject> AllObjects() => Objects.Where(g => g).ToList();
        internal static void KeepOnReset(Object o) => Kept.Add(o);

        /// <summary>Runs one frame: Start of new behaviours, Update, coroutines, then pending destroys.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            List<MonoBehaviour> live = Objects.ToList().Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.m_components.OfType<MonoBehaviour>().ToList())
                .Where(b => b && b.m_awake && b.enabled).ToList();
            foreach (MonoBehaviour b in live)
            {
                if (b.m_started || !b || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                Call(b, "Start");
            }
            // Only Start and Update are sent; Unity also sends FixedUpdate and LateUpdate, which
            // this loop never calls.
            foreach (MonoBehaviour b in live)
                if (b && b.m_started && b.isActiveAndEnabled) Call(b, "Update");
            foreach (Coroutine co in Coroutines.ToList())
            {
                if (co.m_done) continue;
                if (!co.m_owner || !co.m_owner.gameObject.activeInHierarchy) { co.m_done = true; continue; }
                if (Time.time + 1e-4f < co.m_waitUntil) continue;
                Advance(co);
            }
            Coroutines.RemoveAll(c => c.m_done);
            foreach (Object o in PendingDestroy.ToList()) DestroyNow(o);
            PendingDestroy.Clear();
            Input.EndFrame();
        }

        /// <summary>Steps frames of <paramref name="dt"/> until <paramref name="seconds"/> have passed.</summary>
        public static void Advance(float seconds, float dt = 0.02f)
        {
            float end = Time.time + seconds;
            while (Time.time + 1e-4f < end) Step(dt);
        }

        /// <summary>Destroys every object (but those kept with DontDestroyOnLoad): a fresh scene.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToList())
                if (go && go.transform.parent == null && !Kept.Contains(go)) DestroyNow(go);
            PendingDestroy.Clear();
            Coroutines.RemoveAll(c => !c.m_owner);
            Input.EndFrame();
        }

        internal static object Call(Component target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return null;
            try
            {
                object r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogError(ex.InnerException);
                return null;
            }
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo found)) return found;
            MethodInfo m = null;
            for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            Methods[(type, name)] = m;
            return m;
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b) || b.m_awake) return;
            b.m_awake = true;
            Call(b, "Awake");
            if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.m_components.ToList())
            {
                if (!(c is Behaviour b) || !b) continue;
                if (!b.m_awake) Wake(b);
                else if (b.enabled) Call(b, "OnEnable");
            }
            foreach (Transform child in go.transform.m_children.ToList())
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_components.ToList())
                if (c is Behaviour b && b && b.m_awake && b.enabled) Call(b, "OnDisable");
            foreach (Transform child in go.transform.m_children.ToList())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        internal static void QueueDestroy(Object o)
        {
            if (o && !PendingDestroy.Contains(o)) PendingDestroy.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                bool active = go.activeInHierarchy;
                Teardown(go, active);
                go.transform.Detach();
                return;
            }
            // Destroying a Transform does nothing here, whereas Unity refuses it and logs an
            // error.
            if (o is Transform) return;
            if (o is Component c)
            {
                Finish(c, c.gameObject.activeInHierarchy);
                c.gameObject.m_components.Remove(c);
                return;
            }
            o.m_destroyed = true;
        }

        private static void Teardown(GameObject go, bool active)
        {
            foreach (Transform child in go.transform.m_children.ToList())
                Teardown(child.gameObject, active && child.gameObject.activeSelf);
            foreach (Component c in go.m_components.ToList())
                Finish(c, active);
            go.m_destroyed = true;
            Objects.Remove(go);
        }

        private static void Finish(Component c, bool active)
        {
            if (c is Behaviour b && b.m_awake)
            {
                if (active && b.enabled) Call(b, "OnDisable");
                Call(b, "OnDestroy");
            }
            c.m_destroyed = true;
            if (c is MonoBehaviour mb) StopCoroutines(mb);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co != null) co.m_done = true;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in Coroutines.Where(c => c.m_owner == (object)owner)) co.m_done = true;
        }

        private static void Advance(Coroutine co)
        {
            try
            {
                while (co.m_stack.Count > 0)
                {
                    IEnumerator top = co.m_stack.Peek();
                    if (!top.MoveNext())
                    {
                        co.m_stack.Pop();
                        continue;
                    }
                    switch (top.Current)
                    {
                        case WaitForSeconds w:
                            co.m_waitUntil = Time.time + w.m_seconds;
                            return;
                        case IEnumerator nested:
                            co.m_stack.Push(nested);
                            continue;
                        // Any other yielded value, including null or a started Coroutine, resumes
                        // on the next frame; Unity waits for a yielded Coroutine to finish.
                        default:
                            co.m_waitUntil = 0f;
                            return;
                    }
                }
                co.m_done = true;
            }
            catch (Exception ex)
            {
                co.m_done = true;
                Debug.LogError(ex);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Only some of Unity's key codes are declared here.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, F1 = 282,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    /// <summary>Input state as the host sets it: held keys and buttons, and what went down this frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        /// <summary>Host: the key goes down in the next frame and stays held until released.</summary>
        public static void Press(KeyCode key)
        {
            Held.Add(key);
            Down.Add(key);
        }

        /// <summary>Host: the key comes up in the next frame.</summary>
        public static void Release(KeyCode key)
        {
            if (Held.Remove(key)) Up.Add(key);
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
        }
    }

    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original is Material material) return new Material(material);
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>(), 0);
                copy.name = original.name;
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map, 0);
            root.name = source.name + "(Clone)";
            if (parent != null)
            {
                root.transform.SetParentRaw(parent);
            }
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (root.activeInHierarchy) Engine.Activate(root);
            return map[original is Component ? original : source];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform.GetType(), true);
            go.SetActiveRaw(src.activeSelf);
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component comp in src.m_components)
                if (!(comp is Transform) && comp)
                    map[comp] = go.AddComponentInternal(comp.GetType(), false);
            foreach (Transform child in src.transform.m_children)
                CloneTree(child.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        private static bool Serialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f) && TryCopy(f.GetValue(src), map, depth, out object v))
                        f.SetValue(dst, v);
        }

        private static bool TryCopy(object v, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = v;
            // A null reference stays null in the copy; Unity's serializer, outside
            // SerializeReference, gives a null field of a serializable class a new instance
            // instead.
            if (v == null) return true;
            if (v is Object uo)
            {
                copy = map.TryGetValue(uo, out Object mapped) ? mapped : uo;
                return true;
            }
            Type vt = v.GetType();
            if (vt.IsValueType || v is string) return true;
            if (depth > 10) return false;
            if (v is Array arr)
            {
                Array a = Array.CreateInstance(vt.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (TryCopy(arr.GetValue(i), map, depth + 1, out object e)) a.SetValue(e, i);
                copy = a;
                return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (object item in (IList)v)
                    list.Add(TryCopy(item, map, depth + 1, out object e) ? e : null);
                copy = list;
                return true;
            }
            if (!vt.IsSerializable || (vt.Namespace ?? "").StartsWith("System")) return false;
            object o = vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(vt, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(vt);
            CopyFields(v, o, map, depth + 1);
            copy = o;
            return true;
        }
    }
}
