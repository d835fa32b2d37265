// Stand-in for Unity's engine (UnityEngine): the physics world: queries, the fixed step, contacts and triggers. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Plain physics. Each step moves the bodies, then finds the collider pairs that touch, where one side
    /// has a rigidbody: a trigger pair gets OnTriggerEnter/Stay/Exit; a solid pair with a moving body is
    /// pushed apart along the axis of least overlap, loses its approaching velocity and gets
    /// OnCollisionEnter/Stay/Exit. Messages go to each collider's object and to its rigidbody's object.
    /// </summary>
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        /// <summary>Pairs this close (or overlapping) still count as touching, so a resting contact stays.</summary>
        const float ContactOffset = 0.01f;

        static readonly Vector3 s_DefaultGravity = new Vector3(0f, -9.81f, 0f);
        public static Vector3 gravity { get; set; } = s_DefaultGravity;

        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();
        static Dictionary<(int, int), Pair> s_Touching = new Dictionary<(int, int), Pair>();
        static Dictionary<(int, int), Pair> s_Next = new Dictionary<(int, int), Pair>();
        static readonly List<Entry> s_Entries = new List<Entry>();
        internal static int s_StepCount, s_Version;

        static Physics()
        {
            Engine.OnPhysicsStep += Simulate;
            Engine.OnReset += ResetState;
        }

        static void ResetState()
        {
            gravity = s_DefaultGravity;
            s_Ignored.Clear();
            s_Touching.Clear();
            s_Next.Clear();
            foreach (var c in s_Colliders) c.m_Registered = false;
            foreach (var b in s_Bodies) b.m_Registered = false;
            s_Colliders.Clear();
            s_Bodies.Clear();
            s_Version++;
        }

        // ---------------------------------------------------------------- registry
        internal static void Register(Collider c)
        {
            if (c.m_Registered) return;
            c.m_Registered = true;
            s_Colliders.Add(c);
            s_Version++;
        }

        internal static void Unregister(Collider c)
        {
            if (!c.m_Registered) return;
            c.m_Registered = false;
            s_Colliders.Remove(c);
            s_Ignored.RemoveWhere(p => p.Item1 == c.GetInstanceID() || p.Item2 == c.GetInstanceID());
            s_Version++;
        }

        internal static void Register(Rigidbody rb)
        {
            if (rb.m_Registered) return;
            rb.m_Registered = true;
            s_Bodies.Add(rb);
            s_Version++;
        }

        internal static void Unregister(Rigidbody rb)
        {
            if (!rb.m_Registered) return;
            rb.m_Registered = false;
            s_Bodies.Remove(rb);
            s_Version++;
        }

        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        /// <summary>Stops (or restarts) contacts and triggers between the two colliders; forgotten when either is disabled.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null) return;
            if (ignore) s_Ignored.Add(Key(collider1, collider2));
            else s_Ignored.Remove(Key(collider1, collider2));
        }

        // ---------------------------------------------------------------- queries
        /// <summary>Registered colliders are those on active objects (OnEnable/OnDisable keep the list).</summary>
        static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q)
            => (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && c.Live;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, Math.Max(0f, radius), direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit of a ray swept by a sphere; colliders the cast starts inside are not reported.</summary>
        static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            float len = direction.magnitude;
            if (len < 1e-9f || maxDistance < 0f) return false;
            var d = direction / len;
            float best = maxDistance;
            bool found = false;
            foreach (var c in s_Colliders)
            {
                if (!Accepts(c, layerMask, q)) continue;
                var s = c.GetShape(out var bounds);
                if (!Geometry.RayBounds(bounds, origin, d, radius, maxDistance)) continue;
                if (!Geometry.Cast(s, origin, d, radius, out float t, out var n) || t > best) continue;
                best = t;
                found = true;
                hitInfo = new RaycastHit { m_Collider = c, m_Distance = t, m_Normal = n, m_Point = origin + d * t - n * radius };
            }
            return found;
        }

        static void Overlapping(Shape shape, int layerMask, QueryTriggerInteraction q, List<Collider> into)
        {
            var bounds = shape.bounds;
            foreach (var c in s_Colliders)
            {
                if (!Accepts(c, layerMask, q)) continue;
                var s = c.GetShape(out var sb);
                if (!bounds.Intersects(sb)) continue;
                if (Geometry.Penetration(shape, s, out _, out _) > 0f) into.Add(c);
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            Overlapping(Shape.Round(position, position, radius), layerMask, queryTriggerInteraction, list);
            return list.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            Overlapping(Shape.Round(position, position, radius), layerMask, queryTriggerInteraction, list);
            int n = Math.Min(list.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = list[i];
            return n;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            var list = new List<Collider>();
            Overlapping(Shape.Box(center, orientation, Collider.Abs(halfExtents)), layerMask, queryTriggerInteraction, list);
            return list.Count > 0;
        }

        // ---------------------------------------------------------------- the step
        sealed class Entry
        {
            public Collider collider;
            public Rigidbody body;
            public bool dynamic;
            public Shape shape;
            public Bounds bounds;
        }

        sealed class Pair
        {
            public Collider a, b;
            public bool trigger;
            public Collision forA, forB;
        }

        /// <summary>One physics step of <paramref name="step"/> seconds: the engine's fixed step calls it.</summary>
        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            s_StepCount++;
            foreach (var rb in s_Bodies) rb.m_StepMotion = Vector3.zero;
            foreach (var rb in s_Bodies.ToArray())
                if (rb.m_Registered && !rb.m_Destroyed && rb.gameObject.activeInHierarchy) rb.Integrate(step);
            FindContacts();
            Dispatch();
        }

        static void FindContacts()
        {
            s_Entries.Clear();
            foreach (var c in s_Colliders)
            {
                if (!c.Live || !c.gameObject.activeInHierarchy) continue;
                var body = c.attachedRigidbody;
                if (body != null && (!body.m_Registered || !body.gameObject.activeInHierarchy)) body = null;
                var shape = c.GetShape(out var bounds);
                s_Entries.Add(new Entry { collider = c, body = body, dynamic = body != null && !body.isKinematic, shape = shape, bounds = bounds });
            }
            // Colliders with a body first: every pair with a body is then (i with a body, j after i).
            s_Entries.Sort((x, y) => (y.body != null).CompareTo(x.body != null));
            int withBody = s_Entries.FindLastIndex(e => e.body != null) + 1;
            s_Next.Clear();
            for (int i = 0; i < withBody; i++)
                for (int j = i + 1; j < s_Entries.Count; j++)
                {
                    Entry x = s_Entries[i], y = s_Entries[j];
                    if (x.body == y.body) continue;
                    bool trigger = x.collider.isTrigger || y.collider.isTrigger;
                    if (!trigger && !x.dynamic && !y.dynamic) continue;
                    var bx = x.bounds;
                    bx.Expand(ContactOffset * 2f);
                    if (!bx.Intersects(y.bounds)) continue;
                    var key = Key(x.collider, y.collider);
                    if (s_Ignored.Contains(key)) continue;
                    var motion = (x.body != null ? x.body.m_StepMotion : Vector3.zero) - (y.body != null ? y.body.m_StepMotion : Vector3.zero);
                    float depth = Geometry.Penetration(x.shape, y.shape, out var normal, out var point, motion);
                    if (trigger)
                    {
                        if (depth > 0f) s_Next[key] = new Pair { a = x.collider, b = y.collider, trigger = true };
                        continue;
                    }
                    if (depth < -ContactOffset) continue;
                    s_Next[key] = Resolve(x, y, depth, normal, point);
                }
        }

        /// <summary>Pushes the pair apart (the moving side, or both by their masses) and removes the velocity with which they approach.</summary>
        static Pair Resolve(Entry x, Entry y, float depth, Vector3 n, Vector3 point)
        {
            // The approaching velocity along the normal is removed and nothing else, so contacts
            // never bounce and never slow a sliding body, whereas Unity applies the colliders'
            // physic materials, whose friction and bounciness do both.
            Rigidbody bx = x.body, by = y.body;
            Vector3 vx = bx != null ? bx.linearVelocity : Vector3.zero, vy = by != null ? by.linearVelocity : Vector3.zero;
            float ix = x.dynamic ? bx.inverseMass : 0f, iy = y.dynamic ? by.inverseMass : 0f, total = ix + iy;
            float j = 0f;
            if (depth > 0f)
            {
                if (ix > 0f) Move(bx, n * (depth * ix / total));
                if (iy > 0f) Move(by, -n * (depth * iy / total));
                float approach = Vector3.Dot(vx - vy, n);
                if (approach < 0f)
                {
                    j = -approach / total;
                    if (ix > 0f) bx.linearVelocity += n * (j * ix);
                    if (iy > 0f) by.linearVelocity -= n * (j * iy);
                }
            }
            return new Pair
            {
                a = x.collider, b = y.collider,
                forA = MakeCollision(y.collider, vy - vx, n * j, point, n, -depth),
                forB = MakeCollision(x.collider, vx - vy, -n * j, point, -n, -depth),
            };
        }

        /// <summary>
        /// Each collision reports a single contact point, whereas Unity can report several contact
        /// points for one colliding pair.
        /// </summary>
        static Collision MakeCollision(Collider other, Vector3 relative, Vector3 impulse, Vector3 point, Vector3 normal, float separation)
            => new Collision
            {
                m_Other = other, m_RelativeVelocity = relative, m_Impulse = impulse,
                m_Contacts = new[] { new ContactPoint { m_Point = point, m_Normal = normal, m_Separation = separation } },
            };

        static void Move(Rigidbody body, Vector3 delta)
        {
            body.transform.position += delta;
            foreach (var e in s_Entries)
                if (e.body == body)
                {
                    e.shape.Translate(delta);
                    var b = e.bounds;
                    b.center += delta;
                    e.bounds = b;
                }
        }

        // ---------------------------------------------------------------- messages
        static void Dispatch()
        {
            var previous = s_Touching;
            s_Touching = s_Next;
            s_Next = previous;
            foreach (var kv in s_Touching)
            {
                var p = kv.Value;
                bool stay = previous.ContainsKey(kv.Key);
                if (p.trigger) SendTrigger(p, stay ? "OnTriggerStay" : "OnTriggerEnter");
                else SendCollision(p, stay ? "OnCollisionStay" : "OnCollisionEnter", p.forA, p.forB);
            }
            foreach (var kv in previous)
            {
                var p = kv.Value;
                if (s_Touching.ContainsKey(kv.Key) || !Valid(p.a) || !Valid(p.b)) continue;
                if (p.trigger) SendTrigger(p, "OnTriggerExit");
                else SendCollision(p, "OnCollisionExit", Parted(p.forA), Parted(p.forB));
            }
            previous.Clear();
        }

        static bool Valid(Collider c) => c.Live && c.gameObject.activeInHierarchy;

        static Collision Parted(Collision c)
            => new Collision { m_Other = c.m_Other, m_RelativeVelocity = c.m_RelativeVelocity };

        static void SendTrigger(Pair p, string message)
        {
            SendTo(p.a, message, p.b);
            SendTo(p.b, message, p.a);
        }

        static void SendCollision(Pair p, string message, Collision forA, Collision forB)
        {
            SendTo(p.a, message, forA);
            SendTo(p.b, message, forB);
        }

        /// <summary>To the collider's object and, when it is another, its rigidbody's object; disabled scripts get them too, as in Unity.</summary>
        static void SendTo(Collider receiver, string message, object arg)
        {
            if (receiver.m_Destroyed) return;
            var go = receiver.gameObject;
            SendTo(go, message, arg);
            var body = receiver.attachedRigidbody;
            if (body != null && body.gameObject != go) SendTo(body.gameObject, message, arg);
        }

        static void SendTo(GameObject go, string message, object arg)
        {
            if (go == null || !go.activeInHierarchy) return;
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour && !c.m_Destroyed) Engine.Send(c, message, arg);
        }
    }
}
