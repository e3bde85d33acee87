/*
 * Tracks the add-on's spawned lumber and tools, and drives what each one does while it is held.
 * Register admits a spawned prop only when its crate barcode names a Kind exactly, and indexes it
 * in byPool and items. Grab, Drop and Tick keep the held list in step with the hands. Each Tick
 * routes a held tool's probe tip to its handler. Saw collects stroke travel along a cut plane, and
 * Split clips the board's solid into two halves and spawns an offcut. ShowGuide and
 * ConfirmPlacement preview and commit placements. Forget, ClearObjects and Reset take down the
 * shared dictionaries, lists and materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;

namespace BoneBuilder;

internal sealed partial class Workshop
{
    // Obstruction buffers grow instead of silently dropping contacts, up to a
    // fixed cap.

    static int QueryBox(Vector3 center, Vector3 half, ref Il2CppReferenceArray<Collider> buffer,
        Quaternion rotation, int mask)
    {
        // OverlapBoxNonAlloc returns at most buffer.Length hits, so a full buffer may hide more
        // contacts; each pass doubles it (for example 64, 128 and so on) and queries again.
        for (;;)
        {
            int n = Physics.OverlapBoxNonAlloc(center, half, buffer, rotation, mask, QueryTriggerInteraction.Ignore);
            // A count below capacity is complete; at 4096 the count is returned even if the buffer
            // is full.
            if (n < buffer.Length || buffer.Length >= 4096) return n;
            buffer = new Il2CppReferenceArray<Collider>(2 * buffer.Length);
        }
    }

    /// <summary>
    /// True when stock, posed at position and rotation, would not sink into anything but its own
    /// joined pieces or a tool.
    /// </summary>
    bool PieceClear(Item stock, Vector3 position, Quaternion rotation)
    {
        var bounds = stock.SnapBounds;
        // The query box is the snap bounds moved into the pose, with 2 mm added to each half
        // extent so touching neighbours are still found.
        int n = QueryBox(position + rotation * bounds.center, bounds.size * 0.5f + Vector3.one * 0.002f,
            ref obstructions, rotation, SurfaceMask);
        // A buffer still full at the cap may have dropped contacts, so the pose counts as blocked
        // rather than risk missing one.
        if (n == obstructions.Length) return false;
        for (int i = 0; i < n; i++)
        {
            var collider = obstructions[i];
            // Colliders whose stock Together reports as joined to this piece, and colliders on
            // tool bodies, never block.
            if (Together(stock, StockAt(collider)) || IsTool(collider.attachedRigidbody)) continue;
            // Only a penetration deeper than 2.5 mm counts, so a piece resting against a surface
            // still passes.
            bool Overlaps(Collider part) => Physics.ComputePenetration(part, position, rotation,
                collider, collider.transform.position, collider.transform.rotation,
                out _, out float distance) && distance > 0.0025f;

            // Wood tests its physical collider; metal tests each of its
            // hardware boxes.
            if (stock.Wood ? Overlaps(stock.Physical)
                : stock.MetalBoxes.Any(Overlaps)) return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the ghost lazily, rebuilds its meshes only when the guided stock or visualRevision
    /// changes, and recolours and moves it on every call.
    /// </summary>
    void ShowGuide(Guide g)
    {
        // Adds a world-space copy of each mesh under source, using the guide material; the ghost
        // and parts start at unit scale, so world scale can serve as local scale.
        void Copy(Transform source)
        {
            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>())
            {
                if (!filter.sharedMesh) continue;
                var part = new GameObject("Preview mesh");
                part.transform.SetParent(g.parts.transform, false);
                part.transform.SetPositionAndRotation(filter.transform.position, filter.transform.rotation);
                part.transform.localScale = filter.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = g.material;
            }
        }

        // With no shader the guide is marked invalid and gets no ghost, so the next call tries
        // again.
        if (!g.ghost)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader) { g.valid = false; return; }
            g.ghost = new GameObject("BoneBuilder placement guide");
            g.material = new Material(shader);
        }

        if (g.shown != g.stock || g.revision != visualRevision)
        {
            // Destroy waits until the end of the frame, so the old parts are hidden first to stop
            // them drawing next to the new ones.
            if (g.parts) { g.parts.SetActive(false); UnityEngine.Object.Destroy(g.parts); }
            g.parts = new GameObject("Preview parts");
            g.parts.transform.SetParent(g.ghost.transform, false);
            // The ghost is moved to the stock's current pose before copying, so the copies keep
            // their offsets from the root when the ghost later moves to the guide pose.
            g.ghost.transform.SetPositionAndRotation(g.stock.Root.position, g.stock.Root.rotation);
            // A grouped piece previews every member of its assembly, and nail faces that join it
            // are copied as well.
            if (groups.TryGetValue(g.stock, out var group))
            {
                foreach (Member member in group.parts) Copy(member.item.Visual);
            }
            else Copy(g.stock.Visual);
            foreach (Fastener nail in nails)
                if (nail.Face && Together(g.stock, nail.A.Stock)) Copy(nail.Face);
            g.shown = g.stock;
            g.revision = visualRevision;
        }

        // Translucent green for a valid pose, a more opaque red for an invalid one.
        g.material.color = g.valid ? new Color(0.15f, 0.95f, 0.48f, 0.36f) : new Color(1f, 0.17f, 0.08f, 0.48f);
        g.ghost.transform.SetPositionAndRotation(g.position, g.rotation);
        g.ghost.SetActive(true);
    }

    /// <summary>
    /// Commits the item to its guide's pose when a guide exists for it; otherwise it toggles the
    /// item's freeze.
    /// </summary>
    void ConfirmPlacement(Item item)
    {
        foreach (Guide g in guides)
        {
            if (g.stock != item) continue;
            // A guide that is invalid or blocked at commit time leaves everything unchanged,
            // including the freeze state.
            if (!g.valid || !ClearAt(item, g.position, g.rotation)) return;
            Freeze(item, true);
            // For an assembly the root is moved, and its members follow.
            Item source = groups.TryGetValue(item, out Assembly group) ? group.root : item;
            // turn takes the item's current rotation to the guide's. The root's
            // offset from the item turns with it: a root 0.5 m along +x, with a 90° yaw, ends 0.5
            // m along -z from the guide position.
            Quaternion turn = g.rotation * Quaternion.Inverse(item.Root.rotation);
            Vector3 sourceTarget = g.position + turn * (source.Root.position - item.Root.position);
            Quaternion sourceRotation = turn * source.Root.rotation;
            // The entity teleport, the transform and the body are all set to the same pose, and
            // SyncTransforms makes physics queries see it at once.
            if (source.Root.GetComponent<MarrowEntity>() is { } entity)
                entity.Teleport(sourceTarget, sourceRotation, false);
            source.Root.SetPositionAndRotation(sourceTarget, sourceRotation);
            source.Body.position = sourceTarget;
            source.Body.rotation = sourceRotation;
            Physics.SyncTransforms();
            g.Hide();
            return;
        }
        Freeze(item, !item.Frozen);
    }

    /// <summary>
    /// Calling it twice is harmless: a pool already seen returns its Item. Unrelated spawnables
    /// return null.
    /// </summary>
    internal Item Register(Poolee pool)
    {
        if (!pool) return null;
        int id = pool.GetInstanceID();
        if (byPool.TryGetValue(id, out var existing)) return existing;
        string barcode = pool.SpawnableCrate?.Barcode?.ID;
        // Barcodes outside the add-on's namespace are ignored.
        if (barcode?.StartsWith(Catalog.Prefix, StringComparison.Ordinal) != true) return null;
        // Keep the name-to-value mapping invertible; reject numeric or padded
        // names that Enum.TryParse would also accept.
        if (!Enum.TryParse(barcode.Substring(Catalog.Prefix.Length), false, out Kind kind) ||
            barcode != Catalog.Prefix + kind)
            return null;
        // TryParse also accepts combined flag values, so membership is checked separately.
        if (!Enum.IsDefined(typeof(Kind), kind)) return null;
        try
        {
            var item = new Item(pool, kind);
            if (kind == Kind.FoamGun || kind == Kind.NailGun) ModeTint(item);
            items.Add(item.Id, item);
            byPool.Add(id, item);
            // When not loading, items and nails above the limit (clamped to 20–500, so 1000 acts
            // as 500) queue the new item in excess, and the next Tick despawns it.
            if (!loading && items.Count + nails.Count > Mathf.Clamp(Mod.Limit.Value, 20, 500))
                excess.Add(item);
            if (Mod.Diagnostics.Value) MelonLoader.MelonLogger.Msg($"Spawn {barcode}");
            return item;
        }
        catch (Exception exception)
        {
            // A constructor failure leaves nothing registered, since the dictionaries are filled
            // only after it succeeds.
            MelonLoader.MelonLogger.Warning($"Invalid BoneBuilder prefab {barcode}: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Succeeds only when exactly one held, live wood piece exists, and reports its box length on
    /// x; a second held piece makes it fail.
    /// </summary>
    internal bool MeasureHeld(out float length)
    {
        length = 0f;
        foreach (Item item in items.Values)
        {
            if (!item.Wood || !item.Host || !item.Held) continue;
            if (length > 0f) return false;
            length = item.Box.size.x;
        }
        return length > 0f;
    }


    /// <summary>
    /// Reapplies grip settings for every live item of kind, then retargets each hand that holds a
    /// grip and rebuilds its joint, so the change takes effect without a regrab.
    /// </summary>
    internal void RefreshGrips(Kind kind)
    {
        foreach (Item item in items.Values)
        {
            if (item.Kind != kind || !item.Host) continue;
            foreach (Grip grip in item.Grips)
            {
                item.ApplyGrip(grip);
                if (grip.attachedHands == null) continue;
                foreach (Hand hand in grip.attachedHands)
                {
                    grip.SetTargetInWorld(hand, grip.targetTransform.position, grip.targetTransform.rotation);
                    grip.UpdateJointConfiguration(hand);
                }
            }
        }
    }

    /// <summary>
    /// items is looked up here by the rigidbody's instance id; any registered piece that is not
    /// material stock counts as a tool.
    /// </summary>
    internal bool IsTool(Rigidbody body)
        => body && items.TryGetValue(body.GetInstanceID(), out var item) && !item.MaterialStock;

    internal void GrabGrip(Grip grip, Hand hand)
    {
        // The grip-owner map is tried first, then the nearest Poolee above the grip.
        Poolee pool = gripOwners.TryGetValue(grip.GetInstanceID(), out Item item)
            ? item.Pool : grip.GetComponentInParent<Poolee>();
        Grab(pool, hand.GetInstanceID());
    }

    internal void Grab(Poolee pool, int hand)
    {
        // Grabbing registers on demand, so props spawned before tracking still join.
        if (Register(pool) is not { } item) return;
        // Grabbing again cancels any seat that the previous release queued.
        releaseContacts.Remove(item);
        // A second hand on the same item adds no duplicate entry.
        if (held.Contains(item)) return;
        // Clearing Sampled makes the first held frame only record the tip, so Strike never
        // compares against a stale position.
        item.Sampled = false;
        held.Add(item);
    }

    /// <summary>
    /// Ends a hold: clears per-hold tool state and seats the item at the contact queued on release,
    /// unless a clear is underway or the surface is gone. It also realigns wood.
    /// </summary>
    void Drop(Item item)
    {
        HideNailGuide(item);
        item.triggerDown = false;
        held.Remove(item);
        item.wasPainting = false;
        item.lastCanvas = null;
        item.lastFilled = null;
        if (releaseContacts.Remove(item, out var contact) && !clearing &&
            contact.surface.Live)
            Seat(item, contact.surface, contact.position, contact.normal);
        if (item.Kind == Kind.NailCutters) SetJaws(item, 0f);
        HideMark(item);
        if (!clearing && item.Wood) AlignOnRelease(item);
        item.Sampled = false;
    }

    /// <summary>
    /// Clears a saw's mark and contact state; setting Travel to 0 means any cut in progress starts
    /// over.
    /// </summary>
    static void HideMark(Item saw)
    {
        if (saw.Target?.Mark) saw.Target.Mark.gameObject.SetActive(false);
        saw.HadContact = false;
        saw.Target = null;
        saw.Travel = 0f;
    }

    /// <summary>
    /// Runs once per frame. Excess despawns come before tool handling, and a sweep of joints and
    /// nails runs every 0.4 s of unscaled time.
    /// </summary>
    internal void Tick()
    {
        SyncMemberPoses();
        TickSupplies();
        // Each entry is removed before despawning, and items that Forget already dropped are
        // skipped.
        for (int i = excess.Count - 1; i >= 0; i--)
        {
            Item item = excess[i];
            excess.RemoveAt(i);
            if (item.Pool && items.ContainsKey(item.Id)) item.Pool.Despawn();
        }
        for (int i = held.Count - 1; i >= 0; i--)
        {
            // Drop and the tool handlers can remove entries from held, so i can run past the end
            // of the shortened list.
            if (i >= held.Count) continue;
            Item item = held[i];
            if (!item.Host) held.RemoveAt(i);
            else if (!item.Held) Drop(item);
            else if (!item.Wood && item.Probe)
            {
                Vector3 tip = item.Probe.position;
                if (Catalog.IsNail(item.Kind) || item.Kind == Kind.NailGun) PreviewNail(item);
                if (item.Kind == Kind.Roller || item.Kind == Kind.DetailBrush || item.Kind == Kind.FoamGun)
                    FinishTool(item);
                if (item.Kind == Kind.NailCutters) OperateCutters(item);
                if (item.Kind == Kind.Saw) Saw(item, tip);
                if (item.Kind == Kind.Hammer && item.Sampled) Strike(item, tip);
                // Last and Sampled are updated after the handlers, so Strike sees the previous
                // frame's tip and runs only from the second held frame onward.
                item.Last = tip;
                item.Sampled = true;
            }
        }
        StabilizeAssemblies();
        TickHeldImpacts();
        TickFoam();
        if (Time.unscaledTime >= nextSweep)
        {
            // Edges with a dead end are removed, then disconnected. Linked edges that lost a stock
            // and have no joint are disconnected but kept, and RestoreEdges then runs over what is
            // left.
            for (int i = edges.Count - 1; i >= 0; i--)
            {
                Edge edge = edges[i];
                if (!edge.A.Live || !edge.B.Live)
                {
                    edges.RemoveAt(i);
                    Disconnect(edge);
                }
                else if (edge.Linked && (edge.A.Stock == null || edge.B.Stock == null) && !edge.Joint)
                    Disconnect(edge);
            }
            RestoreEdges();
            nextSweep = Time.unscaledTime + 0.4f;
            for (int i = nails.Count - 1; i >= 0; i--)
                if (!nails[i].Face || !nails[i].A.Live) RemoveNail(i);
        }
    }

    /// <summary>
    /// Proxy colliders map straight to their owner. Otherwise the collider's rigidbody must be a
    /// registered material-stock item.
    /// </summary>
    Item StockAt(Collider collider)
    {
        if (collider && proxyOwners.TryGetValue(collider.GetInstanceID(), out var owner)) return owner;
        var body = collider ? collider.attachedRigidbody : null;
        return body && items.TryGetValue(body.GetInstanceID(), out var item) && item.MaterialStock
            ? item : null;
    }

    Item WoodAt(Collider collider) => StockAt(collider) is var item && item?.Wood == true ? item : null;

    /// <summary>
    /// Returns whichever of the 26 axis, edge-diagonal and corner directions lies closest to
    /// normal: (0.9, 0.1, 0) snaps to right, and (0.7, 0.7, 0) to the 45° diagonal.
    /// </summary>
    static Vector3 SnapNormal(Vector3 normal)
    {
        Vector3 best = Vector3.right;
        float score = -1f;
        for (int x = -1; x <= 1; x++)
            for (int y = -1; y <= 1; y++)
                for (int z = -1; z <= 1; z++)
                {
                    Vector3 candidate = new Vector3(x, y, z).normalized;
                    float dot = Vector3.Dot(normal, candidate);
                    if (dot > score) { score = dot; best = candidate; }
                }
        return best;
    }

    /// <summary>
    /// Finds wood at the blade, picks a cut plane (free, snapped, gauged, layout-line or centred),
    /// and draws a growing mark. Once 0.2 m of stroke has built up along the blade, it splits the
    /// board.
    /// </summary>
    void Saw(Item saw, Vector3 tip)
    {
        // The query box follows the blade's rotation and is limited to layer mask 1024.
        int n = Physics.OverlapBoxNonAlloc(tip, new Vector3(0.025f, 0.04f, 0.13f),
            contacts, saw.Probe.rotation, 1024, QueryTriggerInteraction.Ignore);
        Item target = null;
        for (int i = 0; i < n; i++)
            if (WoodAt(contacts[i]) is { } candidate) { target = candidate; if (candidate == saw.Target) break; }
        if (target == null)
        {
            // Keep the mark through a brief grace period after losing contact.
            if (Time.time > saw.ContactUntil) HideMark(saw);
            saw.HadContact = false;
            return;
        }
        // Each contact extends the 0.6 s grace period.
        saw.ContactUntil = Time.time + 0.6f;
        Vector3 local = target.Root.InverseTransformPoint(tip);
        // locus is the nearest point on the board's physical collider, in the board's local space.
        Vector3 locus = target.Root.InverseTransformPoint(target.Physical.ClosestPoint(tip));
        Hand hand = saw.Grips[0].GetHand();
        // Hysteresis: guided mode needs the trigger past 0.6 to start and stays on down to 0.4.
        bool guided = hand && hand.GetIndexTriggerAxis() > (saw.Guided ? 0.4f : 0.6f);
        bool gauged = guided && Mod.UseGauge.Value;
        if (gauged)
        {
            // Gauged cuts run along x at the set distance from the nearer face. For a board 0.1 m
            // long with gauge 0.02, inset is 0.03, so the line sits 0.02 m from the face on the
            // side of locus.
            float gauge = Mod.Gauge.Value, half = target.Box.size.x * 0.5f;
            if (!(gauge > 0f && gauge < 2f * half - 0.001f)) { HideMark(saw); return; }
            float inset = Mathf.Abs(half - gauge);
            float line = target.Box.center.x + (locus.x < target.Box.center.x ? -inset : inset);
            // The tip must be within 6.5 cm of that line, or no mark is shown.
            if (Mathf.Abs(line - locus.x) > 0.065f) { HideMark(saw); return; }
            locus.x = line;
        }
        Vector3 dir = target.Root.InverseTransformDirection(saw.Probe.right);
        // Gauged cuts always use x, guided cuts snap to the nearest of 26 directions, and free
        // cuts follow the blade.
        dir = gauged ? Vector3.right : guided ? SnapNormal(dir) : dir;
        // Measure from the box center, or from the cut solid's own extent for
        // off-axis guided cuts.
        float offset = Vector3.Dot(locus - target.Box.center, dir);
        // extent is the box's width measured along dir.
        float extent = Mathf.Abs(dir.x) * target.Box.size.x + Mathf.Abs(dir.y) * target.Box.size.y + Mathf.Abs(dir.z) * target.Box.size.z;
        if (guided && !gauged && target.Solid != null &&
            Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y), Mathf.Abs(dir.z)) < 0.999f) {
            target.Solid.ProjectExtent(dir, out float low, out float high);
            extent = high - low; offset = Vector3.Dot(locus, dir) - (low + high) * 0.5f;
        }
        // The layout line takes over when the tip is within 7.5 cm of its plane and the snapped
        // direction lies within about 32° of its normal.
        bool onMark = guided && !gauged && target.LayoutLine && Mathf.Abs(target.LayoutPlane.GetDistanceToPoint(locus)) < 0.075f &&
            Mathf.Abs(Vector3.Dot(dir, target.LayoutPlane.normal)) > 0.85f;
        if (onMark) { dir = target.LayoutPlane.normal; locus = target.LayoutPlane.ClosestPointOnPlane(locus); }
        // When Cuts.CenterSnap accepts offset against extent, locus moves onto the centre plane.
        bool centered = Mod.CenterAssist.Value && guided && !gauged && !onMark && Cuts.CenterSnap(offset, extent);
        if (centered) locus -= dir * offset;
        // Any change of mode or target, a direction more than about 8° off, or a plane drift
        // beyond 5.5 cm (0.1 mm when gauged) rebuilds the mark, which also resets Travel.
        if (saw.OnMark != onMark || (guided && Mathf.Abs(Vector3.Dot(saw.CutPlane.normal, dir)) < 0.99f) ||
            saw.Centered != centered ||
            saw.Target != target || guided != saw.Guided || gauged != saw.Gauged ||
            Mathf.Abs(saw.CutPlane.GetDistanceToPoint(locus)) > (gauged ? 0.0001f : 0.055f))
        {
            HideMark(saw);
            saw.Target = target;
            saw.Guided = guided;
            saw.Gauged = gauged;
            saw.LastLocal = local;
            saw.OnMark = onMark;
            saw.Centered = centered;
            saw.CutPlane = new Plane(dir, locus);
            var properties = new MaterialPropertyBlock();
            Color shown = centered ? Color.cyan : new Color(0.15f, 0.08f, 0.03f);
            properties.SetColor("_Color", shown);
            properties.SetColor("_BaseColor", shown);
            target.Mark.GetComponent<Renderer>().SetPropertyBlock(properties);
            // Uncut stock gets a box solid of its original size so the mark
            // spans the whole piece.
            target.Solid ??= StockSolid.Box(target.OriginalSize);
            target.Solid.MarkSegment(saw.CutPlane, locus,
                out saw.MarkStart, out saw.MarkEnd, out saw.MarkNormal);
        }
        // Travel is measured along the blade's forward axis in the board's local space, so moving
        // the board and saw together adds nothing.
        Vector3 forward = target.Root.InverseTransformDirection(saw.Probe.forward);
        float travel = saw.HadContact ? Mathf.Abs(Vector3.Dot(local - saw.LastLocal, forward)) : 0f;
        saw.HadContact = true;
        saw.LastLocal = local;
        // Only steps between 0.8 mm and 14 cm count; bigger jumps are taken as teleports and
        // ignored.
        if (travel > 0.0008f && travel < 0.14f)
        {
            saw.Travel += travel;
            saw.Feedback(target.Physical.ClosestPoint(tip));
        }
        // A full cut takes 0.2 m of stroke: 0.05 m gives 25%. The mark always shows at least 3.5%
        // of the segment.
        float progress = Mathf.Clamp01(saw.Travel / 0.2f);
        Vector3 extentDelta = (saw.MarkEnd - saw.MarkStart) * Mathf.Max(0.035f, progress);
        if (extentDelta.sqrMagnitude > 1e-10f)
        {
            // The mark is lifted 0.6 mm along the surface normal so it does not sink into the
            // board.
            target.Mark.localPosition = saw.MarkStart + extentDelta * 0.5f + saw.MarkNormal * 0.0006f;
            target.Mark.localRotation = Quaternion.LookRotation(extentDelta, saw.MarkNormal);
            target.Mark.localScale = new Vector3(0.003f, 0.0008f, extentDelta.magnitude);
            target.Mark.gameObject.SetActive(true);
        }
        if (progress < 1f) return;
        Plane plane = saw.CutPlane;
        HideMark(saw); Split(target, plane);
    }

    /// <summary>
    /// Does nothing at the object limit or while an earlier split of this board is pending and
    /// under its 4 s deadline. Otherwise it spawns a copy of the same crate and hands both halves
    /// to the placement coroutine.
    /// </summary>
    void Split(Item wood, Plane plane)
    {
        if (items.Count + nails.Count >= Mathf.Clamp(Mod.Limit.Value, 20, 500) || (wood.Request != 0 && Time.unscaledTime < wood.Deadline)) return;
        StockSolid solid = wood.Solid ?? StockSolid.Box(wood.OriginalSize);
        StockSolid left = solid.Clip(plane);
        // Negating both normal and distance gives the same plane facing the other way, so the two
        // clips keep opposite halves.
        StockSolid right = solid.Clip(new Plane(-plane.normal, -plane.distance));
        if (left == null || right == null) return;
        // token lets CutJob tell whether its request is still the board's current one.
        int token = ++serial;
        // Claim the request only once both halves exist, so a failed clip does
        // not block the next attempt.
        wood.Request = token; wood.Deadline = Time.unscaledTime + 4f;
        Vector3 spawn = wood.Root.position;
        try
        {
            var spawnable = new Spawnable { crateRef = new SpawnableCrateReference(wood.Pool.SpawnableCrate.Barcode.ID) };
            AssetSpawner.Register(spawnable);
            var pending = AssetSpawner.SpawnAsync(spawnable, spawn,
                wood.Root.rotation, new Il2CppSystem.Nullable<Vector3>(Vector3.one), null, true,
                new Il2CppSystem.Nullable<int>(), null, null, null);
            MelonLoader.MelonCoroutines.Start(new CutJob { wood = wood, workshop = this, plane = plane, left = left, rightSolid = right, token = token, pending = pending }.Run());
        }
        catch (Exception exception) { wood.Request = 0; MelonLoader.MelonLogger.Warning("Spawn offcut: " + exception); }
    }

    /// <summary>
    /// Takes a despawned pool out of every structure. Nails and edges that touch it are dropped
    /// first, and the item's own state is cleared only if it was registered.
    /// </summary>
    internal void Forget(Poolee pool)
    {
        if (!pool) return;
        if (byPool.TryGetValue(pool.GetInstanceID(), out var forgotten))
        {
            ReleaseAssembly(forgotten);
            ClearOutline(forgotten);
        }
        for (int i = nails.Count - 1; i >= 0; i--)
            if (nails[i].A.BelongsTo(pool)) RemoveNail(i);
        for (int i = edges.Count - 1; i >= 0; i--)
            if (edges[i].B.BelongsTo(pool) || edges[i].A.BelongsTo(pool))
            {
                var dropped = edges[i];
                edges.RemoveAt(i);
                Disconnect(dropped);
            }
        RestoreEdges();
        // Unregistered pools stop here, after their connections are removed.
        if (!byPool.Remove(pool.GetInstanceID(), out var item)) return;
        HideNailGuide(item);
        if (item.plunger) item.plunger.localPosition = item.plungerRest;
        if (item.modeLabel) UnityEngine.Object.Destroy(item.modeLabel.gameObject);
        if (item.GuideLine) UnityEngine.Object.Destroy(item.GuideLine.gameObject);
        ForgetFinish(item);
        ClearMark(item);
        if (alignOnRelease == item) alignOnRelease = null;
        releaseContacts.Remove(item);
        if (item.Frozen && item.Body) Freeze(item, false);
        item.Request = 0;
        held.Remove(item);
        excess.Remove(item);
        HideMark(item);
        // Other held saws marking this piece lose their mark too.
        foreach (Item other in held) if (other.Target == item) HideMark(other);
        for (int i = nails.Count - 1; i >= 0; i--) if (nails[i].A.Stock == item) RemoveNail(i);
        // Wood gets its stock shape and default solver iterations back.
        if (item.Wood && item.Body && item.Box && item.Visual)
        {
            item.RestoreStock();
            item.Body.solverIterations = item.DefaultIterations;
        }
        item.RestoreFingers();
        items.Remove(item.Id);
    }

    /// <summary>
    /// clearing makes the Drops caused by despawning skip seating and alignment, and finally resets
    /// it even if a despawn throws.
    /// </summary>
    internal void ClearObjects()
    {
        clearing = true;
        try
        {
            for (int i = nails.Count - 1; i >= 0; i--) RemoveNail(i);
            // A copy is iterated because despawning can lead to Forget removing entries from
            // items.
            foreach (Item item in new List<Item>(items.Values))
                if (item.Pool) { item.Unhold(); item.Pool.Despawn(); }
        }
        finally { clearing = false; }
    }

    /// <summary>
    /// Forgets every item, destroys guide ghosts and shared materials, then empties all tracking.
    /// assemblyChanged forces one last StabilizeAssemblies before graph is cleared.
    /// </summary>
    internal void Reset()
    {
        foreach (Item item in new List<Item>(items.Values))
            if (item.Pool) Forget(item.Pool);
        for (int i = nails.Count - 1; i >= 0; i--) RemoveNail(i);
        foreach (Guide g in guides)
        {
            g.Hide();
            if (g.ghost) UnityEngine.Object.Destroy(g.ghost);
            if (g.material) UnityEngine.Object.Destroy(g.material);
        }
        if (outlineMaterial) UnityEngine.Object.Destroy(outlineMaterial);
        if (contactClick) UnityEngine.Object.Destroy(contactClick);
        if (contactNailMesh) UnityEngine.Object.Destroy(contactNailMesh);
        if (foamMaterial) UnityEngine.Object.Destroy(foamMaterial);
        if (nailGuideMaterial) UnityEngine.Object.Destroy(nailGuideMaterial);
        if (nailLineMaterial) UnityEngine.Object.Destroy(nailLineMaterial);
        if (ghostNailMaterial) UnityEngine.Object.Destroy(ghostNailMaterial);
        gripOwners.Clear();
        ResetSupplies();
        assemblyChanged = true;
        StabilizeAssemblies();
        graph.Clear();
        items.Clear(); byPool.Clear(); held.Clear(); excess.Clear();
    }
}
