/*
 * Drives the game end to end through simulated keys and frames, from the front-end menus into a
 * track scene and out again to the results or the main menu. Hold and Release keep keys down
 * across frames, Until steps frames until a condition holds, and Race applies quick-race settings,
 * loads the track and runs past the countdown so a test starts at GO. Tests read shared static
 * state such as QuickRaceConfig, RaceManager.Instance, RaceResults, LoadingScreen and
 * GameSettings, so settings must be written before the track loads. Each test ends by asserting
 * that Engine.Errors stayed empty.
 */
using System.Collections.Generic;
using System.Linq;
using MIBENIX.AI;
using MIBENIX.CameraRig;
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
    /// <summary>Races set up by RaceBootstrap in the placeholder track scenes, as the player starts them.</summary>
    public class RaceBootstrapTests
    {
        /// <summary>
        /// Each named key stays down through every following frame until Release lifts it, so
        /// Engine.Run can simulate a sustained input such as holding the throttle.
        /// </summary>
        static void Hold(params string[] keys) { foreach (var k in keys) Keyboard.current.Set(k, true); }
        static void Release(params string[] keys) { foreach (var k in keys) Keyboard.current.Set(k, false); }

        /// <summary>Frames until the condition holds, at most <paramref name="seconds"/> of game time.</summary>
        static void Until(System.Func<bool> done, float seconds)
        {
            // The budget assumes 60 frames per game second, so 10 seconds allows 600 frames. The
            // condition is checked before each frame, so a condition that already holds costs no
            // frame.
            for (int i = 0; !done(); i++)
            {
                // Fails the test once i reaches seconds * 60 with the condition still false.
                Assert.True(i < seconds * 60f, "timed out");
                Engine.Frame();
            }
        }

        /// <summary>The race the front end starts with these settings, run to GO.</summary>
        static RaceManager Race(System.Action settings)
        {
            // The settings are applied after TestGame.Start and before the load, so the track
            // scene reads the values they set.
            TestGame.Start();
            settings();
            LoadingScreen.Load(QuickRaceConfig.TrackScene, QuickRaceConfig.TrackName);
            // Waits up to 10 s for the manager to exist and reach Countdown. The next 3.05 s then
            // carries it past the three ticks to GO, and the extra 0.05 s covers the last tick.
            Until(() => RaceManager.Instance != null && RaceManager.Instance.Phase == RacePhase.Countdown, 10f);
            Engine.Run(3.05f);
            Assert.Equal(RacePhase.Racing, RaceManager.Instance.Phase);
            return RaceManager.Instance;
        }

        /// <summary>
        /// Reads the colour set through the renderer's property block, not the shared material's
        /// own colour. First throws if no renderer's material name contains "Paint", which fails
        /// the test.
        /// </summary>
        static Color Paint(Component car)
        {
            var block = new MaterialPropertyBlock();
            car.GetComponentsInChildren<Renderer>().First(r => r.sharedMaterial.name.Contains("Paint")).GetPropertyBlock(block);
            return block.GetColor("_BaseColor");
        }

        [Fact]
        public void QuickRaceLoadsTheChosenCarAndTrackAndCountsDownOnceTheLoadingCardIsGone()
        {
            TestGame.Start();
            TestGame.Press("enter");                                    // QUICK RACE! -> car select
            TestGame.Press("rightArrow");
            TestGame.Press("rightArrow");                               // the hatch
            TestGame.Press("e");                                        // another paint
            TestGame.Press("enter");                                    // -> race settings, on TRACK
            TestGame.Press("leftArrow");                                // the last track
            TestGame.Press("downArrow");
            TestGame.Press("downArrow");                                // OPPONENTS 7 -> 3
            // Four presses take OPPONENTS from 7 to 3, which with the player gives the four racers
            // asserted below.
            for (int i = 0; i < 4; i++) TestGame.Press("leftArrow");
            TestGame.Press("downArrow");
            TestGame.Press("leftArrow");                                // LAPS 3 -> 2
            TestGame.Press("downArrow");
            TestGame.Press("rightArrow");                               // DIFFICULTY NORMAL -> PRO
            TestGame.Press("downArrow");
            TestGame.Press("downArrow");
            TestGame.Press("enter");                                    // START RACE!
            // Pressing left on the first track selected the last entry of TrackCatalog.All, hence
            // index Count - 1.
            var track = TrackCatalog.All[TrackCatalog.All.Count - 1];
            Assert.Equal(track.id, QuickRaceConfig.TrackId);
            Assert.Equal("Placeholder_Hatch", QuickRaceConfig.VehicleAssetName);

            // Under the loading card the race is set up but holds its countdown.
            Until(() => RaceManager.Instance != null, 5f);
            var race = RaceManager.Instance;
            var ticks = new List<int>();
            // Subscribed before any tick, so the list records every countdown value in order,
            // ending with 0 for GO.
            race.OnCountdownTick += ticks.Add;
            // After half a second the track scene is active but the loading card is still up, the
            // phase is still PreRace and no tick has fired.
            Engine.Run(0.5f);
            Assert.Equal(track.scene, SceneManager.GetActiveScene().name);
            Assert.True(LoadingScreen.Busy);
            Assert.True(TestGame.Shows(track.display));
            Assert.Equal(RacePhase.PreRace, race.Phase);
            Assert.Empty(ticks);

            // The first tick comes only once the card is gone, and HoldCountdown is false by then.
            Until(() => ticks.Count > 0, 5f);
            Assert.False(RaceManager.HoldCountdown);
            Assert.Equal(2, race.lapCount);
            // Three opponents plus the player.
            Assert.Equal(4, race.racers.Count);
            var you = race.Player;
            Assert.Equal("Placeholder_Hatch", you.name);
            Assert.Equal(QuickRaceConfig.PaintColor, Paint(you));
            Assert.All(race.racers.Where(r => r != you), r => Assert.Equal(Difficulty.Pro, r.GetComponent<RaceAI>().profile.difficulty));

            // 3-2-1 with every car held still, then GO lets them go.
            Engine.Run(2.9f);
            Assert.Equal(new[] { 3, 2, 1 }, ticks);
            Assert.All(race.racers, r => Assert.True(r.Car.ControlLocked && r.Car.SpeedKph < 2f));
            Engine.Run(0.2f);
            Assert.Equal(new[] { 3, 2, 1, 0 }, ticks);
            Assert.Equal(RacePhase.Racing, race.Phase);
            Assert.All(race.racers, r => Assert.False(r.Car.ControlLocked));
            Assert.Empty(Engine.Errors);
        }

        /// <summary>
        /// Ice track, one opponent and no power-ups, so nothing but the keys acts on the player's
        /// car.
        /// </summary>
        [Fact]
        public void ThePlayerDrivesWithTheKeysDriftsForBoostRespawnsAndCyclesTheCamera()
        {
            var race = Race(() => { QuickRaceConfig.TrackId = "Ice"; QuickRaceConfig.OpponentCount = 1; QuickRaceConfig.PowerupsEnabled = false; });
            var you = race.Player;
            var car = you.Car;
            var resets = new List<string>();
            you.OnRespawned += (_, why) => resets.Add(why);

            // 1.5 s of throttle must pass 12 m/s, about 43 kph.
            Hold("w");
            Engine.Run(1.5f);
            Assert.True(car.ForwardSpeedMs > 12f);
            // R respawns the car at once with the reason "reset", and the chase camera still
            // targets the same car.
            TestGame.Press("r");
            Assert.Equal(new[] { "reset" }, resets);
            var chase = Camera.main.GetComponent<ChaseCamera>();
            Assert.Same(car, chase.target);
            // One press of C moves the chase camera to ChaseFar.
            TestGame.Press("c");
            Assert.Equal(CameraMode.ChaseFar, chase.Mode);

            // A handbrake slide: tyre smoke from every wheel that slips (the fronts only through
            // their lateral slip), skids laid; letting go pays out a drift boost.
            Engine.Run(2f);
            // D steers while space is held for the handbrake. After 1.2 s the car must be drifting
            // at stage 1 or more, with the lateral slip on wheel 0 above 2.4.
            Hold("d", "space");
            Engine.Run(1.2f);
            Assert.True(car.IsDrifting && car.DriftStage >= 1);
            Assert.True(Mathf.Abs(car.wheels[0].lateralSlip) > 2.4f);
            var smoke = car.GetComponentsInChildren<ParticleSystem>().First(p => p.name == "TyreSmoke_0");
            Assert.True(smoke.isPlaying);
            Assert.Contains(Object.FindObjectsByType<TrailRenderer>(), t => t.name.StartsWith("Skid_") && t.emitting);
            // Two frames after space is released the drift has ended and a boost is running,
            // recorded as coming from the drift.
            Release("space");
            Engine.Frame();
            Engine.Frame();
            Assert.False(car.IsDrifting);
            Assert.True(car.Boost.IsBoosting);
            Assert.Equal(BoostSource.Drift, car.Boost.LastSource);

            // The night mood, and the track's snow round the camera until WEATHER is turned off; a storm stays.
            var lighting = Object.FindAnyObjectByType<TrackLighting>();
            // The Ice track runs at night: headlights on, and the sun at the night mood's
            // intensity.
            Assert.Equal(TimeOfDay.Night, TrackLighting.CurrentTimeOfDay);
            Assert.True(TrackLighting.HeadlightsOn);
            Assert.Equal(lighting.moods.Single(m => m.timeOfDay == TimeOfDay.Night).sunIntensity, lighting.sun.intensity);
            var snow = Object.FindAnyObjectByType<TrackAtmosphere>();
            Assert.True(snow.GetComponentInChildren<ParticleSystem>().isPlaying);
            // The snow emitter keeps near the camera, within twice its ahead distance.
            Assert.True(Vector3.Distance(snow.transform.position, Camera.main.transform.position) < 2f * snow.ahead);
            // With WEATHER off, ApplyAll removes the track's own snow particles, but a storm
            // started afterwards still spawns its Snow system under Storm_BLIZZARD.
            GameSettings.Weather = false;
            GameSettings.ApplyAll();
            MIBENIX.Powerups.GlobalChaos.Instance.StartWeather(5f, 0);
            Engine.Frame();
            Assert.Null(snow.GetComponentInChildren<ParticleSystem>());
            Assert.Contains(Object.FindObjectsByType<ParticleSystem>(), p => p.name == "Snow" && p.transform.parent.name == "Storm_BLIZZARD");

            // Brake to a stop, then reverse.
            Release("w", "d");
            // Releasing W and D and holding S brakes the car and then reverses it. After 3 s the
            // forward speed must be below -3 m/s.
            Hold("s");
            Engine.Run(3f);
            Assert.True(car.ForwardSpeedMs < -3f);
            Release("s");
            Assert.Empty(Engine.Errors);
        }

        /// <summary>
        /// Rainbow track, three Pro opponents and no power-ups.
        /// </summary>
        [Fact]
        public void TheFieldDrivesTheRouteAtTheChosenDifficultyWithCatchUpAsSet()
        {
            var race = Race(() =>
            {
                QuickRaceConfig.TrackId = "Rainbow";
                QuickRaceConfig.OpponentCount = 3;
                QuickRaceConfig.Difficulty = Difficulty.Pro;
                QuickRaceConfig.PowerupsEnabled = false;
            });
            // The player idles on the grid while the field drives off down the route and into the long bend.
            Engine.Run(8f);
            var field = race.racers.Where(r => !r.isPlayer).ToList();
            Assert.Equal(3, field.Count);
            foreach (var r in field)
            {
                Assert.Equal(Difficulty.Pro, r.GetComponent<RaceAI>().profile.difficulty);
                Assert.True(r.TotalProgress > 200f, r.racerName + " is at " + r.TotalProgress);
                Assert.True(Mathf.Abs(r.Where.lateral) < race.circuit.Main.HalfWidth(r.Where.index), r.racerName + " is off the road");
            }

            // Well ahead of the player, catch-up shaves the speed the field aims for; switched off, it
            // does not. The aim wanders with each car's line, so it is averaged over half a second.
            float Aim()
            {
                // Sums the field's target speeds over 30 frames, half a second at 60 frames per
                // second, and returns the mean per frame.
                float sum = 0f;
                for (int i = 0; i < 30; i++)
                {
                    Engine.Frame();
                    sum += field.Sum(r => r.GetComponent<RaceAI>().TargetSpeedKph);
                }
                return sum / 30f;
            }
            // Catch-up is measured on, off, then on again, so a drift in the aim as the field
            // moves is averaged out around the off reading.
            float on = Aim();
            QuickRaceConfig.CatchUpEnabled = false;
            float off = Aim();
            QuickRaceConfig.CatchUpEnabled = true;
            float again = Aim();
            // Off must beat the mean of the two on readings by over 1%. For example, on = 300 and
            // again = 296 give a mean of 298, so off must exceed 300.98.
            Assert.True(off > 1.01f * (on + again) / 2f, $"aims {on} / {off} / {again}");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheGatesCountTheLapTheTelemetryShowsItAndTheFinishEndsOnTheResults()
        {
            // Candy track with one lap and one opponent. The autopilot drives the player's car, so
            // no keys are needed to finish.
            var race = Race(() =>
            {
                QuickRaceConfig.TrackId = "Candy";
                QuickRaceConfig.OpponentCount = 1;
                QuickRaceConfig.LapCount = 1;
                QuickRaceConfig.PowerupsEnabled = false;
                QuickRaceConfig.AutopilotPlayer = true;
            });
            var you = race.Player;
            var gates = new List<int>();
            int last = 0;
            TestGame.Press("f1");
            Until(() =>
            {
                // Records a gate only when the index changes, so a repeated reading adds nothing.
                // The lap gets 90 s of game time.
                if (you.CheckpointIndex != last) gates.Add(last = you.CheckpointIndex);
                return you.Finished;
            }, 90f);
            // Every gate in order, the finish line last.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 0 }, gates);
            Assert.True(TestGame.Shows($"Pos {you.Position}   Lap 1/1"));
            Assert.True(TestGame.Shows("Best lap " + you.BestLapTime.ToString("0.00") + "s"));

            Until(() => race.Phase == RacePhase.PostRace, 10f);
            Assert.Equal("CANDY", RaceResults.TrackName.ToUpperInvariant());
            Assert.Equal(2, RaceResults.Entries.Count);
            // The results hold both racers, listed in positions 1 and 2.
            Assert.Equal(new[] { 1, 2 }, RaceResults.Entries.Select(e => e.position));
            var mine = RaceResults.Entries.Single(e => e.isPlayer);
            Assert.Equal(you.Position, mine.position);
            Assert.Equal(you.Position, RaceResults.PlayerPosition);
            Assert.True(mine.finished);
            Assert.Equal(you.FinishTime, mine.totalTime);
            Assert.False(RaceResults.Versus);

            // The results scene lists the field as it ended, unfinished racers as DNF; Enter goes on.
            Until(() => SceneManager.GetActiveScene().name == "Results" && !LoadingScreen.Busy, 10f);
            Assert.True(TestGame.Shows("CANDY"));
            foreach (var e in RaceResults.Entries)
                Assert.True(TestGame.Shows($"{e.position}{(e.position == 1 ? "ST" : "ND")}   {e.racerName}   " +
                    (e.finished ? $"{(int)(e.totalTime / 60f)}:{e.totalTime % 60f:00.00}" : "DNF")));
            Assert.True(TestGame.Shows("[ENTER] CONTINUE"));
            TestGame.Press("enter");
            Until(() => SceneManager.GetActiveScene().name == "MainMenu" && !LoadingScreen.Busy, 10f);
            Assert.True(TestGame.Shows("QUICK RACE!"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ResultsOpenedWithNoRaceShowNoneAndEnterStillGoesOn()
        {
            // Clearing the results first makes the Results scene open with nothing to list.
            RaceResults.Clear();
            TestGame.Start("Results");
            Assert.True(TestGame.Shows("NO RESULTS"));
            Assert.DoesNotContain(TestGame.Screen(), l => l.Contains("BEST LAP"));
            TestGame.Press("enter");
            Until(() => SceneManager.GetActiveScene().name == "MainMenu" && !LoadingScreen.Busy, 10f);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void EscPausesTheRaceShowingWhereYouAreAndResumesRestartsOrLeaves()
        {
            // Two laps and three opponents. The player is never driven, so after 1 s it sits 4th
            // of 4.
            var race = Race(() => { QuickRaceConfig.LapCount = 2; QuickRaceConfig.OpponentCount = 3; QuickRaceConfig.PowerupsEnabled = false; });
            Engine.Run(1f);
            // Escape pauses at once. The 0.2 s afterwards lets the pause screen draw.
            void Pause()
            {
                TestGame.Press("escape");
                Assert.True(PauseMenu.IsPaused);
                Engine.Run(0.2f);
            }
            // Moves down row times from the top row, then confirms: 0 is RESUME, 1 is RESTART and
            // 5 is MAIN MENU.
            void Choose(int row)
            {
                for (int i = 0; i < row; i++) TestGame.Press("downArrow");
                TestGame.Press("enter");
            }

            Pause();
            Assert.Equal(0f, Time.timeScale);
            Assert.True(TestGame.Shows("BEACH   ·   LAP 1/2   ·   4TH PLACE"));
            // While paused the leader's position must not change over 0.5 s; after resuming it
            // must move within 0.2 s.
            var lead = race.racers.First(r => r.Position == 1);
            var at = lead.transform.position;
            Engine.Run(0.5f);
            Assert.Equal(at, lead.transform.position);
            Choose(0);                                                  // RESUME
            Assert.False(PauseMenu.IsPaused);
            Assert.Equal(1f, Time.timeScale);
            Engine.Run(0.2f);
            Assert.NotEqual(at, lead.transform.position);

            // NEXT SONG, MUSIC and OPTIONS: see MusicTests and OptionsTests.
            Pause();
            Choose(1);                                                  // RESTART
            Assert.Equal(1f, Time.timeScale);
            // A restart is flagged as a rematch, and time runs again before the reload.
            Assert.True(QuickRaceConfig.IsRematch);
            // Waits for a new RaceManager, not the one from before the restart, to reach
            // Countdown.
            Until(() => RaceManager.Instance != null && RaceManager.Instance != race && RaceManager.Instance.Phase == RacePhase.Countdown, 10f);

            // 3.5 s carries the new race past its countdown before it is paused again.
            Engine.Run(3.5f);
            Pause();
            Choose(5);                                                  // MAIN MENU
            Until(() => SceneManager.GetActiveScene().name == "MainMenu" && !LoadingScreen.Busy, 10f);
            Assert.True(TestGame.Shows("QUICK RACE!"));
            Assert.Equal(1f, Time.timeScale);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void VsModeRacesTwoHumansSideBySideEachOnTheirOwnKeys()
        {
            TestGame.Start();
            TestGame.Press("downArrow");
            TestGame.Press("enter");                                    // VS MODE
            // Each player readies with their own drift key: space for P1, right shift for P2.
            TestGame.Press("space");                                    // P1 ready (WASD's drift key)
            TestGame.Press("rightShift");                               // P2 ready (the arrows' drift key) -> race settings
            TestGame.Press("upArrow");
            TestGame.Press("enter");                                    // START RACE!
            Until(() => RaceManager.Instance != null && RaceManager.Instance.Phase == RacePhase.Racing, 10f);
            var race = RaceManager.Instance;

            Assert.Equal(2, race.Players.Count);
            RacerProgress p1 = race.Players[0], p2 = race.Players[1];
            // P1 gets the left keyboard scheme and P2 the right, each on its own car, and P2 wears
            // the second paint colour.
            Assert.Equal(("P1", "MIBENIX_25T", ControlScheme.KeyboardLeft), (p1.racerName, p1.name, p1.GetComponent<PlayerVehicleInput>().scheme));
            Assert.Equal(("P2", "MIBENIX_R", ControlScheme.KeyboardRight), (p2.racerName, p2.name, p2.GetComponent<PlayerVehicleInput>().scheme));
            Assert.Equal(QuickRaceConfig.P2PaintColor, Paint(p2));

            // Each human has a camera on its own half of the screen.
            var cameras = Object.FindObjectsByType<ChaseCamera>().OrderBy(c => c.GetComponent<Camera>().rect.x).ToList();
            Assert.Equal(2, cameras.Count);
            Assert.Equal((p1.Car, new Rect(0f, 0f, 0.5f, 1f)), (cameras[0].target, cameras[0].GetComponent<Camera>().rect));
            Assert.Equal((p2.Car, new Rect(0.5f, 0f, 0.5f, 1f)), (cameras[1].target, cameras[1].GetComponent<Camera>().rect));
            // Both split-screen cameras use a field-of-view scale of 0.8.
            Assert.All(cameras, c => Assert.Equal(0.8f, c.fovScale));

            // W drives P1 only, the up arrow P2 only; each cycles its own camera.
            Hold("w");
            Engine.Run(1f);
            Release("w");
            // A second of W moves P1 past 5 m/s while P2 stays under 2 kph.
            Assert.True(p1.Car.ForwardSpeedMs > 5f && p2.Car.SpeedKph < 2f);
            Hold("upArrow");
            Engine.Run(1f);
            Release("upArrow");
            Assert.True(p2.Car.ForwardSpeedMs > 5f);
            // The quote key cycles only P2's camera: P1 stays on Chase while P2 moves to ChaseFar.
            TestGame.Press("quote");
            Assert.Equal((CameraMode.Chase, CameraMode.ChaseFar), (cameras[0].Mode, cameras[1].Mode));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ARespawnStartsTheNoProgressClockAfresh()
        {
            var race = Race(() => { QuickRaceConfig.OpponentCount = 1; QuickRaceConfig.PowerupsEnabled = false; });
            var you = race.Player;
            var resets = new List<string>();
            you.OnRespawned += (_, why) => resets.Add(why);

            // Backing away from the line gets nowhere; a reset six seconds in must not be followed
            // by a no-progress respawn on the clock from before it.
            Hold("s");
            Engine.Run(6f);
            TestGame.Press("r");
            Engine.Run(4f);
            Assert.Equal(new[] { "reset" }, resets);
            Engine.Run(6f);
            Release("s");
            Assert.Equal(new[] { "reset", "no progress" }, resets);
            Assert.Empty(Engine.Errors);
        }
    }
}
