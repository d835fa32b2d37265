// Stand-in for Unity's engine (UnityEngine): what a hit or a contact reports. Written from the game's calls; not Unity's code.
namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : m_Collider != null ? m_Collider.transform : null;
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Separation;

        public Vector3 point => m_Point;
        /// <summary>Points toward the body that receives the collision.</summary>
        public Vector3 normal => m_Normal;
        public float separation => m_Separation;
    }

    /// <summary>One collider pair's contact as one side sees it: the other collider, its body, their relative velocity.</summary>
    public class Collision
    {
        internal Collider m_Other;
        internal Vector3 m_RelativeVelocity, m_Impulse;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Collider collider => m_Other;
        public Rigidbody rigidbody => m_Other != null ? m_Other.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : m_Other != null ? m_Other.transform : null;
        public GameObject gameObject => transform != null ? transform.gameObject : null;
        /// <summary>The other side's velocity less this side's, at the moment of contact.</summary>
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public Vector3 impulse => m_Impulse;
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }
}
