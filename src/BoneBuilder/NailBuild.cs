/*
 * Describes what a nail holds on to and where it sits. NailSurface turns a struck collider, with
 * the optional stock item it belongs to, into the body, root transform and id that the nail
 * follows. It also answers whether that surface can move, is still active and belongs to a pool.
 * Fastener keeps its entry point and direction in the root's local space so Surface and Axis
 * follow the body, and Position places the nail's face transform along that axis according to its
 * depth.
 */
using MelonLoader;
using System.IO.Compression;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;

namespace BoneBuilder;

// A struck surface.
sealed class NailSurface{
    internal Item Stock;
    internal Collider Hit;
    internal Rigidbody Body;
    internal Transform Root;
    internal int Id;
    internal bool Movable => Stock != null ? !Stock.Frozen
        : Body && !Body.isKinematic;
    /// <summary>
    /// For wood stock, the stock's physical collider stands in for the struck one.
    /// </summary>
    internal Collider Physical => Stock?.Wood ?? false ? Stock.Physical : Hit;
    internal bool Live => Root && Root.gameObject.activeInHierarchy
        && Physical && Physical.enabled;
    internal bool BelongsTo(Poolee pool) => Stock != null
        ? Stock.Pool == pool : Root && Root.IsChildOf(pool.transform);
    internal NailSurface(Collider hit, Item stock) {
        Stock = stock;
        Hit = hit;
        // A collider outside the stock's body is matched to the stock's box
        // of the same shape.
        if (stock?.MetalBoxes != null && hit.attachedRigidbody != stock.Body)
            foreach (var box in stock.MetalBoxes) {
                // Only a box collider can match; any other shape keeps the struck collider.
                var twin = hit.TryCast<BoxCollider>();
                if (twin != null && box.center == twin.center && box.size == twin.size) {
                    Hit = box;
                    break;
                }
            }
        Body = stock?.Body ?? hit.attachedRigidbody;
        Root = Body ? Body.transform : hit.transform;
        // The id comes from the body when there is one, so every collider on the same body shares
        // it.
        Id = Body ? Body.GetInstanceID() : Root.GetInstanceID();
    }
}

sealed class Fastener {
    internal NailSurface A;
    internal Transform Face;
    internal Vector3 SurfaceLocal, AxisLocal;
    internal Kind Kind;
    internal float Depth;
    internal bool Complete, TipCut, HeadCut;
    internal Renderer[] GhostParts;
    internal Material[] OriginalMaterials;
    internal BoxCollider HeadSupport, TipSupport, CapSupport;
    internal Mesh TrimmedMesh;
    internal StockSolid TrimmedSolid;
    /// <summary>
    /// A surface without a body reports no motion.
    /// </summary>
    internal Vector3 Velocity(Vector3 p) => A.Body ? A.Body.GetPointVelocity(p) : Vector3.zero;
    internal float Stretch => Kind == Kind.LongNail ? 2 : 1;
    internal Vector3 Surface => A.Root.TransformPoint(SurfaceLocal);
    internal Vector3 Axis => A.Root.TransformDirection(AxisLocal);
    internal Vector3 Head => Face.TransformPoint(new(0, 0, -.055f));
    /// <summary>
    /// Depth 0 puts the face 0.061 back from the surface along the axis, and depth 1 puts it 0.054
    /// forward; a long nail doubles both, to -0.122 and 0.108.
    /// </summary>
    internal void Position() => Face.position = Surface
        + Axis * (Stretch * (-.061f + .115f * Depth));
    internal float LastHit = -1;
}
