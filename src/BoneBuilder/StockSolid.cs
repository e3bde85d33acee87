/*
 * Models a piece of stock as a convex solid stored as face corner loops, and gives the operations
 * a cut needs. Box builds the starting shape. Clip returns a new solid holding the part behind a
 * blade plane, capped where it was cut, and leaves this one unchanged. MarkSegment finds where the
 * blade plane crosses the face nearest a contact point, and ProjectExtent measures how far the
 * corners reach along a direction. Build turns the faces into a mesh and gives its volume. Corners
 * and Geometry are worked out on first read and then kept.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BoneBuilder;

/// <summary>
/// A convex solid held as corner loops, one per face.
/// </summary>
internal sealed class StockSolid : List<Vector3[]>
{
    /// <summary>
    /// Every corner once.
    /// </summary>
    internal Vector3[] Corners => vertices ??= this.SelectMany(face => face).Distinct().ToArray();
    private Vector3[] vertices;

    /// <summary>
    /// Every face with its center and outward normal already worked out, computed once
    /// and kept.
    /// </summary>
    internal FaceGeometry[] Geometry => geometry ??= this.Select(face => new FaceGeometry(face)).ToArray();
    private FaceGeometry[] geometry;

    /// <summary>
    /// A face's center, normal and a set of anchor points on it.
    /// </summary>
    internal sealed class FaceGeometry
    {
        internal Vector3 center;
        internal Vector3 normal;
        internal Vector3[] anchors;

        /// <summary>
        /// Center is the plain average of the corners. The normal crosses the first edge with the
        /// edge back to the last corner, so it points outward when the corners run counterclockwise
        /// seen from outside, as Box lays them out. A quad gets 1 + 4·4 = 17 anchors.
        /// </summary>
        internal FaceGeometry(Vector3[] face)
        {
            foreach (Vector3 corner in face) center += corner;
            center /= face.Length;
            normal = Vector3.Cross(face[1] - face[0], face[face.Length - 1] - face[0]).normalized;
            // the center itself plus four points along each edge, starting at its corner
            // and stepping a quarter of the edge at a time.
            anchors = new Vector3[1 + 4 * face.Length];
            anchors[0] = center;
            for (int i = 0; i < face.Length; i++)
                for (int step = 0; step < 4; step++)
                    anchors[1 + 4 * i + step] = Vector3.Lerp(face[i], face[(i + 1) % face.Length], step * 0.25f);
        }
    }

    /// <summary>
    /// An axis aligned box as six quads.
    /// </summary>
    internal static StockSolid Box(Vector3 size)
    {
        StockSolid solid = new StockSolid();
        Vector3[] axes =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
        };
        foreach (Vector3 axis in axes)
        {
            // Vertical faces take forward as the helper axis, because crossing up or down with up
            // gives zero.
            Vector3 across = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up);
            Vector3 along = Vector3.Cross(axis, across);
            // The corners are ±1 cube points, scaled per axis by size and halved, so the box is
            // centered on the origin; for size (1.2, 0.035, 0.18) the right face sits at x = 0.6.
            solid.Add(new[] { axis - across - along, axis + across - along, axis + across + along, axis - across + along }.Select(corner => Vector3.Scale(corner, size) * 0.5f).ToArray());
        }
        return solid;
    }

    /// <summary>
    /// Of the segments where the cutting plane meets the faces, finds the one nearest
    /// the contact point and gives its ends and the normal of its face.
    /// </summary>
    internal bool MarkSegment(Plane cut, Vector3 contact, out Vector3 start, out Vector3 end, out Vector3 normal)
    {
        normal = start = end = Vector3.zero;
        float best = float.PositiveInfinity;
        foreach (Vector3[] face in this)
        {
            Vector3 faceNormal = Vector3.Cross(face[1] - face[0], face[face.Length - 1] - face[0]).normalized;
            // Along runs on the line where the face's plane meets the cut plane; when the two
            // planes are parallel the cross product is zero, and its normalized form stays zero.
            Vector3 along = Vector3.Cross(faceNormal, cut.normal).normalized;
            if (along.sqrMagnitude < 0.5f) continue; // face parallel to the cut
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            Vector3 lowPoint = default, highPoint = default;
            Vector3 previous = face[face.Length - 1];
            float previousSign = cut.GetDistanceToPoint(previous);
            foreach (Vector3 corner in face)
            {
                float sign = cut.GetDistanceToPoint(corner);
                // A corner within 1e-5 of the plane counts as lying on it; otherwise an edge
                // counts when its ends are on opposite sides. Distances of 0.2 then -0.6 give
                // 0.2/0.8 = 0.25, a quarter of the way from previous.
                if (Mathf.Abs(sign) < 1.0e-5f || previousSign * sign < 0f)
                {
                    Vector3 point = Mathf.Abs(sign) < 1.0e-5f
                        ? corner : Vector3.Lerp(previous, corner, previousSign / (previousSign - sign));
                    // Only the extreme crossings along the line are kept, so on a convex face
                    // lowPoint and highPoint are the two ends of the mark.
                    float t = Vector3.Dot(point, along);
                    if (t < lo) { lo = t; lowPoint = point; }
                    if (t > hi) { hi = t; highPoint = point; }
                }
                previous = corner;
                previousSign = sign;
            }
            // A span under 1e-3, such as the plane grazing an edge or a corner, is passed over.
            if (hi - lo < 1.0e-3f) continue;
            // The clamped projection gives the segment's point nearest the contact, and the
            // closest segment wins. False means no face was crossed.
            Vector3 nearest = lowPoint + along * Mathf.Clamp(Vector3.Dot(contact - lowPoint, along), 0f, hi - lo);
            float offset = (contact - nearest).sqrMagnitude;
            if (offset < best) { best = offset; start = lowPoint; end = highPoint; normal = faceNormal; }
        }
        return best < float.PositiveInfinity;
    }

    /// <summary>
    /// How far the corners of the solid reach along a direction.
    /// </summary>
    internal void ProjectExtent(Vector3 normal, out float min, out float max)
    {
        min = float.PositiveInfinity;
        max = float.NegativeInfinity;
        foreach (Vector3[] face in this)
            foreach (Vector3 corner in face)
            {
                float along = Vector3.Dot(corner, normal);
                min = Mathf.Min(min, along);
                max = Mathf.Max(max, along);
            }
    }

    /// <summary>
    /// Keeps only what lies on or behind a plane (away from its normal), adding a face
    /// where the faces are cut through. Null if the plane misses the solid altogether.
    /// </summary>
    internal StockSolid Clip(Plane plane)
    {
        StockSolid kept = new StockSolid();
        List<Vector3> seam = new List<Vector3>();
        foreach (Vector3[] face in this)
        {
            List<Vector3> trimmed = new List<Vector3>();
            Vector3 previous = face[face.Length - 1];
            float previousSign = plane.GetDistanceToPoint(previous);
            foreach (Vector3 corner in face)
            {
                float sign = plane.GetDistanceToPoint(corner);
                // An edge yields a crossing when its ends fall on different sides. A corner
                // exactly on the plane counts as the far side, so the Lerp lands on that corner,
                // and the last-entry check keeps it from going in twice.
                if (previousSign < 0f != sign < 0f)
                {
                    Vector3 crossing = Vector3.Lerp(previous, corner, previousSign / (previousSign - sign));
                    if (!seam.Exists(p => p == crossing)) seam.Add(crossing);
                    if (trimmed.Count == 0 || trimmed[trimmed.Count - 1] != crossing) trimmed.Add(crossing);
                }
                // Corners on or behind the plane are kept, so a face lying wholly in front is
                // dropped.
                if (sign <= 0f && (trimmed.Count == 0 || trimmed[trimmed.Count - 1] != corner)) trimmed.Add(corner);
                previous = corner;
                previousSign = sign;
            }
            if (trimmed.Count > 1 && trimmed[0] == trimmed[trimmed.Count - 1]) trimmed.RemoveAt(trimmed.Count - 1);
            if (trimmed.Count >= 3) kept.Add(trimmed.ToArray());
        }
        // With fewer than three seam points no cap can be formed, and null is returned whichever
        // side of the plane the solid lies on.
        if (seam.Count < 3) return null;
        Vector3 center = seam.Aggregate(Vector3.zero, (a, b) => a + b) / seam.Count;
        // The seam is sorted by angle about its average point, with v = normal × u, so the cap
        // runs counterclockwise seen from the normal side and faces out of the kept part.
        Vector3 uAxis = (seam[0] - center).normalized;
        Vector3 vAxis = Vector3.Cross(plane.normal, uAxis);
        kept.Add(seam.OrderBy(p => Mathf.Atan2(Vector3.Dot(p - center, vAxis), Vector3.Dot(p - center, uAxis))).ToArray());
        return kept;
    }

    /// <summary>
    /// Each face gets its own copy of its corners, so RecalculateNormals shades it flat and does
    /// not blend across edges. Each face is fanned from its first corner, which is valid because
    /// every loop is convex.
    /// </summary>
    internal Mesh Build(out float volume)
    {
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        List<Vector2> texture = new List<Vector2>();
        double sum = 0.0;     // six times the volume (divergence theorem), summed per fan triangle

        foreach (Vector3[] face in this)
        {
            int first = vertices.Count;
            vertices.AddRange(face);
            // corner positions on the face's own x/y axes become texture coordinates
            Vector3 uAxis = (face[1] - face[0]).normalized;
            Vector3 vAxis = Vector3.Cross(Vector3.Cross(uAxis, face[face.Length - 1] - face[0]).normalized, uAxis);
            // V is the first edge turned a right angle within the face plane, and the scale of 4
            // makes the texture repeat every 0.25 units.
            foreach (Vector3 corner in face) texture.Add(new Vector2(Vector3.Dot(corner, uAxis), Vector3.Dot(corner, vAxis)) * 4f);
            for (int i = 1; i < face.Length - 1; i++)
            {
                triangles.Add(first); triangles.Add(first + i); triangles.Add(first + i + 1);
                sum += Vector3.Dot(face[0], Vector3.Cross(face[i], face[i + 1]));
            }
        }

        // Abs makes the result independent of winding; a box of size (1, 1, 1) sums to 6 and gives
        // a volume of 1.
        volume = Mathf.Abs((float)(sum / 6.0));
        Mesh mesh = new Mesh
        {
            vertices = vertices.ToArray(),
            uv = texture.ToArray(),
            triangles = triangles.ToArray(),
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
