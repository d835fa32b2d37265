// Stand-in for Unity's engine (UnityEngine): box, sphere and capsule colliders. Written from the game's calls; not Unity's code.
using System;

namespace UnityEngine
{
    /// <summary>A collider takes part in physics while enabled on an active object; its shape follows its transform (position, rotation, lossy scale).</summary>
    public abstract class Collider : Component
    {
        bool m_Enabled = true;
        [NonSerialized] internal bool m_Registered;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }

        /// <summary>The rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    foreach (var c in t.gameObject.m_Components)
                        if (c is Rigidbody rb && !rb.m_Destroyed) return rb;
                return null;
            }
        }

        public Bounds bounds
        {
            get
            {
                if (!m_Enabled || !m_Registered) return new Bounds(transform.position, Vector3.zero);
                GetShape(out var b);
                return b;
            }
        }

        internal abstract Shape WorldShape();

        // The world shape is kept until the collider's values or a local pose along its transform chain change.
        [NonSerialized] internal bool m_ShapeValid;
        [NonSerialized] Shape m_Shape;
        [NonSerialized] Bounds m_Bounds;
        [NonSerialized] Transform[] m_Chain;
        [NonSerialized] Vector3[] m_ChainPosition, m_ChainScale;
        [NonSerialized] Quaternion[] m_ChainRotation;

        internal Shape GetShape(out Bounds worldBounds)
        {
            if (!Fresh())
            {
                m_Shape = WorldShape();
                m_Bounds = m_Shape.bounds;
                int depth = 0;
                for (var t = transform; t != null; t = t.parent) depth++;
                if (m_Chain == null || m_Chain.Length != depth)
                {
                    m_Chain = new Transform[depth];
                    m_ChainPosition = new Vector3[depth];
                    m_ChainScale = new Vector3[depth];
                    m_ChainRotation = new Quaternion[depth];
                }
                int i = 0;
                for (var t = transform; t != null; t = t.parent, i++)
                {
                    m_Chain[i] = t;
                    m_ChainPosition[i] = t.localPosition;
                    m_ChainRotation[i] = t.localRotation;
                    m_ChainScale[i] = t.localScale;
                }
                m_ShapeValid = true;
            }
            worldBounds = m_Bounds;
            return m_Shape;
        }

        bool Fresh()
        {
            if (!m_ShapeValid) return false;
            int i = 0;
            for (var t = transform; t != null; t = t.parent, i++)
                if (i >= m_Chain.Length || !ReferenceEquals(m_Chain[i], t) || !t.localPosition.Equals(m_ChainPosition[i])
                    || !t.localRotation.Equals(m_ChainRotation[i]) || !t.localScale.Equals(m_ChainScale[i])) return false;
            return i == m_Chain.Length;
        }

        internal bool Live => m_Registered && m_Enabled && !m_Destroyed;

        void OnEnable() => Physics.Register(this);
        void OnDisable() => Physics.Unregister(this);

        internal override void OnDestroyed()
        {
            Physics.Unregister(this);
            base.OnDestroyed();
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set { m_Center = value; m_ShapeValid = false; } }
        public Vector3 size { get => m_Size; set { m_Size = value; m_ShapeValid = false; } }

        internal override Shape WorldShape()
        {
            var t = transform;
            return Shape.Box(t.TransformPoint(center), t.rotation, Vector3.Scale(Abs(t.lossyScale), Abs(size)) * 0.5f);
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set { m_Center = value; m_ShapeValid = false; } }
        public float radius { get => m_Radius; set { m_Radius = value; m_ShapeValid = false; } }

        internal override Shape WorldShape()
        {
            var t = transform;
            var s = Abs(t.lossyScale);
            var c = t.TransformPoint(center);
            return Shape.Round(c, c, Math.Abs(radius) * Mathf.Max(s.x, s.y, s.z));
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;
        int m_Direction = 1;

        public Vector3 center { get => m_Center; set { m_Center = value; m_ShapeValid = false; } }
        public float radius { get => m_Radius; set { m_Radius = value; m_ShapeValid = false; } }
        public float height { get => m_Height; set { m_Height = value; m_ShapeValid = false; } }
        /// <summary>The axis the capsule runs along: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get => m_Direction; set { m_Direction = value; m_ShapeValid = false; } }

        internal override Shape WorldShape()
        {
            var t = transform;
            var s = Abs(t.lossyScale);
            int d = Mathf.Clamp(direction, 0, 2);
            float r = Math.Abs(radius) * Math.Max(s[(d + 1) % 3], s[(d + 2) % 3]);
            float halfLine = Math.Max(0f, Math.Abs(height) * s[d] * 0.5f - r);
            var axis = t.rotation * (d == 0 ? Vector3.right : d == 1 ? Vector3.up : Vector3.forward);
            var c = t.TransformPoint(center);
            return Shape.Round(c - axis * halfLine, c + axis * halfLine, r);
        }
    }
}
