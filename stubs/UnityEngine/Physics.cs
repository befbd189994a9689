// Stand-in for Unity's physics queries and colliders: Physics.RaycastAll and OverlapSphere test
// the colliders of active objects; each collider shape computes its closest point for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public partial struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 a = min, b = max, c = bounds.min, d = bounds.max;
            var low = new Vector3(Mathf.Min(a.x, c.x), Mathf.Min(a.y, c.y), Mathf.Min(a.z, c.z));
            var high = new Vector3(Mathf.Max(b.x, d.x), Mathf.Max(b.y, d.y), Mathf.Max(b.z, d.z));
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }

        internal Vector3 Clamp(Vector3 point) => new Vector3(Mathf.Clamp(point.x, min.x, max.x), Mathf.Clamp(point.y, min.y, max.y), Mathf.Clamp(point.z, min.z, max.z));
    }

    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public abstract partial class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // The point of the collider closest to a point; the point itself when it lies inside.
        public abstract Vector3 ClosestPoint(Vector3 position);

        internal bool Active => enabled && gameObject.activeInHierarchy;
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var scale = transform.lossyScale;
            var worldCenter = transform.TransformPoint(center);
            var offset = position - worldCenter;
            float worldRadius = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            return offset.magnitude <= worldRadius ? position : worldCenter + offset.normalized * worldRadius;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Vector3 ClosestPoint(Vector3 position)
            => transform.TransformPoint(new Bounds(center, size).Clamp(transform.InverseTransformPoint(position)));
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            var axis = Vector3.zero;
            axis[direction] = Mathf.Max(0f, height * 0.5f - radius);
            var t = Mathf.Clamp(Vector3.Dot(local - center, axis) / Mathf.Max(axis.sqrMagnitude, 1e-6f), -1f, 1f);
            var core = center + axis * t;
            var offset = local - core;
            return transform.TransformPoint(offset.magnitude <= radius ? local : core + offset.normalized * radius);
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// The mesh counts as its bounding box rather than its actual shape as in Unity; with no
        /// mesh, the point returned lies far above, so queries pass the collider by.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 position)
            => sharedMesh ? transform.TransformPoint(sharedMesh.bounds.Clamp(transform.InverseTransformPoint(position))) : position + Vector3.up * float.MaxValue;
    }

    public static partial class Physics
    {
        // Marches along the ray by each collider's distance (sphere tracing), which finds the first
        // surface of any convex shape.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            var hits = new List<RaycastHit>();
            // The default mask of -1 includes every layer, unlike Unity's default for RaycastAll,
            // which leaves out the Ignore Raycast layer.
            foreach (var collider in Colliders(layerMask))
            {
                float travelled = 0f;
                for (int step = 0; step < 128 && travelled <= maxDistance; step++)
                {
                    var point = ray.GetPoint(travelled);
                    float gap = (collider.ClosestPoint(point) - point).magnitude;
                    // A ray that starts inside a collider hits it here at distance 0, while Unity
                    // reports no hit for such a collider.
                    if (gap < 1e-3f)
                    {
                        hits.Add(new RaycastHit { collider = collider, distance = travelled, point = point });
                        break;
                    }
                    travelled += gap;
                }
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
            => Colliders(layerMask).Where(x => (x.ClosestPoint(position) - position).magnitude <= radius).ToArray();

        private static IEnumerable<Collider> Colliders(int layerMask)
            => Object.Live.OfType<Collider>().Where(x => x.Active && (layerMask & (1 << x.gameObject.layer)) != 0).ToList();
    }
}
