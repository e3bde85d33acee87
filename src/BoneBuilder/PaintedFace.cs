/*
 * Keeps a paintable overlay for one polygon face of a stock solid. The face is projected onto two
 * in-plane axes, u and v, and backed by a CPU pixel array and a texture at 400 pixels per metre,
 * clamped to between 4 and 1024. The texture is drawn on a transparent copy of the owner's
 * material, using a mesh pushed slightly outward from the solid. Stroke writes a shape into the
 * pixel array and uploads only the rectangle it touched; Fill and RestorePixels replace the whole
 * array.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BoneBuilder;

internal sealed class PaintedFace
{
    /// <summary>
    /// Face points are used directly as mesh vertices under owner.Root, so they are in that
    /// object's local space.
    /// </summary>
    internal Vector3[] face; internal Vector3 normal, u, v; internal Vector2 min, size;
    internal GameObject view; internal Mesh mesh; internal Texture2D texture; internal Color32[] pixels; internal Material ink; internal int width, height; private Color32[] patch;

    internal PaintedFace(Item owner, Vector3[] polygon, StockSolid solid, PaintedFace source = null)
    {
        face = polygon;
        // Uses the first and last edges from vertex 0, so the polygon needs at least three points
        // in consistent winding order.
        normal = Vector3.Cross(face[1] - face[0], face[^1] - face[0]).normalized;
        // A source face passes on its axes and, below, its bounds and resolution, so its cloned
        // pixels stay aligned with this face.
        u = source != null ? source.u : (face[1] - face[0]).normalized;
        v = source != null ? source.v : Vector3.Cross(normal, u);
        min = new Vector2(float.PositiveInfinity, float.PositiveInfinity); var max = -min;
        foreach (Vector3 p in face)
        {
            Vector2 c = XY(p); min = Vector2.Min(min, c); max = Vector2.Max(max, c);
        }
        // A floor of 1 mm keeps the divisions by size in UpdatePolygon and Stroke away from zero.
        size = Vector2.Max(max - min, new(0.001f, 0.001f));
        // A face 0.09 m by 0.04 m gets 36 by 16 pixels; a 5 mm side gives ceil(2) = 2, which is
        // raised to 4.
        width = Mathf.Clamp(Mathf.CeilToInt(size.x * 400f), 4, 1024);
        height = Mathf.Clamp(Mathf.CeilToInt(size.y * 400f), 4, 1024);
        if (source != null)
        {
            min = source.min; size = source.size; width = source.width; height = source.height;
        }
        // A new array is all zero bytes, so unpainted pixels are fully transparent and the wood
        // shows through.
        pixels = source == null ? new Color32[width * height] : (Color32[])source.pixels.Clone();
        texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        Material baseMaterial = owner.Visual.GetComponentInChildren<MeshRenderer>().sharedMaterial;
        ink = new Material(baseMaterial);
        // Makes the copied material alpha-blended and transparent, with no depth write and no
        // depth, normals or shadow passes.
        ink.SetFloat("_Surface", 2f);
        ink.SetFloat("_BlendSrc", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        ink.SetFloat("_BlendDst", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        ink.SetFloat("_ZWrite", 0f); ink.SetFloat("_Emission", 0f);
        ink.SetColor("_BaseColor", new Color(0.83f, 0.83f, 0.83f, 0.58f));
        ink.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        ink.SetShaderPassEnabled("DepthOnly", false); ink.SetShaderPassEnabled("DepthNormals", false); ink.SetShaderPassEnabled("ShadowCaster", false);
        ink.mainTexture = texture;
        view = new GameObject("Painted face"); view.transform.SetParent(owner.Root, false);
        mesh = new Mesh();
        UpdatePolygon(polygon, solid);
        view.AddComponent<MeshFilter>().sharedMesh = mesh; view.AddComponent<MeshRenderer>().sharedMaterial = ink; Upload();
    }

    private Vector2 XY(Vector3 p) => new(Vector3.Dot(p, u), Vector3.Dot(p, v));

    internal void UpdatePolygon(Vector3[] polygon, StockSolid solid)
    {
        face = polygon;
        // Draw just above the solid's surface.
        Bounds bounds = new(solid.Corners[0], Vector3.zero);
        foreach (Vector3 c in solid.Corners) bounds.Encapsulate(c);
        Vector3 ext = bounds.extents;
        // Each axis is scaled so points on the bounds move out by 0.45 mm; with an extent of 0.05
        // the scale is 1.009, and 0.05 × 0.009 = 0.00045.
        Vector3 scale = new(1f + .00045f / Mathf.Max(ext.x, .001f), 1f + .00045f / Mathf.Max(ext.y, .001f), 1f + .00045f / Mathf.Max(ext.z, .001f));
        Vector2[] uv = new Vector2[face.Length]; Vector3[] vertices = new Vector3[face.Length];
        int[] triangles = new int[(face.Length - 2) * 3];
        for (int i = 0; i < face.Length; i++)
        {
            vertices[i] = bounds.center + Vector3.Scale(face[i] - bounds.center, scale);
            // UVs span the face's 2D bounding box from min to min + size, matching the pixel grid.
            Vector2 q = XY(face[i]) - min; uv[i] = new Vector2(q.x / size.x, q.y / size.y);
            if (i < 2) continue;
            // Fan triangulation from vertex 0: a quad gives (0,1,2) and (0,2,3).
            int s = (i - 2) * 3; triangles[s] = 0; triangles[s + 1] = i - 1; triangles[s + 2] = i;
        }
        mesh.Clear(); mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles;
        mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
    }

    internal void Stroke(Vector3 from, Vector3 to, float radius, Color32 color)
    {
        // Both endpoints are converted to metres in texture space, measured from min.
        Vector2 a = XY(from) - min, b = XY(to) - min, d = b - a;
        Vector2 low = Vector2.Min(a, b) - Vector2.one * radius, high = Vector2.Max(a, b) + Vector2.one * radius;
        // Pixel bounds of the stroke's box widened by the radius and clamped into the texture; for
        // example, with size.x 0.09, width 36 and low.x 0.02, the left edge is floor(8) = 8.
        int left = Mathf.Clamp(Mathf.FloorToInt(low.x / size.x * width), 0, width - 1), right = Mathf.Clamp(Mathf.CeilToInt(high.x / size.x * width), 0, width - 1);
        int bottom = Mathf.Clamp(Mathf.FloorToInt(low.y / size.y * height), 0, height - 1), top = Mathf.Clamp(Mathf.CeilToInt(high.y / size.y * height), 0, height - 1);
        for (int y = bottom; y <= top; y++) for (int x = left; x <= right; x++)
        {
            // The pixel centre is measured from a; pixels that FinishGeometry.InStroke accepts are
            // overwritten, not blended.
            Vector2 p = new Vector2((x + .5f) * size.x / width, (y + .5f) * size.y / height) - a;
            if (FinishGeometry.InStroke(p.x, p.y, d.x, d.y, radius)) pixels[y * width + x] = color;
        }
        int w = right - left + 1, h = top - bottom + 1;
        // The patch buffer is reused while the touched area has the same pixel count, which avoids
        // a new allocation on each stroke.
        if (patch == null || patch.Length != w * h) patch = new Color32[w * h];
        // Copies the touched rows out of the full array so that only that rectangle is sent to the
        // texture.
        for (int row = 0; row < h; row++) Array.Copy(pixels, (bottom + row) * width + left, patch, row * w, w);
        texture.SetPixels32(left, bottom, w, h, patch);
        texture.Apply(false, false);
    }

    internal void RestorePixels(BinaryReader reader, Vector3 axisU, Vector3 axisV, Vector2 origin, Vector2 extent, int w, int h, StockSolid solid)
    {
        // Saved axes and bounds replace the current ones, and the texture is rebuilt only when the
        // saved resolution differs.
        u = axisU; v = axisV; min = origin; size = extent;
        if (w != width || h != height)
        {
            width = w; height = h; UnityEngine.Object.Destroy(texture);
            texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            ink.mainTexture = texture; pixels = new Color32[w * h];
        }
        // The saved paint is copied into the pixel array seen as raw bytes, four per pixel;
        // Span.CopyTo throws if the data is longer than w * h * 4 bytes.
        BuildSlotFormat.ReadPaint(reader, w, h).AsSpan().CopyTo(System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels.AsSpan()));
        // Rebuilds the UVs, because they depend on the u, v, min and size just replaced.
        UpdatePolygon(face, solid);
        Upload();
    }

    internal void Fill(Color32 c) { Array.Fill(pixels, c); Upload(); }
    private void Upload() { texture.SetPixels32(pixels); texture.Apply(false, false); }

    internal void Dispose()
    {
        // Destroys the view, mesh, texture and material that the constructor and RestorePixels
        // created.
        UnityEngine.Object.Destroy(view); UnityEngine.Object.Destroy(mesh); UnityEngine.Object.Destroy(texture); UnityEngine.Object.Destroy(ink);
    }
}
