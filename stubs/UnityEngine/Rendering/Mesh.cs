// Stand-in for Unity's engine (UnityEngine): meshes and mesh filters. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keeps its vertex data; bounds follow the vertices when they are set or on RecalculateBounds.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector2[] m_UV = Array.Empty<Vector2>();
        int[] m_Triangles = Array.Empty<int>();

        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = Copy(value); }
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = Copy(value); }
        public Bounds bounds { get; set; }

        public void SetTriangles(List<int> triangles, int submesh) => m_Triangles = triangles.ToArray();
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>The filter's own mesh: made on first use (a copy of the shared one, as Unity does) and then shared.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Instanced && sharedMesh != null) return sharedMesh;
                var copy = sharedMesh != null ? Instantiate(sharedMesh) : new Mesh();
                if (sharedMesh != null) copy.name = sharedMesh.name + " Instance";
                sharedMesh = copy;
                m_Instanced = true;
                return copy;
            }
            set { sharedMesh = value; m_Instanced = value != null; }
        }
        [NonSerialized] bool m_Instanced;
    }
}
