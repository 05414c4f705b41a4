// Stand-in for the Unity engine (UnityEngine): objects, GameObjects, components, behaviour messages, cloning and the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed, dying;
        internal string objName = "";
        public string name {
            get => this is Component c ? c.go?.objName : objName;
            set { if (this is Component c) c.go.objName = value; else objName = value; }
        }
        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? ReferenceEquals(this, x) : o is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj, float t = 0f) { if (obj) EngineLoop.pending.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) {
            if (!obj || obj.dying) return;
            if (obj is GameObject g) {
                var tree = g.Tree(true); var active = tree.Select(x => x.activeInHierarchy).ToList();
                foreach (var x in tree) x.dying = true;
                for (int i = 0; i < tree.Count; i++) if (active[i]) foreach (var c in tree[i].comps.ToArray()) if (c.awoken && c.On) c.Toggle(false);
                foreach (var x in tree) foreach (var c in x.comps.ToArray()) if (c.awoken) c.Ending();
                foreach (var x in tree) { foreach (var c in x.comps) c.destroyed = true; x.destroyed = true; EngineLoop.objects.Remove(x); }
                g.tr.p?.children.Remove(g.tr); g.tr.p = null;
            } else if (obj is Transform) Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c) {
                c.dying = true;
                if (c.awoken && c.On && c.go.activeInHierarchy) c.Toggle(false);
                if (c.awoken) c.Ending();
                c.destroyed = true; c.go.comps.Remove(c);
            } else obj.dying = obj.destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, position, rotation);

        // Deep copy of the hierarchy of a GameObject or component: every instance field is copied; references
        // into the copied hierarchy are remapped, lists and arrays are new, [Serializable] plain objects are cloned.
        static T Clone<T>(T original, Transform parent, bool stays, Vector3? at, Quaternion rotation) where T : Object {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var src = original as GameObject ?? ((Component)(Object)original).go;
            var gos = src.Tree(true);
            foreach (var g in gos) {
                var c = new GameObject(g.objName) { active = g.active, layer = g.layer };
                if (g.tr is RectTransform) c.ReplaceTransform();
                map[g] = c;
                foreach (var comp in g.comps) map[comp] = comp is Transform ? c.tr : c.Raw(comp.GetType());
            }
            foreach (var g in gos) {
                var t = (Transform)map[g.tr];
                t.lp = g.tr.lp; t.lr = g.tr.lr; t.ls = g.tr.ls;
                foreach (var child in g.tr.children) { var ct = (Transform)map[child]; ct.p = t; t.children.Add(ct); }
                foreach (var comp in g.comps) CopyFields(comp, map[comp], map);
            }
            var root = (GameObject)map[src]; var rt = root.tr;
            root.objName += "(Clone)";
            if (at is Vector3 p) { rt.position = p; rt.rotation = rotation; }
            else if (stays) { rt.position = src.tr.position; rt.rotation = src.tr.rotation; rt.localScale = src.tr.lossyScale; }
            if (parent != null) rt.Link(parent, stays);
            if (root.activeInHierarchy) GameObject.Fire(gos.Select(g => ((GameObject)map[g], false)).ToList());
            return (T)map[original];
        }
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static void CopyFields(object from, object to, Dictionary<object, object> map, int depth = 0) {
            var type = from.GetType();
            if (!fieldCache.TryGetValue(type, out var fields)) {
                var list = new List<FieldInfo>();
                for (var t = type; t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[type] = fields = list.ToArray();
            }
            foreach (var f in fields) f.SetValue(to, Convert(f.GetValue(from), map, depth));
        }
        static object Convert(object v, Dictionary<object, object> map, int depth) {
            if (v is null || v is string || v is Delegate || v is Type) return v;
            var t = v.GetType();
            if (t.IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a) {
                if (a.Rank != 1) return a.Clone();
                var c = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) c.SetValue(Convert(a.GetValue(i), map, depth + 1), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                var l = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (var e in (System.Collections.IList)v) l.Add(Convert(e, map, depth + 1));
                return l;
            }
            if (depth < 10 && t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System")) {
                var c = memberwise.Invoke(v, null);
                CopyFields(v, c, map, depth + 1);
                return c;
            }
            return v;
        }

        // Components (and GameObjects) on active objects.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.comps.OfType<T>().Prepend(g as T).Where(x => x is T)).ToArray();
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool active = true;
        public int layer;
        public GameObject(string name) {
            objName = name; tr = new Transform { go = this, awoken = true }; comps.Add(tr); EngineLoop.objects.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        public Transform transform => tr;
        public GameObject gameObject => this;
        public bool activeInHierarchy => active && !destroyed && (tr.p is null || tr.p.go.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; var snap = Snap(); active = value; Fire(snap); }
        internal List<GameObject> Tree(bool inactive) {
            var l = new List<GameObject>();
            if (inactive || activeInHierarchy) Collect(l, inactive);
            return l;
        }
        void Collect(List<GameObject> l, bool inactive) {
            l.Add(this);
            foreach (var c in tr.children) if (inactive || c.go.active) c.go.Collect(l, inactive);
        }
        internal List<(GameObject, bool)> Snap() => Tree(true).Select(g => (g, g.activeInHierarchy)).ToList();
        // Runs Awake/OnEnable or OnDisable where activeInHierarchy changed since the snapshot.
        internal static void Fire(List<(GameObject, bool)> snap) {
            foreach (var (g, was) in snap) {
                if (g.destroyed || g.activeInHierarchy == was) continue;
                foreach (var c in g.comps.ToArray()) {
                    if (c.destroyed) continue;
                    if (!was) {
                        if (!g.activeInHierarchy) break;
                        if (!c.awoken) { c.awoken = true; c.Awaken(); }
                        if (!c.destroyed && g.activeInHierarchy && c.On) c.Toggle(true);
                    } else if (c.awoken && c.On) c.Toggle(false);
                }
            }
        }
        internal Component Raw(Type t) { var c = (Component)Activator.CreateInstance(t, true); c.go = this; comps.Add(c); return c; }
        internal void ReplaceTransform() {
            var o = tr; var n = new RectTransform { go = this, p = o.p, children = o.children, lr = o.lr, ls = o.ls, awoken = true };
            foreach (var c in n.children) c.p = n;
            if (!(o.p is null)) o.p.children[o.p.children.IndexOf(o)] = n;
            tr = n; comps[0] = n; n.LP = o.lp; o.destroyed = true;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) {
            if (componentType == typeof(Transform)) return tr;
            if (componentType == typeof(RectTransform)) { if (!(tr is RectTransform)) ReplaceTransform(); return tr; }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true)) if (GetComponent(r.type) == null) AddComponent(r.type);
            var c = Raw(componentType);
            if (activeInHierarchy) {
                c.awoken = true; c.Awaken();
                if (!c.destroyed && activeInHierarchy && c.On) c.Toggle(true);
            }
            return c;
        }
        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.comps.OfType<T>()).ToArray();
        public T GetComponentInParent<T>() {
            for (var x = tr; !(x is null); x = x.p) if (x.go.activeInHierarchy) foreach (var c in x.go.comps) if (c is T t) return t;
            return default;
        }
        public static GameObject Find(string name) => EngineLoop.objects.FirstOrDefault(g => g.activeInHierarchy && g.objName == name);
    }

    public class Component : Object {
        internal GameObject go;
        internal bool awoken, started;
        public GameObject gameObject => go;
        public Transform transform => go.tr;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        internal virtual bool On => true;
        internal virtual void Awaken() {}
        internal virtual void Toggle(bool on) {}
        internal virtual void Ending() {}
        internal virtual void Tick() {}
    }

    public class Behaviour : Component {
        bool isEnabled = true;
        public bool enabled {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; if (!destroyed && awoken && go.activeInHierarchy) Toggle(value); }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && awoken && go.activeInHierarchy;
        internal override bool On => isEnabled;
    }

    public class MonoBehaviour : Behaviour {
        internal override void Awaken() => EngineLoop.Send(this, "Awake");
        internal override void Toggle(bool on) => EngineLoop.Send(this, on ? "OnEnable" : "OnDisable");
        internal override void Ending() => EngineLoop.Send(this, "OnDestroy");
    }

    public class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.Send(o, "Awake"); EngineLoop.Send(o, "OnEnable");
            return o;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute {
        internal readonly Type type;
        public RequireComponent(Type requiredComponent) { type = requiredComponent; }
    }

    public static class Time {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    // Seeded so that runs repeat; EngineLoop.Reset reseeds.
    public static class Random {
        internal static System.Random rng = new System.Random(0);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }

    public static class Screen {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    // Not Unity API: drives frames the way the player loop would.
    public static class EngineLoop {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static void Send(object target, string message) {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var m)) {
                for (var t = type; m == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException ?? e); }
            catch (Exception e) { Console.Error.WriteLine(e); }
        }
        public static void Step(float deltaTime) {
            Time.frameCount++; Time.deltaTime = deltaTime * Time.timeScale; Time.time += Time.deltaTime; Time.unscaledTime += deltaTime;
            var all = objects.Where(g => g.activeInHierarchy).SelectMany(g => g.comps).ToList();
            foreach (var c in all) if (c is MonoBehaviour b && !b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            Phase(all, "Update");
            foreach (var c in all) if (!c.destroyed && c.go.activeInHierarchy) c.Tick();
            Phase(all, "LateUpdate");
            GUI.Drawn.Clear();
            Phase(all, "OnGUI");
            for (int round = 0; round < 100; round++) {
                var due = pending.Where(p => p.at <= Time.time).ToList();
                if (due.Count == 0) break;
                pending.RemoveAll(p => p.at <= Time.time);
                foreach (var d in due) Object.DestroyImmediate(d.obj);
            }
            Input.EndFrame();
        }
        static void Phase(List<Component> all, string message) {
            foreach (var c in all) if (c is MonoBehaviour b && b.started && b.isActiveAndEnabled) Send(b, message);
        }
        public static void Reset() {
            foreach (var g in objects.Where(g => g.tr.p is null).ToList()) Object.DestroyImmediate(g);
            objects.Clear(); pending.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = 0; Time.frameCount = 0; Time.timeScale = 1;
            Input.Reset(); Random.rng = new System.Random(0); GUI.Drawn.Clear(); GUIUtility.keyboardControl = 0;
            Screen.width = 1920; Screen.height = 1080;
        }
    }
}
