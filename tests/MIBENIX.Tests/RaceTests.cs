/*
 * Unit-tests the race rules on pieces built by hand instead of scenes: a ring circuit from
 * TestCircuit, kinematic racers, a bare RaceManager, an AI kart moved by hand and a BoostSystem.
 * The constructor resets the Engine, and xUnit creates a new class instance for every test, so
 * each test starts from a fresh engine.
 */
using System.Linq;
using MIBENIX.AI;
using MIBENIX.Core;
using MIBENIX.Race;
using MIBENIX.Vehicle;
using UnityEngine;
using UnityPlayer;
using Xunit;

namespace MIBENIX.Tests
{
    public class RaceTests
    {
        public RaceTests() => Engine.Reset();

        /// <summary>
        /// The body is kinematic with no gravity, so the racer stays exactly where it is placed.
        /// The 2 by 1 by 4 box gives it a car-sized collider, and start is its grid slot.
        /// </summary>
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
            // Gate 2 arrives before gate 1 and gate 0 before the lap is done, so both are ignored:
            // the index stays 0 and the lap stays 1.
            r.NotifyCheckpoint(circuit.GetCheckpoint(2));
            r.NotifyCheckpoint(circuit.GetCheckpoint(0));
            Assert.Equal(0, r.CheckpointIndex);
            Assert.Equal(1, r.Lap);
            // The repeated gate 1 is ignored. Gates 1, 2, 3 and then 0 complete the lap, and the
            // racer finishes without the lap count rising.
            foreach (int g in new[] { 1, 1, 2, 3, 0 }) r.NotifyCheckpoint(circuit.GetCheckpoint(g));
            Assert.True(r.Finished);
            Assert.Equal(1, r.Lap);
        }

        [Fact]
        public void ASecondRaceOnTheSameManagerCompletesWhenTheHumanFinishesLast()
        {
            var circuit = TestCircuit.Ring(gates: 4);
            var race = new GameObject("Race").AddComponent<RaceManager>();
            race.circuit = circuit;
            race.lapCount = 1;
            // With no countdown and no post-race grace, 0.1 s is enough for the race to complete.
            race.countdownSeconds = 0f;
            race.postRaceGrace = 0f;
            RaceManager.HoldCountdown = false;
            var cpu = Racer("CPU", false, 1, circuit.Main.points[58]);
            var you = Racer("YOU", true, 2, circuit.Main.points[57]);
            race.RegisterRacer(cpu);
            race.RegisterRacer(you);
            int completed = 0;
            race.OnRaceComplete += () => completed++;
            // The same manager is started twice, and each run must raise OnRaceComplete once more.
            // The human crosses the gates after the CPU, so the human finishes last.
            for (int run = 1; run <= 2; run++)
            {
                race.BeginRace();
                foreach (var r in new[] { cpu, you })
                    foreach (int g in new[] { 0, 1, 2, 3, 0 }) r.NotifyCheckpoint(circuit.GetCheckpoint(g));
                Engine.Run(0.1f);
                Assert.Equal(run, completed);
            }
        }

        [Fact]
        public void AnAiKartDecidesAForkAgainOnEachLap()
        {
            var circuit = TestCircuit.Ring(radius: 50f, nodes: 60);
            var main = circuit.Main;
            // A shortcut 30 m outside the ring from node 38 to node 46.
            int[] along = Enumerable.Range(38, 9).ToArray();
            circuit.routes.Add(new TrackRoute
            {
                name = "Cut", kind = "Shortcut",
                joinFrom = main.distance[38], joinTo = main.distance[46],
                points = along.Select(k => main.points[k] * 1.6f).ToArray(),
                mainDistance = along.Select(k => main.distance[k]).ToArray(),
            });
            // The cache is rebuilt after the route is added, so the circuit knows about the new
            // branch.
            circuit.RebuildCache();
            var car = Object.Instantiate(Placeholders.Cars[0]);
            car.GetComponent<Rigidbody>().isKinematic = true;
            var ai = car.AddComponent<RaceAI>();
            ai.circuit = circuit;
            ai.profile = Placeholders.Difficulties[0];
            // Forcing the branch makes the choice predictable. The finally block clears this
            // static, so later tests get the normal choice.
            RaceAI.ForceBranch = "Cut";
            try
            {
                // Two laps along the main line: each lap the fork comes into view and is planned.
                for (int lap = 0; lap < 2; lap++)
                {
                    bool planned = false;
                    for (int k = 0; k < 60; k++)
                    {
                        car.transform.position = main.points[k] + Vector3.up * 0.5f;
                        Engine.Run(0.05f);
                        // The plan for branch 1 must appear before node 38 on each lap and be
                        // cleared to -1 past node 55, so the fork is decided again on the next
                        // lap.
                        if (k < 38) planned |= ai.PlannedBranch == 1;
                        if (k > 55) Assert.Equal(-1, ai.PlannedBranch);
                    }
                    Assert.True(planned, "lap " + (lap + 1));
                }
            }
            finally { RaceAI.ForceBranch = null; }
        }

        [Fact]
        public void ABoostGrantNeverShortensARunningBoost()
        {
            var boost = new GameObject("Car").AddComponent<BoostSystem>();
            // A 5 s item boost, which ignores the stack cap, followed by a 1 s pad boost must
            // still have 5 s left, checked to two decimal places.
            boost.Add(BoostSource.Item, 1f, 5f, ignoreStackCap: true);
            boost.Add(BoostSource.Pad, 1f, 1f);
            Assert.Equal(5f, boost.Remaining, 2);
        }
    }
}
