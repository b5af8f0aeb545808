// Stand-in for the Unity engine (UnityEngine): vectors, colours, rectangles, bounds, Transform and
// RectTransform geometry (anchors, size, pivot, parents -> screen rectangle on an overlay canvas),
// Canvas, RectTransformUtility, box colliders and Physics.RaycastAll. Only members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 up => new(0, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        /// <summary>
        /// Compares components exactly, unlike Unity, where == on Vector2 treats vectors within a
        /// tiny distance of each other as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public bool Equals(Vector2 o) => this == o;
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// Compares components exactly, unlike Unity, where == on Vector3 treats vectors within a
        /// tiny distance of each other as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public bool Equals(Vector3 o) => this == o;
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
        public bool Equals(Vector2Int o) => this == o;
        public override bool Equals(object o) => o is Vector2Int v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1 };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height;
        public Vector2 min => new(x, y); public Vector2 max => new(xMax, yMax);
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2, y + height / 2);
        public Vector2 position => new(x, y);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public bool Contains(Vector3 p) => Contains((Vector2)p);
        public override string ToString() => $"(x:{x:0.00}, y:{y:0.00}, width:{width:0.00}, height:{height:0.00})";
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Bounds b)
        {
            var lo = Vector3.Min(min, b.min); var hi = Vector3.Max(max, b.max);
            center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f;
        }
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(params float[] v) => v.Max();
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static float Round(float v) => MathF.Round(v, MidpointRounding.ToEven);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new();
        internal Vector3 m_localPosition;
        internal Vector3 m_localScale = Vector3.one;
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public Transform root => m_parent == null ? this : m_parent.root;
        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        /// <summary>
        /// The rotation is stored but never used by position, InverseTransformPoint or collider
        /// bounds, unlike Unity, where a transform's rotation turns its children and local points.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public virtual Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + Vector3.Scale(m_parent.lossyScale, localPosition);
            set { var o = m_parent == null ? Vector3.zero : m_parent.position; var s = m_parent == null ? Vector3.one : m_parent.lossyScale; localPosition = new Vector3((value.x - o.x) / s.x, (value.y - o.y) / s.y, (value.z - o.z) / s.z); }
        }
        public Vector3 InverseTransformPoint(Vector3 world) { var p = position; var s = lossyScale; return new Vector3((world.x - p.x) / s.x, (world.y - p.y) / s.y, (world.z - p.z) / s.z); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            m_parent?.m_children.Remove(this);
            m_parent = p; p?.m_children.Add(this);
            if (worldPositionStays) position = world;
            if (p != null && gameObject.activeInHierarchy)
                foreach (var t in SelfAndDescendants().ToList())
                    if (t.gameObject.activeInHierarchy) foreach (var c in t.gameObject.m_components.ToList()) if (c is MonoBehaviour mb) mb.RunAwake();
        }
        public void SetAsLastSibling() { if (m_parent == null) return; m_parent.m_children.Remove(this); m_parent.m_children.Add(this); }
        /// <summary>
        /// Matches only a direct child's exact name, unlike Unity's Transform.Find, which also
        /// follows slash-separated paths down the hierarchy.
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.gameObject.name == n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
        internal IEnumerable<Transform> SelfAndDescendants() { yield return this; foreach (var c in m_children.ToList()) foreach (var d in c.SelfAndDescendants()) yield return d; }
        internal override void OnDestroyed() { if (!gameObject.m_destroyed) Destroy(gameObject); else base.OnDestroyed(); }
    }

    // Screen-space geometry: the rectangle of a RectTransform is placed in its parent's rectangle by
    // anchors, sizeDelta, pivot and anchoredPosition; a RectTransform without a RectTransform parent
    // (the root canvas) covers the screen. World space here is screen pixels.
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);

        RectTransform ParentRect => m_parent as RectTransform;
        bool IsRoot => ParentRect == null;
        Vector2 ParentSize => IsRoot ? new Vector2(Screen.width, Screen.height) : ParentRect.rect.size;
        // Size in local units.
        Vector2 Size => IsRoot && GetComponent<Canvas>() != null ? new Vector2(Screen.width, Screen.height) : Vector2.Scale(anchorMax - anchorMin, ParentSize) + sizeDelta;
        public Rect rect { get { var s = Size; return new Rect(-s.x * pivot.x, -s.y * pivot.y, s.x, s.y); } }

        // Pivot position in the parent's local space (relative to the parent's pivot).
        Vector2 PivotInParent
        {
            get
            {
                if (IsRoot && GetComponent<Canvas>() != null) return new Vector2(Screen.width * pivot.x, Screen.height * pivot.y);
                var pr = IsRoot ? new Rect(0, 0, Screen.width, Screen.height) : ParentRect.rect;
                var amin = new Vector2(pr.x + pr.width * anchorMin.x, pr.y + pr.height * anchorMin.y);
                var amax = new Vector2(pr.x + pr.width * anchorMax.x, pr.y + pr.height * anchorMax.y);
                return amin + Vector2.Scale(amax - amin, pivot) + anchoredPosition;
            }
        }
        public override Vector3 localPosition { get { var p = PivotInParent; return new Vector3(p.x, p.y, m_localPosition.z); } set { var d = (Vector2)value - PivotInParent; anchoredPosition += d; m_localPosition.z = value.z; } }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parent = Vector2.Scale(anchorMax - anchorMin, ParentSize);
            var s = sizeDelta; if (axis == Axis.Horizontal) s.x = size - parent.x; else s.y = size - parent.y; sizeDelta = s;
        }
        // Corners in world (screen) space: bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect; var p = position; var s = lossyScale;
            float x0 = p.x + r.xMin * s.x, x1 = p.x + r.xMax * s.x, y0 = p.y + r.yMin * s.y, y1 = p.y + r.yMax * s.y;
            corners[0] = new Vector3(x0, y0, 0); corners[1] = new Vector3(x0, y1, 0); corners[2] = new Vector3(x1, y1, 0); corners[3] = new Vector3(x1, y0, 0);
        }
        public Rect ScreenRect { get { var c = new Vector3[4]; GetWorldCorners(c); return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y); } }
    }

    public sealed class Canvas : Behaviour
    {
        public static event Action willRenderCanvases;
        internal static void RaiseWillRender() => willRenderCanvases?.Invoke();
        /// <summary>
        /// Does nothing here, unlike Unity, where this call brings canvas layout and geometry up to
        /// date at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        public Rect pixelRect => new(0, 0, Screen.width, Screen.height);
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        /// <summary>
        /// The camera argument is ignored and the test is always made in screen pixels, unlike
        /// Unity, which projects the rectangle through a non-null camera.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => rect != null && rect.ScreenRect.Contains(screenPoint);
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var p = rect.position; var s = rect.lossyScale;
            localPoint = new Vector2((screenPoint.x - p.x) / s.x, (screenPoint.y - p.y) / s.y);
            return true;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    // An axis-aligned box around the object's position.
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Adds center without scaling or rotating it, unlike Unity, where center is a local point
        /// and is moved by the transform's scale and rotation.
        /// </summary>
        public override Bounds bounds => new(transform.position + center, Vector3.Scale(size, transform.lossyScale));
    }

    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        // Slab test of the ray against every enabled box collider in active objects.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                // QueryTriggerInteraction.UseGlobal is treated as a collide, with no global
                // setting consulted as Unity does.
                if (!c.enabled || (c.isTrigger && query == QueryTriggerInteraction.Ignore) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // The direction is not normalized here, so distances count multiples of its
                // length, unlike Unity, which normalizes it. A box that contains the origin gives
                // a hit at distance 0, while Unity skips colliders that contain the ray's origin.
                // Every collider is tested through its axis-aligned bounds.
                var b = c.bounds; float tmin = 0f, tmax = maxDistance; bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, d = i == 0 ? direction.x : i == 1 ? direction.y : direction.z;
                    float lo = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z, hi = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(d) < 1e-9f) { if (o < lo || o > hi) miss = true; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d; if (t1 > t2) (t1, t2) = (t2, t1);
                    tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2); if (tmin > tmax) miss = true;
                }
                if (!miss) hits.Add(new RaycastHit { collider = c, distance = tmin, point = origin + direction * tmin });
            }
            return hits.ToArray();
        }
    }
}
