using System.Collections.Generic;
using MIBENIX.Core;
using MIBENIX.Race;
using UnityEngine;
using Xunit;

namespace MIBENIX.Tests
{
    public class RaceTests
    {
        public RaceTests()
        {
            Engine.Reset();
            // A load that an earlier test left half done would hold this countdown too.
            RaceManager.HoldCountdown = false;
        }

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
        public void OneRaceCountsDownLapsRanksAndPublishes()
        {
            var circuit = TestCircuit.Ring(radius: 50f, nodes: 60, gates: 4);
            var race = new GameObject("Race").AddComponent<RaceManager>();
            race.circuit = circuit;
            race.lapCount = 2;
            race.postRaceGrace = 1f;

            // Cars on the ring at arc length s; the grid is just behind the line.
            Vector3 On(float s) => new Vector3(-50f * Mathf.Cos(s / 50f), 0f, 50f * Mathf.Sin(s / 50f));
            float lap = circuit.TotalLength, sa = -6f, sb = -12f;
            var you = Racer("YOU", true, 1, On(sa));
            var rival = Racer("RIVAL", false, 2, On(sb));
            race.RegisterRacer(you);
            race.RegisterRacer(rival);

            var ticks = new List<int>();
            race.OnCountdownTick += ticks.Add;
            race.BeginRace();
            Engine.Frame();
            Assert.Equal(RacePhase.Countdown, race.Phase);
            Engine.Run(3.1f);
            Assert.Equal(new[] { 3, 2, 1, 0 }, ticks);
            Assert.Equal(RacePhase.Racing, race.Phase);

            // The player drives 30 m/s, the rival 15: both pass the gates in order.
            bool checkedHalfway = false;
            for (int frame = 0; !you.Finished; frame++)
            {
                Assert.True(frame < 3000, "the player never finished");
                you.transform.position = On(sa += 0.5f);
                rival.transform.position = On(sb += 0.25f);
                Engine.Frame();
                if (!checkedHalfway && sa > lap * 1.5f)
                {
                    checkedHalfway = true;
                    Assert.Equal(2, you.Lap);
                    Assert.Equal(1, rival.Lap);
                    Assert.Equal(1, you.Position);
                    Assert.Equal(2, rival.Position);
                }
            }
            Assert.True(checkedHalfway);
            Assert.Equal(2, you.Lap);
            Assert.True(you.BestLapTime > 0f);

            // The rival is still out when the grace runs out: results are published unfinished.
            Engine.Run(1.5f);
            Assert.Equal(RacePhase.PostRace, race.Phase);
            Assert.Equal(new[] { "YOU", "RIVAL" }, RaceResults.Entries.ConvertAll(e => e.racerName));
            Assert.True(RaceResults.Entries[0].finished);
            Assert.False(RaceResults.Entries[1].finished);
            Assert.Equal(1, RaceResults.PlayerPosition);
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
