using MIBENIX.Race;
using UnityEngine;
using Xunit;

namespace MIBENIX.Tests
{
    public class CircuitTests
    {
        public CircuitTests() => Engine.Reset();

        [Fact]
        public void RebuildCacheCountsGatesAndKeepsTheMainRouteGate()
        {
            var circuit = TestCircuit.Ring(radius: 50f, nodes: 60, gates: 4);
            Assert.Equal(4, circuit.CheckpointCount);
            Assert.Equal(60, circuit.RacingLineCount);
            Assert.Equal(0, circuit.GetCheckpoint(4).index);
            Assert.Equal(3, circuit.GetCheckpoint(-1).index);

            // A branch gate sharing index 1 does not displace the main-route gate.
            var branch = new GameObject("Branch1").AddComponent<Checkpoint>();
            branch.index = 1;
            branch.onMainRoute = false;
            var main1 = circuit.GetCheckpoint(1);
            circuit.checkpoints.Insert(0, branch);
            circuit.checkpoints.Add(null);
            circuit.RebuildCache();
            Assert.Same(main1, circuit.GetCheckpoint(1));
            Assert.Equal(4, circuit.CheckpointCount);
        }

        [Fact]
        public void LocateFindsNodeSideAndDistance()
        {
            var circuit = TestCircuit.Ring(radius: 50f, nodes: 60);
            var main = circuit.Main;
            // Two metres to the right of node 15 (the top of the ring, heading +X).
            var right = main.Right(15);
            var at = circuit.Locate(main.points[15] + right * 2f + Vector3.up * 0.5f, TrackPosition.None);
            Assert.True(at.valid);
            Assert.Equal(15, at.index);
            Assert.Equal(2f, at.lateral, 2);
            Assert.Equal(0.5f, at.verticalOffset, 2);
            Assert.Equal(main.distance[15], at.mainDistance, 2);
            Assert.Equal(1f, Vector3.Dot(main.Forward(15), Vector3.right), 3);

            // With a hint the search stays local and still follows the car.
            var next = circuit.Locate(main.points[17], at);
            Assert.Equal(17, next.index);

            // Without baked distances the node is found on the summed segment lengths.
            main.distance = new float[0];
            circuit.RebuildCache();
            Assert.Equal(15, circuit.MainIndexAt(circuit.DistanceAtNode(15)));

            // An empty circuit gives an invalid position.
            var empty = new GameObject("Empty").AddComponent<TrackCircuit>();
            Assert.False(empty.Locate(Vector3.zero, TrackPosition.None).valid);
        }
    }
}
