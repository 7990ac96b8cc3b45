// Stand-in for Unity's object model, frame loop, input and physics queries: not Unity's code.
// It draws nothing; it holds what the plug-in sets so that a host or a test can read it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;
        internal bool m_destroyed;
        private string _name = string.Empty;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        public static void Destroy(Object obj)
        {
            // The object counts as destroyed at once and no script's OnDestroy method is called;
            // Unity destroys it at the end of the frame and calls OnDestroy on its behaviours.
            if (!ReferenceEquals(obj, null) && !obj.m_destroyed)
            {
                obj.OnDestroy();
            }
        }

        internal virtual void OnDestroy()
        {
            m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject root in Engine.Roots.ToArray())
            {
                root.Collect(found, false);
            }

            return found.ToArray();
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = IsNull(left);
            bool rightNull = IsNull(right);
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            return other is Object ? this == (Object)other : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }

        public override string ToString()
        {
            return name;
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.m_destroyed;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.Roots.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform
        {
            get { return (Transform)m_components[0]; }
        }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return !m_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
            // behaviours, and Awake on first activation.
            _activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Runs the new behaviour's Awake at once, as Unity does for an active object.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                Engine.Behaviours.Add(behaviour);
                // Awake runs here even when the object is inactive; Unity holds it back until the
                // object is first activated.
                Engine.SendMessage(behaviour, "Awake");
            }

            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T && !component.m_destroyed)
                {
                    return (T)(object)component;
                }
            }

            return default(T);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            T[] found = GetComponentsInChildren<T>(false);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        public static GameObject Find(string name)
        {
            GameObject[] all = FindObjectsOfType<GameObject>();
            return Array.Find(all, candidate => candidate.name == name);
        }

        internal void Collect<T>(List<T> found, bool includeInactive)
        {
            if (m_destroyed || (!includeInactive && !activeInHierarchy))
            {
                return;
            }

            if (this is T)
            {
                found.Add((T)(object)this);
            }

            foreach (Component component in m_components)
            {
                if (component is T && !component.m_destroyed)
                {
                    found.Add((T)(object)component);
                }
            }

            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            Transform own = transform;
            foreach (Transform child in own.m_children.ToArray())
            {
                Destroy(child.gameObject);
            }

            foreach (Component component in m_components.ToArray())
            {
                Destroy(component);
            }

            Engine.Roots.Remove(this);
            if (!ReferenceEquals(own.parent, null))
            {
                own.parent.m_children.Remove(own);
            }
        }

        private void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set { m_gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            m_gameObject.m_components.Remove(this);
        }
    }

    /// <summary>
    /// Positions and rotations are kept in world space; a child does not follow its parent.
    /// </summary>
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform _parent;

        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get { return _parent; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public void SetParent(Transform newParent)
        {
            if (!ReferenceEquals(_parent, null))
            {
                _parent.m_children.Remove(this);
            }
            else
            {
                Engine.Roots.Remove(gameObject);
            }

            _parent = newParent;
            if (ReferenceEquals(newParent, null))
            {
                Engine.Roots.Add(gameObject);
            }
            else
            {
                newParent.m_children.Add(this);
            }
        }

        public Transform Find(string childName)
        {
            // Only a direct child with exactly this name matches here; Unity's Transform.Find also
            // takes a path such as a/b down the hierarchy.
            return m_children.Find(child => child.name == childName);
        }
    }

    public sealed class RectTransform : Transform
    {
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        /// <summary>
        /// Runs the routine at once up to its first yield; the frame loop resumes it after that.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            coroutine.Step();
            if (!coroutine.m_done)
            {
                Engine.Coroutines.Add(coroutine);
            }

            return coroutine;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private float _resumeAt;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        /// <summary>
        /// As in Unity, a coroutine stops for good when its behaviour is destroyed.
        /// </summary>
        internal void Resume()
        {
            // Only destroying the owner ends the routine here; in Unity deactivating the owner's
            // GameObject also stops its coroutines.
            if (_owner == null)
            {
                m_done = true;
            }
            else if (Time.time >= _resumeAt)
            {
                Step();
            }
        }

        internal void Step()
        {
            if (!_routine.MoveNext())
            {
                m_done = true;
                return;
            }

            // Any yield other than WaitForSeconds, a nested Coroutine included, resumes on the
            // next frame here; Unity waits for a yielded coroutine to finish.
            WaitForSeconds wait = _routine.Current as WaitForSeconds;
            // A hair early, so that a wait of whole frames is not pushed one frame late by the
            // rounding of the summed frame times.
            _resumeAt = wait != null ? Time.time + wait.m_seconds - 0.0001f : 0f;
        }
    }

    /// <summary>
    /// The stand-in's own frame loop: each frame advances Time, runs Update of every active
    /// behaviour, resumes coroutines, then runs the IMGUI passes of OnGUI.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            Behaviours.RemoveAll(behaviour => behaviour == null);
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (IsRunning(behaviour))
                {
                    if (!behaviour.m_started)
                    {
                        behaviour.m_started = true;
                        SendMessage(behaviour, "Start");
                    }

                    SendMessage(behaviour, "Update");
                }
            }

            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                coroutine.Resume();
            }

            Coroutines.RemoveAll(coroutine => coroutine.m_done);

            // As in Unity, a pass that takes the queued input is followed by a repaint pass, so
            // the screen shows what the input changed.
            bool hadAction = GUI.BeginPass();
            RunOnGUI();
            GUI.EndPass(false);
            if (hadAction)
            {
                GUI.BeginPass();
                RunOnGUI();
                GUI.EndPass(true);
            }
        }

        private static void RunOnGUI()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (IsRunning(behaviour))
                {
                    SendMessage(behaviour, "OnGUI");
                }
            }
        }

        internal static void SendMessage(MonoBehaviour behaviour, string message)
        {
            string key = behaviour.GetType().FullName + "." + message;
            MethodInfo method;
            if (!Messages.TryGetValue(key, out method))
            {
                for (Type type = behaviour.GetType(); method == null && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[key] = method;
            }

            if (method != null)
            {
                try
                {
                    method.Invoke(behaviour, null);
                }
                catch (TargetInvocationException ex)
                {
                    // As in Unity, an exception in one behaviour is logged and the frame goes on.
                    Console.WriteLine("[Exception] " + behaviour.GetType().Name + "." + message + ": " + ex.InnerException);
                }
            }
        }

        private static bool IsRunning(MonoBehaviour behaviour)
        {
            return behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
        }
    }

    /// <summary>
    /// A key that the host presses is down for the next frame only.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static void Press(KeyCode key)
        {
            Pressed.Add(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return Down.Contains(key);
        }

        public static bool GetKey(KeyCode key)
        {
            // A pressed key is down for one frame only, so GetKey answers like GetKeyDown here; in
            // Unity GetKey stays true for every frame the key is held.
            return Down.Contains(key);
        }

        public static void ResetInputAxes()
        {
            Down.Clear();
        }

        internal static void BeginFrame()
        {
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                // Gives the first active Camera found, whatever its tag and even when disabled;
                // Unity gives the first enabled camera tagged MainCamera.
                Camera[] cameras = FindObjectsOfType<Camera>();
                return cameras.Length > 0 ? cameras[0] : null;
            }
        }
    }

    public class Collider : Component
    {
        /// <summary>
        /// Every collider here is a sphere of this radius; Unity's Collider has no radius, only
        /// SphereCollider and CapsuleCollider do.
        /// </summary>
        public float radius = 1f;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    /// <summary>
    /// Plain distance checks against the positions of active colliders, each a sphere of its
    /// radius; layers are not kept.
    /// </summary>
    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                Vector3 offset = collider.transform.position - ray.origin;
                float along = Vector3.Dot(offset, ray.direction);
                // The distance is the centre's projection onto the ray, not the point where the
                // ray meets the sphere as Unity reports it, and trigger colliders are never told
                // apart.
                if (along >= 0f && along <= maxDistance && (offset - ray.direction * along).magnitude <= collider.radius)
                {
                    hits.Add(new RaycastHit { distance = along, collider = collider });
                }
            }

            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Array.FindAll(Object.FindObjectsOfType<Collider>(), collider => Vector3.Distance(collider.transform.position, position) <= radius + collider.radius);
        }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return Source.Next(minInclusive, maxExclusive);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
