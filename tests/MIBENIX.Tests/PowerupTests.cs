using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MIBENIX.Core;
using MIBENIX.Powerups;
using MIBENIX.Race;
using MIBENIX.UI;
using MIBENIX.Vehicle;
using UnityEngine;
using Xunit;

namespace MIBENIX.Tests
{
    /// <summary>Power-ups in races set up by RaceBootstrap, as the player starts them with POWER-UPS ON.</summary>
    public class PowerupTests
    {
        /// <summary>The race the front end starts with these settings (and this seed, for the AI and the draws), run to GO.</summary>
        static RaceManager Race(System.Action settings = null, int seed = 1)
        {
            TestGame.Start();
            settings?.Invoke();
            Random.InitState(seed);
            LoadingScreen.Load(QuickRaceConfig.TrackScene, QuickRaceConfig.TrackName);
            for (int i = 0; RaceManager.Instance == null || RaceManager.Instance.Phase != RacePhase.Countdown; i++)
            {
                Assert.True(i < 600, "the race never counted down");
                Engine.Frame();
            }
            Engine.Run(3.05f);
            Assert.Equal(RacePhase.Racing, RaceManager.Instance.Phase);
            return RaceManager.Instance;
        }

        static PowerupDefinition Def(PowerupKind kind) => PowerupManager.Instance.pool.Find(d => d.kind == kind);
        static PowerupSystem Items(RacerProgress r) => r.GetComponent<PowerupSystem>();
        static RacerProgress Cpu(RaceManager race, int n) => race.racers.Find(r => r.racerName == "CPU " + n);

        /// <summary>Puts a car at <paramref name="at"/> heading <paramref name="yaw"/> at <paramref name="speed"/> m/s.</summary>
        static void Place(Component car, Vector3 at, float yaw, float speed = 0f)
        {
            var rotation = Quaternion.Euler(0f, yaw, 0f);
            car.transform.SetPositionAndRotation(at, rotation);
            car.GetComponent<Rigidbody>().linearVelocity = rotation * Vector3.forward * speed;
        }

        /// <summary>The middle crate of the first row, across the start of Beach's top straight (which runs +X).</summary>
        static readonly Vector3 FirstCrates = new Vector3(-135f, 0.05f, 200f);

        static void UseWithKey(PowerupSystem items, PowerupKind kind)
        {
            items.ForceHold(Def(kind));
            TestGame.Press("e");
            Assert.Null(items.Held);
        }

        [Fact]
        public void ACrateGivesAnItemTheKeyUsesItABuffChangesTheUserAndAnAttackTheCarAhead()
        {
            var race = Race();
            var you = race.Player;
            var items = Items(you);
            Assert.All(race.racers, r => Assert.NotNull(Items(r)));

            // On the grid, last: a buff on the user, an attack on the car just ahead (CPU 7).
            UseWithKey(items, PowerupKind.TurboBrick);
            Assert.Equal(1.2f, you.Car.DriveForceMultiplier, 3);
            Assert.True(you.Car.Boost.IsBoosting);
            var ahead = Cpu(race, 7);
            PowerupDefinition hit = null;
            Items(ahead).OnAffected += d => hit = d;
            UseWithKey(items, PowerupKind.CheckEngine);
            Assert.Equal(PowerupKind.CheckEngine, hit.kind);
            Assert.Equal(0.55f, ahead.Car.DriveForceMultiplier, 3);
            Assert.True(Items(ahead).HudScrambled && ahead.Car.Boost.Suppressed);
            Assert.Equal(1.2f, you.Car.DriveForceMultiplier, 3);

            // Through the first row of crates: an item, which the key then uses.
            Place(you.Car, FirstCrates, 90f, 20f);
            for (int i = 0; !items.HasPowerup; i++) { Assert.True(i < 60, "no crate gave an item"); Engine.Frame(); }
            var drawn = items.Held;
            PowerupDefinition used = null;
            items.OnUsed += d => used = d;
            TestGame.Press("e");
            Assert.Same(drawn, used);
            Assert.Null(items.Held);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void BlackIceAndTheMooseDropBehindAndACarInThemLosesGripOrIsPushed()
        {
            var race = Race();
            var you = race.Player;
            var items = Items(you);
            var other = Cpu(race, 7).Car;

            UseWithKey(items, PowerupKind.BlackIce);
            var ice = Object.FindAnyObjectByType<PowerupHazard>();
            Assert.True(ice.transform.position.z < you.transform.position.z - 8f);      // the grid faces +Z
            Place(other, ice.transform.position + Vector3.up * 0.05f, 0f);
            Engine.Frame();
            Engine.Frame();
            Assert.Equal(0.25f, other.GripMultiplier, 3);
            Place(other, ice.transform.position + new Vector3(12f, 0.05f, 0f), 0f);
            Engine.Frame();
            Engine.Frame();
            Assert.Equal(1f, other.GripMultiplier, 3);

            // The moose, on the open straight: a car driven into it is slowed and shoves it along.
            Place(you.Car, new Vector3(-170f, 0.05f, 100f), 0f);
            UseWithKey(items, PowerupKind.Moose);
            var moose = Object.FindObjectsByType<PowerupHazard>().Single(h => h.definition.hazardIsSolid);
            Assert.True(moose.transform.position.z < 91f);
            Vector3 stood = moose.transform.position;
            Place(you.Car, stood + new Vector3(0f, 0f, -15f), 0f, 30f);
            Engine.Run(0.75f);
            Assert.True(you.Car.Body.linearVelocity.z < 27f);
            Assert.True(moose.transform.position.z > stood.z + 3f);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheRepulsorShovesNearbyCarsAway()
        {
            var race = Race();
            var you = race.Player;
            var near = Cpu(race, 7).Car;                                      // 8 m away, beside and ahead
            var far = Cpu(race, 1).Car;                                       // 28 m away, out of reach
            Vector3 away = near.transform.position - you.transform.position;
            away.y = 0f;
            away.Normalize();
            float before = Vector3.Dot(near.Body.linearVelocity, away), farBefore = far.Body.linearVelocity.magnitude;

            UseWithKey(Items(you), PowerupKind.Repulsor);
            Engine.Frame();                                                   // the shove lands on the next physics step
            Assert.True(Vector3.Dot(near.Body.linearVelocity, away) > before + 3f);
            Assert.True(far.Body.linearVelocity.magnitude < farBefore + 1f);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TrafficJamSendsTrafficAheadOfItsTargets()
        {
            var race = Race();
            var you = race.Player;
            UseWithKey(Items(you), PowerupKind.TrafficJam);
            var traffic = Object.FindObjectsByType<TrafficCar>();
            Assert.NotEmpty(traffic);
            // The field is still on the grid, facing +Z up the start straight: the traffic is all up the road.
            float front = race.racers.Max(r => r.transform.position.z);
            Assert.All(traffic, t => Assert.True(t.transform.position.z > front + 5f || t.transform.position.x > -160f));
            Assert.All(traffic, t => Assert.NotNull(t.GetComponent<AiObstacle>()));
            Engine.Run(1.5f);
            Assert.All(traffic.Where(t => t != null), t => Assert.True(t.GetComponent<Rigidbody>().linearVelocity.magnitude > 5f));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void RoadWorksDropBreakablePiecesThatTheAiSteersAround()
        {
            var race = Race(() => QuickRaceConfig.OpponentCount = 1);
            var you = race.Player;
            var cpu = Cpu(race, 1).Car;
            var items = Items(you);

            // Dropped from just right of the centre line: with this seed, bollards and cones across
            // the lone AI's line (its centre line, x = -170), the right of the road open.
            Place(you.Car, new Vector3(-168.2f, 0.05f, 90f), 0f);
            items.ForceHold(Def(PowerupKind.RoadWorks));
            Random.InitState(2);
            items.Use();
            Place(you.Car, new Vector3(-60f, 0.05f, 200f), 90f);              // out of the way, up the track
            var pieces = Object.FindObjectsByType<Breakable>();
            Assert.NotEmpty(pieces);
            Assert.All(pieces, p => Assert.Contains(p.GetComponent<AiObstacle>(), AiObstacle.All));
            Assert.Contains(pieces, p => Mathf.Abs(p.transform.position.x + 170f) < 0.5f);

            for (int i = 0; cpu.transform.position.z < 95f; i++) { Assert.True(i < 600, "the AI never came past"); Engine.Frame(); }
            Assert.All(pieces, p => Assert.Null(p.GetComponent<Rigidbody>()));
            Assert.True(cpu.transform.position.x > -166f);

            // A car that hits one knocks it loose and keeps nearly all its speed.
            var piece = pieces.OrderBy(p => p.transform.position.z).First();
            Place(you.Car, new Vector3(piece.transform.position.x, 0.05f, piece.transform.position.z - 10f), 0f, 25f);
            Engine.Run(0.5f);
            Assert.NotNull(piece.GetComponent<Rigidbody>());
            Assert.Equal(15, piece.gameObject.layer);
            Assert.True(you.Car.Body.linearVelocity.z > 22f);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheTowCableHooksTheCarAheadAndSlingsTheUserForward()
        {
            var race = Race();
            var you = race.Player;
            UseWithKey(Items(you), PowerupKind.TowCable);
            var cable = you.GetComponent<TowCable>();
            Assert.NotNull(cable);
            // No throttle: the pull and the slingshot alone.
            Engine.Run(4f);
            Assert.Null(you.GetComponent<TowCable>());
            Assert.True(you.Car.SpeedMs > 30f);
            Assert.Equal(BoostSource.Item, you.Car.Boost.LastSource);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LowGravityAndBadWeatherChangeEveryCarAndShowTheirAlert()
        {
            var race = Race();
            var items = Items(race.Player);
            UseWithKey(items, PowerupKind.LowGravity);
            Assert.True(TestGame.Shows("LOW GRAVITY!"));
            Engine.Run(1f);
            Assert.Equal(0.45f, ArcadeVehicleController.GravityScale, 3);
            Assert.All(race.racers, r => Assert.Equal(1.35f, r.Car.ShoveMultiplier, 3));

            UseWithKey(items, PowerupKind.BadWeather);
            Assert.True(TestGame.Shows("WEATHER EVENT"));
            Assert.True(TestGame.Shows(GlobalChaos.WeatherName));
            float grip = GlobalChaos.Weathers.Single(w => w.name == GlobalChaos.WeatherName).grip;
            Assert.All(race.racers, r => Assert.Equal(grip, r.Car.GripMultiplier, 3));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AiCarsPickUpAndUseItems()
        {
            var race = Race(() => QuickRaceConfig.OpponentCount = 1);
            var cpu = Cpu(race, 1);
            var items = Items(cpu);
            PowerupDefinition picked = null, used = null;
            items.OnPickedUp += d => picked = d;
            items.OnUsed += d => used = d;

            // The player parked well up the road, so the AI races from behind through the first crates.
            Place(race.Player.Car, new Vector3(170f, 0.05f, 60f), 180f);
            Place(cpu.Car, FirstCrates, 90f, 20f);
            for (int i = 0; picked == null; i++) { Assert.True(i < 60, "the AI got no item"); Engine.Frame(); }
            for (int i = 0; used == null; i++) { Assert.True(i < 14 * 60, "the AI never used its " + picked.displayName); Engine.Frame(); }
            Assert.Same(picked, used);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void WithPowerupsOffACrateGivesNothing()
        {
            var race = Race(() => QuickRaceConfig.PowerupsEnabled = false);
            Assert.False(PowerupManager.Instance.enabledForRace);
            var items = Items(race.Player);
            Place(race.Player.Car, FirstCrates, 90f, 25f);
            Engine.Run(1.5f);
            Assert.True(race.Player.transform.position.x > -110f);           // past the crates
            Assert.False(items.HasPowerup);
        }

        [Fact]
        public void TheDrawFavoursCatchUpItemsAtTheBackAndDropsAtTheFront()
        {
            var race = Race();
            var manager = PowerupManager.Instance;
            var leader = race.racers.Single(r => r.Position == 1);
            var last = race.racers.Single(r => r.Position == race.racers.Count);
            int Count(RacerProgress who, PowerupKind kind)
            {
                Random.InitState(5);
                int n = 0;
                for (int i = 0; i < 3000; i++) if (manager.Draw(who).kind == kind) n++;
                return n;
            }
            // Traffic Jam weighs 0.7 x 0.3 in the lead and 0.7 x 1.4 at the back; Black Ice 1.4 and 0.7.
            Assert.True(Count(last, PowerupKind.TrafficJam) > 3 * Count(leader, PowerupKind.TrafficJam));
            Assert.True(Count(leader, PowerupKind.BlackIce) > 1.5f * Count(last, PowerupKind.BlackIce));
        }

        [Fact]
        public void AUseThatCannotActIsRefusedAndTheItemKept()
        {
            var race = Race();
            var you = race.Player;
            var items = Items(you);
            var refused = new List<PowerupKind>();
            items.OnUseRefused += d => refused.Add(d.kind);

            // Facing off the road, with the field ahead: nobody to hook.
            Place(you.Car, you.transform.position, 90f);
            items.ForceHold(Def(PowerupKind.TowCable));
            TestGame.Press("e");
            Assert.Equal(PowerupKind.TowCable, items.Held.kind);
            Assert.Null(you.GetComponent<TowCable>());

            // In the lead with the field under 120 m behind: nobody for a traffic jam.
            Place(you.Car, new Vector3(-170f, 0.05f, 60f), 0f);
            Engine.Frame();
            items.ForceHold(Def(PowerupKind.TrafficJam));
            TestGame.Press("e");
            Assert.Equal(PowerupKind.TrafficJam, items.Held.kind);
            Assert.Empty(Object.FindObjectsByType<TrafficCar>());
            Assert.Equal(new[] { PowerupKind.TowCable, PowerupKind.TrafficJam }, refused);
        }

        [Fact]
        public async System.Threading.Tasks.Task TheDebugKeysAndS60itemGiveItemsInThePlayer()
        {
            string prefs = Path.Combine(Path.GetTempPath(), "powerups-debug-" + System.Guid.NewGuid() + ".json");
            var start = new ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = System.AppContext.BaseDirectory,
            };
            foreach (var a in new[] { Path.Combine(System.AppContext.BaseDirectory, "UnityPlayer.dll"), "-s60dev", "-s60item", "badweather, nonsense" })
                start.ArgumentList.Add(a);
            start.Environment["PLAYERPREFS_PATH"] = prefs;
            string log;
            using (var player = Process.Start(start))
            {
                var err = player.StandardError.ReadToEndAsync();
                var output = player.StandardOutput.ReadToEndAsync();
                // Quick race, START RACE!, past GO; F5 (the Repulsor) and F11 (the pool's second,
                // Black Ice) used at once; at 6 s into the level the script's Bad Weather, given and fired.
                player.StandardInput.Write("press enter\npress enter\npress upArrow\npress enter\nwait 5.5\n" +
                                           "press f5\npress e\npress f11\npress e\nwait 3\nquit\n");
                player.StandardInput.Close();
                Assert.True(player.WaitForExit(60000), "the player did not exit");
                log = await err;
                await output;
            }
            File.Delete(prefs);
            var lines = log.Split('\n').Where(l => l.StartsWith("[PW") || l.StartsWith("[POWERUP]") || l.StartsWith("[SLICK]")).ToList();
            Assert.Contains("[PWDEBUG] MIBENIX_25T given REPULSOR", lines);
            Assert.Contains("[POWERUP] MIBENIX_25T used REPULSOR", lines);
            Assert.Contains(lines, l => l.StartsWith("[SLICK] puddle"));
            Assert.Contains("[PWDEBUG] MIBENIX_25T given BAD WEATHER", lines);
            Assert.Contains("[POWERUP] MIBENIX_25T used BAD WEATHER", lines);
        }
    }
}
