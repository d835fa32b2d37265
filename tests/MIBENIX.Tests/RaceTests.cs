using MIBENIX.Race;
using UnityEngine;
using Xunit;

namespace MIBENIX.Tests
{
    public class RaceTests
    {
        public RaceTests() => Engine.Reset();

        static RacerProgress Racer(string name, bool player, int start, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            var body = go.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            go.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 4f);
            var r = go.AddComponent<RacerProgress>();
            r.racerName = name;
            r.isPlayer = player;
            r.startPosition = start;
            return r;
        }

        [Fact]
        public void GatesOutOfOrderAreIgnored()
        {
            var circuit = TestCircuit.Ring(gates: 4);
            var r = Racer("CUT", false, 1, circuit.Main.points[58]);
            r.Circuit = circuit;
            r.BeginRace(1);
            r.NotifyCheckpoint(circuit.GetCheckpoint(2));
            r.NotifyCheckpoint(circuit.GetCheckpoint(0));
            Assert.Equal(0, r.CheckpointIndex);
            Assert.Equal(1, r.Lap);
            foreach (int g in new[] { 1, 1, 2, 3, 0 }) r.NotifyCheckpoint(circuit.GetCheckpoint(g));
            Assert.True(r.Finished);
            Assert.Equal(1, r.Lap);
        }
    }
}
