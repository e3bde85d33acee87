/*
 * Joins, finishes and marks stock pieces in the workshop. Nails own edges that pin two pieces, and
 * Connect and Disconnect switch each edge's joint on and off, while UpdatePulls retunes solver
 * iterations and distant grab for the pieces involved. Glue and foam are stored as beads in one
 * seam per owner piece: TickFoam periodically sweeps the beads to bond, cure or drop them and
 * rebuilds changed seam meshes, and SyncFoamBonds turns cured beads into one foam edge per pair of
 * pieces. After a cut, TransferFasteners and CutFoam move fasteners and beads onto the new piece,
 * and menu actions drive alignment, tilt reading, layout lines, frozen outlines and tool tints.
 */
using System;
using System.Collections.Generic;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoneBuilder;

internal sealed partial class Workshop
{
    /// <summary>
    /// Recomputes solver settings for both pieces of an edge. A piece still touched by any linked
    /// edge gets at least 24 position iterations (high quality) or 16, and at least 6 velocity
    /// iterations; otherwise its defaults return. Distant grab stays on only for pieces that are
    /// neither frozen nor ExternallyAttached.
    /// </summary>
    void UpdatePulls(Edge edge)
    {
        // B may be absent, so its slot can be null and is skipped below.
        var pieces = new[] { edge.A.Stock, edge.B?.Stock };
        for (var i = 0; i < pieces.Length; i++)
        {
            var item = pieces[i];
            if (item == null || !item.Body) continue;
            // Scans every edge, not just this one, so a piece held by another weld stays stiff after
            // this one drops. Example: defaults of 6 with high quality on give Max(6, 24) = 24.
            var welded = edges.Exists(e => e.Linked && (e.A.Stock == item || e.B?.Stock == item));
            item.Body.solverIterations = welded
                ? Mathf.Max(item.DefaultIterations, Mod.HighQuality.Value ? 24 : 16) : item.DefaultIterations;
            item.Body.solverVelocityIterations = welded
                ? Mathf.Max(item.DefaultVelocityIterations, 6) : item.DefaultVelocityIterations;
            item.SetDistantGrab(!item.Frozen && !ExternallyAttached(item));
        }
    }

    /// <summary>
    /// Only a linked edge marks the assembly changed. Linked is cleared before UpdatePulls, so this
    /// edge no longer counts as a weld when iterations are recomputed; the joint is destroyed
    /// afterwards.
    /// </summary>
    void Disconnect(Edge edge)
    {
        if (edge.Linked)
        {
            if (edge.A.Stock == null || edge.B.Stock == null) graph.Unlink(edge.NodeA, edge.NodeB);
            assemblyChanged = true;
        }
        edge.Linked = false;
        UpdatePulls(edge);
        if (edge.Joint) Object.Destroy(edge.Joint);
        edge.Joint = null;
    }

    /// <summary>
    /// Reconnects every unlinked edge whose two surfaces are both live, so edges dropped during
    /// removals or cuts come back.
    /// </summary>
    void RestoreEdges()
    {
        foreach (var edge in edges)
            if (!edge.Linked && edge.A.Live && edge.B.Live) Connect(edge);
    }

    /// <summary>
    /// After old is split by plane, moves every nail head and pinned anchor on the plane's positive
    /// side onto right. Affected edges are disconnected first, and anchors are rebased through
    /// world space so the physical spot is unchanged. RestoreEdges relinks them at the end.
    /// </summary>
    void TransferFasteners(Item old, Item right, Plane plane)
    {
        foreach (var nail in nails)
        {
            var nailMoved = nail.A.Stock == old && plane.GetSide(nail.SurfaceLocal);
            foreach (var edge in edges)
            {
                if (edge.Owner != nail) continue;
                var anchorMoved = edge.B.Stock == old && plane.GetSide(edge.AnchorB);
                // An edge is dropped if either its nail or its far anchor moves, because its joint
                // was built against old.
                if (nailMoved || anchorMoved) Disconnect(edge);
                if (anchorMoved)
                {
                    var world = old.Root.TransformPoint(edge.AnchorB);
                    edge.B = new NailSurface(right.Physical, right);
                    edge.AnchorB = right.Root.InverseTransformPoint(world);
                }
            }
            if (!nailMoved) continue;
            // Surface and axis are read in world space before A changes, then stored relative to
            // right's root; Face is reparented keeping its world pose.
            var surface = nail.Surface;
            var axis = nail.Axis;
            nail.Face.SetParent(right.Root, true);
            nail.A = new NailSurface(right.Physical, right);
            nail.SurfaceLocal = right.Root.InverseTransformPoint(surface);
            nail.AxisLocal = right.Root.InverseTransformDirection(axis);
        }
        RestoreEdges();
    }

    void RemoveNail(int i)
    {
        var nail = nails[i];
        // Walks backwards so RemoveAt does not skip the next entry; each owned edge is taken out
        // first, then disconnected, so its joint and solver settings are undone without it.
        for (var edge = edges.Count - 1; edge >= 0; edge--)
            if (edges[edge].Owner == nail)
            {
                var owned = edges[edge];
                edges.RemoveAt(edge);
                Disconnect(owned);
            }
        if (nail.TrimmedMesh) Object.Destroy(nail.TrimmedMesh);
        if (nail.Face) Object.Destroy(nail.Face.gameObject);
        nails.RemoveAt(i);
        visualRevision++;
        RestoreEdges();
    }

    internal void RefreshFingers(Kind kind)
    {
        // InvalidateFingers fills before with the old hand poses; they are destroyed only after
        // every hosted item of that kind has reapplied fingers to its grips.
        var before = new List<HandPose>();
        Item.InvalidateFingers(kind, before);
        foreach (var item in items.Values)
            if (item.Kind == kind && item.Host)
                foreach (var grip in item.Grips) item.ApplyFingers(grip);
        foreach (var pose in before) if (pose) Object.Destroy(pose);
    }

    /// <summary>
    /// Adds a glue dot to owner's seam, creating the seam on first use. Point is owner-local, as
    /// BondAdhesive converts it with the owner's root. A seam holds at most 384 beads, and a dot
    /// within 8 mm of existing glue is skipped: dots 5 mm apart give 0.000025 &lt; 0.000064.
    /// </summary>
    void MarkAdhesive(Item owner, Vector3 point, Vector3 normal)
    {
        if (!seams.TryGetValue(owner, out var seam)) seams.Add(owner, seam = new Seam { owner = owner });
        if (seam.beads.Count >= 384 || seam.beads.Exists(b =>
                b.glue && (b.point - point).sqrMagnitude < 0.008f * 0.008f)) return;
        seam.beads.Add(new Bead
        {
            point = point, ownerPoint = point, normal = normal, glue = true,
            radius = 0.01f, color = Color.white, born = Time.time
        });
    }

    /// <summary>
    /// Binds a glue bead to the first other piece found within 7 mm whose closest surface point is
    /// within 5 mm. The contact is stored in that piece's local space and the bead is marked cured.
    /// If none qualifies, the bead stays unbonded and the next sweep tries again.
    /// </summary>
    void BondAdhesive(Seam seam, Bead b)
    {
        var worldSpot = seam.owner.Root.TransformPoint(b.point);
        var found = Physics.OverlapSphereNonAlloc(worldSpot, 0.007f, contacts, 1024, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < found; i++)
        {
            var item = StockAt(contacts[i]);
            if (item == null || item == seam.owner) continue;
            var world = contacts[i].ClosestPoint(worldSpot);
            if ((world - worldSpot).sqrMagnitude > 0.005f * 0.005f) continue;
            b.peer = item;
            b.peerPoint = item.Root.InverseTransformPoint(world);
            b.cured = true;
            return;
        }
    }

    /// <summary>
    /// Searches a 6.8 cm sphere centred 2.8 cm ahead of the nozzle. It picks the piece whose
    /// closest point lies nearest that centre, accepting only points from 1.2 cm behind to 8.5 cm
    /// ahead along the nozzle axis.
    /// </summary>
    void AimFoam(Item tool)
    {
        Transform nozzle = tool.Probe;
        var origin = nozzle.position;
        var forward = nozzle.forward;
        var bestDistance = float.PositiveInfinity;
        Item? bestItem = null;
        Vector3 bestSurface = default;
        var center = origin + forward * 0.028f;
        var found = Physics.OverlapSphereNonAlloc(center, 0.068f, contacts, 1024, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < found; i++)
        {
            var collider = contacts[i];
            var item = StockAt(collider);
            if (item == null) continue;
            var spot = collider.ClosestPoint(center);
            var along = Vector3.Dot(spot - origin, forward);
            // A point 10 cm along the axis is rejected even though it lies inside the sphere.
            if (along < -0.012f || along > 0.085f) continue;
            var off = spot - origin - forward * 0.028f;
            var distance = off.sqrMagnitude;
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            bestItem = item;
            bestSurface = spot;
        }
        if (bestItem != null) DepositFoam(bestItem, bestSurface, forward);
    }

    void DepositFoam(Item owner, Vector3 surface, Vector3 aim)
    {
        seams.TryGetValue(owner, out var seam);
        var ownerPoint = owner.Root.InverseTransformPoint(surface);
        // Trim mode never adds foam. It touches only foam beads at least 1.4 s old within 4 cm of
        // the hit, and glue is never trimmed. Beads with flatten under 0.1 are removed, others get
        // flatten 0.04, and either way the seam is rebuilt.
        if (Mod.TrimFoam.Value)
        {
            if (seam == null) return;
            for (var i = seam.beads.Count - 1; i >= 0; i--)
            {
                var old = seam.beads[i];
                if (old.glue || Time.time - old.born < 1.4f ||
                    (old.point - ownerPoint).sqrMagnitude > 0.04f * 0.04f) continue;
                if (old.flatten < 0.1f) seam.beads.RemoveAt(i);
                else
                {
                    old.flatten = 0.04f;
                }
                seam.dirty = true;
            }
            return;
        }
        // Foam needs a second piece: the nearest other piece whose closest point is under 7.5 cm
        // from the hit, searched in a box of half-size 7.5 cm.
        var found = Physics.OverlapBoxNonAlloc(surface, Vector3.one * 0.075f, contacts,
            Quaternion.identity, 1024, QueryTriggerInteraction.Ignore);
        Item peer = null; Vector3 peerSpot = default; var gapWidth = 0.075f;
        for (var i = 0; i < found; i++)
        {
            var other = StockAt(contacts[i]);
            if (other == null || other == owner) continue;
            var spot = contacts[i].ClosestPoint(surface);
            var distance = (spot - surface).magnitude;
            if (distance >= gapWidth) continue;
            gapWidth = distance; peerSpot = spot; peer = other;
        }
        if (peer == null) return;
        if (seam == null) seams.Add(owner, seam = new Seam { owner = owner });
        if (seam.beads.Count >= 384) return;
        // The bead sits midway across the gap, with a radius of at least 1.4 cm or 0.6 of the gap.
        // A 5 cm gap gives radius 3 cm and a limit of 0.03²·0.48 ≈ 0.00043, so no bead is added
        // within about 2.1 cm of an existing one.
        var midpoint = owner.Root.InverseTransformPoint((surface + peerSpot) * 0.5f);
        var radius = Mathf.Max(0.014f, gapWidth * 0.6f);
        var limit = radius * radius * 0.48f;
        foreach (var old in seam.beads)
            if ((old.point - midpoint).sqrMagnitude < limit) return;
        // The normal points across the gap toward the peer; for gaps of 1 mm or less the aim
        // direction is used instead.
        var normal = owner.Root.InverseTransformDirection(gapWidth > 0.001f ? (peerSpot - surface) / gapWidth : aim);
        seam.beads.Add(new Bead
        {
            point = midpoint, ownerPoint = ownerPoint, halfGap = gapWidth * 0.5f + 0.001f, normal = normal,
            peer = peer, peerPoint = peer.Root.InverseTransformPoint(peerSpot), born = Time.time, radius = radius
        });
        seam.dirty = true;
        // Keeps the seam being rebuilt for 1.6 s even when it is not dirty.
        seam.updateUntil = Time.time + 1.6f;
    }

    /// <summary>
    /// Recolours foam beads at least 1.4 s old whose radius covers the owner-local point; returns
    /// true only if at least one bead changed.
    /// </summary>
    bool PaintFoam(Item owner, Vector3 point, Color color)
    {
        if (!seams.TryGetValue(owner, out var seam)) return false;
        var any = false;
        foreach (var b in seam.beads)
            if (!b.glue && Time.time - b.born >= 1.4f && (point - b.point).sqrMagnitude < b.radius * b.radius)
            { b.color = color; any = true; }
        if (any) seam.dirty = true;
        return any;
    }

    /// <summary>
    /// Rebuilds the set of piece pairs joined by at least one cured bead, ordering ids so (3,7) and
    /// (7,3) form one key. The first bead of a new pair creates a foam edge anchored at its peer
    /// point. Pairs no longer backed by any cured bead lose their edge, and RestoreEdges then
    /// relinks whatever those disconnects affected.
    /// </summary>
    void SyncFoamBonds()
    {
        liveBonds.Clear();
        foreach (var seam in seams.Values)
            foreach (var b in seam.beads)
            {
                if (!b.cured || b.peer == null || !b.peer.Root || !seam.owner.Root) continue;
                var a = seam.owner;
                var other = b.peer;
                var key = a.Id < other.Id ? (a.Id, other.Id) : (other.Id, a.Id);
                // Add fails for later beads of the same pair, and an existing foamBonds entry
                // means the edge already exists.
                if (!liveBonds.Add(key) || foamBonds.ContainsKey(key)) continue;
                var edge = new Edge
                {
                    FoamA = new NailSurface(a.Physical, a), B = new NailSurface(other.Physical, other),
                    AnchorB = b.peerPoint
                };
                foamBonds.Add(key, edge);
                edges.Add(edge);
                Connect(edge);
            }

        staleBonds.Clear();
        foreach (var pair in foamBonds)
            if (!liveBonds.Contains(pair.Key)) staleBonds.Add(pair.Key);
        foreach (var key in staleBonds)
        {
            // Disconnect runs only if the edge was still listed in edges.
            if (edges.Remove(foamBonds[key])) Disconnect(foamBonds[key]);
            foamBonds.Remove(key);
        }
        if (staleBonds.Count > 0) RestoreEdges();
    }

    void TickFoam()
    {
        // Does nothing while there are no seams or foam bonds. The bead sweep runs only once
        // unscaled time reaches nextSweep.
        if (seams.Count == 0 && foamBonds.Count == 0) return;
        if (!foamMaterial)
            foamMaterial = new Material(Shader.Find("Sprites/Default"));
        var sweep = Time.unscaledTime >= nextSweep;
        foreach (var pair in seams)
        {
            var seam = pair.Value;
            if (sweep)
                for (var i = seam.beads.Count - 1; i >= 0; i--)
                {
                    var b = seam.beads[i];
                    // Unbonded glue tries to bond. A bead whose peer is destroyed or unregistered,
                    // or an uncured one whose two anchors drifted more than its radius plus 4.5 cm
                    // apart, is removed. Otherwise a bead cures 1.4 s after it was born.
                    if (b.glue && b.peer == null)
                        BondAdhesive(seam, b);
                    else if (!b.peer.Root || !items.ContainsKey(b.peer.Id) ||
                             (!b.cured && Vector3.Distance(seam.owner.Root.TransformPoint(b.point),
                                 b.peer.Root.TransformPoint(b.peerPoint)) > b.radius + 0.045f))
                    {
                        seam.beads.RemoveAt(i);
                        seam.dirty = true;
                    }
                    else if (Time.time - b.born >= 1.4f) b.cured = true;
                }
            // Empty seams are collected and removed after the loop, because seams is being
            // enumerated here.
            if (seam.beads.Count == 0) { emptySeams.Add(pair.Key); continue; }
            if (!seam.dirty && Time.time >= seam.updateUntil) continue;
            // Rebuild waits until seam.next even when an update is due.
            if (Time.time >= seam.next) seam.Rebuild(foamMaterial);
        }
        foreach (var owner in emptySeams)
        {
            seams[owner].Dispose();
            seams.Remove(owner);
        }
        emptySeams.Clear();
        // Bonds sync after the sweep so this tick's cures and removals are reflected.
        if (sweep) SyncFoamBonds();
    }

    /// <summary>
    /// Beads on the plane's positive side follow the cut. Peer references to old move to right, and
    /// beads owned by old move into a new seam for right that keeps the old rebuild window.
    /// </summary>
    void CutFoam(Item old, Item right, Plane plane)
    {
        Seam split = null;
        foreach (var seam in seams.Values)
        {
            for (var i = seam.beads.Count - 1; i >= 0; i--)
            {
                var b = seam.beads[i];
                if (b.peer == old && plane.GetSide(b.peerPoint)) b.peer = right;
                if (seam.owner != old || !plane.GetSide(b.ownerPoint)) continue;
                split ??= new Seam { owner = right, updateUntil = seam.updateUntil };
                split.beads.Add(b);
                seam.beads.RemoveAt(i);
                seam.dirty = true;
            }
        }
        // The new seam is added only after the loop, since seams.Values is being enumerated.
        if (split != null) seams.Add(right, split);
        SyncFoamBonds();
    }

    /// <summary>
    /// Drops the item's paint, its own seam and every bead elsewhere that points at it, then
    /// resyncs bonds so foam edges to the item are removed.
    /// </summary>
    void ForgetFinish(Item item)
    {
        item.ClearPaint();
        if (seams.Remove(item, out var seam)) seam.Dispose();
        foreach (var left in seams.Values)
            if (left.beads.RemoveAll(b => b.peer == item) > 0) left.dirty = true;
        if (foamBonds.Count > 0) SyncFoamBonds();
    }

    internal void AddFramingMenu(Page parent)
    {
        var page = parent.CreatePage("Framing", Color.yellow);
        page.CreateFunction("Place level floor", Color.white, () => ArmAlignment(Alignment.Floor));
        page.CreateFunction("Place square wall", Color.white, () => ArmAlignment(Alignment.Wall));
        page.CreateFunction("Place upright post", Color.white, () => ArmAlignment(Alignment.Post));
        // The tilt button is kept in reading so alignment and measurement can show their status in
        // its label.
        reading = page.CreateFunction("Measure tilt", Color.white, ReadLevel);
    }

    /// <summary>
    /// Returns the single held, hosted wood piece, or null when none or more than one is held.
    /// </summary>
    Item? HeldStock()
    {
        Item? found = null;
        foreach (var item in items.Values)
            if (item.Wood && item.Held && item.Host)
            {
                if (found != null) return null;
                found = item;
            }
        return found;
    }

    /// <summary>
    /// Remembers the held piece; AlignOnRelease acts when that same piece is let go.
    /// </summary>
    void ArmAlignment(Alignment mode)
    {
        alignOnRelease = HeldStock();
        alignment = mode;
        reading!.ElementName = alignOnRelease != null ? "Release to align" : "Hold one piece";
    }

    /// <summary>
    /// Tries every perpendicular pair from directions as (up, face) and keeps the allowed rotation
    /// closest to the current one. Floor needs an up with a vertical part, wall a horizontal up,
    /// and post a vertical side, the length standing upright. Pieces with any edge are refused.
    /// </summary>
    void AlignOnRelease(Item item)
    {
        if (item != alignOnRelease) return;
        alignOnRelease = null;
        if (edges.Exists(e => e.A.Stock == item || e.B.Stock == item))
        {
            reading!.ElementName = "Align before nailing";
            return;
        }
        var body = item.Body;
        var current = body.rotation;
        var chosen = current;
        // 181 exceeds any Quaternion.Angle result, so the first allowed candidate always replaces
        // it.
        float bestAngle = 181;
        foreach (var up in directions)
            foreach (var face in directions)
            {
                if (Vector3.Dot(up, face) != 0) continue;
                var side = Vector3.Cross(up, face);
                if (alignment == Alignment.Floor && up.y == 0 ||
                    alignment == Alignment.Wall && up.y != 0 ||
                    alignment == Alignment.Post && side.y == 0) continue;
                var target = Quaternion.LookRotation(face, up);
                var angle = Quaternion.Angle(current, target);
                if (angle >= bestAngle) continue;
                bestAngle = angle;
                chosen = target;
            }
        var center = body.worldCenterOfMass;
        // Rotates about the centre of mass so the piece turns in place: the body's offset from the
        // centre is turned by chosen·current⁻¹.
        var position = center + chosen * Quaternion.Inverse(current) * (body.position - center);
        if (item.Frozen) return;
        var entity = item.Root.GetComponent<MarrowEntity>();
        // Teleports the entity, moves the transform and the rigidbody, then syncs transforms so
        // physics queries see the new pose at once.
        if (entity) entity.Teleport(position, chosen, false);
        item.Root.SetPositionAndRotation(position, chosen);
        body.position = position;
        body.rotation = chosen;
        Physics.SyncTransforms();
        reading!.ElementName = $"{alignment} aligned ({bestAngle:F1}°)";
    }

    void ReadLevel()
    {
        var item = HeldStock();
        if (item == null || !item.Root) { reading!.ElementName = "Hold one piece to measure"; return; }
        // Tilt of the local up from vertical, ignoring sign, so a piece lying on either face reads
        // 0. Example: up.y = 0.9962 gives floor ≈ 5.0° and wall 85.0°; post measures the local
        // right the same way.
        var floor = Mathf.Acos(Mathf.Clamp01(Mathf.Abs(item.Root.up.y))) * Mathf.Rad2Deg;
        var post = Mathf.Acos(Mathf.Clamp01(Mathf.Abs(item.Root.right.y))) * Mathf.Rad2Deg;
        reading!.ElementName = $"Floor {floor:F1}° | Wall {90 - floor:F1}° | Post {post:F1}°";
    }

    internal void AddMarkingMenu(Page parent)
    {
        var page = parent.CreatePage("Marking", Color.yellow);
        // The offset slider runs from 1 to 240 cm in 1 cm steps.
        page.CreateFloat("Distance from edge (cm)", Color.white, offsetCm, 1, 1, 240, v => offsetCm = v);
        page.CreateFunction("Square across length", Color.white, () => MarkHeld(Vector3.right, false));
        page.CreateFunction("Parallel along width", Color.white, () => MarkHeld(Vector3.forward, false));
        page.CreateFunction("Bisect length", Color.cyan, () => MarkHeld(Vector3.right, true));
        page.CreateFunction("Bisect width", Color.cyan, () => MarkHeld(Vector3.forward, true));
        page.CreateFunction("Erase line", Color.white, () => ClearMark(HeldStock()));
    }

    static void ClearMark(Item item)
    {
        // Clearing the reference makes MarkHeld instantiate a fresh line next time.
        if (item == null || !item.LayoutLine) return;
        Object.Destroy(item.LayoutLine.gameObject);
        item.LayoutLine = null;
    }

    /// <summary>
    /// Draws a line across the piece's current shape where a plane perpendicular to axis cuts it,
    /// either offsetCm from the low end or midway. A distance not strictly inside the solid's
    /// extent draws nothing. Example: an extent of -0.5 to 0.5 with 30 cm gives -0.2.
    /// </summary>
    void MarkHeld(Vector3 axis, bool center)
    {
        var item = HeldStock();
        if (item == null) return;
        // A piece without a solid gets a box of its original size, cached on the item.
        var solid = item.Solid ??= StockSolid.Box(item.OriginalSize);
        solid.ProjectExtent(axis, out var low, out var high);
        var distance = center ? (low + high) * 0.5f : low + offsetCm * 0.01f;
        if (distance >= high || distance <= low) return;
        var top = item.Box.center;
        top.y += item.Box.size.y * 0.5f;
        // Plane(axis, -distance) holds the points whose dot with axis equals distance; MarkSegment
        // is given the plane point nearest the box's top centre.
        var plane = new Plane(axis, -distance);
        if (!solid.MarkSegment(plane, plane.ClosestPointOnPlane(top), out var start, out var end, out var normal))
            return;
        if (!item.LayoutLine)
            item.LayoutLine = UnityEngine.Object.Instantiate(
                item.Mark.gameObject, item.Root).transform;
        var line = item.LayoutLine;
        // The line is lifted 0.8 mm along the face normal, laid along the segment, 3 mm wide and
        // as long as the segment.
        line.localPosition = (start + end) * 0.5f + normal * 0.0008f;
        line.localRotation = Quaternion.LookRotation(end - start, normal);
        line.localScale = new Vector3(0.003f, 0.001f, (end - start).magnitude);
        StyleMark(line);
        item.LayoutPlane = plane;
    }

    static void StyleMark(Transform line)
    {
        // Setting both _Color and _BaseColor makes yellow apply whichever of the two names the
        // shader reads.
        var style = new MaterialPropertyBlock();
        style.SetColor("_Color", Color.yellow);
        style.SetColor("_BaseColor", Color.yellow);
        line.GetComponent<Renderer>().SetPropertyBlock(style);
        line.gameObject.SetActive(true);
    }

    internal void UpdateOutlines()
    {
        // Pushes the intensity setting into the alpha of the shared outline colour, then rebuilds
        // or removes every item's outline.
        if (outlineMaterial)
            outlineMaterial.color = new Color(0.14f, 0.72f, 1, Mod.OutlineIntensity.Value);
        foreach (var item in items.Values) RefreshOutline(item);
    }

    void ClearOutline(Item item)
    {
        if (!outlines.Remove(item, out var old)) return;
        // Deactivating first hides the outline at once, since Destroy takes effect only later in
        // the frame.
        if (old.outline) { old.outline.SetActive(false); UnityEngine.Object.Destroy(old.outline); }
        if (old.mesh) UnityEngine.Object.Destroy(old.mesh);
    }

    /// <summary>
    /// Outlines exist only for frozen pieces with the setting on, and are rebuilt only when the
    /// cached solid differs from the current one. Each polygon edge becomes a square tube of
    /// half-width 1.4 mm with four offset vertices at each end and two triangles per side. An edge
    /// shared by two polygons is drawn once, in whichever direction came first.
    /// </summary>
    void RefreshOutline(Item item)
    {
        if (!item.Frozen || !Mod.Outline.Value) { ClearOutline(item); return; }
        var solid = item.Solid ??= StockSolid.Box(item.OriginalSize);
        if (outlines.TryGetValue(item, out var old) && old.shape == solid) return;
        ClearOutline(item);
        if (!outlineMaterial)
        {
            var shader = Shader.Find("Sprites/Default");
            if (!shader) return;
            outlineMaterial = new Material(shader) { color = new Color(0.14f, 0.72f, 1, Mod.OutlineIntensity.Value) };
        }
        const float radius = 0.0014f;
        var points = new List<Vector3>();
        var indices = new List<int>();
        var drawn = new HashSet<(Vector3, Vector3)>();
        foreach (var polygon in solid)
            for (var i = 0; i < polygon.Length; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Length];
                if (drawn.Contains((b, a)) || !drawn.Add((a, b))) continue;
                var direction = (b - a).normalized;
                // Nearly vertical edges cross with right instead of up, avoiding a near-zero cross
                // product.
                var normal = Vector3.Cross(direction, Mathf.Abs(direction.y) > 0.9f ? Vector3.right : Vector3.up).normalized * radius;
                var third = Vector3.Cross(direction, normal);
                var first = points.Count;
                foreach (var side in new[] { normal, third, -normal, -third })
                { points.Add(a + side); points.Add(b + side); }
                for (var edge = 0; edge < 4; edge++)
                {
                    // Vertices alternate a-end, b-end per side, so topA and topB are neighbouring
                    // sides' a-ends and +1 gives their b-ends.
                    var topA = first + 2 * edge;
                    var topB = first + 2 * ((edge + 1) % 4);
                    indices.Add(topA); indices.Add(topB); indices.Add(topB + 1);
                    indices.Add(topA); indices.Add(topB + 1); indices.Add(topA + 1);
                }
            }
        var mesh = new Mesh { vertices = points.ToArray(), triangles = indices.ToArray() };
        mesh.RecalculateBounds();
        var visual = new GameObject("Frozen outline");
        visual.transform.SetParent(item.Root, false);
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        visual.AddComponent<MeshRenderer>().sharedMaterial = outlineMaterial;
        outlines[item] = (visual, mesh, solid);
    }

    internal void ResetHeldPaint()
    {
        // Does nothing unless exactly one piece is held.
        HeldStock()?.ClearPaint();
    }

    internal void LoadColor()
    {
        // Only held brushes and rollers are tinted, using the red, green and blue settings cast to
        // bytes with full alpha.
        foreach (var tool in held)
            if (tool.Kind == Kind.DetailBrush || tool.Kind == Kind.Roller)
                Tint(tool, new Color32((byte)Mod.Red.Value, (byte)Mod.Green.Value, (byte)Mod.Blue.Value, 255));
    }

    static void Tint(Item tool, Color c)
    {
        // Stores the colour on the tool and shows it on the WorkingEnd child through a property
        // block, leaving the shared material unchanged.
        tool.paintColor = c;
        var tip = tool.Visual.Find("WorkingEnd").GetComponent<Renderer>();
        var block = new MaterialPropertyBlock();
        block.SetColor("_Color", c);
        block.SetColor("_BaseColor", c);
        tip.SetPropertyBlock(block);
    }

    static void ModeTint(Item tool)
    {
        // The label is created on first call, sitting slightly higher on the foam gun than on
        // other tools; its text then shows GLUE or FOAM for the foam gun and LONG or SHORT
        // otherwise.
        if (!tool.modeLabel)
        {
            var text = new GameObject("Mode indicator");
            text.transform.SetParent(tool.Root, false);
            var label = text.AddComponent<TextMesh>();
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;
            label.fontSize = 32;
            label.characterSize = 0.0022f;
            text.transform.localPosition = tool.Kind == Kind.FoamGun
                ? new Vector3(0, 0.082f, 0.012f) : new Vector3(0, 0.073f, 0.005f);
            text.transform.localRotation = Quaternion.Euler(90, 0, 0);
            tool.modeLabel = label;
        }
        tool.modeLabel.text = tool.Kind == Kind.FoamGun
            ? tool.alternate ? "GLUE" : "FOAM"
            : tool.alternate ? "LONG" : "SHORT";

        var part = tool.Visual.Find(tool.Kind == Kind.FoamGun ? "Nozzle" : "ContactTip");
        if (!part) return;
        var renderer = part.GetComponent<Renderer>();
        // A null block restores the material's own colour when alternate is off; otherwise the
        // nozzle turns white or the contact tip cyan.
        if (!tool.alternate) { renderer.SetPropertyBlock(null); return; }
        var block = new MaterialPropertyBlock();
        var color = tool.Kind == Kind.FoamGun ? Color.white : Color.cyan;
        block.SetColor("_Color", color);
        block.SetColor("_BaseColor", color);
        renderer.SetPropertyBlock(block);
    }
}
