// Stand-in for Unity's player: the blank placeholder scenes (MainMenu, Results, one per TrackCatalog circuit, Drift) that the editor's scene files would hold.
using System.Collections.Generic;
using MIBENIX.AI;
using MIBENIX.Core;
using MIBENIX.Powerups;
using MIBENIX.Race;
using MIBENIX.UI;
using MIBENIX.Vehicle;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace UnityPlayer
{
    /// <summary>Each builder makes what the scene file would hold: objects, components and their values. The engine builds it inside Engine.Deferred.</summary>
    public static class PlaceholderScenes
    {
        /// <summary>Per track: half sizes of the loop's rectangle across (x) and along (z), corner radius, road half width (m).</summary>
        static readonly Dictionary<string, (float a, float b, float r, float half)> Layouts = new Dictionary<string, (float, float, float, float)>
        {
            ["Beach"] = (120f, 150f, 50f, 8f),
            ["Ice"] = (60f, 200f, 70f, 7f),
            ["Fall"] = (90f, 110f, 45f, 7.5f),
            ["Lava"] = (70f, 90f, 55f, 8f),
            ["City"] = (130f, 100f, 45f, 9f),
            ["Desert"] = (100f, 170f, 50f, 9f),
            ["Jungle"] = (50f, 120f, 60f, 7f),
            ["Touge"] = (30f, 170f, 45f, 6.5f),
            ["Rainbow"] = (0f, 160f, 90f, 10f),
            ["Candy"] = (80f, 80f, 65f, 8f),
            ["Drift"] = (70f, 70f, 40f, 12f),
        };

        /// <summary>Per track: its atmosphere's particles, one of TrackAtmosphere's kinds.</summary>
        static readonly Dictionary<string, string> Particles = new Dictionary<string, string>
        {
            ["Beach"] = "none", ["Ice"] = "snow", ["Fall"] = "leaves", ["Lava"] = "embers", ["City"] = "rain", ["Desert"] = "dust",
            ["Jungle"] = "fireflies", ["Touge"] = "petals", ["Rainbow"] = "none", ["Candy"] = "sprinkles", ["Drift"] = "dust",
        };

        public static void Register()
        {
            SceneManager.RegisterPlaceholder("MainMenu", MainMenu);
            SceneManager.RegisterPlaceholder("Results", Results);
            foreach (var t in TrackCatalog.Buildable)
            {
                var entry = t;
                SceneManager.RegisterPlaceholder(entry.scene, () => Track(entry));
            }
        }

        /// <summary>The track's main-route centreline, as its scene holds it.</summary>
        public static List<Vector3> Outline(TrackCatalog.Entry track)
        {
            var l = Layouts[track.id];
            return RouteBaker.RoundedRectangle(l.a, l.b, l.r, 4f);
        }

        public static void MainMenu()
        {
            Camera(new Vector3(0f, 1.5f, -7f), new Vector3(0f, 0.6f, 0f));
            var anchor = new GameObject("CarAnchor");
            Events();

            var front = new GameObject("FrontEnd").AddComponent<FrontEndController>();
            front.carAnchor = anchor.transform;
            front.vehiclePrefabs = new List<GameObject>(Placeholders.Cars);
            front.vehicleConfigs = new List<VehicleConfig>(Placeholders.Configs);
            foreach (var t in TrackCatalog.All)
                front.trackOutlines.Add(new FrontEndController.TrackOutline { id = t.id, points = Outline(t) });
        }

        public static void Results()
        {
            Camera(new Vector3(0f, 1.5f, -7f), Vector3.zero);
            Events();
            new GameObject("Results").AddComponent<ResultsScreen>();
        }

        public static void Track(TrackCatalog.Entry entry)
        {
            var layout = Layouts[entry.id];
            var route = RouteBaker.BakeMain(Outline(entry), layout.half);

            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Ground"), isStatic = true };
            var floor = ground.AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.size = new Vector3(2f * (layout.a + layout.r) + 300f, 1f, 2f * (layout.b + layout.r) + 300f);

            var circuit = new GameObject("Circuit").AddComponent<TrackCircuit>();
            circuit.trackName = entry.display;
            circuit.routes = new List<TrackRoute> { route };

            // Numbered gates spread round the loop; gate 0 is the start/finish line at node 0. The open
            // ground has no walls, so each gate reaches 15 m past both edges of the road.
            int gates = entry == TrackCatalog.DriftPark ? 4 : 8;
            for (int g = 0; g < gates; g++)
            {
                int node = g * route.Count / gates;
                var gate = new GameObject("Checkpoint_" + g);
                gate.transform.SetParent(circuit.transform, false);
                gate.transform.SetPositionAndRotation(route.points[node], Quaternion.Euler(0f, route.heading[node], 0f));
                var trigger = gate.AddComponent<BoxCollider>();
                trigger.isTrigger = true;
                trigger.center = new Vector3(0f, 2.5f, 0f);
                trigger.size = new Vector3(2f * layout.half + 30f, 5f, 2f);
                var cp = gate.AddComponent<Checkpoint>();
                cp.index = g;
                cp.mainDistance = route.mainDistance[node];
                cp.isFinishLine = g == 0;
                circuit.checkpoints.Add(cp);
            }

            // Eight slots behind the line, two by two, staggered, facing along the route.
            var grid = new GameObject("Grid");
            grid.transform.SetParent(circuit.transform, false);
            Vector3 start = route.Point(0), forward = route.Forward(0), right = route.Right(0);
            for (int s = 0; s < 8; s++)
            {
                int row = s / 2, column = s % 2;
                var slot = new GameObject("GridSlot_" + (s + 1));
                slot.transform.SetParent(grid.transform, false);
                slot.transform.SetPositionAndRotation(
                    start - forward * (8f + row * 8f + column * 4f) + right * (column == 0 ? -3.5f : 3.5f) + Vector3.up * 0.3f,
                    Quaternion.LookRotation(forward, Vector3.up));
                circuit.gridSlots.Add(slot.transform);
            }

            var raceObject = new GameObject("Race");
            var race = raceObject.AddComponent<RaceManager>();
            race.circuit = circuit;
            var bootstrap = raceObject.AddComponent<RaceBootstrap>();
            bootstrap.race = race;
            bootstrap.circuit = circuit;
            bootstrap.carPrefabs = new List<GameObject>(Placeholders.Cars);
            bootstrap.difficulties = new List<DifficultyProfile>(Placeholders.Difficulties);
            if (entry != TrackCatalog.DriftPark) Powerups(route);
            else
            {
                // The park's one barrier: a plain wall along the outside of the start straight.
                var wall = new GameObject("Barrier") { layer = LayerMask.NameToLayer("Barrier"), isStatic = true };
                wall.transform.SetPositionAndRotation(start - right * (layout.half + 3f), Quaternion.LookRotation(forward, Vector3.up));
                var box = wall.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 1f, 0f);
                box.size = new Vector3(1f, 2f, 2f * layout.b);
            }

            Lighting(route);
            new GameObject("Atmosphere").AddComponent<TrackAtmosphere>().particles = Particles[entry.id];
            Camera(start - forward * 50f + Vector3.up * 14f, start);
        }

        /// <summary>The sun, the track lighting with a mood per time of day, and street lamps along the road's outside edge.</summary>
        static void Lighting(TrackRoute route)
        {
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            var lighting = new GameObject("Lighting").AddComponent<TrackLighting>();
            lighting.sun = sun;
            lighting.moods = new[]
            {
                new TrackLighting.Mood
                {
                    timeOfDay = TimeOfDay.Night, sunColour = new Color(0.45f, 0.55f, 0.85f), sunIntensity = 0.15f,
                    sunAngles = new Vector3(25f, 200f, 0f), ambientIntensity = 0.35f, reflectionIntensity = 0.4f,
                    fogColour = new Color(0.05f, 0.07f, 0.12f), fogDensity = 0.006f,
                },
                new TrackLighting.Mood
                {
                    timeOfDay = TimeOfDay.Dusk, sunColour = new Color(1f, 0.6f, 0.35f), sunIntensity = 0.7f,
                    sunAngles = new Vector3(8f, 250f, 0f), ambientIntensity = 0.7f, reflectionIntensity = 0.8f,
                    fogColour = new Color(0.75f, 0.5f, 0.4f), fogDensity = 0.004f, streetLightScale = 0.6f,
                },
                new TrackLighting.Mood
                {
                    timeOfDay = TimeOfDay.Day, sunColour = new Color(1f, 0.96f, 0.88f), sunIntensity = 1.2f,
                    sunAngles = new Vector3(50f, 200f, 0f), fogColour = new Color(0.7f, 0.8f, 0.9f), fogDensity = 0.002f,
                    streetLightsOn = false, headlightsOn = false,
                },
            };

            var street = new GameObject("StreetLighting");
            for (int i = 0; i < 6; i++)
            {
                int node = i * route.Count / 6;
                var lamp = new GameObject("Lamp_" + i).AddComponent<Light>();
                lamp.transform.SetParent(street.transform, false);
                lamp.transform.position = route.Point(node) - route.Right(node) * (route.HalfWidth(node) + 2f) + Vector3.up * 7f;
                lamp.color = new Color(1f, 0.8f, 0.55f);
                lamp.intensity = 3f;
                lamp.range = 20f;
            }
        }

        /// <summary>The power-up manager with one definition per kind, and three rows of crates across the road.</summary>
        static void Powerups(TrackRoute route)
        {
            var manager = new GameObject("Powerups").AddComponent<PowerupManager>();
            manager.pool = new List<PowerupDefinition>(Placeholders.Powerups);
            var crateMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "PowerupCrate" };
            for (int row = 0; row < 3; row++)
            {
                int node = (2 * row + 1) * route.Count / 6;
                for (int lane = -1; lane <= 1; lane++)
                {
                    var crate = new GameObject("PowerupCrate");
                    crate.transform.SetParent(manager.transform, false);
                    crate.transform.position = route.Point(node) + route.Right(node) * (lane * 4f) + Vector3.up;
                    var trigger = crate.AddComponent<SphereCollider>();
                    trigger.isTrigger = true;
                    trigger.radius = 2f;
                    var visual = new GameObject("Visual");
                    visual.transform.SetParent(crate.transform, false);
                    // A new Unity Mesh has no vertices, so each crate's renderer draws nothing and
                    // only its trigger and light take part in the scene.
                    visual.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "PowerupCrate" };
                    visual.AddComponent<MeshRenderer>().sharedMaterial = crateMaterial;
                    var glow = new GameObject("Glow").AddComponent<Light>();
                    glow.transform.SetParent(crate.transform, false);
                    glow.color = new Color(1f, 0.8f, 0.2f);
                    glow.range = 6f;
                    crate.AddComponent<PowerupPickup>();
                }
            }
        }

        static void Events()
        {
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<InputSystemUIInputModule>();
        }

        static void Camera(Vector3 at, Vector3 lookAt)
        {
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.SetPositionAndRotation(at, Quaternion.LookRotation(lookAt - at, Vector3.up));
            cam.AddComponent<UnityEngine.Camera>();
            cam.AddComponent<AudioListener>();
        }
    }
}
