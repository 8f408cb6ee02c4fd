// Stand-in for Unity's transform, physics queries, camera and input (UnityEngine is not to be had here).
// No physics simulation: bodies are always asleep; a raycast hits the nearest enabled box collider.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Position and rotation are stored as given and do not follow the parent, whereas Unity
        /// derives world values through the parent chain; setting parent changes only the children
        /// lists.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Finds only a direct child with that exact name, whereas Unity's Find also follows
        /// slash-separated paths.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);
        public void Rotate(Vector3 eulers) => rotation = rotation * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
    }

    public enum ForceMode { Force, Impulse }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool detectCollisions = true;
        public bool IsSleeping() => true;
        public void AddForce(Vector3 force, ForceMode mode) { }
    }

    public class Collider : Behaviour { }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>The nearest enabled box collider of an active object along the ray (boxes oriented as their objects).</summary>
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = default;
            var best = float.MaxValue;
            foreach (var box in Runtime.Live().SelectMany(go => go.components).OfType<BoxCollider>().Where(b => b.enabled))
            {
                var t = box.transform;
                var inverse = Quaternion.Inverse(t.rotation);
                Vector3 origin = inverse * (ray.origin - t.position), direction = inverse * ray.direction;
                var half = new Vector3(box.size.x * t.localScale.x, box.size.y * t.localScale.y, box.size.z * t.localScale.z) * 0.5f;
                float near = float.MinValue, far = float.MaxValue;
                var inside = true;
                foreach (var (o, d, h) in new[] { (origin.x, direction.x, half.x), (origin.y, direction.y, half.y), (origin.z, direction.z, half.z) })
                {
                    if (Math.Abs(d) < 1e-6f) { inside &= Math.Abs(o) <= h; continue; }
                    float t1 = (-h - o) / d, t2 = (h - o) / d;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (inside && near <= far && far >= 0 && Math.Max(near, 0) < best)
                {
                    best = Math.Max(near, 0);
                    hit = new RaycastHit { collider = box };
                }
            }
            return hit.collider != null;
        }
    }

    /// <summary>Every camera sees the table from a fixed top view: a screen of 1280 x 720 pixels, 20 to a unit,
    /// centred on the table; a screen point's ray goes straight down.</summary>
    public class Camera : Behaviour
    {
        public const float Width = 1280, Height = 720, PixelsPerUnit = 20;

        /// <summary>
        /// Any enabled camera on a live object counts, whereas Unity's Camera.main requires the
        /// MainCamera tag.
        /// </summary>
        public static Camera main => Runtime.Live().Select(go => go.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        public Ray ScreenPointToRay(Vector3 pos) =>
            new Ray(new Vector3((pos.x - Width / 2) / PixelsPerUnit, 50, (pos.y - Height / 2) / PixelsPerUnit), new Vector3(0, -1, 0));

        public Vector3 WorldToScreenPoint(Vector3 pos) =>
            new Vector3(pos.x * PixelsPerUnit + Width / 2, pos.z * PixelsPerUnit + Height / 2, 0);
    }

    /// <summary>Set by the host for one frame.</summary>
    public static class Input
    {
        static bool down, up;
        public static int touchCount;
        public static Vector3 mousePosition;

        public static bool GetMouseButtonDown(int button) => button == 0 && down;
        public static bool GetMouseButtonUp(int button) => button == 0 && up;

        public static void SetMouse(Vector3 position, bool buttonDown, bool buttonUp)
        {
            mousePosition = position;
            down = buttonDown;
            up = buttonUp;
        }

        internal static void EndFrame() => down = up = false;
    }
}
