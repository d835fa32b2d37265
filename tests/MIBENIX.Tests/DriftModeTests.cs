using MIBENIX.Core;
using MIBENIX.Race;
using MIBENIX.UI;
using MIBENIX.Vehicle;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace MIBENIX.Tests
{
    /// <summary>DRIFT MODE as the player plays it: from the main menu into the Drift scene, read off the HUD.</summary>
    public class DriftModeTests
    {
        /// <summary>Main menu, DRIFT MODE, the default car, Enter, past the loading card.</summary>
        static DriftSession Enter()
        {
            TestGame.Start();
            TestGame.Press("downArrow");
            TestGame.Press("downArrow");
            TestGame.Press("enter");
            TestGame.Press("enter");
            Engine.Run(2f);
            return DriftSession.Instance;
        }

        static void Hold(float seconds, params string[] keys)
        {
            foreach (var k in keys) Keyboard.current.Set(k, true);
            Engine.Run(seconds);
            foreach (var k in keys) Keyboard.current.Set(k, false);
        }

        static string Points(float v) => Mathf.RoundToInt(v).ToString("N0");

        static int Lines(string text) => TestGame.Screen().FindAll(l => l.Contains(text)).Count;

        [Fact]
        public void DriftModeLoadsTheDriftParkWithTheChosenCarNotTheLastCircuit()
        {
            TestGame.Start();
            QuickRaceConfig.TrackId = "City";
            TestGame.Press("downArrow");
            TestGame.Press("downArrow");
            TestGame.Press("enter");
            Assert.True(TestGame.Shows("PICK YOUR RIDE"));
            TestGame.Press("rightArrow");
            TestGame.Press("enter");
            Engine.Run(2f);

            Assert.Equal("Drift", SceneManager.GetActiveScene().name);
            var session = DriftSession.Instance;
            Assert.NotNull(session);
            Assert.Equal("Placeholder_Coupe", session.Car.name);
            Assert.True(TestGame.Shows("DRIFT MODE"));
            Assert.True(TestGame.Shows("PLACEHOLDER COUPE"));
            Assert.True(TestGame.Shows("[Q/E] CHANGE CAR   [R] RESET   [ESC] MENU"));
            // Free roam: the one car, no race, no opponents.
            Assert.Single(Object.FindObjectsByType<ArcadeVehicleController>(FindObjectsSortMode.None));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LinkedDriftsBuildAChainAndMultiplierThatEndingBanksIntoTotalAndBest()
        {
            var s = Enter();
            Keyboard.current.Set("w", true);
            Engine.Run(1.5f);
            Hold(0.8f, "space", "d");
            Engine.Run(0.3f);
            Hold(0.8f, "space", "a");
            Assert.True(s.Chaining);
            Assert.True(TestGame.Shows("x2"));
            Assert.True(TestGame.Shows(Points(s.Chain)));

            // The drift runs out after the keys are let go; then the grace passes.
            Engine.Run(s.linkGrace + 0.5f);
            Assert.False(s.Chaining);
            float chain = s.LastBanked;
            Assert.True(chain > 0f);
            Assert.Equal(chain, s.Total);
            Assert.True(TestGame.Shows("+" + Points(chain)));
            Assert.True(TestGame.Shows("TOTAL   " + Points(chain)));
            Assert.True(TestGame.Shows("BEST CHAIN   " + Points(chain)));

            // A short lone drift opens a new chain at x1; the total adds it, the best stays.
            Hold(0.4f, "space", "d");
            Assert.Equal(1, s.Multiplier);
            Engine.Run(s.linkGrace + 0.5f);
            float lone = s.LastBanked;
            Assert.True(lone > 0f && lone < chain);
            Assert.Equal(chain + lone, s.Total, 3);
            Assert.True(TestGame.Shows("BEST CHAIN   " + Points(chain)));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void DriftingIntoTheParksBarrierLosesTheChain()
        {
            var s = Enter();
            Keyboard.current.Set("w", true);
            Engine.Run(1.5f);
            // Left, off the start straight, into the wall along its outside.
            Hold(1.5f, "space", "a");
            Assert.True(s.LastWasCrash);
            Assert.True(TestGame.Shows("CRASHED! CHAIN LOST"));
            Engine.Run(s.linkGrace + 0.2f);
            Assert.Equal(0f, s.Total);
            Assert.True(TestGame.Shows("TOTAL   0"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void QAndEChangeTheCarInPlaceWithItsToast()
        {
            var s = Enter();
            Keyboard.current.Set("w", true);
            Engine.Run(1.5f);
            var first = s.Car;
            Vector3 at = first.transform.position;
            Assert.Equal(1, Lines("MIBENIX 2.5T"));

            // Q from the first car wraps to the last; it takes the old one's place and speed.
            TestGame.Press("q");
            var second = s.Car;
            Assert.True(first == null);
            Assert.Equal("Placeholder Pickup", s.CarName);
            Assert.True(Vector3.Distance(at, second.transform.position) < 2f);
            Assert.True(second.Body.linearVelocity.magnitude > 12f);
            // The car's name in its box and in the toast.
            Assert.Equal(2, Lines("PLACEHOLDER PICKUP"));

            TestGame.Press("e");
            Assert.True(second == null);
            Assert.Equal("MIBENIX 2.5T", s.CarName);
            Assert.Equal(2, Lines("MIBENIX 2.5T"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void RPutsTheCarBackWhereTheSessionBegan()
        {
            var s = Enter();
            Vector3 start = Object.FindAnyObjectByType<TrackCircuit>().gridSlots[0].position;
            Hold(1.5f, "w");
            Assert.True(Vector3.Distance(start, s.Car.transform.position) > 10f);
            Keyboard.current.Set("r", true);
            Engine.Frame();
            Keyboard.current.Set("r", false);
            Assert.True(Vector3.Distance(start, s.Car.transform.position) < 0.5f);
            Assert.Equal(Vector3.zero, s.Car.Body.linearVelocity);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void EscOpensTheMenuRestartReloadsTheParkAndMainMenuLeavesIt()
        {
            Enter();
            QuickRaceConfig.TrackId = "City";
            TestGame.Press("escape");
            Assert.True(TestGame.Shows("PAUSED"));
            Assert.Contains("DRIFT", TestGame.Screen());   // the strip names the park
            Assert.Equal(0f, Time.timeScale);
            // The menu ignores a confirm in its first tenth of a second.
            Engine.Run(0.2f);
            TestGame.Press("downArrow");   // RESTART: the park again, the circuit still chosen
            TestGame.Press("enter");
            Engine.Run(2.2f);
            Assert.Equal("Drift", SceneManager.GetActiveScene().name);
            Assert.NotNull(DriftSession.Instance);
            Assert.Equal("City", QuickRaceConfig.TrackId);

            TestGame.Press("escape");
            Engine.Run(0.2f);
            TestGame.Press("upArrow");
            TestGame.Press("enter");
            Engine.Run(2.2f);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.Equal(1f, Time.timeScale);
            Assert.Null(DriftSession.Instance);
            Assert.True(TestGame.Shows("DRIFT MODE"));
            Assert.False(TestGame.Shows("PAUSED"));
            Assert.Empty(Engine.Errors);
        }
    }
}
