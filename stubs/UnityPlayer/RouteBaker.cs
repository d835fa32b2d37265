// Stand-in for Unity's player: the track tools' bake for the placeholder tracks: a closed main route's arrays from its centreline.
using System.Collections.Generic;
using System.Linq;
using MIBENIX.Race;
using UnityEngine;

namespace UnityPlayer
{
    public static class RouteBaker
    {
        /// <summary>Lateral acceleration the advised corner speeds assume, m/s².</summary>
        const float CornerGrip = 12f;

        /// <summary>The Main route through <paramref name="points"/>, a closed loop: headings, distances and speed hints baked.</summary>
        public static TrackRoute BakeMain(IList<Vector3> points, float halfWidth)
        {
            int n = points.Count;
            var route = new TrackRoute
            {
                name = "Main",
                kind = "Main",
                points = points.ToArray(),
                halfWidth = Enumerable.Repeat(halfWidth, n).ToArray(),
                heading = new float[n],
                distance = new float[n],
                speedHint = new float[n],
            };
            float length = 0f;
            for (int i = 0; i < n; i++)
            {
                route.distance[i] = length;
                length += Vector3.Distance(points[i], points[(i + 1) % n]);
                Vector3 t = points[(i + 1) % n] - points[(i + n - 1) % n];
                route.heading[i] = Mathf.Repeat(Mathf.Atan2(t.x, t.z) * Mathf.Rad2Deg, 360f);
            }
            route.length = length;
            route.mainDistance = (float[])route.distance.Clone();

            // Radius from the turn between the nodes two either side, over the arc between them.
            for (int i = 0; i < n; i++)
            {
                int a = (i + n - 2) % n, b = (i + 2) % n;
                float turn = Mathf.Abs(Mathf.DeltaAngle(route.heading[a], route.heading[b])) * Mathf.Deg2Rad;
                float arc = Mathf.Repeat(route.distance[b] - route.distance[a], length);
                float radius = turn < 1e-4f ? 10000f : arc / turn;
                route.speedHint[i] = Mathf.Clamp(Mathf.Sqrt(CornerGrip * radius) * 3.6f, 60f, 260f);
            }
            return route;
        }

        /// <summary>
        /// A loop round the rectangle of half sizes <paramref name="a"/> (x) and <paramref name="b"/> (z) with
        /// corners of <paramref name="radius"/>: from half-way up its left side heading +Z, clockwise seen
        /// from above, on flat ground at y = 0, a node about every <paramref name="spacing"/> metres.
        /// </summary>
        public static List<Vector3> RoundedRectangle(float a, float b, float radius, float spacing)
        {
            var outline = new List<Vector3> { new Vector3(-a - radius, 0f, 0f) };
            void Corner(float cx, float cz, float from)
            {
                for (int k = 0; k <= 16; k++)
                {
                    float t = (from - 90f * k / 16f) * Mathf.Deg2Rad;
                    outline.Add(new Vector3(cx + radius * Mathf.Cos(t), 0f, cz + radius * Mathf.Sin(t)));
                }
            }
            Corner(-a, b, 180f);
            Corner(a, b, 90f);
            Corner(a, -b, 0f);
            Corner(-a, -b, -90f);
            return Resample(outline, spacing);
        }

        /// <summary>Evenly spaced nodes along a closed polyline, starting at its first point.</summary>
        static List<Vector3> Resample(List<Vector3> loop, float spacing)
        {
            int m = loop.Count;
            float Seg(int i) => Vector3.Distance(loop[i], loop[(i + 1) % m]);
            float perimeter = 0f;
            for (int i = 0; i < m; i++) perimeter += Seg(i);

            int n = Mathf.Max(8, Mathf.RoundToInt(perimeter / spacing));
            float step = perimeter / n;
            var nodes = new List<Vector3>(n);
            int seg = 0;
            float segStart = 0f;
            for (int k = 0; k < n; k++)
            {
                float s = k * step;
                while (seg < m - 1 && segStart + Seg(seg) < s) { segStart += Seg(seg); seg++; }
                float len = Seg(seg);
                nodes.Add(Vector3.Lerp(loop[seg], loop[(seg + 1) % m], len > 0f ? (s - segStart) / len : 0f));
            }
            return nodes;
        }
    }
}
