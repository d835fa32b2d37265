/*
 * Builds a closed ring track for tests. It samples evenly spaced points on a circle, bakes them
 * into one main route, then puts a numbered trigger gate at evenly spaced nodes of that route.
 * Each gate takes its position, yaw and distance from the baked route's arrays, so baking has to
 * happen before any gate is made.
 */
using System.Collections.Generic;
using MIBENIX.Race;
using UnityEngine;
using UnityPlayer;

namespace MIBENIX.Tests
{
    /// <summary>A small closed circuit for tests: a ring of nodes with its arrays baked and numbered gates.</summary>
    static class TestCircuit
    {
        public static TrackCircuit Ring(float radius = 50f, int nodes = 60, int gates = 4)
        {
            // Clockwise seen from above, from (-radius, 0, 0) heading +Z, baked as the placeholder tracks are.
            var points = new List<Vector3>();
            for (int i = 0; i < nodes; i++)
            {
                float a = 2f * Mathf.PI * i / nodes;
                // At a = 0 the point is (-radius, 0, 0). A quarter of the way round, for example
                // node 15 of 60, it is (0, 0, radius).
                points.Add(new Vector3(-radius * Mathf.Cos(a), 0f, radius * Mathf.Sin(a)));
            }
            var main = RouteBaker.BakeMain(points, 8f);

            var go = new GameObject("Circuit");
            var circuit = go.AddComponent<TrackCircuit>();
            circuit.routes = new List<TrackRoute> { main };
            for (int g = 0; g < gates; g++)
            {
                // Integer division spreads the gates out. With 60 nodes and 4 gates they land on
                // nodes 0, 15, 30 and 45, and gate 0 is the finish line.
                int node = g * nodes / gates;
                var gate = new GameObject("Gate" + g);
                gate.transform.SetParent(go.transform, false);
                gate.transform.SetPositionAndRotation(main.points[node], Quaternion.Euler(0f, main.heading[node], 0f));
                var box = gate.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = new Vector3(20f, 6f, 1f);
                var cp = gate.AddComponent<Checkpoint>();
                cp.index = g;
                cp.mainDistance = main.mainDistance[node];
                cp.isFinishLine = g == 0;
                circuit.checkpoints.Add(cp);
            }
            circuit.RebuildCache();
            return circuit;
        }
    }
}
