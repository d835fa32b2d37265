using System.Collections.Generic;
using MIBENIX.AI;
using MIBENIX.CameraRig;
using MIBENIX.Core;
using MIBENIX.Powerups;
using MIBENIX.UI;
using MIBENIX.Vehicle;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MIBENIX.Race
{
    /// <summary>
    /// Sits in every track scene and sets the race up from <see cref="QuickRaceConfig"/> when the
    /// scene loads: the humans' cars and inputs, the AI field on the grid, the cameras, the pause
    /// menu, power-ups, the move to the results when the race completes, and in free roam the
    /// drift session instead of a race.
    /// </summary>
    public class RaceBootstrap : MonoBehaviour
    {
        public RaceManager race;
        public TrackCircuit circuit;
        [Tooltip("Car prefabs, found by the names QuickRaceConfig uses.")]
        public List<GameObject> carPrefabs = new List<GameObject>();
        [Tooltip("One profile per Difficulty.")]
        public List<DifficultyProfile> difficulties = new List<DifficultyProfile>();
        [Tooltip("Split-screen cameras narrow the field of view by this much.")]
        public float versusFovScale = 0.8f;

        private PauseMenu _pause;

        private void Start()
        {
            circuit.RebuildCache();
            race.circuit = circuit;
            race.lapCount = QuickRaceConfig.LapCount;
            QuickRaceConfig.SanitiseVersusControls();
            var powerups = PowerupManager.Instance;
            if (powerups != null) powerups.enabledForRace = QuickRaceConfig.PowerupsEnabled;

            var slots = circuit.gridSlots;
            int humans = QuickRaceConfig.FreeRoam ? 1 : Mathf.Max(1, QuickRaceConfig.PlayerCount);
            int ai = QuickRaceConfig.FreeRoam ? 0 : Mathf.Min(QuickRaceConfig.OpponentCount, slots.Count - humans);
            var cars = new List<ArcadeVehicleController>();

            // The AI field fills the front of the grid; the humans start behind it.
            var profile = difficulties.Find(d => d != null && d.difficulty == QuickRaceConfig.Difficulty);
            for (int i = 0; i < ai; i++)
            {
                var prefab = carPrefabs[Random.Range(0, carPrefabs.Count)];
                var car = Spawn(prefab, slots[i], Color.HSVToRGB(Random.value, 0.75f, 0.85f));
                var progress = Progress(car, "CPU " + (i + 1), false, i + 1);
                var driver = car.gameObject.AddComponent<RaceAI>();
                driver.circuit = circuit;
                driver.profile = profile;
                driver.personality = (AiPersonality)(i % 4);
                race.RegisterRacer(progress);
                Powerups(car, driver);
            }

            for (int h = 0; h < humans; h++)
            {
                bool p1 = h == 0;
                var prefab = Prefab(p1 ? QuickRaceConfig.VehicleAssetName : QuickRaceConfig.P2VehicleAssetName);
                var car = Spawn(prefab, slots[Mathf.Min(ai + h, slots.Count - 1)], p1 ? QuickRaceConfig.PaintColor : QuickRaceConfig.P2PaintColor);
                cars.Add(car);
                var progress = Progress(car, humans > 1 ? "P" + (h + 1) : "YOU", !QuickRaceConfig.FreeRoam, ai + h + 1);
                RaceAI autopilot = null;
                if (QuickRaceConfig.AutopilotPlayer && !QuickRaceConfig.Versus)
                {
                    autopilot = car.gameObject.AddComponent<RaceAI>();
                    autopilot.circuit = circuit;
                    autopilot.profile = profile;
                }
                else Drive(car, p1 ? QuickRaceConfig.P1Controls : QuickRaceConfig.P2Controls);
                if (!QuickRaceConfig.FreeRoam) race.RegisterRacer(progress);
                var items = Powerups(car, autopilot);
                if (p1 && items != null) PowerupDebug.Attach(items);
            }

            Cameras(cars);
            var hud = gameObject.AddComponent<DebugTelemetryHud>();
            hud.target = cars[0];
            _pause = gameObject.AddComponent<PauseMenu>();

            if (QuickRaceConfig.FreeRoam)
            {
                gameObject.AddComponent<DriftSession>().Begin(cars[0], carPrefabs, carPrefabs.IndexOf(Prefab(QuickRaceConfig.VehicleAssetName)),
                    prefab =>
                    {
                        // DriftSession moves the new car to where the old one was.
                        var car = Spawn(prefab, slots[0], QuickRaceConfig.PaintColor);
                        Progress(car, "YOU", false, 1);
                        Drive(car, QuickRaceConfig.P1Controls);
                        Camera.main.GetComponent<ChaseCamera>().SetTarget(car);
                        hud.target = car;
                        return car;
                    });
                gameObject.AddComponent<DriftHud>();
                return;
            }
            race.OnRaceComplete += () => LoadingScreen.Load("Results", "RESULTS");
            race.BeginRace();
        }

        private void Update()
        {
            // Esc routes to the pause menu, in and out; the options screen keeps it while open.
            if (_pause != null && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame
                && !OptionsMenu.IsOpen && OptionsMenu.ClosedFrame != Time.frameCount)
                _pause.Toggle();
        }

        private GameObject Prefab(string assetName)
            => carPrefabs.Find(p => p != null && p.name == assetName) ?? carPrefabs[0];

        private ArcadeVehicleController Spawn(GameObject prefab, Transform slot, Color paint)
        {
            var go = Instantiate(prefab, slot.position, slot.rotation);
            go.name = prefab.name;
            // Skids and sparks are a racing car's, not the showroom model's.
            go.AddComponent<DriftFx>();
            Paint(go, paint);
            return go.GetComponent<ArcadeVehicleController>();
        }

        private RacerProgress Progress(ArcadeVehicleController car, string racerName, bool player, int start)
        {
            var progress = car.GetComponent<RacerProgress>();
            if (progress == null) progress = car.gameObject.AddComponent<RacerProgress>();
            progress.racerName = racerName;
            progress.isPlayer = player;
            progress.startPosition = start;
            progress.freeRoam = QuickRaceConfig.FreeRoam;
            progress.Circuit = circuit;
            return progress;
        }

        private static void Drive(ArcadeVehicleController car, ControlScheme scheme)
        {
            var input = car.gameObject.AddComponent<PlayerVehicleInput>();
            input.SetScheme(scheme);
            car.Input = input;
        }

        private PowerupSystem Powerups(ArcadeVehicleController car, RaceAI driver)
        {
            var manager = PowerupManager.Instance;
            if (manager == null || QuickRaceConfig.FreeRoam) return null;
            var items = car.gameObject.AddComponent<PowerupSystem>();
            car.gameObject.AddComponent<PowerupFlourish>();
            manager.Register(items);
            if (driver != null) items.SetAiHook(new PowerupSystem.RaceAI_Hook { WantsToUse = driver.WantsToUsePowerup });
            return items;
        }

        /// <summary>The main camera follows player one; in versus a second camera takes the right half.</summary>
        private void Cameras(List<ArcadeVehicleController> cars)
        {
            var main = Camera.main;
            for (int i = 0; i < cars.Count; i++)
            {
                var cam = i == 0 ? main : Instantiate(main.gameObject).GetComponent<Camera>();
                var chase = cam.GetComponent<ChaseCamera>();
                if (chase == null) chase = cam.gameObject.AddComponent<ChaseCamera>();
                chase.SetTarget(cars[i]);
                if (cars.Count < 2) continue;
                cam.rect = new Rect(i * 0.5f, 0f, 0.5f, 1f);
                chase.fovScale = versusFovScale;
                if (i == 0) continue;
                cam.tag = "Untagged";
                // One ear for the whole screen: the copy leaves the main camera's listener behind.
                Destroy(cam.GetComponent<AudioListener>());
            }
        }

        /// <summary>
        /// Tints the paint of the car under <paramref name="root"/>: every renderer whose material
        /// is a paint material. A car that carries <see cref="FactoryPaint"/> keeps its own colour.
        /// </summary>
        public static void Paint(GameObject root, Color colour)
        {
            if (root == null || root.GetComponentInChildren<FactoryPaint>(true) != null) return;
            var block = new MaterialPropertyBlock();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r.sharedMaterial == null || !r.sharedMaterial.name.Contains("Paint")) continue;
                r.GetPropertyBlock(block);
                block.SetColor("_BaseColor", colour);
                r.SetPropertyBlock(block);
            }
        }
    }
}
