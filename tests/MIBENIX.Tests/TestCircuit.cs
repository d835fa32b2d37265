using System.Collections.Generic;
using System.Linq;
using MIBENIX.Race;
using UnityEngine;

namespace MIBENIX.Tests
{
    /// <summary>A small closed circuit for tests: a ring of nodes with its arrays baked and numbered gates.</summary>
    static class TestCircuit
    {
        public static TrackCircuit Ring(float radius = 50f, int nodes = 60, int gates = 4)
        {
            var main = new TrackRoute { name = "Main", kind = "Main" };
            var points = new Vector3[nodes];
            var heading = new float[nodes];
            var distance = new float[nodes];
            float step = 2f * Mathf.PI * radius / nodes;
            for (int i = 0; i < nodes; i++)
            {
                // Clockwise seen from above, from (-radius, 0, 0) heading +Z.
                float a = 2f * Mathf.PI * i / nodes;
                points[i] = new Vector3(-radius * Mathf.Cos(a), 0f, radius * Mathf.Sin(a));
                heading[i] = a * Mathf.Rad2Deg;
                distance[i] = i * step;
            }
            main.points = points;
            main.heading = heading;
            main.distance = distance;
            main.mainDistance = distance;
            main.halfWidth = Enumerable.Repeat(8f, nodes).ToArray();
            main.length = nodes * step;

            var go = new GameObject("Circuit");
            var circuit = go.AddComponent<TrackCircuit>();
            circuit.routes = new List<TrackRoute> { main };
            for (int g = 0; g < gates; g++)
            {
                int node = g * nodes / gates;
                var gate = new GameObject("Gate" + g);
                gate.transform.SetParent(go.transform, false);
                gate.transform.SetPositionAndRotation(points[node], Quaternion.Euler(0f, heading[node], 0f));
                var box = gate.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = new Vector3(20f, 6f, 1f);
                var cp = gate.AddComponent<Checkpoint>();
                cp.index = g;
                cp.mainDistance = distance[node];
                cp.isFinishLine = g == 0;
                circuit.checkpoints.Add(cp);
            }
            circuit.RebuildCache();
            return circuit;
        }
    }
}
