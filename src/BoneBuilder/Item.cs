/*
 * Wraps one spawned pooled object as a building item and holds everything the mod changes on it:
 * grips, hand poses, colliders, mass, tool parts and paint. The constructor resolves the body,
 * host and Visual, then configures every grip. Grip setup picks a hand pose from the loaded
 * HandPose assets by a ranked list of names, records it as the grip's base pose and applies finger
 * tuning from settings. Static caches share found poses and tuned copies between all items of a
 * kind. After the constructor, wood and metal stock and tools take separate branches. Shape and
 * RestoreStock swap between a convex mesh hull and the original box, and both go through Resize to
 * move grips and update mass. Paint canvases are tied to faces of the current StockSolid and are
 * divided between halves by SplitPaint.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Forklift;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;

namespace BoneBuilder
{
    internal sealed class Item
    {
        internal readonly Kind Kind;
        internal readonly int Id;
        internal readonly Poolee Pool;
        internal readonly Rigidbody Body;
        internal readonly Transform Root;
        internal readonly Transform Visual;
        internal readonly Transform Probe;
        internal readonly InteractableHost Host;
        internal readonly Grip[] Grips;
        internal readonly BoxCollider Box;
        internal readonly Transform Mark;
        internal readonly MarrowBody Marrow;
        internal readonly BoxCollider TrackerBox;
        internal readonly int DefaultIterations;
        internal readonly int DefaultVelocityIterations;
        internal readonly AudioSource Audio;
        internal readonly ParticleSystem Chips;
        internal readonly Vector3 OriginalSize;
        internal readonly float OriginalMass;
        internal LineRenderer GuideLine;
        internal Renderer[] GuideParts;
        internal Material[] GuideOriginal;
        internal Item Target;
        internal Vector3 Last;
        internal Vector3 LastLocal;
        internal bool HadContact;
        internal bool Sampled;
        internal bool Squeezed;
        internal bool Guiding;
        internal bool alternate;
        internal Transform LeftJaw;
        internal Transform RightJaw;
        internal bool triggerDown;
        internal TextMesh modeLabel;
        internal Transform plunger;
        internal Vector3 plungerRest;
        internal Plane CutPlane;
        internal Plane LayoutPlane;
        internal Transform LayoutLine;
        internal Vector3 MarkStart;
        internal Vector3 MarkEnd;
        internal Vector3 MarkNormal;
        internal bool Guided;
        internal StockSolid Solid;
        MeshCollider hull;
        Mesh originalMesh, fragmentMesh;
        internal float Travel;
        internal float NextEffect;
        internal float Deadline;
        internal int Request;
        internal float ContactUntil;
        internal float strokeEnd;
        internal bool Frozen;
        internal bool Gauged;
        internal bool OnMark;
        internal bool Centered;
        internal BoxCollider[] MetalBoxes;
        internal Bounds MetalBounds;
        internal PaintedFace lastCanvas;
        internal readonly List<PaintedFace> paint = new();
        internal Item lastFilled;
        internal Color paintColor = Color.white;
        internal Vector3 lastBrush;
        internal float nextStroke;
        internal bool wasPainting;
        internal int modeFrame = -1;
        /// <summary>
        /// Maps a grip's instance ID to the untuned pose it got during configuration, so tuning
        /// always starts from that pose and never compounds on an earlier tuned copy.
        /// </summary>
        readonly Dictionary<int, HandPose> basePoses = new();
        /// <summary>
        /// Tuned copies keyed by kind and base pose ID are shared by all items of that kind, so
        /// each base pose is copied once per kind until InvalidateFingers removes it.
        /// </summary>
        static readonly Dictionary<(Kind, int), HandPose> adjusted = new();
        /// <summary>
        /// Keyed by the first preferred pose name, and written only when that exact name was found.
        /// </summary>
        static readonly Dictionary<string, HandPose> poses = new();

        /// <summary>
        /// Iterates over a copy because removing from the dictionary while enumerating it would
        /// throw; the removed copies go to the caller's list and are not destroyed here.
        /// </summary>
        internal static void InvalidateFingers(Kind kind, List<HandPose> retired) {
            foreach (var tuned in new List<KeyValuePair<(Kind, int), HandPose>>(adjusted))
                if (tuned.Key.Item1 == kind) {
                    adjusted.Remove(tuned.Key);
                    retired.Add(tuned.Value);
                }
        }

        /// <summary>
        /// Grips with no recorded base pose keep whatever pose they hold now.
        /// </summary>
        internal void RestoreFingers() {
            foreach (var grip in Grips)
                if (grip && basePoses.TryGetValue(grip.GetInstanceID(), out var pose)) grip.handPose = pose;
        }

        /// <summary>
        /// Reads 25 settings, five per finger in thumb, index, middle, ring, pinky order: the first
        /// three are Euler angles multiplied onto joint 1, and the fourth and fifth are added to
        /// joints 2 and 3. For example, the index finger uses settings 5 to 7 for its rotation and
        /// 8 and 9 for its offsets.
        /// </summary>
        internal void ApplyFingers(Grip grip) {
            if (!basePoses.TryGetValue(grip.GetInstanceID(), out var pose) || !pose) return;
            var s = Mod.FingerSettings[Kind];
            // When every setting is zero, the base pose is used directly and no copy is made.
            bool changed = Array.Exists(s, set => set.Value != 0);
            var tuned = pose;
            // A cache hit skips the rebuild, so changed settings only take effect after
            // InvalidateFingers has cleared this kind.
            if (changed && !adjusted.TryGetValue((Kind, pose.GetInstanceID()), out tuned)) {
                var source = pose.poseData;
                // Returns before touching the grip, so a pose without data leaves the grip's
                // current pose in place.
                if (source == null || source.Length == 0) return;
                tuned = UnityEngine.Object.Instantiate(pose);
                // Edited rows go into fresh arrays that are assigned only to the copy; the loop
                // never writes back to the base pose's rows.
                var rows = new Il2CppReferenceArray<HandPose.PoseDataGroup>(source.Length);
                var fingers = new Quaternion[5];
                for (int finger = 0; finger < 5; finger++)
                    fingers[finger] = Quaternion.Euler(s[finger * 5].Value, s[finger * 5 + 1].Value,
                        s[finger * 5 + 2].Value);
                for (int i = 0; i < source.Length; i++) {
                    var values = source[i].poseArray;
                    var row = new HandPose.PoseDataGroup { radius = source[i].radius };
                    // A row with no pose array keeps only its radius.
                    if (values != null) {
                        var next = new Il2CppStructArray<HandPose.PoseData>(values.Length);
                        for (int j = 0; j < values.Length; j++) {
                            var p = values[j];
                            p.thumb1 *= fingers[0]; p.thumb2 += s[3].Value; p.thumb3 += s[4].Value;
                            p.index1 *= fingers[1]; p.index2 += s[8].Value; p.index3 += s[9].Value;
                            p.middle1 *= fingers[2]; p.middle2 += s[13].Value; p.middle3 += s[14].Value;
                            p.ring1 *= fingers[3]; p.ring2 += s[18].Value; p.ring3 += s[19].Value;
                            p.pinky1 *= fingers[4]; p.pinky2 += s[23].Value; p.pinky3 += s[24].Value;
                            next[j] = p;
                        }
                        row.poseArray = next;
                    }
                    rows[i] = row;
                }
                tuned.poseData = rows;
                adjusted[(Kind, pose.GetInstanceID())] = tuned;
            }
            // Move a hand already in the pose: setting handPose alone affects only a regrip.
            grip.handPose = tuned;
            if (grip.attachedHands == null) return;
            foreach (var hand in grip.attachedHands) {
                grip.SetHandPose(hand, tuned);
                if (hand.Animator) hand.Animator.SetHandPose(tuned, 0f);
            }
        }
        /// <summary>
        /// True as soon as any grip has at least one hand attached.
        /// </summary>
        internal bool Held => Array.Exists(Grips, g => g && g.HasAttachedHands());
        /// <summary>
        /// After Shape this is the convex hull; before Shape or after RestoreStock it is the box.
        /// </summary>
        internal Collider Physical => hull ? hull : Box;
        void ConfigureGrip(Grip grip) {
            // Earlier names are preferred; the search below ranks candidates by their position in
            // this list.
            string[] poseNames = Kind switch {
                Kind.Nail or Kind.LongNail => new[] { "PinchGrip", "ChargingHandle", "SoftGrab" },
                Kind.Plank or Kind.ShortPlank or Kind.PlywoodSmall or Kind.PlywoodMedium or Kind.PlywoodLarge =>
                    new[] { "BoxEdgeGrip", "BoxSandwichGrip", "SoftGrab" },
                Kind.Beam => new[] { "BoxCornerGrip", "BoxEdgeGrip", "CylinderGripLarge", "SoftGrab" },
                _ => new[] { "CylinderGripSmall", "HalfCylinder", "CylinderGripLarge", "ClosedHandPose" }
            };
            var pose = grip.handPose;
            // A grip that already carries a pose with this name prefix and usable data keeps that
            // pose, and the search is skipped.
            bool tuned = pose && pose.name.StartsWith("BoneBuilderPose_", StringComparison.Ordinal) &&
                         pose.poseData != null && pose.poseData.Length > 0 &&
                         pose.poseData[0].poseArray != null && pose.poseData[0].poseArray.Length > 0;
            if (!tuned) {
                // Searches when the cache has no entry or its entry has been destroyed; a failed
                // TryGetValue leaves pose null.
                if (!poses.TryGetValue(poseNames[0], out pose) || !pose) {
                    // The rank starts past the end so that any match wins, and each better match
                    // lowers it.
                    int rank = poseNames.Length;
                    foreach (var candidate in Resources.FindObjectsOfTypeAll<HandPose>()) {
                        // Spaces and underscores are dropped and case is ignored, so "Box_Edge
                        // Grip" matches "BoxEdgeGrip".
                        string candidateName = candidate.name.Replace(" ", "").Replace("_", "");
                        int index = Array.FindIndex(poseNames, p =>
                            string.Equals(p, candidateName, StringComparison.OrdinalIgnoreCase));
                        if (index < 0 || index >= rank) continue;
                        var data = candidate.poseData;
                        if (data == null || data.Length == 0 || data[0].poseArray == null ||
                            data[0].poseArray.Length == 0) continue;
                        pose = candidate;
                        rank = index;
                        // No later candidate can beat the first-choice name, so the scan stops.
                        if (index == 0) break;
                    }
                    // A fallback match is not cached and is searched for again on the next grip.
                    // For example, a plank that finds only "SoftGrab" gets rank 2, uses that pose
                    // and caches nothing.
                    if (rank == 0) poses[poseNames[0]] = pose;
                }
            }
            // Use the first prioritized Bonelab pose.
            if (pose) grip.handPose = pose;
            if (grip.handPose) {
                // The base pose is recorded before ApplyFingers because ApplyFingers looks it up
                // by grip ID.
                basePoses[grip.GetInstanceID()] = grip.handPose;
                ApplyFingers(grip);
            }
            // An existing HandTarget is reused, so configuring a grip twice does not add a second
            // target; ApplyGrip then places it.
            var target = grip.transform.Find("HandTarget");
            if (!target) { target = new GameObject("HandTarget").transform; target.SetParent(grip.transform, false); }
            grip.targetTransform = target;
            ApplyGrip(grip);
            grip.gripOptions |= InteractionOptions.ForcePullGrip;
            var pull = grip.GetComponent<ForcePullGrip>();
            if (!pull) pull = grip.gameObject.AddComponent<ForcePullGrip>();
            pull._grip = grip;
            pull.maxSpeed = MaterialStock ? 3f : 12f;
            // The pull component is added only once to the host's list, so reconfiguring a grip
            // does not register it twice.
            if (Host._fpGrips != null && !Host._fpGrips.Contains(pull)) Host._fpGrips.Add(pull);
            // Covers metal and tools; for metal, the constructor later overrides the radius with
            // 0.09.
            if (!Wood) {
                grip.radius = Catalog.IsNail(Kind) ? 0.075f : 0.065f;
                // Match the stock plank's grip distances on this smaller body.
                grip.defaultGripDistance = 0.14f;
                var box = grip.GetComponent<BoxCollider>();
                // Each axis of the grip box is raised to at least 10 cm and is never shrunk.
                if (box) box.size = Vector3.Max(box.size, new Vector3(0.1f, 0.1f, 0.1f));
            }
        }
        /// <summary>
        /// Position settings are in centimetres, so a value of 5 moves the target 0.05 m. Rotation
        /// settings are applied after the base orientation. Without a GripPose child, the base is
        /// the origin, with a -90° turn about X for nails and the hammer.
        /// </summary>
        internal void ApplyGrip(Grip grip) {
            var s = Mod.GripSettings[Kind];
            var pose = grip.transform.Find("GripPose");
            var position = pose ? pose.localPosition : Vector3.zero;
            grip.targetTransform.localPosition = position +
                new Vector3(s[0].Value, s[1].Value, s[2].Value) * 0.01f;
            float tipAngle = Catalog.IsNail(Kind) || Kind == Kind.Hammer ? -90f : 0f;
            var orientation = pose ? pose.localRotation : Quaternion.Euler(tipAngle, 0f, 0f);
            grip.targetTransform.localRotation = orientation *
                Quaternion.Euler(s[3].Value, s[4].Value, s[5].Value);
        }
        /// <summary>
        /// Enables or disables both the interaction flag and the pull component, so the two stay in
        /// step.
        /// </summary>
        internal void SetDistantGrab(bool allowed) {
            foreach (var grip in Grips) {
                if (!grip) continue;
                if (allowed) grip.gripOptions |= InteractionOptions.ForcePullGrip;
                else grip.gripOptions &= ~InteractionOptions.ForcePullGrip;
                var pull = grip.GetComponent<ForcePullGrip>();
                if (pull) pull.enabled = allowed;
            }
        }
        internal bool MaterialStock => Wood || Catalog.IsMetal(Kind);
        internal Bounds SnapBounds => Wood ? new Bounds(Box.center, Box.size) : MetalBounds;
        internal bool Wood => Catalog.IsWood(Kind);
        /// <summary>
        /// ConfigureGrip reads Host and Kind, so both are assigned before the grip loop.
        /// </summary>
        internal Item(Poolee pool, Kind kind) {
            Pool = pool; Kind = kind; Root = pool.transform;
            Body = pool.GetComponent<Rigidbody>();
            Host = pool.GetComponent<InteractableHost>();
            Visual = Root.Find("Visual");
            if (!Body || !Host || !Visual) throw new InvalidOperationException("Missing body, host or Visual");
            Id = Body.GetInstanceID();
            Grips = pool.GetComponentsInChildren<Grip>(true);
            foreach (var grip in Grips) ConfigureGrip(grip);
            Marrow = pool.GetComponent<MarrowBody>();
            // Mass and solver iterations are captured before anything changes them, so they can be
            // restored later.
            OriginalMass = Body.mass;
            DefaultIterations = Body.solverIterations;
            DefaultVelocityIterations = Body.solverVelocityIterations;
            if (Wood) Body.maxAngularVelocity = 4f;
            if (Wood) {
                Box = pool.GetComponent<BoxCollider>();
                var tracker = pool.GetComponentInChildren<Tracker>(true);
                TrackerBox = tracker ? tracker.GetComponent<BoxCollider>() : null;
                Mark = Root.Find("CutMark");
                // Wood needs a box, a CutMark and at least two grips. It returns early, so wood
                // never gets a Probe, Audio or Chips.
                if (!Box || !Mark || Grips.Length < 2) throw new InvalidOperationException("Incomplete stock prefab");
                OriginalSize = Box.size;
                foreach (var grip in Grips) {
                    var gripBox = grip.GetComponent<BoxCollider>();
                    // Gripping should get fingers around the article, not its middle.
                    if (gripBox) gripBox.size = new Vector3(
                        OriginalSize.x * 0.55f, OriginalSize.y + 0.02f, OriginalSize.z + 0.02f);
                }
                return;
            }
            if (Catalog.IsMetal(kind)) {
                // The first box becomes Box; MetalBounds grows to cover every box in root-local
                // space.
                MetalBoxes = pool.GetComponents<BoxCollider>();
                Box = MetalBoxes[0];
                MetalBounds = new Bounds(Box.center, Box.size);
                // Build collision from the prefab's actual collider boxes. A single
                // wireframe would otherwise invent a connector that is not present.
                Solid = new StockSolid();
                foreach (var part in MetalBoxes) {
                    MetalBounds.Encapsulate(new Bounds(part.center, part.size));
                    foreach (var solidFace in StockSolid.Box(part.size)) {
                        // Face corners are built around the origin and then shifted by the part's
                        // centre, so the solid matches each box where it sits.
                        for (int i = 0; i < solidFace.Length; i++) solidFace[i] += part.center;
                        Solid.Add(solidFace);
                    }
                }
            }
            if (Catalog.IsMetal(kind)) {
                // Stock steel grips are only a few centimetres wide; fingers cannot
                // wrap a long catalog profile unless its complete envelope is gripped.
                foreach (var grip in Grips) {
                    var gripper = grip.GetComponent<BoxCollider>();
                    if (!gripper) continue;
                    // The envelope centre is converted from root space into the grip's own space,
                    // because the collider centre is local to the grip.
                    gripper.center = grip.transform.InverseTransformPoint(Root.TransformPoint(MetalBounds.center));
                    // Adds 5.5 cm on each axis around the full envelope.
                    gripper.size = MetalBounds.size + Vector3.one * 0.055f;
                    grip.radius = 0.09f;
                }
            }
            if (kind == Kind.NailCutters) {
                LeftJaw = Visual.Find("Left"); RightJaw = Visual.Find("Right");
            }
            Probe = Root.Find("Probe");
            // Every non-wood item needs a Probe and fails construction without one.
            if (!Probe) throw new InvalidOperationException("Missing tool probe");
            Audio = pool.GetComponent<AudioSource>();
            if (kind == Kind.NailGun) {
                // The source is fully 3D, so the click comes from the tool's position.
                if (!Audio) Audio = pool.gameObject.AddComponent<AudioSource>();
                Audio.playOnAwake = false; Audio.spatialBlend = 1f;
                Audio.clip = Workshop.ContactClick();
                CompleteDriverVisual();
                plunger = Visual.Find("Plunger");
                // Uses ContactTip when no Plunger exists; the rest position is recorded only if
                // one of them was found.
                if (!plunger) plunger = Visual.Find("ContactTip");
                if (plunger) plungerRest = plunger.localPosition;
            }
            // Chips may be null; Feedback checks for that.
            Chips = pool.GetComponentInChildren<ParticleSystem>(true);
        }
        /// <summary>
        /// The hull is disabled first because Destroy takes effect later in the frame, and until
        /// then it would still collide.
        /// </summary>
        internal void RestoreStock() {
            if (hull) { hull.enabled = false; UnityEngine.Object.Destroy(hull); }
            // The original mesh is put back only if Shape replaced it.
            if (fragmentMesh) {
                Visual.GetComponent<MeshFilter>().sharedMesh = originalMesh;
                UnityEngine.Object.Destroy(fragmentMesh);
            }
            Box.enabled = true;
            Visual.localScale = OriginalSize;
            Visual.localPosition = Vector3.zero;
            // Passes the original size centred on the origin together with the original mass.
            Resize(new Bounds(Vector3.zero, OriginalSize), OriginalMass);
        }
        /// <summary>
        /// Mass scales with volume. For a 1×0.1×0.05 box (0.005 m³) weighing 2, a piece of 0.0025
        /// m³ weighs 1.
        /// </summary>
        internal void Shape(StockSolid solid, Mesh mesh, float volume) {
            var filter = Visual.GetComponent<MeshFilter>();
            // The original mesh is captured only on the first call, so later reshapes can still
            // restore it.
            if (!originalMesh) originalMesh = filter.sharedMesh;
            // The mesh is used at unit scale, and its bounds supply the new size.
            Visual.localScale = Vector3.one;
            Visual.localPosition = Vector3.zero;
            filter.sharedMesh = mesh;
            if (!hull) hull = Root.gameObject.AddComponent<MeshCollider>();
            hull.convex = true;
            hull.sharedMesh = mesh;
            Box.enabled = false;
            if (fragmentMesh) UnityEngine.Object.Destroy(fragmentMesh);
            fragmentMesh = mesh;
            Solid = solid;
            Resize(mesh.bounds, OriginalMass * volume /
                (OriginalSize.x * OriginalSize.y * OriginalSize.z));
        }
        /// <summary>
        /// Grips sit at ±26% of the width from the centre along X, negative for "GripLeft" and
        /// positive for the others. A width of 2 centred on 0 gives -0.52 and 0.52.
        /// </summary>
        void Resize(Bounds bounds, float mass) {
            Box.center = bounds.center;
            var size = bounds.size;
            Box.size = size;
            float width = size.x, center = bounds.center.x;
            for (int i = 0; i < Grips.Length; i++) {
                var grip = Grips[i].transform;
                var position = bounds.center;
                position.x = center + (grip.name == "GripLeft" ? -0.26f : 0.26f) * width;
                // With the hull active, each grip is moved to the closest point on the hull, so it
                // lands on the surface of a cut shape.
                grip.localPosition = hull && hull.enabled ? Root.InverseTransformPoint(
                    hull.ClosestPoint(Root.TransformPoint(position))) : position;
                var box = grip.GetComponent<BoxCollider>();
                if (box) box.size = new Vector3(width * 0.55f, size.y + 0.02f, size.z + 0.02f);
            }
            // Mass is set first, so the centre of mass and inertia are recomputed from the current
            // colliders.
            Body.mass = mass; Body.ResetCenterOfMass(); Body.ResetInertiaTensor();
            if (TrackerBox) {
                TrackerBox.center = Box.center;
                TrackerBox.size = size;
            }
            if (Marrow) {
                Marrow._bounds = new Bounds(Box.center, size);
                var info = Marrow._defaultRigidbodyInfo;
                // Copies the recomputed values into the MarrowBody defaults so that both agree.
                if (info != null) {
                    info.mass = Body.mass; info.centerOfMass = Body.centerOfMass;
                    info.inertiaTensor = Body.inertiaTensor;
                    info.inertiaTensorRotation = Body.inertiaTensorRotation;
                }
            }
            // Any shown cut mark is hidden after a reshape.
            Mark.gameObject.SetActive(false);
        }
        /// <summary>
        /// Returns once a Plunger exists, so the extra parts are only ever added once. Detail
        /// clones the "Grip" or "Housing" child, which must be present, and places the clone in
        /// Visual space.
        /// </summary>
        void CompleteDriverVisual() {
            if (Visual.Find("Plunger")) return;
            void Detail(string name, string source, Vector3 position, Vector3 size) {
                var copy = UnityEngine.Object.Instantiate(Visual.Find(source).gameObject, Visual).transform;
                copy.name = name; copy.localPosition = position; copy.localScale = size;
            }
            // The prefab's cyan rim is trigger feedback, not a trigger itself. A distinct
            // plunger gives the marked surface a consistent meaning on both tools.
            Detail("Plunger", "Grip", new Vector3(0, 0.016f, 0.134f), new Vector3(0.014f, 0.014f, 0.02f));
            Detail("Heel", "Housing", new Vector3(0, -0.095f, -0.041f), new Vector3(0.045f, 0.017f, 0.057f));
            // Four ribs are spaced 2 cm apart along Z.
            for (int i = 0; i < 4; i++) Detail("Rib" + i,
                "Grip", new Vector3(0, 0.066f, -0.043f + i * 0.02f), new Vector3(0.052f, 0.009f, 0.009f));
        }
        internal void Unhold() {
            foreach (var grip in Grips) if (grip && grip.HasAttachedHands()) grip.ForceDetach();
        }
        internal void Feedback(Vector3 position) {
            // Sound and dust fire at most once every 0.12 s.
            if (Time.time < NextEffect) return;
            NextEffect = Time.time + 0.12f;
            if (Mod.Sound.Value && Audio && Audio.clip) Audio.PlayOneShot(Audio.clip, 0.6f);
            if (Chips) {
                Chips.transform.position = position;
                // Dust is clamped to between 0 and 6 particles; a count of 0 emits none.
                int count = Mathf.Clamp(Mod.Dust.Value, 0, 6);
                if (count > 0) Chips.Emit(count);
            }
        }
        /// <summary>
        /// Canvases are matched by reference to the face array, so the caller must pass the same
        /// array the solid holds; any other array creates a new canvas.
        /// </summary>
        internal PaintedFace Canvas(Vector3[] face) {
            foreach (var canvas in paint) if (canvas.face == face) return canvas;
            var made = new PaintedFace(this, face, Solid, null);
            paint.Add(made);
            return made;
        }
        internal void ClearPaint() {
            foreach (var canvas in paint) canvas.Dispose();
            paint.Clear();
        }
        internal void SplitPaint(Item right, StockSolid leftShape, StockSolid rightShape) {
            // Iterates over a copy because canvases can be removed from the list during the loop.
            foreach (var canvas in paint.ToArray()) {
                Vector3[] FindFace(StockSolid shape) {
                    foreach (var solidFace in shape) {
                        // The normal comes from the first, second and last corners. A face matches
                        // when its normal is within a dot product of 0.99999 of the canvas normal
                        // and lies within 0.00005 of the canvas plane.
                        var solidNormal = Vector3.Cross(solidFace[1] - solidFace[0], solidFace[^1] - solidFace[0]).normalized;
                        if (Vector3.Dot(solidNormal, canvas.normal) > 0.99999f &&
                            Mathf.Abs(Vector3.Dot(solidNormal, solidFace[0] - canvas.face[0])) < 0.00005f) return solidFace;
                    }
                    return null;
                }
                var inherited = FindFace(rightShape);
                // The right piece gets a new canvas built from the old one; a face can end up on
                // both halves.
                if (inherited != null) right.paint.Add(new PaintedFace(right, inherited, rightShape, canvas));
                var kept = FindFace(leftShape);
                // The left piece keeps the canvas with its updated polygon, or disposes it and
                // drops it when no face matches.
                if (kept != null) canvas.UpdatePolygon(kept, leftShape);
                else { canvas.Dispose(); paint.Remove(canvas); }
            }
        }
    }
}
