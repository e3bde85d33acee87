/*
 * Handles every nail tool in the workshop. Cutters clip a nail's solid with a plane and rebuild
 * its mesh. Nail guns and held nails show a guide line, and either fire a complete nail at once or
 * seat a partial one. Hammer strikes and held bodies pull or drive nails, and a nail driven to
 * full depth pierces the pieces along its axis. Pierce records an Edge for each piece, and Connect
 * turns it into a locked ConfigurableJoint through the graph. UpdateSupport re-sizes the colliders
 * on the protruding ends after every cut, drive or placement, and visualRevision and
 * assemblyChanged are raised whenever the visible nails or the links change.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using BoneLib;
using MelonLoader;
using UnityEngine;

namespace BoneBuilder;

internal sealed partial class Workshop
{
    /// <summary>
    /// Reads the trigger of the hand on the first grip and animates the jaws every call, but only
    /// cuts on the frame the trigger crosses into the pressed state. It then searches every
    /// complete nail's head and tip ends that are not yet cut and keeps the one whose protruding
    /// segment is closest to the probe.
    /// </summary>
    void OperateCutters(Item tool)
    {
        Hand holder = tool.Grips[0].GetHand();
        float squeeze = holder ? holder.GetIndexTriggerAxis() : 0f;
        SetJaws(tool, squeeze);
        // Hysteresis on the trigger: pressing needs more than 0.65, but once pressed it stays
        // pressed down to 0.35. A squeeze hovering at 0.5 therefore cannot fire repeatedly.
        bool pressed = squeeze > (tool.Squeezed ? 0.35f : 0.65f);
        // A press only counts while tool.Sampled is set, and Squeezed is updated even when nothing
        // is cut.
        bool rising = pressed && !tool.Squeezed && tool.Sampled;
        tool.Squeezed = pressed;
        if (!rising) return;
        Fastener nail = null; Plane remove = default; bool tip = false, tipCandidate;
        // The limit is a squared distance compared against sqrMagnitude. Each accepted candidate
        // lowers it, so the closest end over all nails wins.
        float distance = 0.001225f;
        foreach (Fastener pin in nails)
        {
            if (!pin.Complete || !pin.Face || !pin.A.Live) continue;
            for (int candidate = 0; candidate < 2; candidate++)
            {
                // Candidate 0 is the head end at local z -0.058 and candidate 1 is the tip end at
                // z 0.061, the first and last ring heights of NailGeometry.
                tipCandidate = candidate == 1;
                if (tipCandidate ? pin.TipCut : pin.HeadCut) continue;
                Vector3 crossing = pin.Face.TransformPoint(new Vector3(0f, 0f, tipCandidate ? 0.061f : -0.058f));
                // A cheap cull before any raycasts: the radius grows with Stretch, so a nail with
                // Stretch 2 is searched within 0.295 of its end.
                if ((tool.Probe.position - crossing).magnitude > 0.13f * pin.Stretch + 0.035f) continue;
                Vector3 outside = tipCandidate ? pin.Axis : -pin.Axis;
                float outer = float.NegativeInfinity; RaycastHit outerSurface = default;
                // Searches the first piece and every piece pierced through an edge owned by this
                // nail for the outermost surface along the outward direction.
                FindExit(pin.A, pin, outside, ref outer, ref outerSurface);
                foreach (Edge other in edges)
                    if (other.Owner == pin) FindExit(other.B, pin, outside, ref outer, ref outerSurface);
                if (!outerSurface.collider) continue;
                // How far the nail end sticks out past that outermost surface. A negative value
                // means the end is buried; the tip tolerates 0.002 of burial and the head 0.02.
                float protrusion = Vector3.Dot(crossing - outerSurface.point, outside);
                if (protrusion < -(tipCandidate ? 0.002f : 0.02f)) continue;
                // Projects the probe onto the protruding segment, clamped between the surface and
                // the end. For example, with protrusion 0.01 and the probe 0.02 beyond the surface,
                // the contact lands at 0.01.
                Vector3 contact = outerSurface.point + outside * Mathf.Clamp(Vector3.Dot(tool.Probe.position - outerSurface.point, outside), 0f, Mathf.Max(protrusion, 0f));
                Vector3 deviation = contact - tool.Probe.position;
                float squared = deviation.sqrMagnitude; if (squared >= distance) continue;
                Transform nailSpace = pin.Face;
                Vector3 normal = outerSurface.normal;
                // Multiplies the world normal by the transpose of the nail's local-to-world linear
                // map. This keeps the plane perpendicular to the surface in local space even when
                // the nail is stretched along z.
                Vector3 separating = new Vector3(Vector3.Dot(normal, nailSpace.TransformVector(Vector3.right)), Vector3.Dot(normal, nailSpace.TransformVector(Vector3.up)), Vector3.Dot(normal, nailSpace.TransformVector(Vector3.forward))).normalized;
                // A plane through the exit point, in nail-local space, with its positive side
                // facing away from the wood.
                Plane cut = new Plane(separating, nailSpace.InverseTransformPoint(outerSurface.point));
                (pin.TrimmedSolid ?? NailGeometry()).ProjectExtent(separating, out float inner, out float outerExtent);
                // Skips the cut when the solid's largest signed distance from the plane is below
                // 0.00005, because nothing would be removed. It also skips when even the smallest
                // distance is on the outer side, because everything would be removed.
                if (outerExtent + cut.distance < 0.00005f || inner + cut.distance >= 0f) continue;
                nail = pin; remove = cut; tip = tipCandidate; distance = squared;
            }
        }
        if (nail == null) return;
        // Clips the already-trimmed solid when there is one, so repeated cuts build on each other.
        // A null result leaves the nail unchanged.
        StockSolid clipped = (nail.TrimmedSolid ?? NailGeometry()).Clip(remove);
        if (clipped == null) return;
        MeshFilter filter = nail.Face.GetComponentInChildren<MeshFilter>();
        if (!filter) return;
        Mesh mesh = clipped.Build(out float _);
        filter.sharedMesh = mesh;
        // Each cut builds its own mesh, so the previous trimmed mesh is destroyed. The shared
        // template mesh is never stored in TrimmedMesh.
        if (nail.TrimmedMesh) Object.Destroy(nail.TrimmedMesh);
        nail.TrimmedMesh = mesh; visualRevision++;
        nail.TrimmedSolid = clipped;
        if (tip) nail.TipCut = true;
        else nail.HeadCut = true;
        // A cut end loses its collider because UpdateSupport checks the cut flags.
        UpdateSupport(nail);
        tool.Feedback(tool.Probe.position);
    }
    /// <summary>
    /// Casts a ray from outside the collider's bounds back toward the nail's surface point, so the
    /// hit is the point where the ray enters the collider, its farthest surface along the
    /// direction. Only a point farther out than the current best replaces it.
    /// </summary>
    static void FindExit(NailSurface stock, Fastener nail, Vector3 direction, ref float outer, ref RaycastHit surface)
    {
        if (!stock.Live) return;
        Collider part = stock.Physical;
        Bounds target = part.bounds;
        // reach is enough to start the ray outside the bounds, and twice that length carries it
        // the same distance past the surface point.
        float reach = Vector3.Distance(target.center, nail.Surface) + target.extents.magnitude + 0.01f;
        Ray ray = new Ray(nail.Surface + direction * reach, -direction);
        if (!part.Raycast(ray, out RaycastHit hit, 2f * reach)) return;
        float along = Vector3.Dot(hit.point - nail.Surface, direction);
        if (along <= outer) return;
        outer = along; surface = hit;
    }
    /// <summary>
    /// Builds and caches a ten-sided nail solid from five rings along z from -0.058 to 0.061. The
    /// ring radius widens for the head and tapers almost to a point at the tip. Rings are joined by
    /// quads, with a cap at each end, and the cached instance is shared by every nail that has not
    /// been trimmed.
    /// </summary>
    static StockSolid NailGeometry()
    {
        if (nailTemplate != null) return nailTemplate;
        StockSolid model = new StockSolid();
        float[] heights = { -0.058f, -0.054f, -0.051f, 0.048f, 0.061f };
        float[] radii = { 0.014f, 0.015f, 0.004f, 0.0035f, 0.0004f };
        Vector3[] previous = null;
        for (int ring = 0; ring < heights.Length; ring++)
        {
            Vector3[] current = new Vector3[10];
            for (int side = 0; side < 10; side++)
            {
                // The angle steps by PI/5, which is 36 degrees, giving ten sides per ring.
                float angle = side * Mathf.PI / 5f;
                current[side] = new Vector3(radii[ring] * Mathf.Cos(angle), radii[ring] * Mathf.Sin(angle), heights[ring]);
            }
            if (previous == null)
            {
                // The first ring is reversed so that its winding runs opposite to the last ring's
                // cap, giving the two end caps opposite facing.
                Vector3[] first = (Vector3[])current.Clone(); System.Array.Reverse(first); model.Add(first);
            }
            else for (int side = 0; side < 10; side++)
            {
                int next = (side + 1) % 10;
                model.Add(new[] { previous[side], previous[next], current[next], current[side] });
            }
            previous = current;
        }
        model.Add(previous);
        return nailTemplate = model;
    }

    /// <summary>
    /// Remembers where a pooled nail touches wood, looking the item up by its Poolee's instance id,
    /// and does nothing while clearing. The point and direction are stored in the wood root's local
    /// frame, so they still match if the wood moves before they are used. An earlier entry is
    /// dropped even when no contact is found.
    /// </summary>
    internal void CaptureContact(Poolee pool)
    {
        if (clearing || !pool || !byPool.TryGetValue(pool.GetInstanceID(), out Item nail) || !Catalog.IsNail(nail.Kind)) return;
        releaseContacts.Remove(nail);
        if (!FindNailContact(nail, out Collider target, out Vector3 point)) return;
        NailSurface wood = new NailSurface(target, StockAt(target));
        releaseContacts[nail] = (wood, wood.Root.InverseTransformPoint(point), wood.Root.InverseTransformDirection(nail.Probe.forward));
    }
    /// <summary>
    /// Raycasts 0.05 along the probe's forward, starting 0.025 behind the probe, so depth is
    /// measured relative to the probe and can be negative. NailContact.AtTip decides from depth and
    /// facing whether a hit counts, tool bodies are skipped, and the nearest accepted hit wins. The
    /// result is true when a collider was found.
    /// </summary>
    bool FindNailContact(Item nail, out Collider first, out Vector3 point)
    {
        Vector3 forward = nail.Probe.forward;
        // Hits beyond the capacity of the shared rays buffer are not seen.
        int found = Physics.RaycastNonAlloc(nail.Probe.position - forward * 0.025f, forward, rays, 0.05f, SurfaceMask, QueryTriggerInteraction.Ignore);
        float nearest = float.PositiveInfinity; first = null; point = default;
        for (int index = 0; index < found; index++)
        {
            RaycastHit impact = rays[index];
            float depth = impact.distance - 0.025f;
            if (NailContact.AtTip(depth, Vector3.Dot(forward, impact.normal)) && !IsTool(impact.rigidbody) && impact.distance < nearest)
            { first = impact.collider; nearest = impact.distance; point = impact.point; }
        }
        return first;
    }
    /// <summary>
    /// Each call previews one nail. For the gun it also animates the plunger and fires on the
    /// trigger's rising edge. When there is a target, the guide material is applied and the line is
    /// drawn from the probe to the reach depth.
    /// </summary>
    void PreviewNail(Item nail)
    {
        bool gun = nail.Kind == Kind.NailGun;
        bool found = FindNailContact(nail, out Collider target, out Vector3 point);
        if (gun)
        {
            AnimatePlunger(nail);
            Hand holder = nail.Grips[0].GetHand();
            bool fired = holder && holder.GetIndexTriggerAxis() > (nail.triggerDown ? 0.35f : 0.65f);
            // The gun only counts a target that belongs to stock, and only while items plus
            // installed nails stay under the configured limit.
            found = found && StockAt(target) != null && items.Count + nails.Count < Mod.Limit.Value;
            if (found && fired && !nail.triggerDown) ApplyContactNail(nail, target, point);
            nail.triggerDown = fired;
        }
        if (!found) { HideNailGuide(nail); return; }
        // Guide materials are created once and shared by every nail.
        if (!nailGuideMaterial)
        {
            Shader shader = Shader.Find("Sprites/Default"); if (!shader) return;
            nailGuideMaterial = new Material(shader) { color = new Color(0.13f, 1f, 0.22f) };
            nailGuideMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay;
        }
        if (!nail.GuideLine)
        {
            GameObject line = new GameObject("Nail depth guide"); line.transform.SetParent(nail.Root, false);
            LineRenderer renderer = line.AddComponent<LineRenderer>(); renderer.useWorldSpace = true; renderer.positionCount = 2;
            renderer.startWidth = 0.002f; renderer.endWidth = 0.004f;
            // ZTest 8 (Always) with depth writes off lets the line show through the wood. If the
            // colored shader is missing, it falls back to the guide material's shader.
            if (!nailLineMaterial) { Shader colored = Shader.Find("Hidden/Internal-Colored"); nailLineMaterial = new Material(colored ? colored : nailGuideMaterial.shader); nailLineMaterial.color = new Color(0.13f, 1f, 0.22f); nailLineMaterial.SetInt("_ZTest", 8); nailLineMaterial.SetInt("_ZWrite", 0); nailLineMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay; }
            renderer.sharedMaterial = nailLineMaterial;
            nail.GuideLine = renderer;
            // The gun has no guide parts, so only held nails get their renderers tinted.
            nail.GuideParts = gun ? System.Array.Empty<Renderer>() : nail.Visual.GetComponentsInChildren<Renderer>();
            nail.GuideOriginal = new Material[nail.GuideParts.Length];
        }
        // Original materials are saved only on entering the guiding state; doing it every frame
        // would overwrite them with the guide material.
        if (!nail.Guiding)
        {
            for (int part = 0; part < nail.GuideParts.Length; part++)
            { nail.GuideOriginal[part] = nail.GuideParts[part].sharedMaterial; nail.GuideParts[part].sharedMaterial = nailGuideMaterial; }
            nail.Guiding = true; nail.GuideLine.enabled = true;
        }
        nail.GuideLine.SetPosition(0, nail.Probe.position);
        // The line ends at the contact point plus the nail's reach, using the long reach for a
        // LongNail or for the gun in alternate mode.
        nail.GuideLine.SetPosition(1, point + nail.Probe.forward * NailContact.Reach(nail.Kind == Kind.LongNail || (gun && nail.alternate)));
    }
    /// <summary>
    /// Installs a complete nail in one shot at depth 1, with z scaled by 2 for the long variant. It
    /// is parented to the stock root for placement and then re-parented to the driver while keeping
    /// its world pose. It then pierces, joins and gets supports, and a 0.105 s plunger stroke is
    /// started.
    /// </summary>
    void ApplyContactNail(Item tool, Collider hit, Vector3 point)
    {
        NailSurface stock = new NailSurface(hit, StockAt(hit));
        Transform face = new GameObject("Installed nail").transform; face.gameObject.layer = hit.gameObject.layer; face.SetParent(stock.Root, false);
        face.rotation = tool.Probe.rotation; face.localScale = new Vector3(1f, 1f, tool.alternate ? 2f : 1f);
        if (!contactNailMesh) contactNailMesh = NailGeometry().Build(out float _);
        face.gameObject.AddComponent<MeshFilter>().sharedMesh = contactNailMesh;
        face.gameObject.AddComponent<MeshRenderer>().sharedMaterial = tool.Visual.Find("ContactTip").GetComponent<Renderer>().sharedMaterial;
        Fastener pin = new Fastener { Kind = tool.alternate ? Kind.LongNail : Kind.Nail, A = stock, Face = face, SurfaceLocal = stock.Root.InverseTransformPoint(point), AxisLocal = stock.Root.InverseTransformDirection(tool.Probe.forward), Depth = 1f, Complete = true };
        pin.Position(); face.SetParent(Driver(stock.Stock).transform, true); nails.Add(pin); visualRevision++;
        Pierce(pin);
        UpdateSupport(pin);
        tool.strokeEnd = Time.time + 0.105f; AnimatePlunger(tool); tool.Feedback(point);
    }
    /// <summary>
    /// Synthesizes a mono click once and caches it: 2400 samples at 24000 Hz, which is 0.1 s. It
    /// mixes a decaying noise burst, a decaying sine and a second noise burst after 0.039 s. The
    /// fixed seed makes the noise the same every time.
    /// </summary>
    internal static AudioClip ContactClick()
    {
        if (contactClick) return contactClick;
        float[] pressure = new float[2400];
        System.Random random = new System.Random(41);
        for (int frame = 0; frame < pressure.Length; frame++)
        {
            float time = frame / 24000f, noise = (float)(random.NextDouble() * 2d - 1d), rebound = Mathf.Max(0f, time - 0.039f);
            pressure[frame] = 0.62f * Mathf.Exp(-time * 145f) * noise + 0.28f * Mathf.Exp(-time * 70f) * Mathf.Sin(time * 1160f) + (time > 0.039f ? 0.22f * Mathf.Exp(-rebound * 190f) * noise : 0f);
        }
        contactClick = AudioClip.Create("Builder contact driver", pressure.Length, 1, 24000, false);
        contactClick.SetData(pressure, 0); return contactClick;
    }
    static void AnimatePlunger(Item tool)
    {
        // The plunger is pushed back 0.018 at the start of a stroke and returns linearly over
        // 0.105 s. For example, 0.0525 s before strokeEnd the offset is 0.009, and once strokeEnd
        // has passed the offset is 0.
        if (tool.plunger) tool.plunger.localPosition = tool.plungerRest - Vector3.forward * (0.018f * Mathf.Clamp01((tool.strokeEnd - Time.time) / 0.105f));
    }
    static void HideNailGuide(Item nail)
    {
        // Materials are restored only when the nail is guiding, so GuideParts and GuideOriginal
        // have already been filled.
        if (!nail.Guiding) return;
        for (int part = 0; part < nail.GuideParts.Length; part++)
            if (nail.GuideParts[part]) nail.GuideParts[part].sharedMaterial = nail.GuideOriginal[part];
        if (nail.GuideLine) nail.GuideLine.enabled = false;
        nail.Guiding = false;
    }
    /// <summary>
    /// Turns a held nail into an installed but incomplete Fastener at the remembered contact, then
    /// despawns the held nail. It does nothing if the nail has no body or its host is still
    /// attached.
    /// </summary>
    void Seat(Item nail, NailSurface wood, Vector3 local, Vector3 localAxis)
    {
        if (!nail.Body || nail.Host.IsAttached) return;
        Vector3 axis = wood.Root.TransformDirection(localAxis);
        GameObject visual = Object.Instantiate(nail.Visual.gameObject);
        Transform pin = visual.transform;
        visual.layer = wood.Physical.gameObject.layer;
        // Rotates the held nail's pose so that its probe's forward matches the remembered axis.
        pin.rotation = Quaternion.FromToRotation(nail.Probe.forward, axis) * nail.Root.rotation;
        pin.SetParent(wood.Root, true);
        Fastener instance = new Fastener { Kind = nail.Kind, A = wood, Face = pin, SurfaceLocal = local, AxisLocal = wood.Root.InverseTransformDirection(axis) };
        if (Mod.GhostNail.Value) ApplyGhost(instance);
        // Unlike ApplyContactNail, the nail is re-parented to a driver only when the wood belongs
        // to stock.
        instance.Position(); if (wood.Stock != null) instance.Face.SetParent(Driver(wood.Stock).transform, true);
        nails.Add(instance); visualRevision++;
        UpdateSupport(instance);
        nail.Unhold(); nail.Pool.Despawn();
    }
    /// <summary>
    /// Swaps every renderer to a shared translucent material and keeps the originals. Drive
    /// restores them on the first hit, and UpdateSupport keeps the colliders off while GhostParts
    /// is set.
    /// </summary>
    void ApplyGhost(Fastener pin)
    {
        Transform visual = pin.Face;
        Shader shader = Shader.Find("Sprites/Default");
        if (!shader) return;
        if (!ghostNailMaterial) ghostNailMaterial = new Material(shader) { color = new Color(0.65f, 0.85f, 1f, 0.48f) };
        pin.GhostParts = visual.GetComponentsInChildren<Renderer>();
        pin.OriginalMaterials = new Material[pin.GhostParts.Length];
        for (int part = 0; part < pin.GhostParts.Length; part++)
        {
            pin.OriginalMaterials[part] = pin.GhostParts[part].sharedMaterial;
            pin.GhostParts[part].sharedMaterial = ghostNailMaterial;
        }
    }
    /// <summary>
    /// First tries to pull a nail: the first nail whose head is within 0.045 of a point on the
    /// hammer moving outward along the axis is removed and respawned as a loose spawnable.
    /// Otherwise it drives the incomplete nail whose head passes closest, within 0.055, to the
    /// hammer's path this step.
    /// </summary>
    void Strike(Item hammer, Vector3 tip)
    {
        Fastener best = null; float distance = 0.055f * 0.055f;
        Vector3 pad = hammer.Root.TransformPoint(new Vector3(0f, 0.106f, -0.085f));
        for (int index = 0; index < nails.Count; index++)
        {
            Fastener pin = nails[index]; if (!pin.Face) continue;
            if ((pad - pin.Head).sqrMagnitude > 0.045f * 0.045f) continue;
            // Hammer displacement this physics step minus the nail's own motion. A dot below -0.3
            // per second times the step means the hammer moves outward, against the axis.
            Vector3 hammerVelocity = tip - hammer.Last - pin.Velocity(pin.Head) * Time.fixedDeltaTime;
            if (Vector3.Dot(hammerVelocity, pin.Axis) > -0.3f * Time.fixedDeltaTime) continue;
            HelperMethods.SpawnCrate(Catalog.Prefix + pin.Kind, pin.Surface - pin.Axis * (0.08f * pin.Stretch), pin.Face.rotation, Vector3.one, true, null, null);
            RemoveNail(index);
            return;
        }
        foreach (Fastener pin in nails)
        {
            // The 0.13 s cooldown stops one swing from counting as several hits.
            if (pin.Complete || !pin.Face || Time.time - pin.LastHit < 0.13f || !pin.A.Live) continue;
            Vector3 head = pin.Head;
            Vector3 seatingHead = hammer.Last + pin.Velocity(head) * Time.fixedDeltaTime;
            Vector3 travel = tip - seatingHead;
            // The hammer must move inward at least 0.22 per second times the step, and a jump
            // longer than 0.5 is ignored.
            if (Vector3.Dot(travel, pin.Axis) < 0.22f * Time.fixedDeltaTime) continue;
            if (travel.sqrMagnitude > 0.5f * 0.5f) continue;
            // Closest approach of the head to the hammer's segment. For a travel of 0.1 along the
            // axis with the head 0.05 along it, progress is 0.5 and gap is the squared
            // perpendicular distance.
            float progress = Mathf.Clamp01(Vector3.Dot(head - seatingHead, travel) / travel.sqrMagnitude);
            float gap = (head - seatingHead - progress * travel).sqrMagnitude;
            if (gap < distance) { distance = gap; best = pin; }
        }
        if (best == null) return;
        hammer.Feedback(best.Head); Drive(best);
    }
    /// <summary>
    /// Each hit restores any ghost materials and adds 0.25 depth, so four hits complete a nail. At
    /// full depth it pierces before Complete is set.
    /// </summary>
    void Drive(Fastener best)
    {
        if (best.GhostParts != null)
        {
            for (int part = 0; part < best.GhostParts.Length; part++)
                if (best.GhostParts[part]) best.GhostParts[part].sharedMaterial = best.OriginalMaterials[part];
            best.GhostParts = null; best.OriginalMaterials = null;
        }
        best.LastHit = Time.time;
        best.Depth = Mathf.Min(1f, best.Depth + 0.25f);
        if (best.Depth >= 1f) { Pierce(best); best.Complete = true; }
        best.Position(); visualRevision++;
        UpdateSupport(best);
    }
    /// <summary>
    /// Lets bodies held in either hand, other than workshop items and the nail's own wood, drive
    /// incomplete nails on stock. Such a body must touch within 0.014 of the head and move inward
    /// at a relative speed of at least 0.65. Each nail is driven at most once per call.
    /// </summary>
    void TickHeldImpacts()
    {
        if (nails.Count == 0 || !Player.HandsExist) return;
        Rigidbody left = HeldBody(Player.LeftHand);
        Rigidbody right = HeldBody(Player.RightHand);
        if (!left && !right) return;
        foreach (Fastener nail in nails)
        {
            if (nail.Complete || !nail.Face || !nail.A.Live || nail.A.Stock == null || Time.time - nail.LastHit < 0.13f) continue;
            Vector3 head = nail.Head;
            int found = Physics.OverlapSphereNonAlloc(head, 0.014f, contacts, SurfaceMask, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < found; index++)
            {
                Rigidbody body = contacts[index].attachedRigidbody;
                if (!body || body == nail.A.Body || (body != left && body != right) || items.ContainsKey(body.GetInstanceID())) continue;
                if (Vector3.Dot(body.GetPointVelocity(head) - nail.Velocity(head), nail.Axis) >= 0.65f) { Drive(nail); break; }
            }
        }
    }
    static Rigidbody HeldBody(Hand hand)
    {
        if (!hand || !hand.AttachedReceiver) return null;
        return hand.AttachedReceiver.GetComponentInParent<Rigidbody>();
    }
    /// <summary>
    /// Recomputes supports for every nail still present on live wood.
    /// </summary>
    internal void RefreshSupports()
    {
        foreach (Fastener pin in nails)
            if (pin.Face && pin.A.Live) UpdateSupport(pin);
    }
    /// <summary>
    /// When nail collision is off or the nail is a ghost, all supports are disabled. Otherwise a
    /// box spans each uncut end from the outermost wood surface to the end, and the tip box only
    /// turns on once the nail is complete. Supports ignore the pieces joined through the nail's
    /// edges, and a flat cap box follows the head support.
    /// </summary>
    void UpdateSupport(Fastener pin)
    {
        if (!Mod.NailCollision.Value || pin.GhostParts != null)
        {
            if (pin.HeadSupport) pin.HeadSupport.enabled = false;
            if (pin.TipSupport) pin.TipSupport.enabled = false;
            if (pin.CapSupport) pin.CapSupport.enabled = false;
            return;
        }
        for (int side = 0; side < 2; side++)
        {
            bool tip = side == 1;
            Vector3 outward = tip ? pin.Axis : -pin.Axis;
            float outside = float.NegativeInfinity; RaycastHit surface = default;
            FindExit(pin.A, pin, outward, ref outside, ref surface);
            foreach (Edge other in edges)
                if (other.Owner == pin) FindExit(other.B, pin, outward, ref outside, ref surface);
            BoxCollider support = tip ? pin.TipSupport : pin.HeadSupport;
            float section = tip ? 0.061f : -0.058f;
            // With no exit surface, outer equals section, so the protrusion is zero and the
            // support is turned off.
            float outer = surface.collider ? pin.Face.InverseTransformPoint(surface.point).z : section;
            if (((tip ? section - outer : outer - section) <= 0.001f) || (tip ? pin.TipCut : pin.HeadCut))
                { if (support) support.enabled = false; continue; }
            if (!support)
            {
                support = pin.Face.gameObject.AddComponent<BoxCollider>();
                if (tip) pin.TipSupport = support; else pin.HeadSupport = support;
            }
            // Example: the head end at -0.058 with the surface at z -0.040 gives a box of length
            // 0.018 centred at -0.049.
            support.center = new Vector3(0f, 0f, (outer + section) * 0.5f);
            support.size = new Vector3(0.008f, 0.008f, Mathf.Abs(section - outer));
            support.enabled = !tip || pin.Complete;
            foreach (Edge touching in edges)
                if (touching.Owner == pin && touching.B.Live)
                    Physics.IgnoreCollision(support, touching.B.Physical, true);
        }
        if (!pin.CapSupport) pin.CapSupport = pin.Face.gameObject.AddComponent<BoxCollider>();
        pin.CapSupport.center = new Vector3(0f, 0f, -0.055f); pin.CapSupport.size = new Vector3(0.028f, 0.028f, 0.006f);
        pin.CapSupport.enabled = !pin.HeadCut && pin.HeadSupport && pin.HeadSupport.enabled;
        if (pin.CapSupport.enabled) foreach (Edge touching in edges)
            if (touching.Owner == pin && touching.B.Live) Physics.IgnoreCollision(pin.CapSupport, touching.B.Physical, true);
    }
    /// <summary>
    /// Casts along the axis from just behind the surface point to the nail's reach. Every distinct
    /// surface Id other than the first piece gets one Edge, which is connected immediately; the set
    /// stops repeat hits from making duplicate edges.
    /// </summary>
    void Pierce(Fastener nail)
    {
        HashSet<int> found = new HashSet<int> { nail.A.Id };
        Vector3 axis = nail.Axis;
        foreach (RaycastHit hit in Physics.RaycastAll(nail.Surface - axis * 0.002f, axis, NailContact.Reach(nail.Kind == Kind.LongNail) + 0.002f, SurfaceMask, QueryTriggerInteraction.Ignore))
        {
            if (IsTool(hit.rigidbody)) continue;
            NailSurface wood = new NailSurface(hit.collider, StockAt(hit.collider));
            if (!found.Add(wood.Id)) continue;
            Edge edge = new Edge { Owner = nail, B = wood, AnchorB = wood.Root.InverseTransformPoint(hit.point) };
            edges.Add(edge); Connect(edge);
        }
    }
    /// <summary>
    /// All immovable surfaces share node 0, surfaces of one stock share their driver's id, and
    /// other surfaces use their own Id.
    /// </summary>
    int GraphNode(NailSurface surface)
    {
        if (!surface.Movable) return 0;
        return surface.Stock != null ? Driver(surface.Stock).GetInstanceID() : surface.Id;
    }
    /// <summary>
    /// Links between two stock surfaces only set Linked and flag the assembly, with no joint here.
    /// Links between two immovable surfaces are skipped. Otherwise the joint is mounted only when
    /// graph.Link accepts the pair. On any exception the edge is disconnected and the error
    /// rethrown, so the graph and Linked never outlive a failed joint.
    /// </summary>
    void Connect(Edge edge)
    {
        if (edge.A.Stock != null && edge.B.Stock != null)
        {
            if (!edge.Linked) { edge.Linked = true; assemblyChanged = true; }
            return;
        }
        if (!edge.A.Movable && !edge.B.Movable) return;
        edge.NodeA = GraphNode(edge.A); edge.NodeB = GraphNode(edge.B);
        if (!graph.Link(edge.NodeA, edge.NodeB)) return;
        edge.Linked = true;
        assemblyChanged = true;
        try
        {
        NailSurface owner = edge.A.Movable ? edge.A : edge.B;
        NailSurface target = owner == edge.A ? edge.B : edge.A;
        MountJoint(edge, owner, target, edge.B.Root.TransformPoint(edge.AnchorB));
        UpdatePulls(edge);
        }
        catch { Disconnect(edge); throw; }
    }
    /// <summary>
    /// Joins the movable side to the target's driver, body or the world at one world point, locking
    /// all six axes. An existing joint between the same bodies is kept as is, and a stale one is
    /// destroyed first.
    /// </summary>
    void MountJoint(Edge edge, NailSurface owner, NailSurface target, Vector3 point)
    {
        Rigidbody body = owner.Stock == null ? owner.Body : Driver(owner.Stock), anchor = target.Stock == null ? target.Body : Driver(target.Stock);
        ConfigurableJoint joint = edge.Joint;
        if (joint && joint.GetComponent<Rigidbody>() == body && joint.connectedBody == anchor) return;
        if (joint) Object.Destroy(joint);
        joint = body.gameObject.AddComponent<ConfigurableJoint>();
        edge.Joint = joint;
        joint.autoConfigureConnectedAnchor = false;
        joint.connectedBody = anchor;
        joint.anchor = body.transform.InverseTransformPoint(point);
        // With no anchor body, the connected anchor is the world-space point itself.
        joint.connectedAnchor = anchor ? anchor.transform.InverseTransformPoint(point) : point;
        joint.xMotion = joint.yMotion = joint.zMotion = joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
        joint.projectionMode = JointProjectionMode.PositionAndRotation;
        joint.projectionDistance = 0.0008f;
        joint.projectionAngle = 0.25f;
        joint.enableCollision = false;
        if (target.Body && !target.Body.isKinematic)
        {
            // Scales joint masses when the target is dynamic. For example, owner mass 1 and target
            // mass 4 give load 0.25, a massScale of 0.5 and a connectedMassScale clamped from 8 to
            // 1.
            float load = owner.Body.mass / Mathf.Max(0.00001f, target.Body.mass);
            joint.massScale = Mathf.Clamp(load * 2f, 0.01f, 1f);
            joint.connectedMassScale = Mathf.Clamp(2f / load, 0.01f, 1f);
        }
        joint.breakForce = float.PositiveInfinity; joint.breakTorque = float.PositiveInfinity;
    }
}
