// Stand-in for the Unity engine (UnityEngine and its Networking, SceneManagement, AddressableAssets,
// ResourceManagement and Events parts, and TMPro text): objects, components, a frame loop with
// Awake/Start/Update/FixedUpdate/LateUpdate/OnDestroy and coroutines, time, input, a box-collider
// raycast, scenes, addressable assets and the server's client connections. No renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name = "";
        public static implicit operator bool(Object o) => o is object && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a is object && !a.destroyed ? ReferenceEquals(a, b) : !(b is object && !b.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = EngineLoop.Clone(original, null, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
        /// <summary>
        /// Destruction happens at once here, and OnDestroy is sent during the call, whereas Unity
        /// defers destroying to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject) EngineLoop.DestroyObject(gameObject);
            else if (target is Component component) EngineLoop.DestroyComponent(component);
            else target.destroyed = true;
        }
        /// <summary>
        /// This only sets the flag that UnloadScene checks; Unity instead moves the object into a
        /// scene that is kept across loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject gameObject) gameObject.persistent = true;
            else if (target is Component component) component.gameObject.persistent = true;
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject gameObject in EngineLoop.Live())
                foreach (Component component in gameObject.components)
                    if (component is T match && component) found.Add(match);
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool prefab, persistent, active = true;
        public int layer;
        public readonly Transform transform;

        public GameObject(string name = "GameObject") : this(name, false) { }
        private GameObject(string name, bool asPrefab)
        {
            this.name = name;
            prefab = asPrefab;
            transform = new Transform();
            Attach(transform);
            if (!prefab) EngineLoop.objects.Add(this);
        }
        /// <summary>An asset that is not in the scene: it runs nothing until instantiated.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, true);
        public GameObject gameObject => this;

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (Component component in components)
                if (type.IsInstanceOfType(component) && component) return component;
            return null;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake is sent even when the object is inactive, whereas Unity delays Awake on an
            // inactive object until it is activated and also sends OnEnable, which this stub never
            // sends.
            if (!prefab) EngineLoop.Send(component, "Awake");
            return component;
        }
        internal void Attach(Component component)
        {
            component.gameObject = this;
            // The name is copied once here, so renaming the object later leaves its components
            // with the old name; in Unity a component's name is always its object's name.
            component.name = name;
            components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        /// <summary>
        /// The routine is only queued here and takes its first step in the next frame's coroutine
        /// pass, whereas Unity runs it up to its first yield inside StartCoroutine.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// Position and rotation are kept in world space with no link to the parent, so moving a parent
    /// leaves its children where they are and TransformPoint ignores parents, unlike Unity.
    /// </summary>
    public class Transform : Component
    {
        public Vector3 position, localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 right => rotation * Vector3.right;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(local, localScale);
        public void SetParent(Transform newParent)
        {
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (newParent) newParent.children.Add(this);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// Two vectors count as equal when the squared length of their difference is below 1e-9, a
        /// looser bound than Unity's, which is about 1e-10.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-9f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 normal)
        {
            float square = Dot(normal, normal);
            return square < 1e-12f ? vector : vector - normal * (Dot(vector, normal) / square);
        }
        public override string ToString() => "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        /// <summary>Rotates around z, then x, then y, as Unity does; angles in degrees.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion Axis(Vector3 axis, float degrees)
            {
                double half = degrees * Math.PI / 360;
                float s = (float)Math.Sin(half);
                return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
            }
            return Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Cross(u, v);
            return v + q.w * t + Cross(u, t);
        }
        private static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color yellow => new Color(1, 0.92f, 0.016f);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode();
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
    }

    public static class Time
    {
        public static float time, unscaledTime, fixedTime;
        /// <summary>
        /// Each frame advances all three clocks by this fixed step, whereas in Unity deltaTime
        /// varies with the real frame length and a frame can run several fixed steps or none.
        /// </summary>
        public static float deltaTime = 0.02f, fixedDeltaTime = 0.02f;
    }

    public enum KeyCode { None = 0, PageDown = 281 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        /// <summary>True only during the frame in which the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component { }

    /// <summary>An axis-aligned box around its object's position.</summary>
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }

    public static class Physics
    {
        /// <summary>
        /// Only box colliders are tested, as axis-aligned boxes that ignore rotation and scale, and
        /// the trigger setting is ignored; a ray that starts inside a box hits it at distance 0,
        /// whereas Unity does not report colliders that contain the ray's origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            hit.distance = float.MaxValue;
            Vector3 d = direction.normalized;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & 1 << box.gameObject.layer) == 0) continue;
                Vector3 min = box.transform.position + box.center - box.size / 2, max = min + box.size;
                float near = 0, far = maxDistance;
                float[] o = { origin.x, origin.y, origin.z }, v = { d.x, d.y, d.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Math.Abs(v[axis]) < 1e-9f)
                    {
                        if (o[axis] < lo[axis] || o[axis] > hi[axis]) far = -1;
                        continue;
                    }
                    float t1 = (lo[axis] - o[axis]) / v[axis], t2 = (hi[axis] - o[axis]) / v[axis];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far && near < hit.distance)
                {
                    hit.distance = near;
                    hit.point = origin + d * near;
                    hit.collider = box;
                }
            }
            return hit.collider;
        }
    }

    /// <summary>The engine's player loop: one call to Frame is one rendered frame with one fixed step.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static List<GameObject> Live() => objects.FindAll(o => o && o.active);

        internal static void Send(Component component, string message)
        {
            if (!(component is MonoBehaviour)) return;
            Type type = component.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            // An exception thrown by a message is rethrown and stops the rest of the frame,
            // whereas Unity logs it and goes on with the other scripts.
            try { method.Invoke(component, null); }
            catch (TargetInvocationException problem) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(problem.InnerException).Throw(); }
        }

        public static void Frame()
        {
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            Time.fixedTime += Time.fixedDeltaTime;
            foreach (MonoBehaviour behaviour in Behaviours()) if (!behaviour.started) { behaviour.started = true; Send(behaviour, "Start"); }
            foreach (MonoBehaviour behaviour in Behaviours()) Send(behaviour, "FixedUpdate");
            foreach (MonoBehaviour behaviour in Behaviours()) Send(behaviour, "Update");
            // Behaviours() skips disabled behaviours, so their coroutines pause; in Unity,
            // disabling a MonoBehaviour leaves its coroutines running.
            foreach (MonoBehaviour behaviour in Behaviours()) RunCoroutines(behaviour);
            foreach (MonoBehaviour behaviour in Behaviours()) Send(behaviour, "LateUpdate");
            Input.pressed.Clear();
        }

        /// <summary>Presses a key for the next frame.</summary>
        public static void Press(KeyCode key) => Input.pressed.Add(key);

        private static IEnumerable<MonoBehaviour> Behaviours()
        {
            foreach (GameObject gameObject in Live())
                foreach (Component component in gameObject.components.ToArray())
                    if (component is MonoBehaviour behaviour && behaviour && behaviour.enabled && gameObject) yield return behaviour;
        }

        private static void RunCoroutines(MonoBehaviour behaviour)
        {
            foreach (Coroutine coroutine in behaviour.coroutines.ToArray())
            {
                if (Time.time < coroutine.resumeAt) continue;
                if (!coroutine.routine.MoveNext()) { behaviour.coroutines.Remove(coroutine); continue; }
                // Only WaitForSeconds delays a routine here, so any other yielded value, including
                // null or a nested coroutine, resumes next frame, whereas Unity waits for a nested
                // coroutine to finish.
                if (coroutine.routine.Current is WaitForSeconds wait) coroutine.resumeAt = Time.time + wait.seconds;
            }
        }

        internal static GameObject Clone(GameObject original, Dictionary<Object, Object> map, bool asPrefab)
        {
            bool root = map == null;
            map = map ?? new Dictionary<Object, Object>();
            GameObject copy = asPrefab ? GameObject.CreatePrefab(original.name) : new GameObject(original.name);
            copy.layer = original.layer;
            copy.active = original.active;
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.components)
            {
                if (component is Transform) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                map[component] = clone;
                copy.Attach(clone);
            }
            foreach (Transform child in original.transform.children)
                Clone(child.gameObject, map, asPrefab).transform.SetParent(copy.transform);
            if (!root) return copy;
            // Fields are copied as they are, except references into the copied hierarchy, which
            // point at the copies.
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (!(pair.Key is Component source) || source is Transform) continue;
                for (Type type = source.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsInitOnly && field.FieldType.IsGenericType || type == typeof(MonoBehaviour)) continue;
                        object value = field.GetValue(source);
                        // Field values are assigned as they are, so a list or array is shared
                        // between the original and the copy; Unity deep-copies serialized fields
                        // and leaves non-serialized ones at their defaults.
                        field.SetValue(pair.Value, value is Object reference && map.TryGetValue(reference, out Object mapped) ? mapped : value);
                    }
            }
            if (!asPrefab)
                foreach (Object made in map.Values) if (made is Component component) Send(component, "Awake");
            return copy;
        }

        internal static GameObject ClonePrefab(GameObject original) => Clone(original, null, true);

        internal static void DestroyObject(GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform.children.ToArray()) DestroyObject(child.gameObject);
            foreach (Component component in gameObject.components.ToArray()) DestroyComponent(component);
            gameObject.transform.SetParent(null);
            gameObject.destroyed = true;
            objects.Remove(gameObject);
        }

        internal static void DestroyComponent(Component component)
        {
            if (!component) return;
            if (!component.gameObject.prefab) Send(component, "OnDestroy");
            component.destroyed = true;
            component.gameObject.components.Remove(component);
        }

        /// <summary>Unloads everything but persistent objects, as a single scene load does.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject gameObject in objects.ToArray())
                if (gameObject && !gameObject.persistent && !gameObject.transform.parent) DestroyObject(gameObject);
        }

        /// <summary>Destroys every object and clears time and input (a fresh start).</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in objects.ToArray()) if (gameObject) DestroyObject(gameObject);
            objects.Clear();
            Time.time = Time.unscaledTime = Time.fixedTime = 0;
            Input.pressed.Clear();
            SceneManager.Reset();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene { public string name { get; internal set; } }

    public static class SceneManager
    {
        private static Scene active;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        /// <summary>
        /// The unload and the sceneLoaded event both happen during this call, whereas Unity
        /// finishes a LoadScene in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = new Scene { name = sceneName };
            if (mode == LoadSceneMode.Single)
            {
                EngineLoop.UnloadScene();
                active = scene;
            }
            sceneLoaded?.Invoke(scene, mode);
        }
        internal static void Reset() { active = default; sceneLoaded = null; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>A finished load: Addressables resolve their keys at once.</summary>
    public struct AsyncOperationHandle<T> : IEnumerator
    {
        public T Result { get; internal set; }
        public AsyncOperationStatus Status { get; internal set; }
        public T WaitForCompletion() => Result;
        public object Current => null;
        public bool MoveNext() => false;
        public void Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        /// <summary>The game's assets by address.</summary>
        public static readonly Dictionary<object, object> assets = new Dictionary<object, object>();
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            bool found = assets.TryGetValue(key, out object asset) && asset is T;
            return new AsyncOperationHandle<T>
            {
                Result = found ? (T)asset : default,
                Status = found ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed
            };
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class NetworkConnection
    {
        public int connectionId;
        public override string ToString() => "connection " + connectionId;
    }

    public class NetworkIdentity : Component
    {
        public uint netId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool hasAuthority => NetworkServer.active;
        /// <summary>State bits changed since the last send.</summary>
        public uint syncVarDirtyBits;
        public void SetDirtyBit(uint bits) => syncVarDirtyBits |= bits;
    }

    public static class NetworkServer
    {
        private static uint nextId;
        public static bool active;
        public static readonly List<NetworkConnection> connections = new List<NetworkConnection>();
        public static void Spawn(GameObject gameObject)
        {
            // A NetworkIdentity is added when the object has none, whereas UNet requires the
            // object to have one already.
            NetworkIdentity identity = gameObject.GetComponent<NetworkIdentity>() ?? gameObject.AddComponent<NetworkIdentity>();
            identity.netId = ++nextId;
        }
        public static void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
        internal static void Reset() { active = false; connections.Clear(); }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
    }
    public class TextMeshPro : TMP_Text { }
}
