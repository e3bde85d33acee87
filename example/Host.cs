/*
 * Does the host's part for the mod, as the game and its mod loader would: applies the mod's Harmony
 * patches, creates Mod and runs its lifecycle, builds a level (a static floor), the player (two
 * hands with controllers, a chest with holster slots, a damage receiver and a puppet muscle) and
 * the game's hand poses, registers a placeholder crate for every Kind, and plays the player from
 * typed commands. Each frame runs FixedUpdate, Update, the coroutines, the spawns due and the
 * destroys asked for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BoneBuilder.Example;

public sealed partial class Host
{
    /// <summary>
    /// The constructor creates one HandPose for each of these names. Each pose has a single data
    /// group of radius 0.03, with index2 and middle2 set to 20 and the other listed joints at
    /// identity.
    /// </summary>
    private static readonly string[] poseNames = { "PinchGrip", "ChargingHandle", "SoftGrab", "BoxEdgeGrip", "BoxSandwichGrip", "BoxCornerGrip", "CylinderGripLarge", "CylinderGripSmall", "HalfCylinder", "ClosedHandPose" };
    /// <summary>
    /// Static, so every Host in the process shares it. The constructor creates it only while it is
    /// null, and "quit" calls its OnDeinitializeMelon.
    /// </summary>
    private static Mod mod;
    private readonly TextWriter output;
    /// <summary>
    /// Maps each spawned Poolee to its 1-based number. numbered holds the same objects in order, so
    /// numbered[n - 1] is object n. Numbers are never reused until "unload" clears both.
    /// </summary>
    private readonly Dictionary<Poolee, int> numbers = new();
    private readonly List<Poolee> numbered = new();
    /// <summary>
    /// Objects the host builds itself: the floor, the hands, the chest and the rig. Scene leaves
    /// them out when it lists unparented objects, and "hit" finds the rig here by name.
    /// </summary>
    private readonly HashSet<GameObject> own = new();
    /// <summary>
    /// Barcodes this host has registered. Spawn checks it so an unknown barcode gets its plain box
    /// registered only once.
    /// </summary>
    private readonly HashSet<string> crates = new();
    private Hand left, right;
    /// <summary>
    /// The three holster receivers in build order. "holster" searches them by slot type name or by
    /// object name.
    /// </summary>
    private readonly List<InventorySlotReceiver> slots = new();
    /// <summary>
    /// Set only by "quit". Run stops reading once it is true, and Program sends "quit" itself only
    /// when it is still false.
    /// </summary>
    public bool Stopped { get; private set; }

    /// <summary>
    /// Loads the mod once per process, as the loader does; later hosts reuse it over a new level.
    /// </summary>
    public Host(string dataFolder, TextWriter output)
    {
        this.output = output;
        // Logging and the preferences file are pointed at the output and the data folder before
        // the mod is created, so its log lines and saved settings land there. The folder is
        // created first and stored as a full path.
        MelonLogger.Out = output;
        Directory.CreateDirectory(dataFolder);
        Application.persistentDataPath = Path.GetFullPath(dataFolder);
        MelonPreferences.FilePath = Path.Combine(Application.persistentDataPath, "MelonPreferences.cfg");
        SceneManager.ActiveSceneName = "Workshop";
        // Every Host rebuilds the world, the poses and the crates, even when the mod already
        // exists.
        BuildLevel();
        BuildPlayer();
        foreach (string name in poseNames) _ = new HandPose { name = name, poseData = new[] { new HandPose.PoseDataGroup { radius = 0.03f, poseArray = new[] { new HandPose.PoseData { index2 = 20, middle2 = 20, thumb1 = Quaternion.identity, index1 = Quaternion.identity, middle1 = Quaternion.identity, ring1 = Quaternion.identity, pinky1 = Quaternion.identity } } } } };
        // Each Kind's barcode is Catalog.Prefix followed by the kind's name, the same form Spawn
        // builds from a Kind name.
        foreach (Kind kind in Enum.GetValues(typeof(Kind))) Crate(Catalog.Prefix + kind, Prefab(kind));
        // Only the first Host gets past this line. Patching runs before the mod is constructed,
        // and OnInitializeMelon then OnLateInitializeMelon run in that order.
        if (mod != null) return;
        new Harmony("BoneBuilder").PatchAll(typeof(Mod).Assembly);
        mod = new Mod();
        mod.OnInitializeMelon();
        mod.OnLateInitializeMelon();
    }

    private void BuildLevel()
    {
        GameObject floor = new("Floor") { layer = 0 };
        BoxCollider box = floor.AddComponent<BoxCollider>();
        // A 40 by 40 slab, 1 thick and centred at y = -0.5, so its top face is at y = 0.
        box.center = new Vector3(0, -0.5f, 0); box.size = new Vector3(40, 1, 40);
        own.Add(floor);
    }

    private void BuildPlayer()
    {
        left = NewHand("LeftHand", new Vector3(-0.3f, 1.1f, 0.3f));
        right = NewHand("RightHand", new Vector3(0.3f, 1.1f, 0.3f));
        GameObject chest = new("Chest");
        chest.transform.position = new Vector3(0, 1.3f, 0);
        own.Add(chest);
        // With the chest at y 1.3, SideArm sits at local (0.2, -0.3, -0.15), BackLt at (-0.2, 0.1,
        // -0.15) and BackRt at (0.2, 0.1, -0.15).
        foreach (SlotType type in new[] { SlotType.SideArm, SlotType.BackLt, SlotType.BackRt })
        {
            GameObject slot = new("Slot" + type);
            slot.transform.SetParent(chest.transform, false);
            slot.transform.localPosition = new Vector3(type == SlotType.BackLt ? -0.2f : 0.2f, type == SlotType.SideArm ? -0.3f : 0.1f, -0.15f);
            InventorySlotReceiver receiver = slot.AddComponent<InventorySlotReceiver>();
            receiver.slotType = type;
            slots.Add(receiver);
        }
        GameObject rig = new("PhysicsRig");
        rig.AddComponent<PlayerDamageReceiver>();
        rig.AddComponent<MuscleCollisionBroadcaster>();
        own.Add(rig);
        // Hits is static, so it is reset for each new player and the count starts from zero.
        PlayerDamageReceiver.Hits = 0;
        // Workshop reads the hands and chest through Player, so these statics must point at this
        // host's objects.
        Player.LeftHand = left; Player.RightHand = right; Player.Chest = chest.transform;
    }

    private Hand NewHand(string name, Vector3 position)
    {
        GameObject g = new(name);
        g.transform.position = position;
        Hand hand = g.AddComponent<Hand>();
        hand.joint = g.AddComponent<ConfigurableJoint>();
        own.Add(g);
        return hand;
    }

    /// <summary>
    /// A blank placeholder with what Item and Workshop look up: wood and metal get a box sized from
    /// Catalog (length, height, width as x, y, z), wood a cut mark and a tracker, tools a probe at
    /// their working end and the parts their code finds by name.
    /// </summary>
    private static GameObject Prefab(Kind kind)
    {
        Vector3 size = new(Catalog.Length(kind), Catalog.Height(kind), Catalog.Width(kind));
        // Wood mass is 500 times its volume; a 1.2 × 0.1 × 0.02 board gets 500 × 0.0024 = 1.2.
        // Metal gets 2 and everything else 1.
        GameObject root = Body(kind.ToString(), size, Catalog.IsWood(kind) ? 500 * size.x * size.y * size.z : Catalog.IsMetal(kind) ? 2f : 1f);
        // A seated nail is a copy of its visual, read in metres along z (Fastener): so unit scale.
        float nail = kind == Kind.LongNail ? 2 : 1;
        Transform visual = Child(root.transform, "Visual", Vector3.zero);
        visual.localScale = Catalog.IsNail(kind) ? new Vector3(1, 1, nail) : size;
        Cube(visual.gameObject);
        foreach (string grip in new[] { "GripLeft", "GripRight" })
        {
            // Grips sit at ±0.26 of the length along x, so a 1.2 long board has them at ±0.312.
            // Each grip has a 4 cm trigger box.
            BoxCollider gripBox = AddGrip(root, grip, new Vector3(grip == "GripLeft" ? -0.26f : 0.26f, 0, 0) * size.x).AddComponent<BoxCollider>();
            gripBox.isTrigger = true; gripBox.size = Vector3.one * 0.04f;
        }
        // Wood returns here with a hidden cut mark and a trigger box of its own size on the
        // tracker. It gets no probe, sound or parts.
        if (Catalog.IsWood(kind))
        {
            Transform mark = Child(root.transform, "CutMark", Vector3.zero);
            Cube(mark.gameObject);
            mark.gameObject.SetActive(false);
            Transform tracker = Child(root.transform, "Tracker", Vector3.zero);
            tracker.gameObject.AddComponent<Tracker>();
            BoxCollider trackerBox = tracker.gameObject.AddComponent<BoxCollider>();
            trackerBox.size = size; trackerBox.isTrigger = true;
            return root;
        }
        // The probe starts at the positive-x end, half the length from the root.
        Transform probe = Child(root.transform, "Probe", new Vector3(size.x / 2, 0, 0));
        // The saw's blade stands across its thin axis; every other tool points its probe along x.
        probe.localRotation = Quaternion.LookRotation(Vector3.right, kind == Kind.Saw ? Vector3.forward : Vector3.up);
        // A nail's probe is its tip, the visual's z end (0.061 in NailGeometry), pointing along z.
        if (Catalog.IsNail(kind)) { probe.localPosition = new Vector3(0, 0, 0.061f * nail); probe.localRotation = Quaternion.identity; }
        // Kinds that are neither wood nor metal continue below to get a sound, a Chips particle
        // system and named parts.
        if (Catalog.IsMetal(kind)) return root;
        // A tool sounds with its own clip, as the game's tool prefabs do.
        root.AddComponent<AudioSource>().clip = AudioClip.Create(kind + " sound", 4800, 1, 24000, false);
        Child(root.transform, "Chips", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
        string[] parts = kind switch
        {
            Kind.NailGun => new[] { "Grip", "Housing", "ContactTip" },
            Kind.FoamGun => new[] { "Nozzle", "WorkingEnd" },
            Kind.NailCutters => new[] { "Left", "Right" },
            Kind.Roller or Kind.DetailBrush => new[] { "WorkingEnd" },
            _ => new string[0],
        };
        foreach (string part in parts)
        {
            // Parts sit at local x 0.5 under the visual. Because the visual is scaled by size,
            // that puts them at size.x / 2, the same end as the probe.
            Transform p = Child(visual, part, new Vector3(0.5f, 0, 0));
            p.localScale = Vector3.one * 0.1f;
            Cube(p.gameObject);
        }
        return root;
    }

    private static GameObject Body(string name, Vector3 size, float mass)
    {
        // Layer 10 is passed on to every child made through Child.
        GameObject root = new(name) { layer = 10 };
        Rigidbody body = root.AddComponent<Rigidbody>();
        body.mass = mass;
        root.AddComponent<InteractableHost>();
        root.AddComponent<MarrowBody>();
        root.AddComponent<MarrowEntity>();
        // The Poolee on the root is what Number looks for once a spawn has a SpawnableCrate.
        root.AddComponent<Poolee>();
        root.AddComponent<BoxCollider>().size = size;
        return root;
    }

    private static GameObject AddGrip(GameObject root, string name, Vector3 position)
    {
        GameObject g = Child(root.transform, name, position).gameObject;
        root.GetComponent<InteractableHost>()._grips.Add(g.AddComponent<Grip>());
        return g;
    }

    private static Transform Child(Transform parent, string name, Vector3 position)
    {
        // Children copy their parent's layer, and SetParent with false keeps the given local
        // position.
        GameObject g = new(name) { layer = parent.gameObject.layer };
        g.transform.SetParent(parent, false);
        g.transform.localPosition = position;
        return g.transform;
    }

    private static void Cube(GameObject g)
    {
        // The mesh is named "Cube" with unit bounds. Describe skips mesh filters named "Cube", so
        // only meshes made elsewhere are reported.
        g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
        g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
    }

    private void Crate(string barcode, GameObject prefab)
    {
        crates.Add(barcode);
        AssetSpawner.RegisterCrate(barcode, prefab);
    }

    /// <summary>Runs frames: physics step, update, coroutines, spawns due, destroys.</summary>
    public void Frames(int count, Hand moving = null, Vector3 step = default, Quaternion turn = default)
    {
        for (int i = 0; i < count; i++)
        {
            // One frame advances time, unscaled time and deltaTime by fixedDeltaTime, so a frame
            // equals one physics step.
            Time.frameCount++;
            Time.time += Time.fixedDeltaTime; Time.unscaledTime += Time.fixedDeltaTime; Time.deltaTime = Time.fixedDeltaTime;
            // Held bodies lose their velocity every frame so earlier motion does not carry over.
            // Only the moving hand's body then gets a velocity below.
            foreach (Hand hand in new[] { left, right })
                if (hand.Held is Rigidbody body) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            if (moving)
            {
                // The held object's position before the move, used to derive its velocity after
                // Carry.
                Vector3 before = moving.Held ? moving.Held.transform.position : Vector3.zero;
                moving.transform.position += step;
                // Equals is exact: == compares by dot product, as in Unity, so nothing is == the zero default.
                if (!turn.Equals(default)) moving.transform.rotation = turn * moving.transform.rotation;
                moving.Carry();
                foreach (Hand other in new[] { left, right })
                    if (other != moving && moving.AttachedReceiver && other.AttachedReceiver == moving.AttachedReceiver) other.transform.position += step;
                // Velocity is this frame's displacement divided by the step time; a 0.02 move at
                // fixedDeltaTime 0.02 gives 1 m/s.
                if (moving.Held is Rigidbody body) body.velocity = (body.position - before) / Time.fixedDeltaTime;
            }
            // The order is the mod's fixed update, then its update, coroutines, due spawns and
            // frame-end destroys. Numbering comes last so objects spawned this frame get numbers
            // in the same frame.
            mod.OnFixedUpdate();
            mod.OnUpdate();
            MelonCoroutines.Step();
            AssetSpawner.Step();
            Object.EndFrame();
            Number();
        }
    }

    /// <summary>Gives each newly seen spawned object the next number.</summary>
    private void Number()
    {
        // FindObjectsOfTypeAll includes inactive objects. Only Poolees with a SpawnableCrate are
        // numbered, and each only once.
        foreach (Poolee p in Resources.FindObjectsOfTypeAll<Poolee>())
            if (p.SpawnableCrate != null && !numbers.ContainsKey(p)) { numbers[p] = numbered.Count + 1; numbered.Add(p); }
    }

    private Poolee Numbered(string text)
    {
        // Numbers are 1-based. Text that is not an integer throws FormatException, and 0 or a
        // number past the count throws ArgumentException; Execute reports both.
        int n = int.Parse(text, CultureInfo.InvariantCulture);
        Poolee p = n >= 1 && n <= numbered.Count ? numbered[n - 1] : null;
        if (!p) throw new ArgumentException($"no object {n}");
        return p;
    }

    private Hand HandOf(string name) => name switch { "left" => left, "right" => right, _ => throw new ArgumentException("hand is left or right") };

    /// <summary>Spawns a crate by Kind name or barcode; any barcode without a crate gets a plain box body with a grip.</summary>
    private int Spawn(string crate, Vector3 position, Quaternion rotation)
    {
        // A name is taken as a Kind only when it parses and matches the kind's name exactly.
        // Numeric text such as "3" parses, but its ToString differs, so it is used as a barcode.
        string barcode = Enum.TryParse(crate, out Kind kind) && crate == kind.ToString() ? Catalog.Prefix + kind : crate;
        if (!crates.Contains(barcode))
        {
            // An unknown barcode gets a 0.2 m cube of mass 2 with one grip at its centre.
            GameObject plain = Body("Plain", new Vector3(0.2f, 0.2f, 0.2f), 2f);
            AddGrip(plain, "Grip", Vector3.zero);
            Crate(barcode, plain);
        }
        HelperMethods.SpawnCrate(barcode, position, rotation, Vector3.one, true, null, null);
        int before = numbered.Count;
        // One frame lets the spawner run and Number assign the new object. A spawn not finished
        // within that frame reports 0 here, though a later frame may still number it.
        Frames(1);
        return numbered.Count > before ? numbered.Count : 0;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads three floats from index i. With fewer than three words there, it gives zero, so "spawn
    /// Saw 0 1 0" has an Euler rotation of (0, 0, 0).
    /// </summary>
    private static Vector3 V(string[] a, int i) => a.Length > i + 2 ? new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2])) : Vector3.zero;

    /// <summary>Runs every command of a script, one a line; '#' starts a comment.</summary>
    public void Run(TextReader input)
    {
        for (string line; !Stopped && (line = input.ReadLine()) != null;) Execute(line);
    }

    public void Execute(string line)
    {
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        // A null separator splits on any whitespace, and RemoveEmptyEntries drops runs of it. A
        // line that is only a comment becomes empty and is ignored.
        string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        // Argument, format and index errors are printed and the script goes on; any other
        // exception propagates. A missing word, as in "grab left", throws
        // IndexOutOfRangeException.
        try { Command(a, line); }
        catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException) { output.WriteLine("error: " + e.Message); }
    }

    private void Command(string[] a, string line)
    {
        switch (a[0])
        {
            case "spawn":
                // Words 2 to 4 are the position and words 5 to 7 Euler angles in degrees.
                int n = Spawn(a[1], V(a, 2), Quaternion.Euler(V(a, 5).x, V(a, 5).y, V(a, 5).z));
                output.WriteLine(n > 0 ? $"spawned {n}: {a[1]}" : $"spawn failed: {a[1]}");
                break;
            case "grab":
            {
                Hand hand = HandOf(a[1]);
                Grip[] grips = Numbered(a[2]).GetComponentsInChildren<Grip>(true);
                // The fourth word is tried as a grip name first, then as an index. Without it the
                // first grip is used.
                Grip grip = a.Length > 3 ? grips.FirstOrDefault(g => g.name == a[3]) ?? grips[int.Parse(a[3])] : grips[0];
                Transform at = grip.targetTransform ? grip.targetTransform : grip.transform;
                // A hand already holding something lets go before it moves to the new grip.
                if (hand.AttachedReceiver) hand.DetachObject();
                hand.transform.SetPositionAndRotation(at.position, at.rotation);
                hand.AttachObject(grip.gameObject);
                output.WriteLine($"{a[1]} holds {a[2]} by {grip.name}");
                break;
            }
            case "release": HandOf(a[1]).DetachObject(); break;
            case "move":
            {
                int frames = a.Length > 5 ? int.Parse(a[5]) : 1;
                // The total offset is split evenly over the frames; "move right 0 0.3 0 3" steps
                // 0.1 up on each of 3 frames.
                Frames(frames, HandOf(a[1]), V(a, 2) / frames);
                break;
            }
            case "turn":
            {
                int frames = a.Length > 5 ? int.Parse(a[5]) : 1;
                // 90 degrees about y over 3 frames applies Euler(0, 30, 0) three times, each
                // multiplied onto the hand's world rotation.
                Vector3 e = V(a, 2) / frames;
                Frames(frames, HandOf(a[1]), Vector3.zero, Quaternion.Euler(e.x, e.y, e.z));
                break;
            }
            case "place":
            {
                Hand hand = HandOf(a[1]);
                Vector3 e = V(a, 5);
                // Sets the pose at once, without running a frame or giving the held body a
                // velocity.
                hand.transform.SetPositionAndRotation(V(a, 2), Quaternion.Euler(e.x, e.y, e.z));
                hand.Carry();
                break;
            }
            case "trigger": HandOf(a[1]).Controller.Trigger = F(a[2]); break;
            case "grip": HandOf(a[1]).Controller.GripForce = F(a[2]); break;
            // Controller values persist until set again, and B is pressed only for the exact text
            // "1".
            case "b": HandOf(a[1]).Controller.B = a[2] == "1"; break;
            case "wait": Frames(a.Length > 1 ? int.Parse(a[1]) : 1); break;
            // The text after "menu" is taken from the comment-stripped line rather than the split
            // words, so names with spaces survive.
            case "menu": Menu(line.Substring(line.IndexOf("menu", StringComparison.Ordinal) + 4).Trim()); break;
            case "menus": Menus(a.Length > 1 ? line.Substring(line.IndexOf("menus", StringComparison.Ordinal) + 5).Trim() : ""); break;
            case "holster":
            {
                // A slot matches by its type name, such as "SideArm", or by its object name, such
                // as "SlotSideArm".
                InventorySlotReceiver slot = slots.FirstOrDefault(s => s.slotType.ToString() == a[2] || s.name == a[2]) ?? throw new ArgumentException("no slot " + a[2]);
                output.WriteLine(slot.InsertInSlot(Numbered(a[1]).GetComponent<InteractableHost>()) ? $"holstered {a[1]} in {slot.slotType}" : "slot taken");
                break;
            }
            case "hit":
            {
                // The hit feeds a Collision built from the object's rigidbody straight to both
                // receivers, with no physical contact needed.
                Collision contact = new(Numbered(a[1]).GetComponent<Rigidbody>());
                GameObject rig = own.First(g => g.name == "PhysicsRig");
                rig.GetComponent<PlayerDamageReceiver>().OnCollisionEnter(contact);
                rig.GetComponent<MuscleCollisionBroadcaster>().OnCollisionEnter(contact);
                output.WriteLine($"player hits: {PlayerDamageReceiver.Hits}");
                break;
            }
            // The game destroys the object; like every Destroy it takes effect at the frame's end.
            case "destroy": Object.Destroy(Numbered(a[1]).gameObject); break;
            case "scene": Scene(); break;
            case "show": Show(Numbered(a[1]).transform, 0); break;
            case "unload":
            {
                // The level goes: the hook first, then every spawned object is destroyed.
                Hooking.OnLevelUnloaded?.Invoke();
                // Only spawned objects that still exist are destroyed. EndFrame applies the
                // destroys now, and then numbering restarts at 1.
                foreach (Poolee p in numbered) if (p) Object.Destroy(p.gameObject);
                Object.EndFrame();
                numbers.Clear(); numbered.Clear();
                if (a.Length > 1) SceneManager.ActiveSceneName = a[1];
                output.WriteLine("level: " + SceneManager.GetActiveScene().name);
                break;
            }
            case "quit": mod.OnDeinitializeMelon(); Stopped = true; break;
            default: output.WriteLine("unknown command: " + a[0]); break;
        }
    }

    private void Menu(string text)
    {
        int eq = text.IndexOf('=');
        string path = (eq >= 0 ? text.Substring(0, eq) : text).Trim();
        int slash = path.LastIndexOf('/');
        // An element name may hold a slash ("Name / rename"): take the first split naming an element.
        for (int s = path.IndexOf('/'); s >= 0; s = path.IndexOf('/', s + 1))
            if (Page.Root.Find(path.Substring(0, s))?.Elements.Exists(e => e.ElementName == path.Substring(s + 1)) == true) { slash = s; break; }
        // With no slash, slash is -1, so the page is Root.Find("") and the whole path is the
        // element name.
        Page page = Page.Root.Find(path.Substring(0, Math.Max(slash, 0))) ?? throw new ArgumentException("no page " + path);
        string name = path.Substring(slash + 1);
        Element element = page.Elements.FirstOrDefault(e => e.ElementName == name) ?? throw new ArgumentException("no element " + path);
        string value = eq >= 0 ? text.Substring(eq + 1).Trim() : null;
        switch (element)
        {
            // A function is pressed whether or not a value is given. The other kinds need "=
            // VALUE"; a bool is true only for 1, true, True or on.
            case FunctionElement f: f.Press(); break;
            case BoolElement b when value != null: b.Value = value is "1" or "true" or "True" or "on"; break;
            case IntElement i when value != null: i.Value = int.Parse(value, CultureInfo.InvariantCulture); break;
            case FloatElement f when value != null: f.Value = F(value); break;
            case StringElement s when value != null: s.Value = value; break;
            // A missing value prints a hint and returns before the echo below.
            default: output.WriteLine("needs = VALUE"); return;
        }
        // Elements with a ValueText are echoed with it, so a bool shows its setting after the
        // change.
        output.WriteLine(element.ValueText == null ? $"{path}" : $"{path} = {element.ValueText}");
    }

    private void Menus(string path)
    {
        Page page = Page.Root.Find(path) ?? throw new ArgumentException("no page " + path);
        // Subpages are listed first in brackets, then each element with its value when it has one.
        foreach (Page sub in page.SubPages) output.WriteLine($"  [{sub.Name}]");
        foreach (Element e in page.Elements) output.WriteLine(e.ValueText == null ? $"  {e.ElementName}" : $"  {e.ElementName} = {e.ValueText}");
    }
}
