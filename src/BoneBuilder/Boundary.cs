/*
 * Holds the scene-free rules behind building: how far a nail reaches and when its tip touches,
 * which save-slot names and file layouts are accepted, stroke and grid geometry, where a sawn
 * piece splits, and how linked pieces are grouped and kept acyclic. Almost everything is stateless
 * arithmetic on plain numbers, strings and streams. Save files are written as Header, body,
 * Finish, and must be read back in the same order through CheckHeader, body, CheckEnd. Connections
 * is the only type holding state: an undirected adjacency map that Link keeps free of cycles.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;

namespace BoneBuilder;

// Pure, Unity-free rules.
public readonly record struct Slice(float Left, float Right, float LeftCenter,
    float RightCenter);

static class NailContact {
    /// <summary>
    /// A long nail reaches twice as far as a short one: 0.23 against 0.115.
    /// </summary>
    internal static float Reach(bool longNail) => longNail ? 0.23f : 0.115f;

    /// <summary>
    /// True only when the tip lies within 0.004 on either side and facing is -0.15 or lower; both
    /// bounds are inclusive.
    /// </summary>
    internal static bool AtTip(float distanceFromTip, float facing)
        => Math.Abs(distanceFromTip) <= 0.004f && facing <= -0.15f;
}

static class BuildSlotFormat {
    /// <summary>
    /// Rejects blank names, names over 120 characters, names ending in a dot, and any character the
    /// platform forbids in file names. It then checks the part before the first dot against the
    /// Windows reserved device names: "con.txt" fails on CON and "com3" fails as COM plus a digit,
    /// while "COMX" and "COM12" pass.
    /// </summary>
    internal static bool ValidName(string name) {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120
            || name.EndsWith(".") || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return false;
        string dev = name.Split('.')[0].TrimEnd().ToUpperInvariant();
        return dev is not ("CON" or "PRN" or "AUX" or "NUL")
            && (dev.Length != 4 || (!dev.StartsWith("COM") && !dev.StartsWith("LPT"))
                || !char.IsDigit(dev[3]));
    }

    internal const string VersionOne = "BoneBuilder-1", VersionTwo = "BoneBuilder-2";
    internal const int Footer = 0x4242454E, MaxCanvas = 1024;
    /// <summary>
    /// Always writes the newer tag; CheckHeader still accepts both and reports which one it read.
    /// </summary>
    internal static void Header(BinaryWriter w, string scene) {
        w.Write(VersionTwo);
        w.Write(scene);
    }
    internal static int CheckHeader(BinaryReader r, string scene) {
        // Returns 1 or 2 so the caller can branch on layout; any other tag, or a slot saved in a
        // different scene, throws before any body is read.
        int version = r.ReadString() switch {
            VersionOne => 1, VersionTwo => 2,
            _ => throw new InvalidDataException("Unknown save format")
        };
        if (r.ReadString() != scene)
            throw new InvalidDataException("Open the original level");
        return version;
    }
    internal static void Finish(BinaryWriter w) => w.Write(Footer);
    internal static void CheckEnd(BinaryReader r) {
        // The footer must be followed by the end of the stream, so both a truncated slot and one
        // with trailing bytes fail.
        if (r.ReadInt32() != Footer || r.BaseStream.ReadByte() != -1)
            throw new InvalidDataException("Incomplete slot");
    }
    internal static byte[] ReadPaint(BinaryReader r, int width, int height) {
        // Sizes are capped before multiplying, so 1024 × 1024 × 4 = 4,194,304 bytes stays well
        // inside int range; a short read throws instead of returning partial pixels.
        if (width is < 1 or > MaxCanvas || height is < 1 or > MaxCanvas)
            throw new InvalidDataException("Invalid canvas size");
        int count = width * height * 4;
        byte[] pixels = r.ReadBytes(count);
        if (pixels.Length != count) throw new EndOfStreamException();
        return pixels;
    }
}

static class FinishGeometry {
    /// <summary>
    /// The point and the segment vector are relative to the stroke start. Clamping the projection
    /// to the segment gives the stroke rounded ends, and a zero-length stroke becomes a circle
    /// around its start.
    /// </summary>
    internal static bool InStroke(float x, float y, float dx, float dy, float radius) {
        float length2 = dx * dx + dy * dy;
        float along = length2 > 0
            ? Math.Clamp((x * dx + y * dy) / length2, 0, 1) : 0;
        x -= dx * along; y -= dy * along;
        return x * x + y * y <= radius * radius;
    }
    /// <summary>
    /// Rounds to the nearest multiple of stepCm centimetres and returns metres: 0.237 with step 5
    /// gives 23.7 / 5 = 4.74, rounded to 5, so 0.25. A step of zero or less returns the value
    /// unchanged.
    /// </summary>
    internal static float Grid(float metres, int stepCm)
        => stepCm <= 0 ? metres
            : MathF.Round(metres * 100 / stepCm) * stepCm * 0.01f;
}

// Full splits need 6.5cm per half.
public static class Cuts {
    public const float MinLength = 0.065f;
    /// <summary>
    /// The tolerance is a third of the span, capped at 0.075, so a span of 0.1 allows an offset of
    /// 0.034. A zero or negative span never snaps.
    /// </summary>
    public static bool CenterSnap(float offset, float span)
        => span > 0 && Math.Abs(offset) <= Math.Min(0.075f, span * 0.34f);
    public static bool TrySplit(float center, float length, float x,
        out Slice cut) {
        cut = default;
        if (!float.IsFinite(center) || !float.IsFinite(length) || !float.IsFinite(x))
            return false;
        // left is the distance from the piece's start to x. Example: length 1, center 0, x 0.2
        // gives left 0.7, right 0.3, and piece centres -0.15 and 0.35.
        float left = length * 0.5f + (x - center), right = length - left;
        // Finite inputs can still overflow here, so the results are checked again before the
        // minimum is enforced.
        if (!float.IsFinite(left) || !float.IsFinite(right)
            || left < MinLength || right < MinLength) return false;
        cut = new(left, right, x - left * 0.5f, x + right * 0.5f);
        return true;
    }
}

// Groups linked items into connected components.
static class AssemblyTopology {
    // Insertion order keeps the traversal deterministic.
    internal static List<List<T>> Components<T>(IEnumerable<(T, T)> edges) {
        // Each edge is stored both ways, so edge direction does not matter and a duplicate edge
        // only repeats a neighbour.
        var neighbours = new Dictionary<T, List<T>>();
        void Link(T a, T b) {
            if (!neighbours.TryGetValue(a, out var list))
                neighbours[a] = list = new List<T>();
            list.Add(b);
        }
        foreach (var (a, b) in edges) { Link(a, b); Link(b, a); }
        var seen = new HashSet<T>();
        var components = new List<List<T>>();
        foreach (var start in neighbours.Keys) {
            if (!seen.Add(start)) continue;
            var component = new List<T> { start };
            // Breadth-first: the list itself is the queue and grows while i walks it. Items that
            // appear in no edge are never returned.
            for (int i = 0; i < component.Count; i++)
                foreach (var n in neighbours[component[i]])
                    if (seen.Add(n)) component.Add(n);
            components.Add(component);
        }
        return components;
    }
}

public sealed class Connections {
    readonly Dictionary<int, HashSet<int>> neighbors = new();
    // Refuses self-links and links that would close a cycle.
    public bool CanLink(int a, int b) {
        if (a == b) return false;
        // Depth-first search from a. Finding b anywhere, including as a direct neighbour, means a
        // path already exists, so a new link would close a cycle or duplicate an existing one.
        var reached = new HashSet<int> { a };
        var stack = new Stack<int>();
        stack.Push(a);
        while (stack.Count != 0)
            if (neighbors.TryGetValue(stack.Pop(), out var around))
                foreach (var id in around) {
                    if (id == b) return false;
                    if (reached.Add(id)) stack.Push(id);
                }
        return true;
    }
    public bool Link(int a, int b) {
        if (!CanLink(a, b)) return false;
        Add(a, b);
        Add(b, a);
        return true;
    }
    void Add(int a, int b) {
        if (!neighbors.TryGetValue(a, out var set))
            neighbors[a] = set = new HashSet<int>();
        set.Add(b);
    }
    public void Unlink(int a, int b) {
        Drop(a, b);
        Drop(b, a);
    }
    void Drop(int a, int b) {
        if (!neighbors.TryGetValue(a, out var set)) return;
        set.Remove(b);
        // Empty sets are removed, so the map only holds items that still have links.
        if (set.Count == 0) neighbors.Remove(a);
    }
    public void Clear() => neighbors.Clear();
}
