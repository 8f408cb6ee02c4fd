// Stand-in for the Unity engine's object model (UnityEngine is not to be had here): objects, components,
// the lifecycle (Awake on first activation, Start, Update, coroutines) and the frame loop the host runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string _name = "";
        internal bool destroyed;
        bool Gone => destroyed || this is Component c && (c.gameObject == null || c.gameObject.destroyed);

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Gone, bNull = b is null || b.Gone;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Gone;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only GameObjects can be copied in this stub, and the cast throws for a component.
            // Unity's Instantiate also clones a component along with its GameObject.
            var copy = ((GameObject)(object)original).Copy(parent);
            Runtime.Activate(copy);
            return (T)(object)copy;
        }

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here, so the object equals null within the same
            // frame, while Unity delays it until after the current Update loop. A destroyed
            // component also stays in its GameObject's list here.
            if (obj is GameObject go) go.DestroyTree();
            else obj.destroyed = true;
        }

        /// <summary>
        /// Unity also accepts a component here and keeps its GameObject, but this cast throws for
        /// anything but a GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) => ((GameObject)obj).keep = true;

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = Runtime.Live().SelectMany(go => go.components).Where(type.IsInstanceOfType).ToArray();
            var array = Array.CreateInstance(type, found.Length);
            Array.Copy(found, array, found.Length);
            return (Object[])array;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep, inScene;
        bool active = true;

        /// <summary>
        /// The default name differs from Unity's, which calls an unnamed object "New Game Object".
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
            Runtime.Register(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (value) Runtime.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (inScene && activeInHierarchy) Runtime.Awake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>()
        {
            var own = GetComponent<T>();
            if (own != null) return own;
            // Inactive children are searched too, unlike Unity's GetComponentInChildren<T>(),
            // which skips inactive objects unless includeInactive is passed.
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject Find(string name) => Runtime.Live().FirstOrDefault(go => go.name == name);

        internal GameObject Copy(Transform parent)
        {
            // The copy keeps the original's name, while Unity adds " (Clone)" to an instantiated
            // object's name.
            var copy = new GameObject(name) { active = active };
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            copy.transform.localScale = transform.localScale;
            copy.transform.parent = parent;
            foreach (var component in components.Skip(1))
            {
                // MemberwiseClone copies fields shallowly, so references to objects in the
                // original hierarchy still point at the original. Unity remaps such references to
                // the new copies.
                var clone = component.Clone();
                clone.gameObject = copy;
                clone.awoken = clone.started = false;
                copy.components.Add(clone);
            }
            foreach (var child in transform.children.ToList())
                child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

        internal void DestroyTree()
        {
            foreach (var go in Tree().ToList()) go.destroyed = true;
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal float resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this };
            coroutine.stack.Push(routine);
            Runtime.Step(coroutine);
            return coroutine;
        }
    }

    public class YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>The player loop: what the Unity player does between frames; the host and the tests drive it.</summary>
    public static class Runtime
    {
        public const float FrameTime = 1f / 60f;
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<Action> later = new List<Action>();
        static string pendingScene;

        public static float time { get; private set; }
        public static bool QuitRequested { get; internal set; }
        public static string ActiveScene { get; private set; }

        /// <summary>Builds a scene by name; set by the host.</summary>
        public static Action<string> SceneBuilder;

        public static IEnumerable<GameObject> All() => objects.Where(go => !go.destroyed);
        internal static IEnumerable<GameObject> Live() => objects.Where(go => !go.destroyed && go.activeInHierarchy).ToList();

        /// <summary>An object kept outside the scene, as a prefab asset is: never awoken, updated or found.</summary>
        public static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.inScene = false;
            objects.Remove(prefab);
            return prefab;
        }

        internal static void Register(GameObject go)
        {
            go.inScene = true;
            objects.Add(go);
        }

        /// <summary>Something to run at the next frame, as an SDK hands its answers back to the game.</summary>
        public static void Later(Action action) => later.Add(action);

        internal static void Activate(GameObject go)
        {
            foreach (var member in go.Tree().ToList())
                if (member.activeInHierarchy)
                    foreach (var component in member.components.ToList()) Awake(component);
        }

        internal static void Awake(Component component)
        {
            if (component.awoken || !component.gameObject.inScene || component.gameObject.destroyed) return;
            component.awoken = true;
            Call(component, "Awake");
        }

        static void Call(Component component, string method)
        {
            var type = component.GetType();
            if (!methods.TryGetValue((type, method), out var info))
                methods[(type, method)] = info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            info?.Invoke(component, null);
        }

        public static void LoadScene(string name) => pendingScene = name;

        /// <summary>One frame: Start, Update, coroutines, then a pending scene load.</summary>
        public static void Frame()
        {
            objects.RemoveAll(go => go.destroyed);
            var due = later.ToList();
            later.Clear();
            due.ForEach(action => action());
            foreach (var behaviour in Live().SelectMany(go => go.components).OfType<MonoBehaviour>().ToList())
            {
                if (behaviour.gameObject.destroyed || !behaviour.gameObject.activeInHierarchy || !behaviour.enabled || !behaviour.awoken) continue;
                if (!behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
                Call(behaviour, "Update");
            }
            foreach (var coroutine in coroutines.ToList())
                if (coroutine.resumeAt <= time) Step(coroutine);
            Input.EndFrame();
            time += FrameTime;
            if (pendingScene != null)
            {
                var scene = pendingScene;
                pendingScene = null;
                foreach (var go in objects.Where(go => go.transform.parent == null && !go.keep).ToList()) go.DestroyTree();
                objects.RemoveAll(go => go.destroyed);
                ActiveScene = scene;
                SceneBuilder(scene);
            }
        }

        public static void Frames(float seconds)
        {
            for (var i = 0; i < seconds / FrameTime; i++) Frame();
        }

        internal static void Step(Coroutine coroutine)
        {
            coroutines.Remove(coroutine);
            while (coroutine.stack.Count > 0)
            {
                if (coroutine.owner.gameObject.destroyed || !coroutine.owner.gameObject.activeInHierarchy) return;
                var top = coroutine.stack.Peek();
                if (!top.MoveNext()) { coroutine.stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { coroutine.stack.Push(nested); continue; }
                // WaitForEndOfFrame waits like a null yield here, until the next Frame, while
                // Unity resumes it at the end of the same frame.
                coroutine.resumeAt = time + (top.Current is WaitForSeconds wait ? wait.seconds : FrameTime / 2);
                coroutines.Add(coroutine);
                return;
            }
        }

        /// <summary>Ends everything, objects kept across scenes too: a fresh player.</summary>
        public static void Reset()
        {
            foreach (var go in objects) go.destroyed = true;
            objects.Clear();
            coroutines.Clear();
            later.Clear();
            pendingScene = null;
            QuitRequested = false;
            Random.Seed();
        }
    }
}
