/*
 * Runs each frame's handling of held painting tools, the freeze button, placement guides and the
 * belt nail supply. FinishTool reads a tool's trigger and raycasts from its probe. The hit then
 * picks a tray colour, floods a whole piece, or strokes one face canvas; roller strokes carry over
 * edges through WrapRoller. CheckFreezeButtons runs GuideHand and PressedStock for each hand, and
 * GuideHand picks a snapped pose with NearestFrame, InsideFace and ClearAt. TickSupplies keeps two
 * belt markers by the chest and spawns nails into the hand through a coroutine, which
 * ResetSupplies cancels by bumping a generation counter. The per-hand arrays use index 0 for the
 * left hand and 1 for the right.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoneBuilder;

internal sealed partial class Workshop
{
    private void FinishTool(Item tool)
    {
        // Only the first grip is asked for a hand, so a tool that is not held there gives no hand
        // and reads as a released trigger.
        var hand = tool.Grips[0].GetHand();
        var trigger = hand && hand.GetIndexTriggerAxis() > 0.55f;
        // started is true only on the frame the trigger crosses 0.55 from released to pressed.
        var started = trigger && !tool.wasPainting;
        tool.wasPainting = trigger;
        // Releasing clears the stroke memory, so the next press starts a fresh segment and a
        // roller may flood the same piece again.
        if (!trigger)
        {
            tool.lastCanvas = null;
            tool.lastFilled = null;
            return;
        }
        // Strokes are limited to one per 0.033 s, about 30 a second, but the first frame of a
        // press always gets through.
        if (!started && Time.time < tool.nextStroke) return;
        tool.nextStroke = Time.time + 0.033f;
        // A foam gun in alternate mode lays foam by stroking like a brush; in its normal mode it
        // only aims.
        var foam = tool.Kind == Kind.FoamGun && tool.alternate;
        if (tool.Kind == Kind.FoamGun && !foam)
        {
            AimFoam(tool);
            return;
        }
        // A roller sweeps along the probe's down axis, every other tool along its forward axis.
        var sweep = tool.Kind == Kind.Roller ? -tool.Probe.up : tool.Probe.forward;
        // The ray starts 0.025 behind the probe and runs 0.065, so it reaches 0.04 past the probe
        // and still finds a surface the probe has sunk into.
        var rayCount = Physics.RaycastNonAlloc(
            tool.Probe.position - sweep * 0.025f, sweep, rays, 0.065f, SurfaceMask,
            QueryTriggerInteraction.Ignore);
        var hit = new RaycastHit();
        var bestDistance = float.PositiveInfinity;
        // Keeps the nearest hit that is not the tool's own body; with no such hit, hit stays
        // default and has no collider.
        for (var i = 0; i < rayCount; i++)
        {
            var candidate = rays[i];
            if (candidate.rigidbody == tool.Body || candidate.distance >= bestDistance) continue;
            bestDistance = candidate.distance;
            hit = candidate;
        }
        // The hit is matched to an item by its collider first, then by the rigidbody's instance id
        // in items.
        var receiver = StockAt(hit.collider);
        if (receiver == null && (!hit.rigidbody ||
            !items.TryGetValue(hit.rigidbody.GetInstanceID(), out receiver)))
        {
            tool.lastCanvas = null;
            return;
        }
        // The tray is a 3×3 grid of cells 0.077 apart around its root; trayPoint.x of 0.08 rounds
        // to 1 and gives column 2, x of -0.03 rounds to 0 and gives column 1. Foam guns never pick
        // colours.
        if (receiver.Kind == Kind.PaintTray && tool.Kind != Kind.FoamGun)
        {
            var trayPoint = receiver.Root.InverseTransformPoint(hit.point);
            var column = Mathf.Clamp(Mathf.RoundToInt(trayPoint.x / 0.077f) + 1, 0, 2);
            var row = Mathf.Clamp(Mathf.RoundToInt(trayPoint.z / 0.077f) + 1, 0, 2);
            Tint(tool, palette[row * 3 + column]);
            tool.lastCanvas = null;
            return;
        }
        if (!receiver.MaterialStock)
        {
            tool.lastCanvas = null;
            return;
        }
        // The solid is built once from OriginalSize as a box and then cached on the item.
        var solid = receiver.Solid ??= StockSolid.Box(receiver.OriginalSize);
        if (Mod.InstantPaint.Value && tool.Kind == Kind.Roller)
        {
            // The flood runs once per press per piece: on a new press, or when the roller moves
            // onto a different piece.
            if (started || tool.lastFilled != receiver)
            {
                // One stroke floods every face of the piece.
                foreach (var face in solid)
                    receiver.Canvas(face).Fill(tool.paintColor);
                if (seams.TryGetValue(receiver, out var receiverSeam))
                {
                    // Beads older than 1.4 s take the new colour and younger ones keep theirs; the
                    // seam is then marked dirty.
                    foreach (var old in receiverSeam.beads)
                        if (Time.time - old.born >= 1.4f) old.color = tool.paintColor;
                    receiverSeam.dirty = true;
                }
                tool.lastFilled = receiver;
            }
            return;
        }
        // The hit is moved into root-local space, the space the solid's faces use.
        var normal = receiver.Root.InverseTransformDirection(hit.normal);
        var local = receiver.Root.InverseTransformPoint(hit.point);
        // A detail brush in eraser mode paints clear, and only onto faces that already have paint.
        var erasing = tool.Kind == Kind.DetailBrush && Mod.Eraser.Value;
        // Every tool but foam first offers the point to PaintFoam, and a true result ends the
        // stroke; the eraser passes a fixed colour here.
        if (!foam && PaintFoam(receiver, local, erasing ? new(0.91f, 0.8f, 0.55f) : tool.paintColor))
            return;
        foreach (var face in solid)
        {
            var outward = Normal(face);
            // A face matches when its normal is within about 5.7° of the hit normal (dot 0.995)
            // and the point is within 2 mm of its plane; only the first match is used.
            if (Vector3.Dot(outward, normal) < 0.995f ||
                Mathf.Abs(Vector3.Dot(local - face[0], outward)) > 0.002f) continue;
            // Erasing looks up existing paint instead of calling Canvas, so a face that was never
            // painted gives null and ends the stroke.
            var canvas = erasing
                ? receiver.paint.Find(p => p.face == face)
                : receiver.Canvas(face);
            if (canvas == null) { tool.lastCanvas = null; return; }
            // The segment continues from the last brush point only on the same canvas and within
            // 0.3 m (0.09 squared); otherwise it starts and ends at the current point, which makes
            // a dot.
            var from = tool.lastCanvas == canvas && (tool.lastBrush - local).sqrMagnitude < 0.09f
                ? tool.lastBrush : local;
            // Moves under 1 mm (0.000001 squared) from the last brush point on the same canvas are
            // skipped unless the press is new.
            if (!started && tool.lastCanvas == canvas && (local - tool.lastBrush).sqrMagnitude < 0.000001f)
                return;
            // Width is 0.05 for a roller; for a brush BrushMm is clamped to 2–30 and scaled, so 10
            // gives 0.005. Colour is clear when erasing, white for foam, otherwise the tool's
            // paint.
            canvas.Stroke(from, local, tool.Kind == Kind.Roller ? 0.05f :
                Mathf.Clamp(Mod.BrushMm.Value, 2, 30) * 0.0005f,
                erasing ? Color.clear : foam ? Color.white : tool.paintColor);
            if (foam)
            {
                // One adhesive mark per 0.015 of travel, from 1 to 24; a 0.05 segment gives
                // ceil(3.33) = 4 marks at 1/4 to 4/4, so the start point itself gets none.
                var marks = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, local) / 0.015f), 1, 24);
                for (var i = 1; i <= marks; i++)
                    MarkAdhesive(receiver, Vector3.Lerp(from, local, (float)i / marks), normal);
            }
            // Roller strokes near an edge also go onto the neighbouring face.
            if (tool.Kind == Kind.Roller)
                WrapRoller(receiver, solid, face, outward, from, local, tool.paintColor);
            // The canvas and point are kept so the next frame's stroke continues from here.
            tool.lastCanvas = canvas;
            tool.lastBrush = local;
            return;
        }
    }

    /// <summary>
    /// For each edge of the painted face, a stroke that comes within 0.05 of the edge is copied
    /// onto the face sharing that edge, as if the two faces were folded flat. With the corner order
    /// that Normal assumes, Cross(normal, edge) points into the face, so distances are positive
    /// inside it. A face counts as adjacent when it holds the same two corners in reverse order,
    /// each within 0.00001. Unfold keeps a point's position along the edge and places it at the
    /// same signed distance on the neighbour's side. A point 0.03 past the edge lands 0.03 into the
    /// neighbour; a point still inside the first face lands beyond the neighbour's edge.
    /// </summary>
    private static void WrapRoller(Item target, StockSolid solid, Vector3[] face,
        Vector3 normal, Vector3 from, Vector3 to, Color color)
    {
        for (var edgeIndex = 0; edgeIndex < face.Length; edgeIndex++)
        {
            var a = face[edgeIndex];
            var b = face[(edgeIndex + 1) % face.Length];
            var edge = (b - a).normalized;
            var outward2d = Vector3.Cross(normal, edge);
            var fromDistance = Vector3.Dot(from - a, outward2d);
            var toDistance = Vector3.Dot(to - a, outward2d);
            if (Mathf.Min(fromDistance, toDistance) > 0.05f) continue;
            foreach (var other in solid)
            {
                if (face == other) continue;
                for (var k = 0; k < other.Length; k++)
                {
                    if ((other[k] - b).sqrMagnitude > 0.0000000001f ||
                        (other[(k + 1) % other.Length] - a).sqrMagnitude > 0.0000000001f) continue;
                    var outside = Vector3.Cross(Normal(other), edge);
                    Vector3 Unfold(Vector3 p, float distance) =>
                        a + edge * Vector3.Dot(p - a, edge) + outside * distance;
                    target.Canvas(other).Stroke(Unfold(from, fromDistance), Unfold(to, toDistance),
                        0.05f, color);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Without hands, guides are hidden and both press states are cleared, so rising-edge detection
    /// restarts when hands come back.
    /// </summary>
    internal void CheckFreezeButtons()
    {
        if (!Player.HandsExist)
        {
            foreach (var guide in guides) guide.Hide();
            freezePressed[0] = freezePressed[1] = false;
            return;
        }
        GuideHand(Player.LeftHand, 0);
        GuideHand(Player.RightHand, 1);
        var left = PressedStock(Player.LeftHand, 0);
        var right = PressedStock(Player.RightHand, 1);
        // When both hands press pieces of the same group on one frame, the placement is confirmed
        // only once.
        if (left != null) ConfirmPlacement(left);
        if (right != null && (left == null || !Together(left, right)))
            ConfirmPlacement(right);
    }

    /// <summary>
    /// Returns a piece only on the frame B goes down. A held foam or nail gun switches mode
    /// instead, and modeFrame allows one switch per frame, so two hands on the same gun do not
    /// cancel each other. A held material stock is returned as is. An empty, gripping hand gets the
    /// nearest frozen stock within 7.5 cm, measured to its collider or any of its metal boxes.
    /// </summary>
    private Item PressedStock(Hand hand, int index)
    {
        var down = hand && hand.Controller && hand.Controller.GetBButton();
        var pressed = down && !freezePressed[index];
        freezePressed[index] = down;
        if (!pressed) return null;

        if (hand.AttachedReceiver)
        {
            var held = HeldMember(hand);
            if (held != null)
            {
                if (held.Kind is Kind.FoamGun or Kind.NailGun)
                {
                    if (held.modeFrame != Time.frameCount)
                    {
                        held.alternate = !held.alternate;
                        held.modeFrame = Time.frameCount;
                        ModeTint(held);
                    }
                    return null;
                }
            }
            return held?.MaterialStock == true ? held : null;
        }
        // hand.Controller is known to exist here, because pressed needs it.
        if (hand.Controller.GetGripForce() < 0.35f) return null;
        Item nearest = null;
        var bestDistance = 0.075f * 0.075f;
        foreach (var stock in items.Values)
        {
            if (!stock.Frozen || !stock.MaterialStock || !stock.Physical) continue;
            var distance = (stock.Physical.ClosestPoint(hand.transform.position) -
                hand.transform.position).sqrMagnitude;
            if (stock.MetalBoxes != null)
                foreach (var box in stock.MetalBoxes)
                    distance = Mathf.Min(distance, (box.ClosestPoint(hand.transform.position) -
                        hand.transform.position).sqrMagnitude);
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            nearest = stock;
        }
        return nearest;
    }

    /// <summary>
    /// Does nothing when the state already matches. A grouped piece freezes or thaws its whole
    /// group: each member gets the flag, loses distant grab while frozen and is let go, but only
    /// the root body changes kinematic state. A loose piece first disconnects its edges, changes
    /// its body, then calls RestoreEdges. Velocities are only written while the body is still
    /// dynamic, and a thawed body starts at rest and is woken so it falls at once.
    /// </summary>
    private void Freeze(Item item, bool value)
    {
        if (item.Frozen == value) return;
        if (groups.TryGetValue(item, out var assembly))
        {
            foreach (var member in assembly.parts)
            {
                member.item.Frozen = value;
                member.item.SetDistantGrab(!value);
                if (value && member.item.Held) member.item.Unhold();
                RefreshOutline(member.item);
            }
            var body = assembly.root.Body;
            if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            body.isKinematic = value;
            if (!value) body.WakeUp();
            assemblyChanged = true;
            return;
        }
        foreach (var edge in edges)
            if (edge.A.Stock == item || edge.B.Stock == item) Disconnect(edge);
        item.Frozen = value;
        RefreshOutline(item);
        if (value && !item.Body.isKinematic)
        {
            item.Body.velocity = Vector3.zero;
            item.Body.angularVelocity = Vector3.zero;
        }
        if (value && item.Host && item.Host.IsAttached) item.Unhold();
        item.Body.isKinematic = value;
        if (!value)
        {
            item.Body.velocity = Vector3.zero;
            item.Body.angularVelocity = Vector3.zero;
            item.Body.WakeUp();
        }
        RestoreEdges();
        // Distant grab comes back on thaw only when the piece is not tied to something outside the
        // stock.
        item.SetDistantGrab(!value && !ExternallyAttached(item));
    }

    private void TickSupplies()
    {
        // The belt follows the chest's forward direction flattened onto the horizontal; when that
        // has under 0.1 of horizontal length the markers keep last frame's pose.
        if (!Player.HandsExist || !Player.Chest) return;
        var belt = Player.Chest;
        var forward = Vector3.ProjectOnPlane(belt.forward, Vector3.up);
        if (forward.sqrMagnitude < 0.01f) return;
        var rotation = Quaternion.LookRotation(forward, Vector3.up);
        for (var i = 0; i < 2; i++)
        {
            if (!bins[i])
            {
                // Markers are made lazily as primitives, and their colliders are disabled and
                // destroyed so they take no part in physics or raycasts.
                var marker = GameObject.CreatePrimitive(i == 0 ? PrimitiveType.Cylinder : PrimitiveType.Cube);
                var collider = marker.GetComponent<Collider>(); collider.enabled = false;
                Object.Destroy(collider); marker.name = i == 0 ? "Construction nail pouch" : "Long nail case";
                marker.transform.localScale = i == 0 ? new(0.105f, 0.055f, 0.095f) : new(0.09f, 0.17f, 0.08f);
                bins[i] = marker;
            }
            // Slot 0, the nail pouch, sits 0.185 to the left and slot 1, the nail case, 0.185 to
            // the right; both sit 0.27 below and 0.1 in front of the chest.
            bins[i].transform.SetPositionAndRotation(belt.position + rotation *
                new Vector3(i == 0 ? -0.185f : 0.185f, -0.27f, 0.1f), rotation);
        }
        DrawFromBelt(Player.LeftHand, 0);
        DrawFromBelt(Player.RightHand, 1);
    }

    private void DrawFromBelt(Hand hand, int index)
    {
        if (!hand || !hand.Controller) return;
        // Hysteresis: a grip counts as pulling above 0.6 and stays latched until it falls to 0.3,
        // so a wavering grip does not draw twice.
        var pulling = hand.Controller.GetGripForce() > (latched[index] ? 0.3f : 0.6f);
        var pulled = pulling && !latched[index];
        latched[index] = pulling;
        // A draw is refused while the hand holds something, while a delivery for this hand is
        // pending, or when items plus nails reach the Limit setting.
        if (!pulled || hand.AttachedReceiver || pendingNail[index] || items.Count +
            nails.Count >= Mod.Limit.Value) return;
        for (var i = 0; i < 2; i++)
        {
            // The hand must be within 12 cm of a marker; the current generation goes with the
            // coroutine so a reset can void it.
            if ((hand.transform.position - bins[i].transform.position).sqrMagnitude >
                0.12f * 0.12f) continue;
            pendingNail[index] = true;
            MelonCoroutines.Start(DeliverNail(hand, index,
                i == 0 ? Kind.Nail : Kind.LongNail, supplyGeneration));
            return;
        }
    }

    private IEnumerator DeliverNail(Hand hand, int index, Kind kind, int generation)
    {
        try
        {
        // The crate reference is built from the kind's name, and the spawn is polled once a frame
        // until the task finishes.
        var spawnable = new Spawnable
        {
            crateRef = new SpawnableCrateReference(Catalog.Prefix + kind)
        };
        AssetSpawner.Register(spawnable);
        var ready = AssetSpawner.SpawnAsync(spawnable, hand.transform.position,
            hand.transform.rotation, new Il2CppSystem.Nullable<Vector3>(Vector3.one), null, true,
            new Il2CppSystem.Nullable<int>(), null, null, null).GetAwaiter();
        while (!ready.IsCompleted) yield return null;
        var poolee = ready.GetResult();
        if (!poolee) yield break;
        // The nail is dropped if supplies were reset meanwhile, the hand went away, it already
        // holds something, or the grip fell below the 0.3 release level.
        if (generation != supplyGeneration || !hand || hand.AttachedReceiver ||
            !hand.Controller || hand.Controller.GetGripForce() < 0.3f)
        {
            poolee.Despawn();
            yield break;
        }
        var item = Register(poolee);
        // A nail that registers as excess, or does not register at all, is despawned at once.
        if (item == null || excess.Contains(item))
        {
            poolee.Despawn();
            yield break;
        }
        hand.AttachObject(item.Grips[0].gameObject);
        }
        finally
        {
            // The pending flag is cleared only for the same generation, because ResetSupplies has
            // already cleared it and a newer delivery may own it.
            if (generation == supplyGeneration) pendingNail[index] = false;
        }
    }

    private void ResetSupplies()
    {
        // Bumping the generation makes in-flight deliveries despawn their nail and leave
        // pendingNail alone.
        supplyGeneration++;
        for (var i = 0; i < 2; i++)
        {
            if (bins[i]) Object.Destroy(bins[i]); bins[i] = null;
            latched[i] = pendingNail[i] = false;
        }
    }

    /// <summary>
    /// Builds the snap frames: every look rotation made from two perpendicular entries of
    /// directions, twisted by 0° or 45° about each direction. Near-duplicates are dropped with
    /// |dot| &gt; 0.99999, which treats q and -q as the same rotation. The list is built once,
    /// lazily, by NearestFrame.
    /// </summary>
    private static Quaternion[] MakeRotations()
    {
        var list = new List<Quaternion>();
        foreach (var axis in directions) foreach (var perp in directions)
        {
            if (Vector3.Dot(axis, perp) != 0) continue;
            var look = Quaternion.LookRotation(perp, axis);
            foreach (var twistAxis in directions) foreach (var twist in new[] { 0, 45 })
            {
                var frame = look * Quaternion.AngleAxis(twist, twistAxis);
                if (!list.Exists(p => Mathf.Abs(Quaternion.Dot(p, frame)) > 0.99999f))
                    list.Add(frame);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Expresses rotation relative to reference, picks the frame with the largest |dot| (the
    /// smallest angle; ties keep the first), and turns it back into world space. An identity
    /// reference gives a world-aligned snap.
    /// </summary>
    private static Quaternion NearestFrame(Quaternion rotation, Quaternion reference)
    {
        var local = Quaternion.Inverse(reference) * rotation;
        var best = Quaternion.identity;
        var confidence = -1f;
        foreach (var frame in snapRotations ??= MakeRotations())
        {
            var match = Mathf.Abs(Quaternion.Dot(frame, local));
            if (match <= confidence) continue;
            confidence = match;
            best = frame;
        }
        return reference * best;
    }

    /// <summary>
    /// Needs at least three corners; the direction follows the corner order from the first, second
    /// and last corners.
    /// </summary>
    private static Vector3 Normal(Vector3[] face) =>
        Vector3.Cross(face[1] - face[0], face[^1] - face[0]).normalized;

    /// <summary>
    /// Checks the point against every edge, so it describes a convex region. Cross(edge, p) dotted
    /// with normal equals the edge length times the point's signed distance inside that edge, so
    /// scaling margin by the length turns it into a distance. With 0.001, a point 1 mm outside
    /// still passes.
    /// </summary>
    private static bool InsideFace(Vector3 point, Vector3[] face, Vector3 normal, float margin)
    {
        for (var i = 0; i < face.Length; i++)
        {
            var edge = face[(i + 1) % face.Length] - face[i];
            if (Vector3.Dot(Vector3.Cross(edge, point - face[i]), normal) < -margin * edge.magnitude)
                return false;
        }
        return true;
    }

    private void GuideHand(Hand hand, int index)
    {
        var guide = guides[index];
        // The guide shows only with snapping on, the trigger held past 0.55, and an unfrozen
        // material stock in the hand.
        if (!Mod.Snapping.Value || !hand || hand.GetIndexTriggerAxis() < 0.55f ||
            !hand.AttachedReceiver)
        {
            guide.Hide();
            return;
        }
        var held = HeldMember(hand);
        if (held == null || !held.MaterialStock || held.Frozen)
        {
            guide.Hide();
            return;
        }
        var (sourceSolid, sourceLocal) = GuideGeometry(held);
        var snapDistance = Mathf.Clamp(Mod.SnapDistance.Value, 0.015f, 0.18f);
        var snapAngle = Mathf.Clamp(Mod.SnapAngle.Value, 5f, 45f);
        var sourceCenter = held.Root.TransformPoint(sourceLocal.center);
        // Search reach grows with piece size; a 1.2×0.1×0.02 board has a diagonal near 1.204,
        // giving 0.12, which beats a 0.05 snap distance.
        var candidateDistance = Mathf.Max(snapDistance,
            Mathf.Clamp(sourceLocal.size.magnitude * 0.1f, 0.065f, 0.18f));
        var found = QueryBox(sourceCenter,
            sourceLocal.size * 0.5f + Vector3.one * candidateDistance * 1.5f, ref nearby,
            held.Root.rotation, 1024);
        // A full buffer may have dropped overlaps, so a guide built on it is never valid.
        var complete = found < nearby.Length; // a clipped overlap must not invent free space
        var heldFrame = NearestFrame(held.Root.rotation, Quaternion.identity);
        // The world-aligned rotation is used for free placement only within the snap angle.
        var freeFrame = Quaternion.Angle(held.Root.rotation, heldFrame) <= snapAngle;
        var frame = freeFrame ? heldFrame : held.Root.rotation;
        var free = sourceCenter;
        var grid = Mod.GridCm.Value;
        if (grid > 0) free = new(Grid(sourceCenter.x, grid), Grid(sourceCenter.y, grid),
            Grid(sourceCenter.z, grid));
        // freePosition is the root position that puts the piece's centre on the free point.
        var freePosition = free - frame * sourceLocal.center;
        Item targetStock = null;
        var targetFace = -1;
        var bestScore = float.PositiveInfinity;
        var targetValid = false;
        seenStock.Clear();

        for (var i = 0; i < found; i++)
        {
            var receiver = StockAt(nearby[i]);
            // Skips non-stock colliders, pieces in the held group, and stock already seen through
            // another collider.
            if (receiver == null || Together(held, receiver) || !seenStock.Add(receiver.Id)) continue;
            var receiverSolid = receiver.Solid ??= StockSolid.Box(receiver.OriginalSize);
            var receiverFrame = NearestFrame(held.Root.rotation, receiver.Root.rotation);
            var frameError = Quaternion.Angle(held.Root.rotation, receiverFrame);
            // The held rotation is snapped to the receiver's frames and rejected beyond
            // max(snapAngle, 30) degrees.
            if (frameError > Mathf.Max(snapAngle, 30f)) continue;

            for (var receiverIndex = 0; receiverIndex < receiverSolid.Count; receiverIndex++)
            {
                var receiverFace = receiverSolid[receiverIndex];
                var receiverGeometry = receiverSolid.Geometry[receiverIndex];
                var receiverDirection = receiver.Root.TransformDirection(receiverGeometry.normal);
                var receiverCenter = receiver.Root.TransformPoint(receiverGeometry.center);

                // The receiver face normal expressed in held-local axes; the source corners lowest
                // along it are the ones that would touch that face.
                var localDirection = Quaternion.Inverse(receiverFrame) * receiverDirection;
                var lowest = float.PositiveInfinity;
                var contactCorner = default(Vector3);
                var contacts = 0;
                foreach (var corner in sourceSolid.Corners)
                {
                    var outward = Vector3.Dot(corner, localDirection);
                    // Corners within 0.1 mm of the lowest are averaged, so a flat box side gives
                    // its face centre and a single corner gives itself.
                    if (outward < lowest - 0.0001f)
                    {
                        lowest = outward;
                        contactCorner = corner;
                        contacts = 1;
                    }
                    else if (Mathf.Abs(outward - lowest) <= 0.0001f)
                    {
                        contactCorner += corner;
                        contacts++;
                    }
                }
                var contactCenter = sourceCenter + receiverFrame * (contactCorner / Mathf.Max(1, contacts) -
                    sourceLocal.center);
                var contactOffset = Vector3.Dot(contactCenter - receiverCenter, receiverDirection);
                // The fixed 0.42 on contact scores lets a comparable face-to-face pairing below
                // win over a corner contact.
                var contactScore = Mathf.Abs(contactOffset) / candidateDistance +
                    frameError / Mathf.Max(snapAngle, 30f) * 0.35f + 0.42f;
                if (Mathf.Abs(contactOffset) < candidateDistance &&
                    (contactScore < bestScore || !targetValid))
                {
                    var contactProjected = receiver.Root.InverseTransformPoint(
                        contactCenter - contactOffset * receiverDirection);
                    if (InsideFace(contactProjected, receiverFace, receiverGeometry.normal, 0.001f))
                    {
                        var contactPosition = sourceCenter - receiverFrame * sourceLocal.center -
                            contactOffset * receiverDirection;
                        var contactValid = ClearAt(held, contactPosition, receiverFrame);
                        // A clear pose always replaces an unclear one; an unclear one is kept only
                        // while nothing clear exists and its score is better.
                        if (contactValid || (!targetValid && contactScore < bestScore))
                        {
                            targetValid = contactValid;
                            bestScore = contactScore;
                            targetStock = receiver;
                            targetFace = receiverIndex;
                            frame = receiverFrame;
                            freePosition = contactPosition;
                        }
                    }
                }

                for (var sourceIndex = 0; sourceIndex < sourceSolid.Count; sourceIndex++)
                {
                    var sourceFace = sourceSolid[sourceIndex];
                    var sourceGeometry = sourceSolid.Geometry[sourceIndex];
                    // Only source faces facing the receiver face, within about 2.6° (dot -0.999),
                    // can pair.
                    if (Vector3.Dot(receiverFrame * sourceGeometry.normal, receiverDirection) > -0.999f)
                        continue;
                    var sourceFaceCenter = sourceCenter + receiverFrame * (sourceGeometry.center - sourceLocal.center);
                    var planeOffset = Vector3.Dot(sourceFaceCenter, receiverDirection) -
                        Vector3.Dot(receiverCenter, receiverDirection);
                    // The current pairing gets 1.35× reach and a 0.28 score bonus, so the guide
                    // does not flicker between close targets.
                    var alreadyPaired = guide.stock == held && guide.target == receiver && guide.face == receiverIndex;
                    var pairingDistance = candidateDistance * (alreadyPaired ? 1.35f : 1f);
                    if (Mathf.Abs(planeOffset) > pairingDistance) continue;
                    var projectedCenter = sourceFaceCenter - planeOffset * receiverDirection;
                    var projected = receiver.Root.InverseTransformPoint(projectedCenter);
                    var targetPull = Vector3.zero;
                    // Anchors pull only within 0.7 of the reach (0.49 squared); cornerIndex -1
                    // tests the projected centre before the corners.
                    var targetDistance = pairingDistance * pairingDistance * 0.49f;
                    var pulled = false;
                    for (var cornerIndex = -1; cornerIndex < sourceFace.Length; cornerIndex++)
                    {
                        var sourcePoint = cornerIndex < 0 ? projectedCenter :
                            projectedCenter + receiverFrame * (sourceFace[cornerIndex] - sourceGeometry.center);
                        var receiverPoint = receiver.Root.InverseTransformPoint(sourcePoint);
                        foreach (var anchor in receiverGeometry.anchors)
                        {
                            var pull = anchor - receiverPoint;
                            if (pull.sqrMagnitude >= targetDistance) continue;
                            pulled = true;
                            targetDistance = pull.sqrMagnitude;
                            targetPull = receiver.Root.TransformDirection(pull);
                        }
                    }
                    var centerPull = Vector3.ProjectOnPlane(receiverCenter - projectedCenter, receiverDirection);
                    // Pieces of the same kind, or two beams, snap centre to centre when within
                    // reach, taking a 0.18 bonus.
                    var centerAligns = centerPull.sqrMagnitude <= pairingDistance * pairingDistance &&
                        (receiver.Kind == held.Kind || (Catalog.IsBeam(receiver.Kind) && Catalog.IsBeam(held.Kind)));
                    if (centerAligns) { targetPull = centerPull; pulled = true; }
                    // Without an anchor or centre pull, the projected centre must lie on the
                    // receiver face.
                    if (!pulled && !InsideFace(projected, receiverFace,
                        receiverGeometry.normal, 0.001f)) continue;
                    // The pull is flattened onto the face plane so it cannot change the gap.
                    targetPull = Vector3.ProjectOnPlane(targetPull, receiverDirection);
                    var score = Mathf.Abs(planeOffset) / candidateDistance +
                        frameError / Mathf.Max(snapAngle, 30f) * 0.35f +
                        targetPull.magnitude / candidateDistance * 0.2f -
                        (alreadyPaired ? 0.28f : 0) - (centerAligns ? 0.18f : 0);
                    // Not beating a valid best means no clearance test is needed.
                    if (score >= bestScore && targetValid) continue;
                    var candidatePosition = sourceCenter - receiverFrame * sourceLocal.center -
                        planeOffset * receiverDirection + targetPull;
                    var candidateValid = ClearAt(held, candidatePosition, receiverFrame);
                    if (!candidateValid && (targetValid || score >= bestScore)) continue;
                    targetValid = candidateValid;
                    bestScore = score;
                    targetStock = receiver;
                    targetFace = receiverIndex;
                    frame = receiverFrame;
                    freePosition = candidatePosition;
                }
            }
        }

        if (targetStock != null && targetValid)
        {
            // Once a clear target exists, the piece is also slid flush with faces of other stock
            // that are at right angles to the target face. Each slide starts from the pose chosen
            // above, and since slideLimit shrinks to each accepted offset, only the smallest
            // clear slide under min(reach, 0.09) is kept.
            var face = targetStock.Root.TransformDirection(targetStock.Solid.Geometry[targetFace].normal);
            var slideLimit = Mathf.Min(candidateDistance, 0.09f);
            var chosenPosition = freePosition;
            seenStock.Clear();
            for (var i = 0; i < found; i++)
            {
                var other = StockAt(nearby[i]);
                if (other == null || other == targetStock || Together(held, other) || !seenStock.Add(other.Id))
                    continue;
                var otherSolid = other.Solid ??= StockSolid.Box(other.OriginalSize);
                for (var otherIndex = 0; otherIndex < otherSolid.Count; otherIndex++)
                {
                    var otherFace = otherSolid.Geometry[otherIndex];
                    var otherDirection = other.Root.TransformDirection(otherFace.normal);
                    if (Mathf.Abs(Vector3.Dot(otherDirection, face)) > 0.001f) continue;
                    var otherPlane = Vector3.Dot(other.Root.TransformPoint(otherFace.center), otherDirection);
                    for (var sourceIndex = 0; sourceIndex < sourceSolid.Count; sourceIndex++)
                    {
                        var sourceFace = sourceSolid.Geometry[sourceIndex];
                        if (Vector3.Dot(frame * sourceFace.normal, otherDirection) > -0.999f) continue;
                        var sourcePoint = chosenPosition + frame * sourceFace.center;
                        var offset = Vector3.Dot(sourcePoint, otherDirection) - otherPlane;
                        if (Mathf.Abs(offset) >= slideLimit) continue;
                        var projected = other.Root.InverseTransformPoint(sourcePoint - otherDirection * offset);
                        if (!InsideFace(projected, otherSolid[otherIndex], otherFace.normal, 0.002f)) continue;
                        var alignedPosition = chosenPosition - otherDirection * offset;
                        if (!ClearAt(held, alignedPosition, frame)) continue;
                        slideLimit = Mathf.Abs(offset); freePosition = alignedPosition;
                    }
                }
            }
        }

        // With no target, no world-aligned rotation and no grid, there is nothing to show.
        if (targetStock == null && !freeFrame && grid == 0)
        {
            guide.Hide();
            return;
        }
        guide.stock = held; guide.target = targetStock; guide.face = targetFace;
        guide.rotation = frame; guide.position = freePosition;
        // Validity also needs a full overlap query and no tie to non-stock.
        guide.valid = complete && !ExternallyAttached(held) &&
            ClearAt(held, freePosition, frame);
        ShowGuide(guide);
    }

    private static float Grid(float x, int cm) => FinishGeometry.Grid(x, cm);

    /// <summary>
    /// An edge whose other end has no Stock ties the held group to something that is not stock.
    /// </summary>
    private bool ExternallyAttached(Item held) => edges.Exists(edge =>
        (edge.A.Stock == null && Together(held, edge.B.Stock)) ||
        (edge.B.Stock == null && Together(held, edge.A.Stock)));

    /// <summary>
    /// For a group, the held piece's rotation change is applied to every member's offset from the
    /// held root and to its rotation. A member 1 m along +x ends 1 m along -z after a 90° turn
    /// about y, and every member must be clear.
    /// </summary>
    private bool ClearAt(Item stock, Vector3 position, Quaternion rotation)
    {
        if (!groups.TryGetValue(stock, out var assembly))
            return PieceClear(stock, position, rotation);
        var rotationDelta = rotation * Quaternion.Inverse(stock.Root.rotation);
        foreach (var member in assembly.parts)
        {
            var offset = rotationDelta * (member.item.Root.position - stock.Root.position);
            if (!PieceClear(member.item, position + offset,
                rotationDelta * member.item.Root.rotation)) return false;
        }
        return true;
    }
}
