// Stand-in for Unity's 2D physics queries: Collider2D shapes and OverlapPoint as plain geometry over the colliders in the
// scene (no simulation).
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Colliders answer point tests and bounds from their transform alone, and
    /// Physics2D.OverlapPoint scans enabled colliders in the scene, ignoring the filter.
    /// </summary>
    public class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }

        protected Vector2 WorldCenter => transform.TransformPoint(offset);

        protected Vector2 WorldScale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Vector2(Mathf.Abs(s.x), Mathf.Abs(s.y));
            }
        }

        public virtual bool OverlapPoint(Vector2 point) => false;

        public Bounds bounds => new Bounds(WorldCenter, LocalSize());

        protected virtual Vector2 LocalSize() => Vector2.zero;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        public override bool OverlapPoint(Vector2 point)
        {
            Vector2 local = transform.InverseTransformPoint(point);
            Vector2 d = local - offset;
            return Mathf.Abs(d.x) <= size.x / 2f && Mathf.Abs(d.y) <= size.y / 2f;
        }

        /// <summary>
        /// Rotation is ignored here; Unity's bounds is the world-axis box around the rotated shape.
        /// </summary>
        protected override Vector2 LocalSize() => Vector2.Scale(size, WorldScale);
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        public override bool OverlapPoint(Vector2 point)
        {
            Vector2 scale = WorldScale;
            float worldRadius = radius * Mathf.Max(scale.x, scale.y);
            return (point - WorldCenter).sqrMagnitude <= worldRadius * worldRadius;
        }

        protected override Vector2 LocalSize()
        {
            Vector2 scale = WorldScale;
            float d = radius * 2f * Mathf.Max(scale.x, scale.y);
            return new Vector2(d, d);
        }
    }

    /// <summary>A query filter; the game's only one lets every collider through.</summary>
    public struct ContactFilter2D
    {
        public void NoFilter() { }
    }

    public static class Physics2D
    {
        public static int OverlapPoint(Vector2 point, ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear();
            foreach (Collider2D collider in Runtime.FindObjects<Collider2D>(false))
            {
                if (collider.enabled && collider.OverlapPoint(point)) results.Add(collider);
            }
            return results.Count;
        }
    }
}
