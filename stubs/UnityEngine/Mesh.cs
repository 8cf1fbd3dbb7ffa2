// Part of the stand-in for the Unity engine: meshes and renderers that keep their data and draw nothing.
using System;

namespace UnityEngine
{
    public struct Bounds
    {
        Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        int[] tris = new int[0];
        /// <summary>Setting the triangles recomputes the bounds, as in Unity.</summary>
        public int[] triangles { get => tris; set { tris = value; RecalculateBounds(); } }
        public Bounds bounds { get; private set; }
        public int vertexCount => vertices.Length;

        public void Clear()
        {
            vertices = new Vector3[0];
            uv = new Vector2[0];
            colors = new Color[0];
            triangles = new int[0];
        }

        /// <summary>The box around the vertices.</summary>
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class MeshFilter : Component
    {
        Mesh own;
        public Mesh sharedMesh { get; set; }
        /// <summary>The filter's own mesh: made on first use from the shared one.</summary>
        public Mesh mesh
        {
            get => own ?? (sharedMesh = own = sharedMesh != null ? Instantiate(sharedMesh) : new Mesh());
            set => sharedMesh = own = value;
        }
    }

    public class Renderer : Component
    {
        Material own;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>The renderer's own material: on first use a copy of the shared one, so the shared one stays as it is.</summary>
        public Material material
        {
            get
            {
                if (own == null || own != sharedMaterial) own = sharedMaterial = sharedMaterial != null ? Instantiate(sharedMaterial) : null;
                return own;
            }
            set => sharedMaterial = own = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }
}
