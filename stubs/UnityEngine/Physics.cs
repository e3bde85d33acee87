/*
 * Stand-in for Unity's physics queries. Nothing moves here: there are no rigid-body dynamics, only
 * queries answered from the colliders in the scene at the moment of the call, so transforms are
 * always current and SyncTransforms has nothing to do.
 *
 * Every collider is taken as an oriented box: a BoxCollider as its own center and size, a
 * MeshCollider as the local bounds of its shared mesh, both placed by the collider's transform
 * (position, rotation, lossy scale). Any other collider has no shape and is never found.
 * Overlaps use the separating-axis test (sphere: distance to the box's closest point), rays the
 * slab test, penetration the axis of least overlap. Only the members the mod uses are provided.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class PhysicMaterial : Object { }

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Collider collider { get; set; }
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    // As in Unity: the struck body's transform when there is one, else the collider's.
    public Transform transform => rigidbody ? rigidbody.transform : collider ? collider.transform : null;
}

public partial class Collider
{
    public float contactOffset { get; set; } = 0.01f; // Unity's default
    public PhysicMaterial sharedMaterial { get; set; }

    // The box in the collider's own space, before scale.
    internal bool LocalBox(out Vector3 center, out Vector3 size)
    {
        if (this is BoxCollider box) { center = box.center; size = box.size; return true; }
        if (this is MeshCollider mesh && mesh.sharedMesh != null)
        { Bounds b = mesh.sharedMesh.bounds; center = b.center; size = b.size; return true; }
        center = size = Vector3.zero;
        return false;
    }

    internal bool WorldBox(out Vector3 center, out Quaternion rotation, out Vector3 half)
    {
        rotation = transform.rotation;
        if (!LocalBox(out Vector3 local, out Vector3 size)) { center = transform.position; half = Vector3.zero; return false; }
        center = transform.TransformPoint(local);
        half = Physics.Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f;
        return true;
    }

    // With no box, a point at the transform, so callers still get a usable place.
    public Bounds bounds => Physics.Box.Of(this, out var box)
        ? new Bounds(box.C, 2f * new Vector3(box.Reach(Vector3.right), box.Reach(Vector3.up), box.Reach(Vector3.forward)))
        : new Bounds(transform.position, Vector3.zero);

    public Vector3 ClosestPoint(Vector3 position) =>
        Physics.Box.Of(this, out var box) ? box.Closest(position) : transform.position;

    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        return Physics.Box.Of(this, out var box) && Physics.Cast(this, box, ray.origin, ray.direction, maxDistance, out hitInfo);
    }
}

public static class Physics
{
    public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius,
        int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        new(new List<Collider>(InSphere(position, radius, layerMask, queryTriggerInteraction)).ToArray());

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Fill(InSphere(position, radius, layerMask, queryTriggerInteraction), results);

    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Il2CppReferenceArray<Collider> results,
        Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var query = new Box(center, orientation, halfExtents);
        return Fill(Found(layerMask, queryTriggerInteraction, box => query.Overlap(box) >= 0f), results);
    }

    public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        new(new List<RaycastHit>(Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction)).ToArray());

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results,
        float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Fill(Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
        Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        direction = Vector3.zero; distance = 0f;
        if (!Box.Posed(colliderA, positionA, rotationA, out var a) || !Box.Posed(colliderB, positionB, rotationB, out var b)) return false;
        float depth = a.Overlap(b, out Vector3 axis);
        if (depth <= 0f) return false; // merely touching is not penetrating
        direction = axis; distance = depth;
        return true;
    }

    // With no dynamics nothing collides, so there is nothing to ignore.
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }

    public static void SyncTransforms() { }

    internal static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));

    // The queryable colliders: live, enabled, active, on a masked layer, and not a trigger when
    // triggers are ignored (UseGlobal follows Unity's default of hitting triggers).
    static IEnumerable<(Collider collider, Box box)> Candidates(int layerMask, QueryTriggerInteraction q)
    {
        foreach (Collider c in Object.FindObjectsOfType<Collider>())
            if (c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && Box.Of(c, out var box))
                yield return (c, box);
    }

    static IEnumerable<Collider> Found(int layerMask, QueryTriggerInteraction q, Func<Box, bool> test)
    {
        foreach (var (c, box) in Candidates(layerMask, q))
            if (test(box)) yield return c;
    }

    static IEnumerable<Collider> InSphere(Vector3 p, float r, int layerMask, QueryTriggerInteraction q) =>
        Found(layerMask, q, box => (box.Closest(p) - p).sqrMagnitude <= r * r);

    static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        direction = direction.normalized; // Unity measures distance along the unit direction
        if (direction == Vector3.zero) yield break;
        foreach (var (c, box) in Candidates(layerMask, q))
            if (Cast(c, box, origin, direction, maxDistance, out var hit)) yield return hit;
    }

    // Unity's NonAlloc queries stop silently when the buffer is full.
    static int Fill<T>(IEnumerable<T> found, Il2CppArrayBase<T> results)
    {
        int n = 0;
        foreach (T item in found) { if (n == results.Length) break; results[n++] = item; }
        return n;
    }

    // Slab test in the box's frame; direction must be unit. A ray starting inside reports nothing,
    // as in Unity, and the normal is that of the face the ray enters through.
    internal static bool Cast(Collider c, in Box box, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
        Vector3 normal = Vector3.zero;
        bool inside = true;
        for (int i = 0; i < 3; i++)
        {
            Vector3 u = box.Axis(i);
            float h = box.Half(i), o = Vector3.Dot(origin - box.C, u), v = Vector3.Dot(direction, u);
            if (MathF.Abs(o) >= h) inside = false;
            if (MathF.Abs(v) < 1e-8f) { if (MathF.Abs(o) > h) return false; continue; } // parallel: must lie within the slab
            float t0 = (-h - o) / v, t1 = (h - o) / v;
            if (t0 > t1) (t0, t1) = (t1, t0);
            if (t0 > enter) { enter = t0; normal = v > 0f ? -u : u; }
            exit = MathF.Min(exit, t1);
        }
        // enter stays -infinity for a zero direction, so that misses too.
        if (inside || enter > exit || enter < 0f || enter > maxDistance) return false;
        hit = new RaycastHit { collider = c, point = origin + direction * enter, normal = normal, distance = enter };
        return true;
    }

    // A collider's box in world space: center, unit axes and half sizes.
    internal readonly struct Box
    {
        public readonly Vector3 C, X, Y, Z, H;

        public Box(Vector3 center, Quaternion rotation, Vector3 half)
        { C = center; X = rotation * Vector3.right; Y = rotation * Vector3.up; Z = rotation * Vector3.forward; H = Abs(half); }

        public static bool Of(Collider c, out Box box)
        {
            bool has = c.WorldBox(out var center, out var rotation, out var half);
            box = new Box(center, rotation, half);
            return has;
        }

        // The box as if the collider's transform stood at the given pose.
        public static bool Posed(Collider c, Vector3 position, Quaternion rotation, out Box box)
        {
            bool has = c.LocalBox(out var center, out var size);
            Vector3 scale = c.transform.lossyScale;
            box = new Box(position + rotation * Vector3.Scale(center, scale), rotation, Vector3.Scale(size, scale) * 0.5f);
            return has;
        }

        public Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;
        public float Half(int i) => i == 0 ? H.x : i == 1 ? H.y : H.z;

        // Half the box's extent along a unit direction.
        public float Reach(Vector3 n) =>
            H.x * MathF.Abs(Vector3.Dot(X, n)) + H.y * MathF.Abs(Vector3.Dot(Y, n)) + H.z * MathF.Abs(Vector3.Dot(Z, n));

        // A point inside is returned as is, so the caller sees exactly what it passed.
        public Vector3 Closest(Vector3 p)
        {
            Vector3 d = p - C, result = C;
            bool outside = false;
            for (int i = 0; i < 3; i++)
            {
                float t = Vector3.Dot(d, Axis(i)), h = Half(i);
                if (t > h) { t = h; outside = true; } else if (t < -h) { t = -h; outside = true; }
                result += Axis(i) * t;
            }
            return outside ? result : p;
        }

        public float Overlap(in Box other) => Overlap(other, out _);

        // Separating-axis test over the 15 box axes. Returns the least overlap (negative when
        // separated, 0 when touching) and the unit axis it is along, pointing from other to this.
        public float Overlap(in Box other, out Vector3 axis)
        {
            Vector3 between = C - other.C;
            float least = float.PositiveInfinity;
            axis = Vector3.zero;
            for (int i = 0; i < 15; i++)
            {
                Vector3 l = i < 3 ? Axis(i) : i < 6 ? other.Axis(i - 3) : Vector3.Cross(Axis((i - 6) / 3), other.Axis((i - 6) % 3));
                float length = l.magnitude;
                // Near-parallel edges give a vanishing cross product whose direction is noise; the
                // face axes already cover that case.
                if (length < 1e-4f) continue;
                l /= length;
                float s = Vector3.Dot(between, l), overlap = Reach(l) + other.Reach(l) - MathF.Abs(s);
                if (overlap < least) { least = overlap; axis = s < 0f ? -l : l; }
                if (overlap < 0f) break; // already separated
            }
            return least;
        }
    }
}
