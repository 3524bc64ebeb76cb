// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, transforms,
// coroutines, frames and scenes. Nothing is drawn; a frame runs only when the host calls Time.AdvanceFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Destroy takes effect at once here, including OnDestroy and removal from every query, unlike
    /// Unity, which defers destruction of the object until the end of the current frame.
    /// </summary>
    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public Object() { Engine.Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null, false);
            }
            else if (obj is Component comp)
            {
                comp.gameObject.components.Remove(comp);
                Engine.Coroutines.RemoveAll(c => c.owner == comp);
                if (comp is MonoBehaviour) Engine.Call(comp, "OnDestroy");
            }
            obj.destroyed = true;
            Engine.Live.Remove(obj);
        }

        /// <summary>
        /// The sort mode is ignored here, and results come in creation order. Inactive GameObjects
        /// are also returned when T is GameObject. Unity sorts by instance ID for InstanceID and
        /// leaves out inactive objects by default.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        /// <summary>Copies the prefab's hierarchy, its components with their fields.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, null);
            copy.name = original.name + "(Clone)";
            copy.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        /// <summary>
        /// Every component field is copied as is, private and non-serialized ones included, and
        /// references between the copied components still point at the original hierarchy. Unity
        /// copies only serialized fields and redirects references inside the copied hierarchy to
        /// the new copies.
        /// </summary>
        private static GameObject Copy(GameObject original, Transform parent)
        {
            var go = new GameObject(original.name) { layer = original.layer };
            go.SetActive(original.activeSelf);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform) continue;
                var clone = (Component)c.MemberwiseClone();
                clone.destroyed = false;
                Engine.Live.Add(clone);
                go.Attach(clone);
            }
            foreach (Transform child in original.transform.children) Copy(child.gameObject, go.transform);
            return go;
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public Scene scene { get; }
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the affected
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            // Only Awake is sent, and it is sent even when the object is inactive. Unity waits for
            // activation before calling Awake, also sends OnEnable, and calls Start before the
            // first Update, none of which this stub ever does.
            if (c is MonoBehaviour) Engine.Call(c, "Awake");
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>A primitive with MeshFilter, MeshRenderer and a unit BoxCollider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Engine.Primitive(type);
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Engine.Coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            Engine.Coroutines.Remove(routine);
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of enumerators, nested ones run to their end first.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private int _frame;
        private float _until;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal bool Ready => !done && Time.frameCount >= _frame && Time.time >= _until;

        internal void Step()
        {
            while (!done && _stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Console.WriteLine("[Error  : Unity] Coroutine: " + e);
                    more = false;
                    _stack.Clear();
                }
                if (!more) { if (_stack.Count > 0) _stack.Pop(); continue; }
                // A yielded Coroutine is treated like any other value and waits one frame, unlike
                // Unity, where yielding a Coroutine waits until that coroutine finishes.
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case WaitForSeconds wait: _until = Time.time + wait.seconds; break;
                }
                _frame = Time.frameCount + 1;
                return;
            }
            done = true;
            Engine.Coroutines.Remove(this);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>Stand-in: one frame of <paramref name="delta"/> seconds: Update on the enabled
        /// MonoBehaviours of active objects, then the coroutines whose wait is over.</summary>
        public static void AdvanceFrame(float delta)
        {
            frameCount++;
            deltaTime = delta;
            time += delta;
            unscaledTime += delta;
            realtimeSinceStartup += delta;
            foreach (MonoBehaviour mb in Engine.Live.OfType<MonoBehaviour>().ToArray())
                if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) Engine.Call(mb, "Update");
            foreach (Coroutine co in Engine.Coroutines.ToArray())
                if (co.Ready && !co.owner.destroyed) co.Step();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake and OnEnable are not sent to the new instance here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>The engine's own state: every live object, the running coroutines, message methods.</summary>
    internal static class Engine
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Primitive(PrimitiveType type)
        {
            if (!Primitives.TryGetValue(type, out Mesh mesh)) Primitives[type] = mesh = new Mesh { name = type.ToString() };
            return mesh;
        }

        /// <summary>Calls a message method (Awake, Update, OnDestroy) found by reflection, private ones too.</summary>
        internal static void Call(Component target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {type.Name}.{message}: {e.InnerException}"); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Loads a scene as the game does: it becomes the active scene, then sceneLoaded is raised.</summary>
        public static void LoadScene(string sceneName)
        {
            // The switch happens at once, and objects from the previous scene stay alive. Unity
            // loads the scene on a later frame and, in Single mode, destroys the previous scene's
            // objects.
            _active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
