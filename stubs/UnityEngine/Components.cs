/*
 * Stand-in for Unity's built-in components and assets: rigid bodies keep what is set on them and
 * compute their centre of mass, point velocity and inertia from their colliders (there are no
 * dynamics); colliders, joints, renderers, meshes, materials, textures, text, audio and particles
 * only hold their data, so that the host can show what the mod made.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class Rigidbody : Component
{
    public float mass { get; set; } = 1;
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
    public bool useGravity { get; set; } = true;
    public float maxAngularVelocity { get; set; } = 7;
    public int solverIterations { get; set; } = 6;
    public int solverVelocityIterations { get; set; } = 1;
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public Vector3 centerOfMass { get; set; }
    public Vector3 inertiaTensor { get; set; } = Vector3.one;
    public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public Vector3 worldCenterOfMass => position + rotation * centerOfMass;
    public Vector3 GetPointVelocity(Vector3 point) => velocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass);
    /// <summary>
    /// Does nothing in this stub; in Unity it wakes a sleeping body so the physics engine simulates
    /// it again.
    /// </summary>
    public void WakeUp() { }
    private IEnumerable<Collider> Own => GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == this);
    /// <summary>The volume-weighted centre of the body's own colliders.</summary>
    public void ResetCenterOfMass()
    {
        Vector3 sum = Vector3.zero; float volume = 0;
        foreach (Collider c in Own)
            if (c.WorldBox(out Vector3 center, out _, out Vector3 half)) { float v = Mathf.Max(half.x * half.y * half.z, 1e-9f); sum += center * v; volume += v; }
        centerOfMass = volume > 0 ? Quaternion.Inverse(rotation) * (sum / volume - position) : Vector3.zero;
    }
    /// <summary>A solid box over the colliders' bounds, in the body's axes.</summary>
    public void ResetInertiaTensor()
    {
        Bounds? all = null;
        foreach (Collider c in Own)
            if (c.WorldBox(out Vector3 center, out Quaternion turn, out Vector3 half))
                foreach (Vector3 corner in new[] { half, new Vector3(-half.x, half.y, half.z), new Vector3(half.x, -half.y, half.z), new Vector3(half.x, half.y, -half.z) })
                    foreach (Vector3 p in new[] { center + turn * corner, center - turn * corner })
                    {
                        Vector3 local = Quaternion.Inverse(rotation) * (p - position);
                        if (all is Bounds b) { b.Encapsulate(local); all = b; } else all = new Bounds(local, Vector3.zero);
                    }
        Vector3 s = all?.size ?? Vector3.zero;
        inertiaTensor = mass / 12f * new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y);
        inertiaTensorRotation = Quaternion.identity;
    }
}

public partial class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

public sealed class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
}

/// <summary>What a body touched; the host builds it for a contact.</summary>
public sealed class Collision : Object
{
    public Collision(Rigidbody body, Collider collider = null) { rigidbody = body; this.collider = collider; }
    public Rigidbody rigidbody { get; }
    public Collider collider { get; }
}

public enum ConfigurableJointMotion { Locked, Limited, Free }
public enum JointProjectionMode { None, PositionAndRotation }

public class Joint : Component
{
    public Rigidbody connectedBody { get; set; }
    public Vector3 anchor { get; set; }
    public Vector3 connectedAnchor { get; set; }
    public bool autoConfigureConnectedAnchor { get; set; } = true;
    public bool enableCollision { get; set; }
    public float breakForce { get; set; } = float.PositiveInfinity;
    public float breakTorque { get; set; } = float.PositiveInfinity;
    public float massScale { get; set; } = 1;
    public float connectedMassScale { get; set; } = 1;
}

public sealed class ConfigurableJoint : Joint
{
    public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
    public JointProjectionMode projectionMode { get; set; }
    public float projectionDistance { get; set; } = 0.1f;
    public float projectionAngle { get; set; } = 180;
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get; set; }
    public MaterialPropertyBlock PropertyBlock { get; private set; }
    public void SetPropertyBlock(MaterialPropertyBlock block) => PropertyBlock = block;
}

public sealed class MeshRenderer : Renderer { }

public sealed class LineRenderer : Renderer
{
    private Vector3[] points = new Vector3[0];
    public bool useWorldSpace { get; set; } = true;
    public float startWidth { get; set; } = 1;
    public float endWidth { get; set; } = 1;
    public int positionCount { get => points.Length; set => System.Array.Resize(ref points, value); }
    public void SetPosition(int index, Vector3 position) => points[index] = position;
    public Vector3 GetPosition(int index) => points[index];
}

public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

public sealed class Mesh : Object
{
    private Vector3[] vertexList = new Vector3[0];
    public Il2CppStructArray<Vector3> vertices { get => (Vector3[])vertexList.Clone(); set => vertexList = (Vector3[])((Vector3[])value).Clone(); }
    /// <summary>
    /// Takes any index list here; Unity rejects triangles whose indices reach past the vertex count
    /// or whose length is not a multiple of three.
    /// </summary>
    public Il2CppStructArray<int> triangles { get; set; } = new int[0];
    public Il2CppStructArray<Vector2> uv { get; set; } = new Vector2[0];
    public Il2CppStructArray<Color> colors { get; set; } = new Color[0];
    public int vertexCount => vertexList.Length;
    public Bounds bounds { get; set; }
    public void Clear() { vertexList = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; colors = new Color[0]; }
    public void MarkDynamic() { }
    public void RecalculateBounds()
    {
        if (vertexList.Length == 0) { bounds = default; return; }
        Bounds b = new(vertexList[0], Vector3.zero);
        foreach (Vector3 v in vertexList) b.Encapsulate(v);
        bounds = b;
    }
    /// <summary>
    /// Both do nothing here, and the mesh keeps no normals or tangents; in Unity they compute them
    /// from the vertices and triangles.
    /// </summary>
    public void RecalculateNormals() { }
    public void RecalculateTangents() { }
}

public sealed class Shader : Object
{
    /// <summary>
    /// Every name gives a new shader here; Unity's Shader.Find returns null when no shader of that
    /// name is loaded.
    /// </summary>
    public static Shader Find(string name) => new() { name = name };
}

public sealed class Material : Object
{
    public readonly Dictionary<string, object> Properties = new();
    public Material(Shader shader) => this.shader = shader;
    public Material(Material source) { shader = source.shader; color = source.color; renderQueue = source.renderQueue; mainTexture = source.mainTexture; Properties = new(source.Properties); }
    public Shader shader { get; }
    public Color color { get; set; } = Color.white;
    public int renderQueue { get; set; } = 2000;
    public Texture mainTexture { get; set; }
    public void SetColor(string property, Color value) { Properties[property] = value; if (property is "_Color" or "_BaseColor") color = value; }
    public void SetFloat(string property, float value) => Properties[property] = value;
    public void SetInt(string property, int value) => Properties[property] = value;
    public void SetShaderPassEnabled(string pass, bool enabled) => Properties["pass " + pass] = enabled;
}

public sealed class MaterialPropertyBlock : Object
{
    public readonly Dictionary<string, Color> Colors = new();
    public void SetColor(string property, Color value) => Colors[property] = value;
}

public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

public class Texture : Object
{
    public TextureWrapMode wrapMode { get; set; }
    public int width { get; protected set; }
    public int height { get; protected set; }
}

public sealed class Texture2D : Texture
{
    private readonly Color32[] pixels;
    /// <summary>
    /// The format and mip chain are ignored and pixels are always stored as Color32; Unity keeps
    /// the given format on the texture.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
    public void SetPixels32(Il2CppStructArray<Color32> colors) => ((Color32[])colors).CopyTo(pixels, 0);
    public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Il2CppStructArray<Color32> colors)
    {
        for (int row = 0; row < blockHeight; row++)
            for (int column = 0; column < blockWidth; column++) pixels[(y + row) * width + x + column] = colors[row * blockWidth + column];
    }
    public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    /// <summary>
    /// Does nothing here; in Unity it uploads the pixel data to the GPU, without which set pixels
    /// are not drawn.
    /// </summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}

public enum TextAlignment { Left, Center, Right }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

public sealed class TextMesh : Component
{
    public string text { get; set; } = "";
    public float characterSize { get; set; } = 1;
    public int fontSize { get; set; }
    public TextAlignment alignment { get; set; }
    public TextAnchor anchor { get; set; }
    public Color color { get; set; } = Color.white;
}

public sealed class AudioClip : Object
{
    /// <summary>
    /// Channels, frequency and stream are dropped here, so the clip keeps only its name and sample
    /// count; a Unity clip also reports its channels and frequency.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new() { name = name, samples = lengthSamples };
    public int samples { get; private set; }
    /// <summary>
    /// Ignores the data and always returns true in this stub; Unity writes the samples into the
    /// clip at the offset.
    /// </summary>
    public bool SetData(Il2CppStructArray<float> data, int offsetSamples) => true;
}

public sealed class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    /// <summary>How often a sound was played, for the host to show.</summary>
    public int Played { get; private set; }
    public void PlayOneShot(AudioClip clip, float volumeScale) => Played++;
}

public sealed class ParticleSystem : Component
{
    /// <summary>How many particles were emitted, for the host to show.</summary>
    public int Emitted { get; private set; }
    public void Emit(int count) => Emitted += count;
}
