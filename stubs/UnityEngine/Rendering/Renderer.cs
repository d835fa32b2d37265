// Stand-in for Unity's engine (UnityEngine): renderers, LOD groups and gizmos; they draw nothing and keep what is set. Written from the game's calls; not Unity's code.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [NonSerialized] MaterialPropertyBlock m_Block;
        [NonSerialized] Material m_Instance;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>The renderer's own material: on first use a copy of the shared one (as Unity does), which then becomes the shared one.</summary>
        public Material material
        {
            get
            {
                if (m_Instance != null && sharedMaterial == m_Instance) return m_Instance;
                var src = sharedMaterial;
                m_Instance = src != null ? new Material(src) { name = src.name + " (Instance)" } : new Material(Shader.Find("Standard")) { name = "Default-Material (Instance)" };
                sharedMaterial = m_Instance;
                return m_Instance;
            }
            set { sharedMaterial = value; m_Instance = value; }
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>World-space box around what it draws (a mesh renderer's mesh; otherwise a point at the transform).</summary>
        public Bounds bounds => LocalBounds() is Bounds local ? ToWorld(local) : new Bounds(transform.position, Vector3.zero);
        internal virtual Bounds? LocalBounds() => null;

        Bounds ToWorld(Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (m_Block != null) m_Block.CopyTo(properties);
            else properties.Clear();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block ??= new MaterialPropertyBlock();
            properties.CopyTo(m_Block);
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds() => GetComponent<MeshFilter>()?.sharedMesh is Mesh m && m != null ? m.bounds : (Bounds?)null;
    }

    /// <summary>
    /// No bounds override exists here, so a LineRenderer's bounds stays a zero-size box at the
    /// transform position. In Unity, a line renderer's bounds enclose the points of its line.
    /// </summary>
    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = Array.Empty<Vector3>();

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool emitting { get; set; } = true;
        /// <summary>Removes the trail's points (the stand-in lays none).</summary>
        public void Clear() { }
    }

    public sealed class LODGroup : Component
    {
        /// <summary>The level forced by ForceLOD; -1 when the group chooses for itself.</summary>
        internal int ForcedLOD { get; private set; } = -1;
        public void ForceLOD(int index) => ForcedLOD = index;
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// In this stub the body is empty and nothing is drawn. Unity draws the line as a gizmo in
        /// the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }
}
