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
        internal string objectName = "";
        public string name {
            get => this is Component component ? component.owner?.objectName : objectName;
            set { if (this is Component component) component.owner.objectName = value; else objectName = value; }
        }
        static bool Alive(Object candidate) => !(candidate is null) && !candidate.destroyed;
        public static implicit operator bool(Object candidate) => Alive(candidate);
        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object left, Object right) => Alive(left) || Alive(right) ? ReferenceEquals(left, right) : true;
        public static bool operator !=(Object left, Object right) => !(left == right);
        public override bool Equals(object other) => other is Object otherObject ? ReferenceEquals(this, otherObject) : other is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static void Destroy(Object target, float delay = 0f) { if (target) EngineLoop.pending.Add((target, Time.time + delay)); }
        public static void DestroyImmediate(Object target) {
            if (!target || target.dying) return;
            if (target is GameObject rootObject) {
                var tree = rootObject.Tree(true); var active = tree.Select(x => x.activeInHierarchy).ToList();
                foreach (var node in tree) node.dying = true;
                for (int index = 0; index < tree.Count; index++) if (active[index]) foreach (var component in tree[index].componentList.ToArray()) if (component.awoken && component.On) component.Toggle(false);
                foreach (var node in tree) foreach (var component in node.componentList.ToArray()) if (component.awoken) component.Ending();
                foreach (var node in tree) { foreach (var component in node.componentList) component.destroyed = true; node.destroyed = true; EngineLoop.objects.Remove(node); }
                rootObject.transformComponent.parentTransform?.children.Remove(rootObject.transformComponent); rootObject.transformComponent.parentTransform = null;
            } else if (target is Transform) Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead.");
            else if (target is Component component) {
                component.dying = true;
                if (component.awoken && component.On && component.owner.activeInHierarchy) component.Toggle(false);
                if (component.awoken) component.Ending();
                component.destroyed = true; component.owner.componentList.Remove(component);
            } else target.dying = target.destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, position, rotation);

        // Deep copy of the hierarchy of a GameObject or component: every instance field is copied; references
        // into the copied hierarchy are remapped, lists and arrays are new, [Serializable] plain objects are cloned.
        static T Clone<T>(T original, Transform parent, bool stays, Vector3? at, Quaternion rotation) where T : Object {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            // Only GameObjects and components can be cloned here: any other Object, such as a
            // ScriptableObject, fails the cast to Component and throws, while Unity's Instantiate
            // also copies ScriptableObjects.
            var sourceRoot = original as GameObject ?? ((Component)(Object)original).owner;
            var sourceTree = sourceRoot.Tree(true);
            foreach (var source in sourceTree) {
                var copy = new GameObject(source.objectName) { active = source.active, layer = source.layer };
                if (source.transformComponent is RectTransform) copy.ReplaceTransform();
                map[source] = copy;
                foreach (var component in source.componentList) map[component] = component is Transform ? copy.transformComponent : copy.Raw(component.GetType());
            }
            foreach (var source in sourceTree) {
                var copyTransform = (Transform)map[source.transformComponent];
                copyTransform.storedLocalPosition = source.transformComponent.storedLocalPosition; copyTransform.storedLocalRotation = source.transformComponent.storedLocalRotation; copyTransform.storedLocalScale = source.transformComponent.storedLocalScale;
                foreach (var child in source.transformComponent.children) { var childCopy = (Transform)map[child]; childCopy.parentTransform = copyTransform; copyTransform.children.Add(childCopy); }
                foreach (var component in source.componentList) CopyFields(component, map[component], map);
            }
            var root = (GameObject)map[sourceRoot]; var rootTransform = root.transformComponent;
            root.objectName += "(Clone)";
            if (at is Vector3 position) { rootTransform.position = position; rootTransform.rotation = rotation; }
            else if (stays) { rootTransform.position = sourceRoot.transformComponent.position; rootTransform.rotation = sourceRoot.transformComponent.rotation; rootTransform.localScale = sourceRoot.transformComponent.lossyScale; }
            if (parent != null) rootTransform.Link(parent, stays);
            if (root.activeInHierarchy) GameObject.Fire(sourceTree.Select(g => ((GameObject)map[g], false)).ToList());
            return (T)map[original];
        }
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static void CopyFields(object from, object to, Dictionary<object, object> map, int depth = 0) {
            var type = from.GetType();
            if (!fieldCache.TryGetValue(type, out var fields)) {
                var list = new List<FieldInfo>();
                for (var level = type; level != typeof(object) && level != typeof(Object) && level != typeof(Component) && level != typeof(Transform); level = level.BaseType)
                    list.AddRange(level.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[type] = fields = list.ToArray();
            }
            // Private and non-serialized fields are copied as well, so a clone keeps runtime state
            // that Unity would not carry over, since Unity copies only serialized fields and
            // leaves the rest at their initial values.
            foreach (var field in fields) field.SetValue(to, Convert(field.GetValue(from), map, depth));
        }
        static object Convert(object value, Dictionary<object, object> map, int depth) {
            if (value is null || value is string || value is Delegate || value is Type) return value;
            var type = value.GetType();
            if (type.IsValueType) return value;
            if (value is Object unityObject) return map.TryGetValue(unityObject, out var mapped) ? mapped : unityObject;
            if (value is Array array) {
                if (array.Rank != 1) return array.Clone();
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int index = 0; index < array.Length; index++) copy.SetValue(Convert(array.GetValue(index), map, depth + 1), index);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (var element in (System.Collections.IList)value) list.Add(Convert(element, map, depth + 1));
                return list;
            }
            if (depth < 10 && type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System")) {
                var copy = memberwise.Invoke(value, null);
                CopyFields(value, copy, map, depth + 1);
                return copy;
            }
            return value;
        }

        // Components (and GameObjects) on active objects.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.componentList.OfType<T>().Prepend(g as T).Where(x => x is T)).ToArray();
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> componentList = new List<Component>();
        internal Transform transformComponent;
        internal bool active = true;
        public int layer;
        public GameObject(string name) {
            objectName = name; transformComponent = new Transform { owner = this, awoken = true }; componentList.Add(transformComponent); EngineLoop.objects.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var type in components) AddComponent(type); }
        public Transform transform => transformComponent;
        public GameObject gameObject => this;
        public bool activeInHierarchy => active && !destroyed && (transformComponent.parentTransform is null || transformComponent.parentTransform.owner.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; var snap = Snap(); active = value; Fire(snap); }
        internal List<GameObject> Tree(bool inactive) {
            var list = new List<GameObject>();
            if (inactive || activeInHierarchy) Collect(list, inactive);
            return list;
        }
        void Collect(List<GameObject> list, bool inactive) {
            list.Add(this);
            foreach (var child in transformComponent.children) if (inactive || child.owner.active) child.owner.Collect(list, inactive);
        }
        internal List<(GameObject, bool)> Snap() => Tree(true).Select(g => (g, g.activeInHierarchy)).ToList();
        // Runs Awake/OnEnable or OnDisable where activeInHierarchy changed since the snapshot.
        internal static void Fire(List<(GameObject, bool)> snap) {
            foreach (var (node, was) in snap) {
                if (node.destroyed || node.activeInHierarchy == was) continue;
                foreach (var component in node.componentList.ToArray()) {
                    if (component.destroyed) continue;
                    if (!was) {
                        if (!node.activeInHierarchy) break;
                        if (!component.awoken) { component.awoken = true; component.Awaken(); }
                        if (!component.destroyed && node.activeInHierarchy && component.On) component.Toggle(true);
                    } else if (component.awoken && component.On) component.Toggle(false);
                }
            }
        }
        internal Component Raw(Type type) { var component = (Component)Activator.CreateInstance(type, true); component.owner = this; componentList.Add(component); return component; }
        internal void ReplaceTransform() {
            var old = transformComponent; var replacement = new RectTransform { owner = this, parentTransform = old.parentTransform, children = old.children, storedLocalRotation = old.storedLocalRotation, storedLocalScale = old.storedLocalScale, awoken = true };
            foreach (var child in replacement.children) child.parentTransform = replacement;
            if (!(old.parentTransform is null)) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = replacement;
            transformComponent = replacement; componentList[0] = replacement; replacement.EffectiveLocalPosition = old.storedLocalPosition; old.destroyed = true;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) {
            if (componentType == typeof(Transform)) return transformComponent;
            if (componentType == typeof(RectTransform)) { if (!(transformComponent is RectTransform)) ReplaceTransform(); return transformComponent; }
            foreach (RequireComponent requirement in componentType.GetCustomAttributes(typeof(RequireComponent), true)) if (GetComponent(requirement.type) == null) AddComponent(requirement.type);
            var component = Raw(componentType);
            if (activeInHierarchy) {
                component.awoken = true; component.Awaken();
                if (!component.destroyed && activeInHierarchy && component.On) component.Toggle(true);
            }
            return component;
        }
        public T GetComponent<T>() => componentList.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => componentList.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => componentList.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.componentList.OfType<T>()).ToArray();
        public T GetComponentInParent<T>() {
            for (var current = transformComponent; !(current is null); current = current.parentTransform) if (current.owner.activeInHierarchy) foreach (var component in current.owner.componentList) if (component is T match) return match;
            return default;
        }
        /// <summary>
        /// The name is only compared whole against active objects, whereas Unity also reads a name
        /// containing '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => EngineLoop.objects.FirstOrDefault(g => g.activeInHierarchy && g.objectName == name);
    }

    public class Component : Object {
        internal GameObject owner;
        internal bool awoken, started;
        public GameObject gameObject => owner;
        public Transform transform => owner.transformComponent;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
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
            set { if (isEnabled == value) return; isEnabled = value; if (!destroyed && awoken && owner.activeInHierarchy) Toggle(value); }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && awoken && owner.activeInHierarchy;
        internal override bool On => isEnabled;
    }

    public class MonoBehaviour : Behaviour {
        internal override void Awaken() => EngineLoop.Send(this, "Awake");
        internal override void Toggle(bool on) => EngineLoop.Send(this, on ? "OnEnable" : "OnDisable");
        internal override void Ending() => EngineLoop.Send(this, "OnDestroy");
    }

    public class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.Send(instance, "Awake"); EngineLoop.Send(instance, "OnEnable");
            return instance;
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
        internal static System.Random generator = new System.Random(0);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);
    }

    public static class Screen {
        /// <summary>
        /// Both sizes are fixed at 1920 by 1080 until a caller sets them, while Unity's
        /// Screen.width and Screen.height are read-only and report the real screen or window.
        /// </summary>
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
        internal static readonly List<(Object target, float at)> pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static void Send(object target, string message) {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method)) {
                for (var level = type; method == null && level != typeof(MonoBehaviour) && level != typeof(ScriptableObject); level = level.BaseType)
                    method = level.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException error) { Console.Error.WriteLine(error.InnerException ?? error); }
            catch (Exception error) { Console.Error.WriteLine(error); }
        }
        public static void Step(float deltaTime) {
            Time.frameCount++; Time.deltaTime = deltaTime * Time.timeScale; Time.time += Time.deltaTime; Time.unscaledTime += deltaTime;
            var all = objects.Where(g => g.activeInHierarchy).SelectMany(g => g.componentList).ToList();
            foreach (var component in all) if (component is MonoBehaviour behaviour && !behaviour.started && behaviour.isActiveAndEnabled) { behaviour.started = true; Send(behaviour, "Start"); }
            Phase(all, "Update");
            foreach (var component in all) if (!component.destroyed && component.owner.activeInHierarchy) component.Tick();
            Phase(all, "LateUpdate");
            GUI.Drawn.Clear();
            // OnGUI runs once per Step here, whereas Unity calls it once for each GUI event,
            // usually several times a frame.
            Phase(all, "OnGUI");
            for (int round = 0; round < 100; round++) {
                var due = pending.Where(p => p.at <= Time.time).ToList();
                if (due.Count == 0) break;
                pending.RemoveAll(p => p.at <= Time.time);
                foreach (var entry in due) Object.DestroyImmediate(entry.target);
            }
            Input.EndFrame();
        }
        static void Phase(List<Component> all, string message) {
            foreach (var component in all) if (component is MonoBehaviour behaviour && behaviour.started && behaviour.isActiveAndEnabled) Send(behaviour, message);
        }
        public static void Reset() {
            foreach (var root in objects.Where(g => g.transformComponent.parentTransform is null).ToList()) Object.DestroyImmediate(root);
            objects.Clear(); pending.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = 0; Time.frameCount = 0; Time.timeScale = 1;
            Input.Reset(); Random.generator = new System.Random(0); GUI.Drawn.Clear(); GUIUtility.keyboardControl = 0;
            Screen.width = 1920; Screen.height = 1080;
        }
    }
}
