/*
 * Holds the woodshop's shared state: registered items by id, assemblies grouped under a root item,
 * fastener and foam edges between nail surfaces, foam seams per item, and two placement guides.
 * The nested types are mostly plain records that the workshop's other partial parts fill in. Seam
 * turns its beads into one dynamic mesh. CutJob is a coroutine that waits for a pooled spawn and
 * then splits one piece of stock in two, moving fasteners, paint and foam across the cut plane
 * before it marks assemblies as changed.
 */
using System.Collections;
using System.Collections.Generic;
using Il2CppCysharp.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoneBuilder;

internal sealed partial class Workshop
{
    /// <summary>
    /// The six unit axes, listed as up/down, right/left and forward/back pairs.
    /// </summary>
    private static readonly Vector3[] directions = { Vector3.up, Vector3.down, Vector3.right, Vector3.left,
        Vector3.forward, Vector3.back };
    /// <summary>
    /// Nine colours; the last two are mixed RGB values rather than Unity presets.
    /// </summary>
    private static readonly Color[] palette = { Color.white, Color.black, Color.gray, Color.red, Color.blue,
        Color.green, Color.yellow, new(.35f, .17f, .07f), new(.84f, .72f, .55f) };
    /// <summary>
    /// One part of an assembly: its item, the transform it was parented to, a proxy object, and
    /// pairs linking each proxy collider to the real collider it stands for.
    /// </summary>
    private sealed class Member
    {
        internal Item item;
        internal Transform parent;
        internal GameObject proxy;
        internal readonly List<(Collider original, Collider proxy)> shapes = new();
    }
    /// <summary>
    /// A root item with its recorded mass, the member parts, and a local solid and bounds for each
    /// item.
    /// </summary>
    private sealed class Assembly
    {
        internal Item root;
        internal float rootMass;
        internal readonly List<Member> parts = new();
        internal readonly Dictionary<Item, (StockSolid local, Bounds bounds)> geometry = new();
    }
    /// <summary>
    /// A is the fastener's A surface when Owner is set and FoamA otherwise, so nailed and foam
    /// links use the same record.
    /// </summary>
    private sealed class Edge
    {
        internal Fastener Owner;
        internal NailSurface FoamA;
        internal NailSurface A => Owner?.A ?? FoamA;
        internal NailSurface B;
        internal Vector3 AnchorB;
        internal ConfigurableJoint Joint;
        internal bool Linked;
        internal int NodeA, NodeB;
    }
    private sealed class Bead
    {
        internal Vector3 point, normal, peerPoint, ownerPoint;
        internal float halfGap;
        internal bool cured, glue;
        internal Item peer;
        internal float radius;
        internal float born;
        /// <summary>
        /// Width factor; 1 draws full width, 0 narrows the bead to 70% in Rebuild.
        /// </summary>
        internal float flatten = 1;
        internal Color color = new(.91f, .8f, .55f);
    }
    private sealed class Seam
    {
        internal Item owner;
        internal readonly List<Bead> beads = new();
        internal Mesh mesh;
        internal GameObject view;
        internal bool dirty = true;
        internal readonly List<Vector3> vertices = new();
        internal readonly List<Color> colors = new();
        internal readonly List<int> indices = new();
        /// <summary>
        /// Rebuild sets next to 0.12 s after the last rebuild.
        /// </summary>
        internal float updateUntil, next;

        internal void Rebuild(Material material)
        {
            // The view is created lazily on the first rebuild and parented to the owner's root
            // with its local pose kept. MarkDynamic suits a mesh that is rewritten often.
            if (!view)
            {
                view = new GameObject("Cured foam");
                view.transform.SetParent(owner.Root, false);
                mesh = new();
                mesh.MarkDynamic();
                view.AddComponent<MeshFilter>().sharedMesh = mesh;
                view.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            vertices.Clear();
            colors.Clear();
            indices.Clear();
            // Each bead becomes a tube of three rings of 8 vertices with both ends capped: 24
            // vertices, 32 side triangles and 12 cap triangles.
            const int sides = 8, rings = 2;
            foreach (var b in beads)
            {
                // Glue beads are kept in the list but never drawn.
                if (b.glue) { continue; }
                var axis = b.normal;
                // Picks a helper axis that cannot be parallel to the normal, so the cross product
                // never collapses to zero for near-vertical normals.
                var right = Vector3.Cross(axis, Mathf.Abs(axis.y) > .9f ? Vector3.right : Vector3.up).normalized;
                var up = Vector3.Cross(axis, right);
                // Growth runs from 0 to 1 over 1.4 s after born, so the radius swells from 48% to
                // full. At 0.7 s, SmoothStep gives 0.5 and radial = 0.74 × radius.
                float age = Mathf.SmoothStep(0, 1, (Time.time - b.born) / 1.4f);
                float radial = b.radius * Mathf.Lerp(.48f, 1f, age);
                int start = vertices.Count;
                for (int ring = 0; ring <= rings; ring++)
                {
                    for (int i = 0; i < sides; i++)
                    {
                        float angle = Mathf.PI * 2 * i / sides;
                        var dir = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                        // The middle ring is widest; ring 0 tapers to 83% and the last ring to
                        // 50%.
                        float shoulder = ring == 1 ? 1 : ring == 0 ? .83f : .5f;
                        // Rings sit at -1, 0 and +1 steps along the normal. A step is halfGap, but
                        // at least 0.45 × radial. With halfGap 0.002 and radial 0.01, 0.2 is below
                        // 0.45, so the rings sit at ±0.0045.
                        vertices.Add(b.point + radial * (dir * shoulder * Mathf.Lerp(.7f, 1f, b.flatten) +
                            axis * (ring - 1) * Mathf.Max(b.halfGap / radial, .45f)));
                        // Shading brightens along the tube: 0.76 at ring 0, 0.88 at ring 1, full
                        // at ring 2.
                        colors.Add(b.color * Mathf.Lerp(.76f, 1f, ring * .5f));
                        // The last ring has no ring above it, so it adds vertices but no quads.
                        if (ring == rings) { continue; }
                        // The modulo wraps the last column back to the first. Each quad is two
                        // triangles reaching up one ring (+sides).
                        int a = start + ring * sides + i, c = start + ring * sides + (i + 1) % sides;
                        indices.Add(a); indices.Add(c); indices.Add(c + sides);
                        indices.Add(a); indices.Add(c + sides); indices.Add(a + sides);
                    }
                }
                int apex = start + rings * sides;
                // Fans the first and last rings into end caps. The two fans use opposite vertex
                // order, so their triangles wind opposite ways.
                for (int i = 1; i < sides - 1; i++)
                {
                    indices.Add(start); indices.Add(start + i + 1); indices.Add(start + i);
                    indices.Add(apex); indices.Add(apex + i); indices.Add(apex + i + 1);
                }
            }
            // Clearing first keeps old triangle indices from pointing past a shorter new vertex
            // array during assignment.
            mesh.Clear();
            mesh.vertices = vertices.ToArray();
            mesh.colors = colors.ToArray();
            mesh.triangles = indices.ToArray();
            mesh.RecalculateBounds();
            // next keeps rebuilds about 0.12 s apart for callers that check it.
            dirty = false;
            next = Time.time + .12f;
        }

        internal void Dispose()
        {
            // The mesh was created on its own, so it must be destroyed separately from the view.
            if (view) { Object.Destroy(view); }
            if (mesh) { Object.Destroy(mesh); }
        }
    }
    private sealed class Guide
    {
        internal Item stock;
        internal Item target;
        /// <summary>
        /// -1 marks no face and no revision.
        /// </summary>
        internal int face = -1, revision = -1;
        internal Vector3 position;
        internal Quaternion rotation;
        internal bool valid;
        internal GameObject ghost;
        internal Material material;
        internal Item shown;
        internal GameObject parts;

        /// <summary>
        /// Clears the selection but keeps the ghost and material for reuse; the ghost is only
        /// deactivated when it is currently active.
        /// </summary>
        internal void Hide()
        {
            stock = target = null;
            face = -1;
            if (ghost && ghost.activeSelf) { ghost.SetActive(false); }
        }
    }
    private string saveSlot = "slot-1";
    /// <summary>
    /// CutJob treats an item as live only while this map still holds that same instance under its
    /// Id.
    /// </summary>
    private readonly Dictionary<int, Item> items = new();
    private readonly Dictionary<int, Item> byPool = new();
    private readonly Dictionary<int, Item> gripOwners = new();
    private readonly Dictionary<Item, Assembly> groups = new();
    private readonly List<Item> held = new(4);
    private readonly List<Edge> edges = new();
    private readonly Dictionary<Item, (NailSurface surface, Vector3 position, Vector3 normal)> releaseContacts = new();
    private readonly Dictionary<Item, Seam> seams = new();
    private readonly List<Item> emptySeams = new();
    private readonly Dictionary<(int, int), Edge> foamBonds = new();
    private readonly HashSet<(int, int)> liveBonds = new();
    private readonly List<(int, int)> staleBonds = new();
    /// <summary>
    /// CutJob despawns a freshly spawned piece that appears in this list.
    /// </summary>
    private readonly List<Item> excess = new();
    private readonly Dictionary<int, Item> proxyOwners = new();
    private float offsetCm = 10f;
    private readonly Dictionary<Item, (GameObject outline, Mesh mesh, StockSolid shape)> outlines = new();
    /// <summary>
    /// Two slots each, indexed in parallel.
    /// </summary>
    private readonly GameObject[] bins = new GameObject[2];
    private readonly bool[] latched = new bool[2];
    private readonly bool[] pendingNail = new bool[2];
    private readonly bool[] freezePressed = new bool[2];
    private readonly Guide[] guides = { new(), new() };
    /// <summary>
    /// Fixed-size Il2Cpp buffers allocated once; these two are not readonly, so they can be
    /// replaced with other arrays.
    /// </summary>
    private Il2CppReferenceArray<Collider> nearby = new(96);
    private Il2CppReferenceArray<Collider> obstructions = new(96);
    private readonly Il2CppReferenceArray<Collider> contacts = new(24);
    private readonly Il2CppStructArray<RaycastHit> rays = new(24);
    private readonly HashSet<int> seenStock = new();

    private readonly List<Fastener> nails = new();
    private readonly Connections graph = new();

    private sealed class CutJob
    {
        internal Item wood;
        internal Workshop workshop;
        internal int token;
        internal StockSolid left;
        internal StockSolid rightSolid;
        internal Plane plane;
        internal UniTask<Poolee> pending;

        /// <summary>
        /// Polls the spawn task once per frame, then validates and performs the cut.
        /// </summary>
        internal IEnumerator Run()
        {
            var awaiter = pending.GetAwaiter();
            while (!awaiter.IsCompleted) { yield return null; }
            var poolee = awaiter.GetResult();
            if (!poolee)
            {
                // The spawn failed, so its own request is cleared to allow another cut; a newer
                // request keeps its token.
                if (wood.Request == token) wood.Request = 0;
                yield break;
            }
            var piece = workshop.Register(poolee);
            // Abandons the cut if a newer request replaced this token, the deadline passed, the
            // body is gone, the wood is no longer the registered instance, or the piece is
            // unregistered or excess. Request is left as is.
            if (wood.Request != token || Time.unscaledTime > wood.Deadline || !wood.Body ||
                !workshop.items.TryGetValue(wood.Id, out var current) || !ReferenceEquals(current, wood) ||
                piece == null || workshop.excess.Contains(piece))
            {
                if (poolee) { poolee.Despawn(); }
                yield break;
            }
            wood.Request = 0;
            var leftMesh = left.Build(out float leftVolume);
            var rightMesh = rightSolid.Build(out float rightVolume);
            // Rejects a half under 1e-8 m³ (a 2 mm cube is 8e-9) or a mesh over 750 vertices. The
            // wood stays uncut.
            if (Mathf.Min(leftVolume, rightVolume) < 1e-8f || leftMesh.vertexCount > 750 || rightMesh.vertexCount > 750)
            {
                Object.Destroy(leftMesh);
                Object.Destroy(rightMesh);
                poolee.Despawn();
                yield break;
            }
            // The wood leaves its assembly before its shape changes.
            workshop.ReleaseAssembly(wood);
            var rotation = wood.Body.rotation;
            piece.Root.SetPositionAndRotation(wood.Root.position, rotation);
            piece.Body.position = wood.Body.position;
            piece.Body.rotation = rotation;
            piece.Shape(rightSolid, rightMesh, rightVolume);
            // The piece takes the velocity the wood had at the piece's centre, so it keeps moving
            // with the wood.
            piece.Body.velocity = wood.Body.GetPointVelocity(piece.Body.worldCenterOfMass);
            piece.Body.angularVelocity = wood.Body.angularVelocity;
            // Captured before the wood takes its new shape so its velocity can be corrected
            // afterwards.
            var oldCenter = wood.Body.worldCenterOfMass;
            var oldVelocity = wood.Body.velocity;
            if (wood.Frozen) { workshop.Freeze(piece, true); }
            // Fasteners, paint and foam move to the piece by the cut plane while the wood still
            // has its full shape.
            workshop.TransferFasteners(wood, piece, plane);
            wood.SplitPaint(piece, left, rightSolid);
            workshop.CutFoam(wood, piece, plane);
            ClearMark(wood);
            wood.Shape(left, leftMesh, leftVolume);
            workshop.RefreshOutline(wood);
            workshop.RefreshOutline(piece);
            workshop.assemblyChanged = true;
            if (!wood.Frozen)
            {
                // Rigid-body relation v = v0 + ω × (new centre − old centre). With ω = (0,0,2)
                // rad/s and a centre shift of (0.1,0,0) m, (0,0.2,0) m/s is added, so the surface
                // keeps moving as before.
                wood.Body.velocity = oldVelocity + Vector3.Cross(wood.Body.angularVelocity, wood.Body.worldCenterOfMass - oldCenter);
            }
            wood.Body.WakeUp();
            piece.Body.WakeUp();
            MelonLogger.Msg($"Cut {wood.Kind}: {leftVolume:G4} + {rightVolume:G4} cubic metres");
        }
    }

    private sealed partial class LoadJob
    {
        public Workshop workshop;
        public int generation;
        public List<Item> staged;
        public List<Fastener> pins;
        public List<Edge> pendingEdges;
        public Dictionary<Item, Seam> newSeams;
        public bool committed;
    }
}
