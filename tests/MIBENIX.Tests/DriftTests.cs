using MIBENIX.UI;
using MIBENIX.Vehicle;
using UnityEngine;
using UnityPlayer;
using Xunit;

namespace MIBENIX.Tests
{
    public class DriftTests
    {
        readonly ScriptedVehicleInput _input = new ScriptedVehicleInput();
        DriftSession _session;

        public DriftTests()
        {
            Engine.Reset();
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Ground") }.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(2000f, 1f, 2000f);
        }

        ArcadeVehicleController Spawn(GameObject prefab)
        {
            var car = Object.Instantiate(prefab).GetComponent<ArcadeVehicleController>();
            car.Input = _input;
            return car;
        }

        /// <summary>The player's default car (the first placeholder prefab) in a session, up to speed.</summary>
        ArcadeVehicleController Start()
        {
            var car = Spawn(Placeholders.Cars[0]);
            _session = new GameObject("Drift").AddComponent<DriftSession>();
            _session.Begin(car, Placeholders.Cars, 0, Spawn);
            // Up to speed, settled on its wheels, before any drift.
            _input.throttle = 1f;
            Engine.Run(2f);
            return car;
        }

        void Drift(float steer, float seconds)
        {
            _input.handbrake = true;
            _input.steer = steer;
            Engine.Run(seconds);
            _input.handbrake = false;
            _input.steer = 0f;
        }

        [Fact]
        public void AChainBuildsWhileDriftingAndIsBankedWhenNoDriftFollows()
        {
            Start();
            Drift(1f, 1f);
            Assert.True(_session.Chaining);
            Assert.Equal(1, _session.Multiplier);
            float chain = _session.Chain;
            Assert.True(chain > 0f);

            // Within the grace the chain stays open and earns nothing.
            Engine.Run(_session.linkGrace - 0.2f);
            Assert.True(_session.Chaining);
            Assert.Equal(chain, _session.Chain);

            Engine.Run(0.4f);
            Assert.False(_session.Chaining);
            Assert.Equal(chain, _session.LastBanked);
            Assert.Equal(chain, _session.Total);
            Assert.Equal(chain, _session.Best);
            Assert.False(_session.LastWasCrash);
            Assert.InRange(Time.time - _session.BankedAt, 0f, 0.25f);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ADriftWithinTheGraceLinksAndRaisesTheMultiplierAndBestKeepsTheLargestChain()
        {
            Start();
            Drift(1f, 1f);
            Engine.Run(0.3f);
            Drift(-1f, 1f);
            Assert.True(_session.Chaining);
            Assert.Equal(2, _session.Multiplier);
            float linked = _session.Chain;
            Engine.Run(_session.linkGrace + 0.2f);
            Assert.Equal(linked, _session.Total);

            // A short lone drift opens a new chain at x1; the total adds it, the best stays.
            Drift(1f, 0.4f);
            Assert.Equal(1, _session.Multiplier);
            float lone = _session.Chain;
            Engine.Run(_session.linkGrace + 0.2f);
            Assert.True(lone > 0f && lone < linked);
            Assert.Equal(linked + lone, _session.Total, 3);
            Assert.Equal(linked, _session.Best);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AWallHitMidChainLosesTheChain()
        {
            var car = Start();
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.center = new Vector3(0f, 1f, car.transform.position.z + 12f);
            wall.size = new Vector3(200f, 3f, 1f);

            Drift(1f, 1f);
            Assert.False(_session.Chaining);
            Assert.True(_session.LastWasCrash);
            Assert.InRange(Time.time - _session.BankedAt, 0f, 1f);
            Engine.Run(_session.linkGrace + 0.2f);
            Assert.Equal(0f, _session.Total);
            Assert.Empty(Engine.Errors);
        }
    }
}
