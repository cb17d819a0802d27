// Stand-in for UnityEngine, the engine that runs the game: objects, components and the static
// services that the mod calls, over a plain scene (a list of GameObjects). There is no physics and no
// rendering: nothing moves by itself. Beside the engine's members it has only what the host's part
// needs: settable frame time and ClearScene.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private bool _destroyed;

        public string name { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>Destroys at once; a destroyed object then compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                // Unlike Unity, which defers destruction to the end of the frame, the object, its
                // children and its components are gone before this returns.
                obj.OnDestroy();
            }
        }

        private protected virtual void OnDestroy()
        {
            _destroyed = true;
        }

        /// <summary>Every live component of type T on a GameObject that is active in the hierarchy.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Component
        {
            var found = new List<T>();
            foreach (GameObject g in GameObject.Scene)
            {
                g.Collect(found, false, false);
            }
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        private static bool Gone(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _id;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in _components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>This object's components of type T and all its descendants'.</summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(found, true, includeInactive);
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        internal void Collect<T>(List<T> found, bool children, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in _components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            if (children)
            {
                foreach (Transform child in transform.Children)
                {
                    child.gameObject.Collect(found, true, includeInactive);
                }
            }
        }

        internal void Remove(Component c)
        {
            _components.Remove(c);
        }

        /// <summary>A GameObject with a Collider and a Renderer, named after its shape.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity gives a primitive a MeshFilter, a collider of its shape such as BoxCollider
            // and a MeshRenderer; this stub adds only a plain Collider and Renderer.
            var g = new GameObject(type.ToString());
            g.AddComponent<Collider>();
            g.AddComponent<Renderer>();
            return g;
        }

        /// <summary>Destroys every GameObject, as loading a new scene does.</summary>
        public static void ClearScene()
        {
            foreach (GameObject g in Scene.ToArray())
            {
                Destroy(g);
            }
        }

        private protected override void OnDestroy()
        {
            transform.parent = null;
            foreach (Transform child in transform.Children.ToArray())
            {
                Destroy(child.gameObject);
            }
            foreach (Component c in _components.ToArray())
            {
                Destroy(c);
            }
            Scene.Remove(this);
            base.OnDestroy();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>The first T on this object or up its parents.</summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
            => gameObject.GetComponentsInChildren<T>(includeInactive);

        private protected override void OnDestroy()
        {
            gameObject.Remove(this);
            base.OnDestroy();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Positions are world positions; moving a parent does not move its children.</summary>
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>
        /// In Unity a child keeps its offset and moves with its parent; here every position is set
        /// alone.
        /// </summary>
        public Vector3 position { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion rotation { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }

        public Transform root => _parent == null ? this : _parent.root;
    }

    /// <summary>Holds a body's state; only the host's part changes its velocities.</summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float sleepThreshold { get; set; } = 0.005f;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        /// <summary>No body sleeps where nothing simulates, so there is nothing to wake.</summary>
        public void WakeUp() { }

        /// <summary>
        /// Moves at once, unlike Unity, which applies MovePosition in the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position)
        {
            this.position = position;
        }
    }

    public class Collider : Component { }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }

        public Material material
        {
            // Unity's material getter makes a copy of the shared material for this renderer on
            // first use; this stub returns the shared one itself, so a change reaches every
            // renderer sharing it.
            get => sharedMaterial;
            set => sharedMaterial = value;
        }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        public StereoTargetEyeMask stereoTargetEye { get; set; }

        /// <summary>The enabled cameras on active objects.</summary>
        public static Il2CppArrayBase<Camera> allCameras
            => new Il2CppArrayBase<Camera>(Array.FindAll((Camera[])FindObjectsOfType<Camera>(), c => c.enabled));
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            name = shader.name;
        }

        public Color color { get; set; }
    }

    /// <summary>
    /// Find never gives null here, unlike Unity, which gives null for a shader it cannot find.
    /// </summary>
    public class Shader : Object
    {
        /// <summary>Every shader is there, since nothing is drawn.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        /// <summary>The shortest turn from the forward axis (0, 0, 1) to the given direction.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            // Unity's LookRotation also keeps the up axis upright, so its roll can differ from
            // this shortest turn; a direction straight back gives a half turn about y.
            Vector3 f = forward.normalized;
            float n = MathF.Sqrt(f.y * f.y + f.x * f.x + (1f + f.z) * (1f + f.z));
            return n < 1e-5f ? new Quaternion { y = 1f } : new Quaternion { x = -f.y / n, y = f.x / n, w = (1f + f.z) / n };
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum PrimitiveType { Sphere, Cube }

    public enum StereoTargetEyeMask { None, Both }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sin(float f) => MathF.Sin(f);
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        public static float Range(float min, float max) => min + (float)_random.NextDouble() * (max - min);
    }

    /// <summary>The unscaled frame times are set by the host's frame loop.</summary>
    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Unity updates these each frame; here they change only when the host sets them.
        /// </summary>
        public static float unscaledDeltaTime;
        public static float unscaledTime;
    }

    public static class Application
    {
        /// <summary>The game's data folder, beside the running program.</summary>
        public static readonly string dataPath
            = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Game_Data")).FullName;
    }

    public static class AudioListener
    {
        public static bool pause;
    }
}
