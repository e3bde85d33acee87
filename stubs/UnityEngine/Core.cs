/*
 * Stand-in for Unity's object model. Objects have instance ids and a lifetime: a destroyed object
 * compares equal to null and converts to false, and Destroy takes effect when the host ends the
 * frame (EndFrame). GameObjects hold components; transforms form hierarchies whose world poses
 * follow the parent chain; Instantiate copies a hierarchy with its components, pointing references
 * inside the copy at the copies as Unity does. Nothing is rendered or simulated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Object : Il2CppSystem.Object
{
    private static int lastId;
    // Scene objects and assets that FindObjectsOfType can return, by instance id.
    private static readonly SortedDictionary<int, Object> live = new();
    private static readonly List<Object> doomed = new();
    private int id;
    internal bool destroyed;
    private string ownName = "";
    // A component's name is its GameObject's, as in Unity.
    public string name { get => this is Component { gameObject: { } g } ? g.name : ownName; set { if (this is Component { gameObject: { } g }) g.name = value; else ownName = value; } }

    public Object() => Track();
    private void Track() { id = ++lastId; if (this is GameObject or Component or ScriptableObject) live[id] = this; }
    public int GetInstanceID() => id;
    public override string ToString() => name;
    private static bool Gone(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Gone(o);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => id;

    public static void Destroy(Object o) { if (o) doomed.Add(o); }
    /// <summary>Host handle: runs the destroys asked for during the frame.</summary>
    public static void EndFrame()
    {
        while (doomed.Count > 0) { Object o = doomed[0]; doomed.RemoveAt(0); if (o) o.DestroyNow(); }
    }
    internal virtual void DestroyNow() { destroyed = true; live.Remove(id); }

    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        => new Il2CppReferenceArray<T>(live.Values.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy)
            .Where(o => o is not GameObject g || g.activeInHierarchy).ToArray());
    internal static T[] AllOfType<T>() => live.Values.OfType<T>().ToArray();

    public static T Instantiate<T>(T original) where T : Object => original switch
    {
        GameObject g => (T)(Object)g.CloneTree(),
        Component c => (T)(Object)c.gameObject.CloneTree().components[c.gameObject.components.IndexOf(c)],
        // A copied asset is named as Unity names any copy.
        _ => (T)original.CloneObject(original.name + "(Clone)"),
    };
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        T copy = Instantiate(original);
        (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetParent(parent, false);
        return copy;
    }
    internal Object CloneObject(string copyName = null) { Object copy = (Object)MemberwiseClone(); copy.Track(); if (copyName != null) copy.ownName = copyName; return copy; }
}

public class ScriptableObject : Object { }

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool active = true;
    public GameObject() : this("New Game Object") { }
    public GameObject(string name) { this.name = name; transform = new Transform(); Attach(transform); }
    public Transform transform { get; private set; }
    /// <summary>
    /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error otherwise.
    /// </summary>
    public int layer { get; set; }
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Always the active scene in this stub; Unity gives the scene the object belongs to.
    /// </summary>
    public UnityEngine.SceneManagement.Scene scene => UnityEngine.SceneManagement.SceneManager.GetActiveScene();
    /// <summary>
    /// Only sets the flag here; Unity also runs OnEnable or OnDisable on the object's behaviours.
    /// </summary>
    public void SetActive(bool value) => active = value;
    private void Attach(Component c) { c.owner = this; components.Add(c); }
    /// <summary>
    /// Unity runs Awake and OnEnable on a newly added MonoBehaviour; this stub runs neither.
    /// </summary>
    public T AddComponent<T>() where T : Component, new() { T c = new(); Attach(c); return c; }
    public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
    public Il2CppArrayBase<T> GetComponents<T>() => new Il2CppReferenceArray<T>(components.Where(c => c).OfType<T>().ToArray());

    /// <summary>A unit cube or cylinder (two high) with a mesh, a renderer with the default material and a box collider.</summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        // Unity gives spheres a sphere collider, capsules and cylinders a capsule collider and
        // planes and quads a mesh collider, with real vertices; here each primitive gets a box
        // collider and a mesh holding only bounds.
        GameObject g = new(type.ToString());
        Vector3 size = type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
        g.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        g.AddComponent<BoxCollider>().size = size;
        return g;
    }

    internal override void DestroyNow()
    {
        foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
        foreach (Component c in components.ToArray()) if (c) c.DestroyNow();
        transform.SetParent(null, true);
        base.DestroyNow();
    }

    internal GameObject CloneTree()
    {
        Dictionary<Object, Object> map = new();
        GameObject copy = CopyNode(map);
        copy.name = name + "(Clone)";
        foreach (Component c in map.Values.OfType<Component>()) Remap(c, map);
        return copy;
    }
    private GameObject CopyNode(Dictionary<Object, Object> map)
    {
        GameObject copy = new(name) { layer = layer, active = active };
        map[this] = copy; map[transform] = copy.transform;
        copy.transform.localPosition = transform.localPosition; copy.transform.localRotation = transform.localRotation; copy.transform.localScale = transform.localScale;
        foreach (Component c in components)
        {
            if (c is Transform || !c) continue;
            // Every field is copied, whatever its serialization, and arrays stay shared with the
            // original; Unity's Instantiate copies only serialized fields and gives the copy its
            // own arrays.
            Component clone = (Component)c.CloneObject();
            copy.Attach(clone); map[c] = clone;
        }
        foreach (Transform child in transform.children) child.gameObject.CopyNode(map).transform.SetParent(copy.transform, false);
        return copy;
    }
    // Fields that point inside the copied hierarchy point at the copies; lists are never shared.
    private static void Remap(Component c, Dictionary<Object, Object> map)
    {
        for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object value = f.GetValue(c);
                if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                else if (value is IList list && value is not Array && f.FieldType.IsGenericType)
                {
                    IList fresh = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) fresh.Add(item is Object io && map.TryGetValue(io, out Object m) ? m : item);
                    f.SetValue(c, fresh);
                }
            }
    }
}

public class Component : Object
{
    internal GameObject owner;
    public GameObject gameObject => owner;
    public Transform transform => owner?.transform;
    public T GetComponent<T>() => owner.GetComponent<T>();
    public Il2CppArrayBase<T> GetComponents<T>() => owner.GetComponents<T>();
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => Below<T>(transform, includeInactive).FirstOrDefault();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => new Il2CppReferenceArray<T>(Below<T>(transform, includeInactive).ToArray());
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = transform; t; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
        return default;
    }
    private static IEnumerable<T> Below<T>(Transform t, bool includeInactive)
    {
        if (!includeInactive && !t.gameObject.activeInHierarchy) yield break;
        foreach (T c in t.gameObject.components.Where(c => c).OfType<T>()) yield return c;
        foreach (Transform child in t.children.ToArray()) foreach (T c in Below<T>(child, includeInactive)) yield return c;
    }
    internal override void DestroyNow() { OnDestroyed(); base.DestroyNow(); owner?.components.Remove(this); }
    /// <summary>Where the game's own OnDestroy handling runs, while the component is still alive.</summary>
    protected virtual void OnDestroyed() { }
}

public class Behaviour : Component { public bool enabled { get; set; } = true; }
public class MonoBehaviour : Behaviour { }

public sealed class Transform : Component, IEnumerable
{
    private Transform parentNode;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent { get => parentNode; set => SetParent(value, true); }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    /// <summary>
    /// Matches only a direct child by exact name here; Unity's Transform.Find also follows paths
    /// separated by slashes.
    /// </summary>
    public Transform Find(string name) => children.FirstOrDefault(c => c && c.gameObject.name == name);
    public bool IsChildOf(Transform other) { for (Transform t = this; t is not null; t = t.parent) if (t == other) return true; return false; }

    public Vector3 position
    {
        get => parentNode is null ? localPosition : parentNode.TransformPoint(localPosition);
        set => localPosition = parentNode is null ? value : parentNode.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentNode is null ? localRotation : parentNode.rotation * localRotation;
        set => localRotation = parentNode is null ? value : Quaternion.Inverse(parentNode.rotation) * value;
    }
    public Vector3 lossyScale => parentNode is null ? localScale : Vector3.Scale(parentNode.lossyScale, localScale);
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 forward => rotation * Vector3.forward;
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public Vector3 TransformPoint(Vector3 p) { Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p); return parentNode is null ? local : parentNode.TransformPoint(local); }
    public Vector3 InverseTransformPoint(Vector3 p) { Vector3 local = parentNode is null ? p : parentNode.InverseTransformPoint(p); return Divide(Quaternion.Inverse(localRotation) * (local - localPosition), localScale); }
    public Vector3 TransformVector(Vector3 v) { Vector3 local = localRotation * Vector3.Scale(localScale, v); return parentNode is null ? local : parentNode.TransformVector(local); }
    public Vector3 InverseTransformVector(Vector3 v) { Vector3 local = parentNode is null ? v : parentNode.InverseTransformVector(v); return Divide(Quaternion.Inverse(localRotation) * local, localScale); }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    private static Vector3 Divide(Vector3 v, Vector3 s) => new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

    public void SetParent(Transform newParent) => SetParent(newParent, true);
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        Vector3 worldPosition = position, scale = lossyScale; Quaternion worldRotation = rotation;
        parentNode?.children.Remove(this);
        parentNode = newParent;
        newParent?.children.Add(this);
        if (!worldPositionStays) return;
        position = worldPosition; rotation = worldRotation;
        localScale = newParent is null ? scale : Divide(scale, newParent.lossyScale);
    }
}

/// <summary>
/// These change only when the host sets them; in Unity all but fixedDeltaTime are read-only and
/// advance every frame.
/// </summary>
public static class Time
{
    public static float time { get; set; }
    public static float unscaledTime { get; set; }
    public static float deltaTime { get; set; } = 1f / 60;
    public static float fixedDeltaTime { get; set; } = 1f / 60;
    public static int frameCount { get; set; }
}

/// <summary>
/// Settable and the working directory by default here; in Unity it is read-only and points at a
/// per-platform data folder.
/// </summary>
public static class Application { public static string persistentDataPath { get; set; } = "."; }

public static class Resources
{
    /// <summary>
    /// Only game objects, components and scriptable objects are found here; Unity's version also
    /// returns loaded assets such as meshes, materials and textures.
    /// </summary>
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppReferenceArray<T>(Object.AllOfType<T>());
}

