// Stand-in for Unity's engine (UnityEngine): the rigidbody, integrated at each fixed step. Written from the game's calls; not Unity's code.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A body moved by the physics step: gravity, the forces and torques added since the last step,
    /// damping, then velocity, written to its transform. Rotation turns about the centre of mass; the
    /// inertia is that of a solid box around its colliders. Kinematic bodies are not moved.
    /// </summary>
    public class Rigidbody : Component
    {
        float m_Mass = 1f;
        Vector3 m_CenterOfMass;
        bool m_CenterOfMassSet;

        [NonSerialized] internal bool m_Registered;
        [NonSerialized] Vector3 m_Velocity, m_AngularVelocity;
        [NonSerialized] Vector3 m_Acceleration, m_DeltaV, m_AngularAcceleration, m_DeltaW;
        [NonSerialized] internal Vector3 m_StepMotion;
        [NonSerialized] int m_CacheStep = -1, m_CacheVersion = -1;
        [NonSerialized] Vector3 m_BoxCenter, m_BoxSize = Vector3.one;

        public float mass { get => m_Mass; set => m_Mass = Math.Max(1e-7f, value); }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;

        public Vector3 linearVelocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }

        /// <summary>Local to the body, not scaled; worked out from the colliders until it is set.</summary>
        public Vector3 centerOfMass
        {
            // Until it is set, this is the centre of the box around the colliders. Unity instead
            // takes the centre of mass of the collider shapes themselves, so the two differ when
            // colliders vary in size or lie unevenly about the body.
            get { if (m_CenterOfMassSet) return m_CenterOfMass; UpdateBox(); return m_BoxCenter; }
            set { m_CenterOfMass = value; m_CenterOfMassSet = true; }
        }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_Acceleration += force / m_Mass; break;
                case ForceMode.Acceleration: m_Acceleration += force; break;
                case ForceMode.Impulse: m_DeltaV += force / m_Mass; break;
                case ForceMode.VelocityChange: m_DeltaV += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_AngularAcceleration += ApplyInverseInertia(torque); break;
                case ForceMode.Acceleration: m_AngularAcceleration += torque; break;
                case ForceMode.Impulse: m_DeltaW += ApplyInverseInertia(torque); break;
                case ForceMode.VelocityChange: m_DeltaW += torque; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - WorldCenterOfMass(), force), mode);
        }

        internal Vector3 WorldCenterOfMass() => transform.position + transform.rotation * centerOfMass;

        /// <summary>The box around the body's colliders in its own (unscaled) frame, worked out once a step.</summary>
        void UpdateBox()
        {
            if (m_CacheStep == Physics.s_StepCount && m_CacheVersion == Physics.s_Version) return;
            m_CacheStep = Physics.s_StepCount;
            m_CacheVersion = Physics.s_Version;
            var t = transform;
            var inv = Quaternion.Inverse(t.rotation);
            var origin = t.position;
            bool any = false;
            var box = new Bounds();
            foreach (var c in Physics.s_Colliders)
            {
                if (!c.Live || c.isTrigger || c.attachedRigidbody != this) continue;
                var s = c.GetShape(out _);
                Bounds local;
                if (s.isBox)
                {
                    var rel = Shape.Box(inv * (s.center - origin), inv * s.rotation, s.half);
                    local = rel.bounds;
                }
                else local = Shape.Round(inv * (s.a - origin), inv * (s.b - origin), s.radius).bounds;
                if (!any) { box = local; any = true; }
                else box.Encapsulate(local);
            }
            m_BoxCenter = any ? box.center : Vector3.zero;
            m_BoxSize = any ? Vector3.Max(box.size, new Vector3(0.01f, 0.01f, 0.01f)) : Vector3.one;
        }

        /// <summary>Turns a world torque into angular acceleration with the diagonal inertia of a solid box around the colliders.</summary>
        Vector3 ApplyInverseInertia(Vector3 torque)
        {
            UpdateBox();
            Vector3 s = m_BoxSize;
            float k = m_Mass / 12f;
            var inertia = new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
            var rot = transform.rotation;
            var local = Quaternion.Inverse(rot) * torque;
            return rot * new Vector3(local.x / inertia.x, local.y / inertia.y, local.z / inertia.z);
        }

        internal float inverseMass => isKinematic ? 0f : 1f / m_Mass;

        internal void Integrate(float dt)
        {
            if (isKinematic) { ClearForces(); return; }
            var t = transform;
            var rot = t.rotation;
            var com = centerOfMass;
            var worldCom = t.position + rot * com;

            m_Velocity += m_DeltaV + (m_Acceleration + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            m_Velocity *= 1f / (1f + dt * linearDamping);
            m_AngularVelocity += m_DeltaW + m_AngularAcceleration * dt;
            m_AngularVelocity *= 1f / (1f + dt * angularDamping);
            float w = m_AngularVelocity.magnitude;
            if (w > maxAngularVelocity) { m_AngularVelocity *= maxAngularVelocity / w; w = maxAngularVelocity; }
            ClearForces();

            m_StepMotion = m_Velocity * dt;
            worldCom += m_StepMotion;
            if (w > 1e-7f) rot = Quaternion.Normalize(Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, m_AngularVelocity / w) * rot);
            t.SetPositionAndRotation(worldCom - rot * com, rot);
        }

        void ClearForces() => m_Acceleration = m_DeltaV = m_AngularAcceleration = m_DeltaW = Vector3.zero;

        void OnEnable() => Physics.Register(this);
        void OnDisable() => Physics.Unregister(this);

        internal override void OnDestroyed()
        {
            Physics.Unregister(this);
            base.OnDestroyed();
        }
    }
}
