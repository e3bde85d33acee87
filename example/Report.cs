/*
 * What the host prints so a person can see the result: `scene` gives every spawned object's pose,
 * collider, mass and parent with what the mod made on it, the other objects the mod made (such as
 * placement ghosts), what each hand holds and the player's hits; `show` gives one object's whole
 * child tree.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoneBuilder.Example;

public sealed partial class Host
{
    /// <summary>
    /// Child names the host's prefabs use. Scene skips these under a spawned object, so only
    /// children added elsewhere are listed.
    /// </summary>
    private static readonly HashSet<string> prefabParts = new() { "Visual", "CutMark", "Tracker", "GripLeft", "GripRight", "Grip", "Probe", "Chips", "HandTarget", "Housing", "ContactTip", "Nozzle", "WorkingEnd", "Left", "Right" };

    /// <summary>
    /// At most three decimals in the invariant culture, so 0.12345 prints as 0.123 and 1 as 1.
    /// </summary>
    private static string N(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
    private static string P(Vector3 v) => $"({N(v.x)}, {N(v.y)}, {N(v.z)})";
    private static string Q(Quaternion q) => $"({N(q.x)}, {N(q.y)}, {N(q.z)}, {N(q.w)})";
    private static string C(Color c) => $"rgba({N(c.r)}, {N(c.g)}, {N(c.b)}, {N(c.a)})";

    private string Name(Component c)
    {
        // Finds the nearest Poolee at or above the component, including inactive ones. A numbered
        // one gives "#n", otherwise the component's own name, and no component gives "world".
        Poolee p = c ? c.GetComponentInParent<Poolee>(true) : null;
        return p && numbers.TryGetValue(p, out int n) ? "#" + n : c ? c.name : "world";
    }

    private void Scene()
    {
        output.WriteLine($"level {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}, frame {Time.frameCount}");
        foreach (Poolee p in numbered)
        {
            // Destroyed objects and those inactive in the hierarchy are skipped.
            if (!p || !p.gameObject.activeInHierarchy) continue;
            Transform t = p.transform;
            Rigidbody body = p.GetComponent<Rigidbody>();
            // The size shown is the world bounds of the first enabled collider.
            Collider collider = p.GetComponents<Collider>().FirstOrDefault(c => c.enabled);
            output.WriteLine($"#{numbers[p]} {p.SpawnableCrate.Barcode.ID} pos {P(t.position)} rot {Q(t.rotation)} size {(collider ? P(collider.bounds.size) : "-")}"
                + $" mass {(body ? N(body.mass) : "-")} kinematic {(body && body.isKinematic)} parent {(t.parent ? Name(t.parent) : "-")} {Describe(t)}");
            foreach (Transform part in Below(t).Skip(1))
                if (!prefabParts.Contains(part.name) && Parent(part) == p || part.name == "CutMark" && part.gameObject.activeSelf)
                    output.WriteLine($"    {part.name}: {Describe(part)}");
        }
        // Objects the mod made outside any spawned object, such as the placement ghosts.
        foreach (Transform t in Object.FindObjectsOfType<Transform>())
            if (!t.parent && !own.Contains(t.gameObject) && !t.GetComponent<Poolee>())
            {
                output.WriteLine($"{t.name}: {Describe(t)}");
                // A ghost's colour and pose are on its preview meshes.
                foreach (Transform part in Below(t).Skip(1).Where(p => p.gameObject.activeInHierarchy && p.GetComponent<Renderer>()))
                    output.WriteLine($"    {part.name} pos {P(part.position)} rot {Q(part.rotation)}: {Describe(part)}");
            }
        // Each hand shows the number of the object it holds and the grip name, or "empty".
        foreach (Hand hand in new[] { left, right })
            output.WriteLine($"{hand.name}: {(hand.AttachedReceiver ? $"holds {Name(hand.AttachedReceiver)} by {hand.AttachedReceiver.name}" : "empty")} at {P(hand.transform.position)}");
        output.WriteLine($"player hits: {PlayerDamageReceiver.Hits}");
    }

    /// <summary>
    /// Starts from the parent so an object's own Poolee does not count as its parent.
    /// </summary>
    private static Poolee Parent(Transform t) => t.parent ? t.parent.GetComponentInParent<Poolee>(true) : null;

    /// <summary>
    /// Depth-first, with t itself first; callers use Skip(1) to drop it.
    /// </summary>
    private static IEnumerable<Transform> Below(Transform t) => new[] { t }.Concat(Enumerable.Cast<Transform>(t).SelectMany(Below));

    private void Show(Transform t, int depth)
    {
        // Indents two spaces per level, and "(inactive)" follows activeSelf only.
        output.WriteLine($"{new string(' ', depth * 2)}{t.name}{(t.gameObject.activeSelf ? "" : " (inactive)")} local {P(t.localPosition)} {Q(t.localRotation)} scale {P(t.localScale)} {Describe(t)}");
        foreach (Transform child in t) Show(child, depth + 1);
    }

    /// <summary>The values of the components on one object that the mod may make or change.</summary>
    private string Describe(Transform t)
    {
        List<string> parts = new();
        // Only the first matching case counts for each component. LineRenderer comes before
        // Renderer so lines are not shown as plain renderers, and a "Cube" mesh filter matches no
        // case.
        foreach (Component c in t.GetComponents<Component>())
            switch (c)
            {
                case BoxCollider b: parts.Add($"box {P(b.size)} at {P(b.center)}{(b.enabled ? "" : " off")}{(b.isTrigger ? " trigger" : "")}"); break;
                case MeshCollider m: parts.Add($"hull {(m.sharedMesh ? P(m.sharedMesh.bounds.size) : "-")}{(m.enabled ? "" : " off")}"); break;
                case MeshFilter f when f.sharedMesh && f.sharedMesh.name != "Cube": parts.Add($"mesh {P(f.sharedMesh.bounds.size)} {f.sharedMesh.vertexCount} vertices{Tints(f.sharedMesh)}"); break;
                case LineRenderer l: parts.Add($"line {string.Join(" ", Enumerable.Range(0, l.positionCount).Select(i => P(l.GetPosition(i))))} {Colour(l)}{(l.enabled ? "" : " off")}"); break;
                case Renderer r: parts.Add($"{Colour(r)}{(r.enabled ? "" : " hidden")}{Painted(r)}"); break;
                case TextMesh m: parts.Add($"label \"{m.text}\""); break;
                case Joint j: parts.Add($"{j.GetType().Name} to {(j.connectedBody ? Name(j.connectedBody) : "world")}"); break;
                case Rigidbody b: parts.Add($"iterations {b.solverIterations}"); break;
                case Grip g: parts.Add($"grip target {(g.targetTransform ? P(g.targetTransform.localPosition) + " " + Q(g.targetTransform.localRotation) : "-")} pose {(g.handPose ? g.handPose.name : "-")}"); break;
                case Il2CppSLZ.Marrow.Forklift.ForcePullGrip pull: parts.Add($"pull {(pull.enabled ? "on" : "off")}"); break;
                case AudioSource a when a.Played > 0: parts.Add($"sound x{a.Played}"); break;
                case ParticleSystem s when s.Emitted > 0: parts.Add($"dust {s.Emitted}"); break;
            }
        return string.Join("; ", parts);
    }

    private static string Colour(Renderer r)
    {
        if (!r.sharedMaterial) return "no material";
        // The first colour in a property block wins over the material's own colour.
        Color c = r.PropertyBlock != null && r.PropertyBlock.Colors.Count > 0 ? r.PropertyBlock.Colors.Values.First() : r.sharedMaterial.color;
        return C(c);
    }

    // Vertex colours, such as foam beads' (each bead's rings shaded darker toward its base).
    private static string Tints(Mesh m) => m.colors.Length > 0 ? " colours " + string.Join(" ", m.colors.Distinct().Select(C)) : "";

    /// <summary>
    /// Counts pixels with alpha above 0 against the total; a 64 × 64 texture reads "of 4096
    /// pixels".
    /// </summary>
    private static string Painted(Renderer r) => r.sharedMaterial && r.sharedMaterial.mainTexture is Texture2D texture
        ? $" painted {texture.GetPixels32().Count(p => p.a > 0)} of {texture.width * texture.height} pixels" : "";
}
