// Stand-in for Unity's engine (UnityEngine): the world-space shapes and the cast and overlap tests behind the plain physics. Written from the game's calls; not Unity's code.
using System;

namespace UnityEngine
{
    /// <summary>A collider in world space: an oriented box, or the points within <c>radius</c> of the segment a-b (a sphere when a == b, else a capsule).</summary>
    internal struct Shape
    {
        public bool isBox;
        public Vector3 center;
        public Quaternion rotation;
        public Vector3 half;
        public Vector3 a, b;
        public float radius;

        public static Shape Box(Vector3 center, Quaternion rotation, Vector3 half)
            => new Shape { isBox = true, center = center, rotation = rotation, half = half, a = center, b = center };

        public static Shape Round(Vector3 a, Vector3 b, float radius)
            => new Shape { center = (a + b) * 0.5f, rotation = Quaternion.identity, a = a, b = b, radius = radius };

        public Bounds bounds
        {
            get
            {
                if (!isBox)
                {
                    var r = new Vector3(radius, radius, radius);
                    var bb = new Bounds();
                    bb.SetMinMax(Vector3.Min(a, b) - r, Vector3.Max(a, b) + r);
                    return bb;
                }
                Vector3 x = rotation * Vector3.right, y = rotation * Vector3.up, z = rotation * Vector3.forward;
                var e = new Vector3(
                    Math.Abs(x.x) * half.x + Math.Abs(y.x) * half.y + Math.Abs(z.x) * half.z,
                    Math.Abs(x.y) * half.x + Math.Abs(y.y) * half.y + Math.Abs(z.y) * half.z,
                    Math.Abs(x.z) * half.x + Math.Abs(y.z) * half.y + Math.Abs(z.z) * half.z);
                return new Bounds(center, e * 2f);
            }
        }

        public void Translate(Vector3 d) { center += d; a += d; b += d; }
    }

    internal static class Geometry
    {
        const float Eps = 1e-6f;

        static Vector3 Unit(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

        // ------------------------------------------------------------ points
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < Eps) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        public static Vector3 ClosestOnBox(in Shape s, Vector3 p)
        {
            var l = Quaternion.Inverse(s.rotation) * (p - s.center);
            l = new Vector3(Mathf.Clamp(l.x, -s.half.x, s.half.x), Mathf.Clamp(l.y, -s.half.y, s.half.y), Mathf.Clamp(l.z, -s.half.z, s.half.z));
            return s.center + s.rotation * l;
        }

        /// <summary>Signed distance from p to the box (negative inside) and the outward normal at the nearest surface point.</summary>
        public static float BoxSigned(in Shape s, Vector3 p, out Vector3 normal)
        {
            var l = Quaternion.Inverse(s.rotation) * (p - s.center);
            var q = new Vector3(Mathf.Clamp(l.x, -s.half.x, s.half.x), Mathf.Clamp(l.y, -s.half.y, s.half.y), Mathf.Clamp(l.z, -s.half.z, s.half.z));
            var d = l - q;
            float m = d.magnitude;
            if (m > Eps) { normal = s.rotation * (d / m); return m; }
            float best = float.MaxValue;
            int axis = 1;
            for (int i = 0; i < 3; i++)
            {
                float pen = s.half[i] - Math.Abs(l[i]);
                if (pen < best) { best = pen; axis = i; }
            }
            normal = s.rotation * (Unit(axis) * (l[axis] >= 0f ? 1f : -1f));
            return -best;
        }

        public static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r);
            float s, t;
            if (a < Eps && e < Eps) { c1 = p1; c2 = p2; return; }
            if (a < Eps) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < Eps) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > Eps ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        /// <summary>The point of segment a-b deepest in (or nearest to) the box; the signed distance is convex along the segment.</summary>
        static Vector3 DeepestOnSegment(in Shape box, Vector3 a, Vector3 b)
        {
            if ((b - a).sqrMagnitude < Eps) return a;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (BoxSigned(box, Vector3.LerpUnclamped(a, b, m1), out _) <= BoxSigned(box, Vector3.LerpUnclamped(a, b, m2), out _)) hi = m2;
                else lo = m1;
            }
            return Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f);
        }

        // ------------------------------------------------------------ overlap
        /// <summary>
        /// How deep x and y overlap (negative: apart by about that much), the normal pointing from y toward x, and a contact point.
        /// <paramref name="motion"/> is how far x moved against y in the last step: two boxes that were apart before it are
        /// parted along the axis they closed on last, so a fast body is not pushed through or over a thin wall.
        /// </summary>
        public static float Penetration(in Shape x, in Shape y, out Vector3 normal, out Vector3 point, Vector3 motion = default)
        {
            if (!x.isBox && !y.isBox)
            {
                ClosestSegmentSegment(x.a, x.b, y.a, y.b, out var p, out var q);
                var d = p - q;
                float dist = d.magnitude;
                normal = dist > Eps ? d / dist : Fallback(x.center - y.center);
                float depth = x.radius + y.radius - dist;
                point = q + normal * (y.radius - depth * 0.5f);
                return depth;
            }
            if (!x.isBox) return RoundBox(x, y, out normal, out point);
            if (!y.isBox)
            {
                float depth = RoundBox(y, x, out normal, out point);
                normal = -normal;
                return depth;
            }
            return BoxBox(x, y, motion, out normal, out point);
        }

        static Vector3 Fallback(Vector3 d) => d.sqrMagnitude > Eps ? d.normalized : Vector3.up;

        static float RoundBox(in Shape round, in Shape box, out Vector3 normal, out Vector3 point)
        {
            var p = DeepestOnSegment(box, round.a, round.b);
            float sd = BoxSigned(box, p, out normal);
            point = p - normal * sd;
            return round.radius - sd;
        }

        static float BoxBox(in Shape x, in Shape y, Vector3 motion, out Vector3 normal, out Vector3 point)
        {
            Span<Vector3> ax = stackalloc Vector3[3];
            Span<Vector3> ay = stackalloc Vector3[3];
            for (int i = 0; i < 3; i++) { ax[i] = x.rotation * Unit(i); ay[i] = y.rotation * Unit(i); }
            Vector3 between = x.center - y.center, before = between - motion;
            float bestScore = float.MaxValue, bestDepth = 0f, lastEntry = -1f, entryDepth = 0f;
            bool apart = false;
            Vector3 entryNormal = Vector3.zero;
            normal = Vector3.up;
            for (int k = 0; k < 15; k++)
            {
                Vector3 l = k < 3 ? ax[k] : k < 6 ? ay[k - 3] : Vector3.Cross(ax[(k - 6) / 3], ay[(k - 6) % 3]);
                float len = l.magnitude;
                if (len < 1e-3f) continue;
                l /= len;
                float rx = 0f, ry = 0f;
                for (int i = 0; i < 3; i++)
                {
                    rx += x.half[i] * Math.Abs(Vector3.Dot(l, ax[i]));
                    ry += y.half[i] * Math.Abs(Vector3.Dot(l, ay[i]));
                }
                float along = Vector3.Dot(between, l), alongBefore = Vector3.Dot(before, l);
                float overlap = rx + ry - Math.Abs(along);
                if (overlap < 0f) apart = true;
                float overlapBefore = rx + ry - Math.Abs(alongBefore);
                if (overlapBefore < 0f)
                {
                    // The fraction of the step at which this axis closed; the last axis to close is where they met.
                    float side = alongBefore >= 0f ? 1f : -1f, signed = rx + ry - side * along;
                    float entry = overlapBefore / (overlapBefore - signed);
                    if (entry > lastEntry) { lastEntry = entry; entryDepth = signed; entryNormal = l * side; }
                }
                // Face axes are preferred over edge axes of about the same depth.
                float score = k < 6 ? overlap : overlap * 1.05f + 1e-3f;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestDepth = overlap;
                    normal = along >= 0f ? l : -l;
                }
            }
            if (!apart && lastEntry >= 0f) { normal = entryNormal; bestDepth = entryDepth; }
            var py = ClosestOnBox(y, x.center);
            var px = ClosestOnBox(x, py);
            point = (px + py) * 0.5f;
            return bestDepth;
        }

        // ------------------------------------------------------------ casts
        /// <summary>Sweeps a sphere of radius r (a ray when r is 0) from o along the unit direction d; no hit when it starts inside the shape.</summary>
        public static bool Cast(in Shape s, Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if (!s.isBox)
            {
                float rr = s.radius + r;
                if ((o - ClosestOnSegment(s.a, s.b, o)).sqrMagnitude < rr * rr) return false;
                return RayCapsule(o, d, s.a, s.b, rr, out t, out normal);
            }
            var inv = Quaternion.Inverse(s.rotation);
            Vector3 lo = inv * (o - s.center), ld = inv * d;
            var local = Box(Vector3.zero, Quaternion.identity, s.half);
            if (BoxSigned(local, lo, out _) < r) return false;
            bool hit = false;
            t = float.MaxValue;
            Vector3 ln = Vector3.zero;
            for (int i = 0; i < 3; i++)
                if (RayBox(lo, ld, s.half + Unit(i) * r, out float ti, out var ni) && ti < t) { t = ti; ln = ni; hit = true; }
            if (r > 0f)
                for (int i = 0; i < 3; i++)
                {
                    int j = (i + 1) % 3, k = (i + 2) % 3;
                    for (int sj = -1; sj <= 1; sj += 2)
                        for (int sk = -1; sk <= 1; sk += 2)
                        {
                            var c = Unit(j) * (s.half[j] * sj) + Unit(k) * (s.half[k] * sk);
                            Vector3 ea = c - Unit(i) * s.half[i], eb = c + Unit(i) * s.half[i];
                            if (RayCapsule(lo, ld, ea, eb, r, out float ti, out var ni) && ti < t) { t = ti; ln = ni; hit = true; }
                        }
                }
            normal = s.rotation * ln;
            return hit;
        }

        static Shape Box(Vector3 c, Quaternion q, Vector3 h) => Shape.Box(c, q, h);

        /// <summary>Ray against an axis-aligned box at the origin, from outside it.</summary>
        static bool RayBox(Vector3 o, Vector3 d, Vector3 half, out float t, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            t = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tmin) { tmin = t1; normal = Unit(i) * sign; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || float.IsNegativeInfinity(tmin)) return false;
            t = tmin;
            return true;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc < 0f || b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            normal = Fallback(o + d * t - c);
            return true;
        }

        /// <summary>Ray against the points within r of segment a-b, from outside them: the first entry into its side or either end sphere.</summary>
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            bool hit = false;
            t = float.MaxValue;
            normal = Vector3.zero;
            if (RaySphere(o, d, a, r, out float ta, out var na)) { t = ta; normal = na; hit = true; }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len < Eps) return hit;
            if (RaySphere(o, d, b, r, out float tb, out var nb) && tb < t) { t = tb; normal = nb; hit = true; }
            Vector3 u = ab / len, m = o - a;
            Vector3 dd = d - u * Vector3.Dot(d, u), mm = m - u * Vector3.Dot(m, u);
            float A = dd.sqrMagnitude, B = Vector3.Dot(mm, dd), C = mm.sqrMagnitude - r * r;
            if (A < 1e-9f || C < 0f) return hit;
            float disc = B * B - A * C;
            if (disc < 0f) return hit;
            float tc = (-B - (float)Math.Sqrt(disc)) / A;
            if (tc < 0f || tc >= t) return hit;
            Vector3 p = o + d * tc;
            float s = Vector3.Dot(p - a, u);
            if (s < 0f || s > len) return hit;
            t = tc;
            normal = (p - (a + u * s)) / r;
            return true;
        }

        /// <summary>Whether a ray (swept by r) from o along d can reach the bounds within maxDist.</summary>
        public static bool RayBounds(Bounds bounds, Vector3 o, Vector3 d, float r, float maxDist)
        {
            var e = bounds.extents + new Vector3(r, r, r);
            Vector3 lo = o - bounds.center;
            float tmin = 0f, tmax = maxDist;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(lo[i]) > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - lo[i]) / d[i], t2 = (e[i] - lo[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            return true;
        }
    }
}
