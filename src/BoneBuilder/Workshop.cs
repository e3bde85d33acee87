/*
 * Keeps joined building parts moving as single rigid assemblies, and writes constructions to
 * compressed slot files managed from a menu. StabilizeAssemblies regroups parts into clusters
 * using the live edges between them, releasing assemblies whose membership changed before building
 * new ones. Each non-root part becomes a kinematic child of its root, and its colliders are
 * replaced by proxy colliders on the root. Grips and hand joints follow the part onto the root
 * body when it joins and back when it is released. Saving writes a gzip binary stream that the
 * validating read helpers below parse.
 */
using System.Runtime.InteropServices;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Forklift;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoneBuilder;

internal sealed partial class Workshop
{
    /// <summary>
    /// Incremented each time assemblies are rebuilt or released.
    /// </summary>
    private int visualRevision;
    private Page slotList;
    private StringElement slotName;
    /// <summary>
    /// While true, the slot menu actions return without doing anything.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set only while SelectSlot writes the text field, so RenameSlot ignores the callback this
    /// causes.
    /// </summary>
    private bool selectingSlot;
    private FunctionElement saveStatus;
    private static StockSolid nailTemplate;
    /// <summary>
    /// Layer mask passed to the overlap query in ReadSurface when map anchors are looked up.
    /// </summary>
    private const int SurfaceMask = 1089;
    private Material nailGuideMaterial;
    private Material nailLineMaterial;
    private Mesh contactNailMesh;
    private static AudioClip contactClick;
    private Material ghostNailMaterial;
    /// <summary>
    /// Dirty flag. ReleaseAssembly sets it, and StabilizeAssemblies clears it and regroups.
    /// </summary>
    private bool assemblyChanged;
    private Material foamMaterial;
    private Item alignOnRelease;
    private Alignment alignment;
    private FunctionElement reading;
    private Material outlineMaterial;
    private int supplyGeneration;
    private static Quaternion[] snapRotations;
    private int serial;
    private bool clearing;
    private float nextSweep;

    /// <summary>
    /// The proxy and the member's own transform are both children of the root's transform, so
    /// copying local poses keeps the two aligned. Members without a proxy (the root itself) or with
    /// a destroyed root are skipped, and unchanged values are not written.
    /// </summary>
    internal void SyncMemberPoses()
    {
        // groups maps every member to its assembly, so this check visits each assembly once,
        // through its root's entry.
        foreach (KeyValuePair<Item, Assembly> entry in groups)
            if (ReferenceEquals(entry.Key, entry.Value.root))
                foreach (Member part in entry.Value.parts) {
                    if (!part.proxy || !part.item.Root) continue;
                    Transform proxy = part.proxy.transform;
                    if (part.item.Root.localPosition != proxy.localPosition) part.item.Root.localPosition = proxy.localPosition;
                    if (part.item.Root.localRotation != proxy.localRotation) part.item.Root.localRotation = proxy.localRotation;
                }
    }

    /// <summary>
    /// A grip moved onto a root still resolves to the part it came from through gripOwners.
    /// Otherwise the item is looked up from the attached rigidbody. The result is null when there
    /// is no hand, nothing is attached, or no item is found.
    /// </summary>
    private Item HeldMember(Hand hand)
    {
        if (hand == null || hand.AttachedReceiver == null) return null;
        if (gripOwners.TryGetValue(hand.AttachedReceiver.GetInstanceID(), out Item owner)) return owner;
        Rigidbody body = hand.AttachedReceiver.GetComponentInParent<Rigidbody>();
        return body != null && items.TryGetValue(body.GetInstanceID(), out owner) ? owner : null;
    }

    /// <summary>
    /// When joining, the part's grips move from the part's host to the root's host, and releasing
    /// moves them back. Both grip lists are updated, and the Contains checks prevent duplicates.
    /// gripOwners records the real part only while the grips are joined.
    /// </summary>
    private void MoveGrips(Item part, Item root, bool join)
    {
        Item source = join ? part : root, target = join ? root : part;
        foreach (Grip grip in part.Grips) {
            grip.transform.SetParent(target.Root, true);
            grip.Host = target.Host.Cast<IGrippable>();
            grip._marrowEntity = target.Root.GetComponent<MarrowEntity>();
            source.Host._grips.Remove(grip);
            if (!target.Host._grips.Contains(grip)) target.Host._grips.Add(grip);
            ForcePullGrip pull = grip.GetComponent<ForcePullGrip>();
            if (pull) {
                source.Host._fpGrips.Remove(pull);
                if (!target.Host._fpGrips.Contains(pull)) target.Host._fpGrips.Add(pull);
            }
            if (join) gripOwners[grip.GetInstanceID()] = part;
            else gripOwners.Remove(grip.GetInstanceID());
        }
    }

    /// <summary>
    /// True for the same item, or for two items that map to one shared assembly. A null b is only
    /// together with itself.
    /// </summary>
    private bool Together(Item a, Item b)
        => ReferenceEquals(a, b) || b != null && groups.TryGetValue(a, out Assembly left)
           && groups.TryGetValue(b, out Assembly right) && ReferenceEquals(left, right);

    /// <summary>
    /// Members inside an assembly are kinematic, so the root's body is the one that actually moves
    /// them.
    /// </summary>
    private Rigidbody Driver(Item item)
        => groups.TryGetValue(item, out Assembly assembly) ? assembly.root.Body : item.Body;

    /// <summary>
    /// Only map-free links count, meaning both sides must be stock items and both must be live. A
    /// cluster is kept when its first item's assembly has the same size and every item maps to it.
    /// For example, an existing {A,B} versus a cluster {A,B,C} fails the size check, so the old
    /// assembly is released and a new one is built. Stale assemblies are released before the new
    /// ones are built.
    /// </summary>
    private void StabilizeAssemblies()
    {
        if (!assemblyChanged) return;
        assemblyChanged = false;
        ++visualRevision;
        var links = new List<(Item, Item)>();
        foreach (Edge e in edges) {
            Item a = e.A.Stock, b = e.B.Stock;
            if (a != null && b != null && e.A.Live && e.B.Live) links.Add((a, b));
        }
        var needed = new List<List<Item>>();
        var current = new HashSet<Assembly>(groups.Values);
        foreach (List<Item> cluster in AssemblyTopology.Components(links)) {
            if (groups.TryGetValue(cluster[0], out Assembly existing) && existing.parts.Count == cluster.Count
                && cluster.TrueForAll(p => groups.TryGetValue(p, out Assembly now) && ReferenceEquals(now, existing))) current.Remove(existing);
            else needed.Add(cluster);
        }
        foreach (Assembly stale in current) ReleaseAssembly(stale.root);
        foreach (List<Item> cluster in needed) BuildAssembly(cluster);
        // A linked edge that touches a map surface is disconnected when either side's graph node
        // differs from the stored one, which happens after its part changed assembly. RestoreEdges
        // runs afterwards.
        foreach (Edge e in edges)
            if (e.Linked && (e.A.Stock == null || e.B.Stock == null)
                && (e.NodeA != GraphNode(e.A) || e.NodeB != GraphNode(e.B))) Disconnect(e);
        RestoreEdges();
    }

    /// <summary>
    /// The root is the last held item in the list, or the heaviest one if none is held. For
    /// example, masses 2, 5 and 3 with nothing held give the 5 kg part. Mass-weighted sums keep
    /// momentum. For example, 1 kg at 2 m/s plus 3 kg at rest gives the assembly 0.5 m/s. If any
    /// part is frozen, the whole assembly is frozen.
    /// </summary>
    private void BuildAssembly(List<Item> itemsToJoin)
    {
        Item root = itemsToJoin[0];
        foreach (Item item in itemsToJoin)
            if (item.Held || (!root.Held && item.Body.mass > root.Body.mass)) root = item;
        var assembly = new Assembly { root = root, rootMass = root.Body.mass };
        float mass = 0;
        Vector3 center = default, velocity = default;
        bool frozen = itemsToJoin.Exists(p => p.Frozen);
        foreach (Item item in itemsToJoin) {
            mass += item.Body.mass;
            center += item.Body.worldCenterOfMass * item.Body.mass;
            velocity += item.Body.velocity * item.Body.mass;
        }
        foreach (Item item in itemsToJoin) {
            var member = new Member { item = item, parent = item.Root.parent };
            // Called only after member.proxy has been created. Box colliders are copied as boxes,
            // and any other collider is treated as a mesh and made convex. The original becomes a
            // trigger so that only the proxy collides, and proxyOwners maps the proxy back to its
            // part.
            void Copy(Collider source)
            {
                Collider proxyCollider;
                if (source.TryCast<BoxCollider>() is BoxCollider box) {
                    var proxyBox = member.proxy.AddComponent<BoxCollider>();
                    proxyBox.center = box.center;
                    proxyBox.size = box.size;
                    proxyCollider = proxyBox;
                } else {
                    var proxyMesh = member.proxy.AddComponent<MeshCollider>();
                    proxyMesh.convex = true;
                    proxyMesh.sharedMesh = source.Cast<MeshCollider>().sharedMesh;
                    proxyCollider = proxyMesh;
                }
                proxyCollider.sharedMaterial = source.sharedMaterial;
                proxyCollider.contactOffset = source.contactOffset;
                source.isTrigger = true;
                member.shapes.Add((source, proxyCollider));
                proxyOwners[proxyCollider.GetInstanceID()] = item;
            }
            assembly.parts.Add(member);
            groups[item] = assembly;
            // Frozen parts lose distant grab, and a held frozen part is dropped.
            item.Frozen = frozen;
            item.SetDistantGrab(!frozen);
            if (frozen && item.Host.IsAttached) item.Unhold();
            if (!ReferenceEquals(item, root)) {
                item.Body.isKinematic = true;
                item.Root.SetParent(root.Root, true);
                MoveGrips(item, root, true);
                member.proxy = new GameObject("Assembly collision");
                Transform proxy = member.proxy.transform;
                proxy.SetParent(root.Root, false);
                member.proxy.layer = item.Root.gameObject.layer;
                // The proxy is placed at the part's world pose so that it covers the same space
                // under the root.
                proxy.SetPositionAndRotation(item.Root.position, item.Root.rotation);
                if (item.MetalBoxes != null) foreach (BoxCollider metal in item.MetalBoxes) Copy(metal);
                else Copy(item.Physical);
                RebindHands(item, item.Body, root.Body);
            }
        }
        // The root takes the summed mass. The combined centre of mass is converted into the root's
        // local space and the inertia recomputed, and rootMass keeps the original mass for
        // release.
        root.Body.isKinematic = frozen;
        root.Body.mass = mass;
        root.Body.centerOfMass = root.Root.InverseTransformPoint(center / mass);
        root.Body.ResetInertiaTensor();
        if (!frozen) root.Body.velocity = velocity / mass;
        // Nail heads whose A side is in this assembly are reparented to the root so they move with
        // it.
        foreach (Fastener pin in nails)
            if (pin.Face != null && pin.A.Stock != null && Together(root, pin.A.Stock)) pin.Face.SetParent(root.Root, true);
        foreach (Member member in assembly.parts) RefreshOutline(member.item);
    }

    /// <summary>
    /// For each hand holding the item whose joint is connected to old, the joint is switched to
    /// next. The anchor is converted to world space through old and back through next, so the hand
    /// stays at the same point.
    /// </summary>
    private static void RebindHands(Item item, Rigidbody old, Rigidbody next)
    {
        foreach (Grip grip in item.Grips)
            if (grip.attachedHands != null)
                foreach (Hand hand in grip.attachedHands) {
                    ConfigurableJoint joint = hand.joint;
                    if (joint != null && joint.connectedBody == old) {
                        Vector3 world = old.transform.TransformPoint(joint.connectedAnchor);
                        joint.connectedBody = next;
                        joint.connectedAnchor = next.transform.InverseTransformPoint(world);
                    }
                }
    }

    /// <summary>
    /// First moves each part's transform to its proxy's pose, and puts nail heads back under their
    /// own part. The root's spin, velocity and centre of mass are captured before any body changes,
    /// because every part later inherits motion from them.
    /// </summary>
    private void ReleaseAssembly(Item item)
    {
        if (!groups.TryGetValue(item, out Assembly assembly)) return;
        assemblyChanged = true;
        ++visualRevision;
        Item root = assembly.root;
        foreach (Member member in assembly.parts)
            if (member.proxy && member.item.Root)
                member.item.Root.SetPositionAndRotation(member.proxy.transform.position, member.proxy.transform.rotation);
        foreach (Fastener pin in nails)
            if (pin.Face != null && pin.A.Stock != null && Together(root, pin.A.Stock)) pin.Face.SetParent(pin.A.Root, true);
        Vector3 spin = root.Body.angularVelocity, velocity = root.Body.velocity, pivot = root.Body.worldCenterOfMass;
        foreach (Member member in assembly.parts) {
            Item part = member.item;
            groups.Remove(part);
            if (!ReferenceEquals(part, root)) {
                part.Root.SetParent(member.parent, true);
                MoveGrips(part, root, false);
                // A proxy collider is disabled right away because Destroy only takes effect at the
                // end of the frame. The original collider stops being a trigger.
                foreach ((Collider original, Collider proxyCollider) in member.shapes) {
                    proxyOwners.Remove(proxyCollider.GetInstanceID());
                    proxyCollider.enabled = false;
                    if (original) original.isTrigger = false;
                }
                UnityEngine.Object.Destroy(member.proxy);
                // The body is synced to the restored transform so the physics pose matches before
                // the hands are rebound.
                part.Body.position = part.Root.position;
                part.Body.rotation = part.Root.rotation;
                RebindHands(part, root.Body, part.Body);
            } else part.Body.mass = assembly.rootMass;
            part.Body.isKinematic = part.Frozen;
            part.Body.ResetCenterOfMass();
            part.Body.ResetInertiaTensor();
            if (!part.Frozen) {
                // Each part gets rigid-body velocity v + ω × r. For example, a spin of (0,1,0)
                // rad/s and an offset of (1,0,0) m add (0,0,-1) m/s.
                part.Body.velocity = velocity + Vector3.Cross(spin, part.Body.worldCenterOfMass - pivot);
                part.Body.angularVelocity = spin;
            }
            part.SetDistantGrab(!part.Frozen);
        }
    }

    /// <summary>
    /// A loose item uses its lazily built box solid and its snap bounds. For an assembled item, the
    /// polygons of all members are converted into this item's local space and the bounds are grown
    /// to cover them. The result is cached per item on the assembly, so rebuilding the assembly
    /// drops the cache.
    /// </summary>
    private (StockSolid solid, Bounds bounds) GuideGeometry(Item item)
    {
        if (!groups.TryGetValue(item, out Assembly assembly))
            return (item.Solid ??= StockSolid.Box(item.OriginalSize), item.SnapBounds);
        if (assembly.geometry.TryGetValue(item, out var visible)) return visible;
        var merged = new StockSolid();
        Bounds bounds = item.SnapBounds;
        foreach (Member member in assembly.parts) {
            StockSolid source = member.item.Solid ??= StockSolid.Box(member.item.OriginalSize);
            foreach (Vector3[] polygon in source) {
                Vector3[] copy = new Vector3[polygon.Length];
                for (int i = 0; i < copy.Length; ++i) {
                    copy[i] = item.Root.InverseTransformPoint(member.item.Root.TransformPoint(polygon[i]));
                    bounds.Encapsulate(copy[i]);
                }
                merged.Add(copy);
            }
        }
        // The cache holds the views of at most two items. Adding a third item first clears the
        // cache.
        if (assembly.geometry.Count >= 2) assembly.geometry.Clear();
        return assembly.geometry[item] = (merged, bounds);
    }

    private string SaveDirectory => Path.Combine(Application.persistentDataPath, "BoneBuilder", "Saves");

    private string SlotPath => Path.Combine(SaveDirectory, saveSlot + ".bbgz");

    /// <summary>
    /// The status element also refreshes its own text when pressed.
    /// </summary>
    internal void AddSaveMenu(Page parent)
    {
        Page saves = parent.CreatePage("Building saves", Color.green);
        slotList = saves.CreatePage("Choose saved build", Color.white);
        saves.CreateFunction("New slot", Color.green, () => {
            if (loading) return;
            // Picks the lowest free number, checking only primary files. For example, if slot-1
            // and slot-2 exist, the new slot is slot-3.
            int number = 1;
            while (File.Exists(Path.Combine(SaveDirectory, $"slot-{number}.bbgz"))) ++number;
            SelectSlot($"slot-{number}");
        });
        slotName = saves.CreateString("Name / rename", Color.white, saveSlot, RenameSlot);
        saves.CreateFunction("Save current construction", Color.white, SaveBuild);
        saves.CreateFunction("Restore slot (replace construction)", Color.white, () => { if (!loading) MelonCoroutines.Start(LoadBuild()); });
        saveStatus = saves.CreateFunction("Slot", Color.gray, ShowSlot);
        RefreshSlotList();
        ShowSlot();
    }

    /// <summary>
    /// Writing slotName.Value can fire RenameSlot. The flag suppresses that, and finally resets the
    /// flag even if the write throws.
    /// </summary>
    private void SelectSlot(string name)
    {
        if (loading) return;
        saveSlot = name;
        selectingSlot = true;
        try { slotName.Value = name; }
        finally { selectingSlot = false; }
        ShowSlot();
    }

    private void RefreshSlotList()
    {
        slotList.RemoveAll();
        if (!Directory.Exists(SaveDirectory)) return;
        // Slots are listed newest first by write time. Each button captures its own name.
        foreach (string path in Directory.GetFiles(SaveDirectory, "*.bbgz").OrderByDescending(File.GetLastWriteTimeUtc)) {
            string name = Path.GetFileNameWithoutExtension(path);
            slotList.CreateFunction(name, Color.white, () => SelectSlot(name));
        }
    }

    /// <summary>
    /// Rejects a target whose primary or .previous file already exists. If neither source file
    /// exists, only the selected name changes. On failure the text field is reset to the current
    /// slot and the error is shown.
    /// </summary>
    private void RenameSlot(string input)
    {
        if (selectingSlot || loading) return;
        string name = input?.Trim();
        if (string.Equals(name, saveSlot, StringComparison.Ordinal)) return;
        try {
            if (!BuildSlotFormat.ValidName(name)) throw new IOException("Choose a valid file name");
            string destination = Path.Combine(SaveDirectory, name + ".bbgz");
            if (File.Exists(destination) || File.Exists(destination + ".previous")) throw new IOException("Name already in use");
            string source = SlotPath;
            // Move the primary slot first, then its restore point. If the second move fails,
            // put the first one back so the visible name and restore point cannot diverge.
            if (File.Exists(source)) File.Move(source, destination);
            if (File.Exists(source + ".previous")) {
                try { File.Move(source + ".previous", destination + ".previous"); }
                catch { if (File.Exists(destination)) File.Move(destination, source); throw; }
            }
            SelectSlot(name);
            RefreshSlotList();
        } catch (Exception e) { SelectSlot(saveSlot); SaveError(e); }
    }

    /// <summary>
    /// Shows the local write time as day.month hour:minute, or "empty" when the slot has no primary
    /// file.
    /// </summary>
    private void ShowSlot()
    {
        saveStatus.ElementName = File.Exists(SlotPath)
            ? $"Slot {saveSlot} | {File.GetLastWriteTime(SlotPath):dd.MM HH:mm}"
            : "Slot " + saveSlot + " | empty";
    }

    /// <summary>
    /// The short message goes to the menu, and the full exception to the log.
    /// </summary>
    private void SaveError(Exception ex) { saveStatus.ElementName = ex.Message; MelonLogger.Warning("Building saves: " + ex); }

    private static void Put(BinaryWriter w, Vector3 p) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }

    /// <summary>
    /// Components are read in the order x, y, z, matching Put.
    /// </summary>
    private static Vector3 Vec(BinaryReader r) => new(Number(r), Number(r), Number(r));

    /// <summary>
    /// NaN or infinity throws InvalidDataException, so corrupt input fails the load instead of
    /// producing unusable poses.
    /// </summary>
    private static float Number(BinaryReader r)
    {
        float number = r.ReadSingle();
        if (!float.IsFinite(number)) throw new InvalidDataException("Invalid coordinate");
        return number;
    }

    /// <summary>
    /// Stored as x, y, z, w.
    /// </summary>
    private static void Put(BinaryWriter w, Quaternion q) { Put(w, new Vector3(q.x, q.y, q.z)); w.Write(q.w); }

    private static Quaternion Rot(BinaryReader r)
    {
        Vector3 axis = Vec(r);
        // Normalising means a stored non-unit value still gives a unit rotation.
        return new Quaternion(axis.x, axis.y, axis.z, Number(r)).normalized;
    }

    /// <summary>
    /// Any value outside 0..max throws, including negative values.
    /// </summary>
    private static int Count(BinaryReader r, int max)
    {
        int value = r.ReadInt32();
        if (value < 0 || value > max) throw new InvalidDataException("Invalid save count");
        return value;
    }

    /// <summary>
    /// Writes the polygon count, then each polygon as a vertex count followed by its points. A null
    /// solid is written as 0.
    /// </summary>
    private static void PutSolid(BinaryWriter w, StockSolid solid)
    {
        w.Write(solid?.Count ?? 0);
        if (solid != null)
            foreach (Vector3[] polygon in solid) {
                w.Write(polygon.Length);
                foreach (Vector3 point in polygon) Put(w, point);
            }
    }

    /// <summary>
    /// A count of 0 reads back as null, so null and empty solids round-trip as null. Every polygon
    /// needs at least 3 vertices and the whole solid at most 1000. For example, 333 triangles (999
    /// points) pass, but a 334th triangle (1002 points) throws.
    /// </summary>
    private static StockSolid GetSolid(BinaryReader r)
    {
        int polygons = Count(r, 750);
        if (polygons == 0) return null;
        var solid = new StockSolid();
        int points = 0;
        for (int i = 0; i < polygons; ++i) {
            int vertices = Count(r, 750);
            if (vertices < 3 || (points += vertices) > 1000) throw new InvalidDataException("Invalid polygon");
            Vector3[] polygon = new Vector3[vertices];
            for (int v = 0; v < vertices; ++v) polygon[v] = Vec(r);
            solid.Add(polygon);
        }
        return solid;
    }

    private static void PutColor(BinaryWriter w, Color32 c) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }

    /// <summary>
    /// Reads four bytes as r, g, b, a, matching PutColor.
    /// </summary>
    private static Color32 GetColor(BinaryReader r) => new(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());

    /// <summary>
    /// Uses the level barcode ID when a streaming session has one, and otherwise the active scene's
    /// name.
    /// </summary>
    private static string SceneKey => SceneStreamer.Session?.Level?.Barcode?.ID ?? SceneManager.GetActiveScene().name;

    /// <summary>
    /// Slot type followed by the object names from the slot up to the scene root, innermost first.
    /// </summary>
    private static string SlotKey(InventorySlotReceiver slot)
    {
        string path = slot.slotType.ToString();
        for (Transform parent = slot.transform; parent != null; parent = parent.parent) path += "/" + parent.name;
        return path;
    }

    /// <summary>
    /// Scene name followed by the object names from the collider upward, innermost first.
    /// </summary>
    private static string ColliderPath(Collider c)
    {
        string path = c.gameObject.scene.name;
        for (Transform parent = c.transform; parent != null; parent = parent.parent) path += "/" + parent.name;
        return path;
    }

    /// <summary>
    /// The owner is an index into ids, or -1 for a map surface. A map surface also stores its
    /// collider path and the world position of the anchor. A stock surface stores the index of the
    /// hit metal box, with 0 used when the item has no boxes or the box is not found.
    /// </summary>
    private static void WriteSurface(BinaryWriter w, NailSurface s, Dictionary<Item, int> ids, Vector3 anchor)
    {
        w.Write(s.Stock == null ? -1 : ids[s.Stock]);
        Put(w, anchor);
        if (s.Stock == null) { w.Write(ColliderPath(s.Physical)); Put(w, s.Root.TransformPoint(anchor)); }
        else w.Write(s.Stock.MetalBoxes == null ? 0 : Math.Max(0, Array.IndexOf(s.Stock.MetalBoxes, s.Hit)));
    }

    /// <summary>
    /// For a map surface, searches a 0.04 m sphere around the saved world point for a non-stock
    /// collider with the same path, and throws if none is found. For a stock surface, both stored
    /// indices select from parts and from its metal boxes.
    /// </summary>
    private NailSurface ReadSurface(BinaryReader r, List<Item> parts, out Vector3 anchor)
    {
        int owner = r.ReadInt32();
        anchor = Vec(r);
        if (owner == -1) {
            string path = r.ReadString();
            foreach (Collider c in Physics.OverlapSphere(Vec(r), .04f, SurfaceMask, QueryTriggerInteraction.Ignore))
                if (StockAt(c) == null && ColliderPath(c) == path) return new NailSurface(c, null);
            throw new InvalidDataException("Map anchor missing; open the original level");
        }
        Item item = parts[owner];
        int part = r.ReadInt32();
        return new NailSurface(item.MetalBoxes == null ? item.Physical : item.MetalBoxes[part], item);
    }

    /// <summary>
    /// Builds the whole file in a .tmp next to the slot, then File.Replace swaps it in and keeps
    /// the old file as .previous. A first save simply moves the file into place. finally deletes
    /// any leftover .tmp after a failure.
    /// </summary>
    private void SaveBuild()
    {
        if (loading) return;
        string path = SlotPath;
        string temporary = path + ".tmp";
        try {
            // Only pooled items with a live root are saved. ids assigns each one its write order,
            // and surfaces and seams refer to items by that index. A reference to an item that is
            // not saved throws, and the catch reports it.
            var savedItems = items.Values.Where(p => p.Pool && p.Root).ToList();
            if (savedItems.Count == 0 && nails.Count == 0) { saveStatus.ElementName = "No construction to save"; return; }
            var slots = UnityEngine.Object.FindObjectsOfType<InventorySlotReceiver>();
            var ids = new Dictionary<Item, int>();
            for (int index = 0; index < savedItems.Count; ++index) ids.Add(savedItems[index], index);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(temporary))
            using (var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionLevel.Fastest))
            using (var w = new BinaryWriter(gzip)) {
                BuildSlotFormat.Header(w, SceneKey);
                w.Write(savedItems.Count);
                foreach (Item item in savedItems) {
                    w.Write((int)item.Kind);
                    Put(w, item.Root.position);
                    Put(w, item.Root.rotation);
                    w.Write(item.Frozen);
                    PutColor(w, item.paintColor);
                    w.Write(item.alternate);
                    string stored = "";
                    foreach (InventorySlotReceiver slot in slots)
                        if (slot._slottedWeapon && slot._slottedWeapon.interactableHost == item.Host) { stored = SlotKey(slot); break; }
                    w.Write(stored);
                    // An optional layout block follows: plane normal and distance, then the line's
                    // local position, rotation and scale.
                    w.Write(item.LayoutLine != null);
                    if (item.LayoutLine) {
                        Put(w, item.LayoutPlane.normal);
                        w.Write(item.LayoutPlane.distance);
                        Put(w, item.LayoutLine.localPosition);
                        Put(w, item.LayoutLine.localRotation);
                        Put(w, item.LayoutLine.localScale);
                    }
                    // A solid is stored only for wood whose box collider is disabled. Otherwise 0
                    // is written.
                    PutSolid(w, item.Wood && !item.Box.enabled ? item.Solid : null);
                    w.Write(item.paint.Count);
                    foreach (PaintedFace patch in item.paint) {
                        // Each paint patch stores the index of its face in Solid, its axes, bounds
                        // and size, followed by its raw pixel bytes.
                        w.Write(item.Solid.IndexOf(patch.face));
                        Put(w, patch.u);
                        Put(w, patch.v);
                        w.Write(patch.min.x);
                        w.Write(patch.min.y);
                        w.Write(patch.size.x);
                        w.Write(patch.size.y);
                        w.Write(patch.width);
                        w.Write(patch.height);
                        w.Write(MemoryMarshal.AsBytes(patch.pixels.AsSpan()));
                    }
                }
                w.Write(nails.Count);
                // For each nail: kind, the A surface with its surface-local anchor, axis, head
                // rotation, depth, cuts, the ghost flag and trimmed solid, then the B surface of
                // every edge this nail owns.
                foreach (Fastener pin in nails) {
                    w.Write((int)pin.Kind);
                    WriteSurface(w, pin.A, ids, pin.SurfaceLocal);
                    Put(w, pin.AxisLocal);
                    Put(w, pin.Face.rotation);
                    w.Write(pin.Depth);
                    w.Write(pin.HeadCut);
                    w.Write(pin.TipCut);
                    w.Write(pin.GhostParts != null);
                    PutSolid(w, pin.TrimmedSolid);
                    List<Edge> uses = edges.FindAll(e => ReferenceEquals(e.Owner, pin));
                    w.Write(uses.Count);
                    foreach (Edge edge in uses) WriteSurface(w, edge.B, ids, edge.AnchorB);
                }
                // The total bead count comes first, because beads are written flat rather than
                // grouped by seam.
                w.Write(seams.Values.Sum(s => s.beads.Count));
                foreach (Seam seam in seams.Values)
                    foreach (Bead bead in seam.beads) {
                        w.Write(ids[seam.owner]);
                        // -1 means the bead has no peer.
                        w.Write(bead.peer == null ? -1 : ids[bead.peer]);
                        w.Write(bead.glue);
                        Put(w, bead.point);
                        Put(w, bead.normal);
                        Put(w, bead.peerPoint);
                        Put(w, bead.ownerPoint);
                        w.Write(bead.halfGap);
                        w.Write(bead.radius);
                        w.Write(bead.flatten);
                        PutColor(w, bead.color);
                        // The bead's age, clamped to 0..2 seconds.
                        w.Write(Mathf.Clamp(Time.time - bead.born, 0, 2f));
                    }
                BuildSlotFormat.Finish(w);
            }
            if (File.Exists(path)) File.Replace(temporary, path, path + ".previous");
            else File.Move(temporary, path);
            RefreshSlotList();
            saveStatus.ElementName = $"Saved {savedItems.Count} parts to slot {saveSlot}";
        } catch (Exception ex) {
            SaveError(ex);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Turns the jaws in opposite directions around Y by 7 degrees times squeeze. For example, a
    /// squeeze of 0.5 gives +3.5 and -3.5 degrees, and 0 gives their rest rotation.
    /// </summary>
    private static void SetJaws(Item tool, float squeeze)
    {
        if (tool.LeftJaw) tool.LeftJaw.localRotation = Quaternion.Euler(0, 7f * squeeze, 0);
        if (tool.RightJaw) tool.RightJaw.localRotation = Quaternion.Euler(0, -7f * squeeze, 0);
    }
}
