// Stand-in for the Unity engine (UnityEngine, UnityEngine.InputSystem): objects, transforms, time,
// input, box physics. No rendering; a physics step only moves rigidbodies and reports new touches.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Vehicles;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public string name;
        private bool _destroyed;

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o)
        {
            if (o == null) return;
            // Here Destroy takes effect at once and marks only the object and its own components;
            // Unity destroys after the current Update loop and takes child objects along.
            o._destroyed = true;
            if (o is GameObject go) foreach (var c in go.Components) c._destroyed = true;
        }

        // Components of type T on every active object of the scene.
        public static List<T> FindObjectsOfType<T>() where T : Component =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToList();
    }

    public class GameObject : Object
    {
        // The scene: every object created since the last unload.
        public static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        public Transform transform { get; }
        /// <summary>
        /// Every object stays active here, as there is no SetActive; in Unity activeSelf can be
        /// switched off.
        /// </summary>
        public bool activeSelf { get; } = true;
        public bool activeInHierarchy => this != null && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.Components) if (c is T found && found != null) return found;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return null;
            foreach (var c in gameObject.Components) if (c is T found && found != null) return found;
            foreach (var child in transform.Children)
            {
                var found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();
        /// <summary>
        /// Position is a plain world-space field, so a child keeps its place when its parent moves,
        /// while in Unity children follow their parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent
        {
            get => _parent;
            set { _parent?.Children.Remove(this); _parent = value; value?.Children.Add(this); }
        }
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public Vector3 right => rotation * new Vector3(1, 0, 0);
        public Vector3 InverseTransformPoint(Vector3 p) => rotation.Inverse() * (p - position);
        public Vector3 TransformPoint(Vector3 p) => rotation * p + position;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => default;
        public static Vector3 up => new(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new(a.x / f, a.y / f, a.z / f);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0f, 1f);
        internal N.Vector3 N => new(x, y, z);
    }

    public struct Quaternion
    {
        internal N.Quaternion Q;
        public static Quaternion identity => new() { Q = N.Quaternion.Identity };
        internal Quaternion Inverse() => new() { Q = N.Quaternion.Inverse(Q) };
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = N.Vector3.Transform(v.N, q.Q);
            return new Vector3(r.X, r.Y, r.Z);
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
    }

    public static class Time { public static float time; }

    public enum CursorLockMode { None, Locked }
    public static class Cursor { public static CursorLockMode lockState; }

    /// <summary>
    /// Camera.main is a settable field here; in Unity it is read-only and finds the first enabled
    /// camera tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour { public static Camera main; }

    public class AudioSource : Behaviour
    {
        public bool mute, isPlaying;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = new(1, 1, 1);
    }

    public struct JointSpring { public float spring, damper; }
    public class WheelCollider : Collider { public JointSpring suspensionSpring; }

    public class Rigidbody : Component
    {
        /// <summary>
        /// No gravity or forces act here: a body keeps its velocity until code sets it, while Unity
        /// applies gravity by default.
        /// </summary>
        public Vector3 velocity, angularVelocity;
        public float mass = 1f;
    }

    public class Collision(Collider collider) { public Collider collider { get; } = collider; }

    public struct RaycastHit { public Collider collider; public float distance; }

    public enum QueryTriggerInteraction { Ignore }

    public static class Physics
    {
        private static HashSet<(IntPtr, IntPtr)> _touching = new();

        // The sweep of a sphere along a ray against every active box, each box grown by the radius.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            // Unlike Unity, layerMask and queryTriggerInteraction are ignored, only BoxColliders
            // are tested, and the grown box has square corners, so near a corner this can report a
            // hit that a real sphere would miss.
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                var t = box.transform;
                var o = (t.InverseTransformPoint(origin) - box.center).N;
                var d = (t.rotation.Inverse() * direction.normalized).N;
                var h = (box.size * 0.5f).N + new N.Vector3(radius);
                float near = 0f, far = maxDistance;
                for (var i = 0; i < 3 && near <= far; i++)
                {
                    if (MathF.Abs(d[i]) < 1e-6f) { if (MathF.Abs(o[i]) > h[i]) far = -1f; continue; }
                    float a = (-h[i] - o[i]) / d[i], b = (h[i] - o[i]) / d[i];
                    near = MathF.Max(near, MathF.Min(a, b));
                    far = MathF.Min(far, MathF.Max(a, b));
                }
                if (near <= far) hits.Add(new RaycastHit { collider = box, distance = near });
            }
            return hits.ToArray();
        }

        // One physics step: FixedUpdate to the vehicles, rigidbodies moved, and a moving box that starts
        // to touch another stops, with OnCollisionEnter sent to the vehicles of both.
        internal static void Step(float dt)
        {
            foreach (var v in Object.FindObjectsOfType<LandVehicle>()) v.FixedUpdate();
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>()) rb.transform.position += rb.velocity * dt;
            var boxes = Object.FindObjectsOfType<BoxCollider>();
            var now = new HashSet<(IntPtr, IntPtr)>();
            for (var i = 0; i < boxes.Count; i++)
            for (var j = i + 1; j < boxes.Count; j++)
            {
                BoxCollider a = boxes[i], b = boxes[j];
                if (a.gameObject == b.gameObject || !Touch(a, b) || !now.Add((a.Pointer, b.Pointer))) continue;
                if (_touching.Contains((a.Pointer, b.Pointer))) continue;
                Rigidbody ra = a.GetComponentInParent<Rigidbody>(), rb = b.GetComponentInParent<Rigidbody>();
                bool am = ra != null && ra.velocity.sqrMagnitude > 0f, bm = rb != null && rb.velocity.sqrMagnitude > 0f;
                if (!am && !bm) continue;
                if (am) ra.velocity = Vector3.zero;
                if (bm) rb.velocity = Vector3.zero;
                a.GetComponentInParent<LandVehicle>()?.OnCollisionEnter(new Collision(b));
                b.GetComponentInParent<LandVehicle>()?.OnCollisionEnter(new Collision(a));
            }
            _touching = now;
        }

        // Boxes compared along the world axes.
        private static bool Touch(BoxCollider a, BoxCollider b)
        {
            // Boxes are compared as if unrotated and unscaled, while Unity tests oriented boxes.
            var gap = N.Vector3.Abs(a.transform.TransformPoint(a.center).N - b.transform.TransformPoint(b.center).N);
            var reach = (a.size.N + b.size.N) * 0.5f;
            return gap.X < reach.X && gap.Y < reach.Y && gap.Z < reach.Z;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift, RightShift,
        LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        PageDown, PageUp, Home, End, Insert, Delete, CapsLock, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl { public bool wasPressedThisFrame, isPressed; }

    public class Keyboard
    {
        /// <summary>
        /// Keyboard.current is never null here; the Input System gives null when no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; } = new();
        private readonly Dictionary<Key, KeyControl> _keys = new();
        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl();

        // A press lasts one frame.
        internal void EndFrame()
        {
            foreach (var k in _keys.Values) k.wasPressedThisFrame = false;
        }
    }
}
