// Stand-in for Unity's player: the blank placeholder prefabs and assets (cars and their configs, difficulty profiles, power-ups) that the editor's files would hold.
using System.Collections.Generic;
using MIBENIX.AI;
using MIBENIX.AudioSystems;
using MIBENIX.Core;
using MIBENIX.Powerups;
using MIBENIX.Vehicle;
using UnityEngine;

namespace UnityPlayer
{
    /// <summary>
    /// Only game objects, components and serialized values, as a prefab or asset file holds them;
    /// whatever runs is the game's. Built on first use (again after Engine.Reset, which destroys prefabs).
    /// </summary>
    public static class Placeholders
    {
        static List<GameObject> _cars;
        static List<VehicleConfig> _configs;
        static List<DifficultyProfile> _difficulties;
        static List<PowerupDefinition> _powerups;

        /// <summary>Car prefabs, each named as its VehicleConfig.</summary>
        public static List<GameObject> Cars { get { BuildCars(); return _cars; } }
        public static List<VehicleConfig> Configs { get { BuildCars(); return _configs; } }
        /// <summary>One profile per Difficulty, Rookie first.</summary>
        public static List<DifficultyProfile> Difficulties => _difficulties ??= BuildDifficulties();
        /// <summary>One definition per PowerupKind.</summary>
        public static List<PowerupDefinition> Powerups
            => _powerups != null && _powerups[0].worldModel != null ? _powerups : _powerups = BuildPowerups();

        // ---------------------------------------------------------------- cars

        static void BuildCars()
        {
            if (_cars != null && _cars[0] != null) return;
            _cars = new List<GameObject>();
            _configs = new List<VehicleConfig>();

            // The hero family: two trims of one model, the first the default car, the second player 2's.
            Car(Config("MIBENIX_25T", "MIBENIX 2.5T", "The hero car.", "SALOON", DriveLayout.FrontWheel, 0,
                "MIBENIX", "2.5T", mass: 1500, top: 230, accel: 13, grip: 26,
                stats: new float[] { 7, 7, 6, 6, 7, 6 }));
            Car(Config("MIBENIX_R", "MIBENIX R", "The same car, turned up.", "SALOON", DriveLayout.AllWheel, 1,
                "MIBENIX", "R", mass: 1540, top: 250, accel: 15, grip: 28,
                stats: new float[] { 8, 8, 7, 6, 8, 6 }));
            // Scanned in a strong colour: keeps its own paint.
            Car(Config("Placeholder_Coupe", "Placeholder Coupe", "A blank coupe in its factory colour.", "COUPE", DriveLayout.RearWheel, 2,
                "", "", mass: 1350, top: 240, accel: 14, grip: 24,
                stats: new float[] { 8, 7, 5, 8, 6, 5 }, factoryPaint: true));
            Car(Config("Placeholder_Hatch", "Placeholder Hatch", "A blank hatchback.", "HATCH", DriveLayout.FrontWheel, 3,
                "", "", mass: 1150, top: 205, accel: 14, grip: 27,
                stats: new float[] { 5, 8, 7, 5, 6, 3 }));
            Car(Config("Placeholder_Estate", "Placeholder Estate", "A blank estate car.", "ESTATE", DriveLayout.AllWheel, 4,
                "", "", mass: 1700, top: 220, accel: 11, grip: 25,
                stats: new float[] { 6, 5, 6, 5, 7, 8 }));
            Car(Config("Placeholder_Pickup", "Placeholder Pickup", "A blank pickup truck.", "TRUCK", DriveLayout.RearWheel, 5,
                "", "", mass: 2100, top: 195, accel: 10, grip: 22,
                stats: new float[] { 4, 4, 4, 7, 5, 10 }));
        }

        static VehicleConfig Config(string name, string display, string tagline, string vehicleClass, DriveLayout drive,
            int order, string family, string trim, float mass, float top, float accel, float grip, float[] stats,
            bool factoryPaint = false)
        {
            var c = ScriptableObject.CreateInstance<VehicleConfig>();
            c.name = name;
            c.displayName = display;
            c.tagline = tagline;
            c.vehicleClass = vehicleClass;
            c.driveLayout = drive;
            c.selectOrder = order;
            c.family = family;
            c.trimName = trim;
            c.factoryPaint = factoryPaint;
            c.mass = mass;
            c.topSpeedKph = top;
            c.acceleration = accel;
            c.maxLateralAcceleration = grip;
            // Springs scale with the weight they carry, so every car rides at about the same height.
            c.springStrength = 42000f * mass / 1500f;
            c.damperStrength = 4200f * mass / 1500f;
            c.statSpeed = stats[0];
            c.statAcceleration = stats[1];
            c.statGrip = stats[2];
            c.statDrift = stats[3];
            c.statBoost = stats[4];
            c.statWeight = stats[5];
            _configs.Add(c);
            return c;
        }

        /// <summary>A car prefab: chassis body and collider, the controller with its four wheels, the car's systems, a paint body.</summary>
        static void Car(VehicleConfig config)
        {
            var prefab = Engine.CreatePrefab(() =>
            {
                var root = new GameObject(config.name);
                var chassis = root.AddComponent<BoxCollider>();
                // Holds the wheel anchors inside it, so the wheels' casts do not see the car's own box.
                chassis.center = new Vector3(0f, config.anchorHeight + 0.15f, 0f);
                chassis.size = new Vector3(config.frontTrack + 0.3f, 0.8f, config.wheelbase + 1.6f);

                var body = new GameObject("Body");
                body.transform.SetParent(root.transform, false);
                // The body's mesh has a name and no vertices, as any new Unity Mesh does, so the
                // paint material has nothing to draw on.
                body.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = config.name + "_Body" };
                var paint = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = config.name + "_Paint" };
                body.AddComponent<MeshRenderer>().sharedMaterial = paint;

                var wheelRoot = new GameObject("Wheels");
                wheelRoot.transform.SetParent(root.transform, false);
                var car = root.AddComponent<ArcadeVehicleController>();
                car.config = config;
                car.bodyVisual = body.transform;
                car.groundMask = LayerMask.GetMask("Ground");
                car.wheels = new ArcadeVehicleController.Wheel[4];
                for (int i = 0; i < 4; i++)
                {
                    var anchor = config.WheelAnchor(i);
                    var visual = new GameObject(config.wheelMeshNames[i]);
                    visual.transform.SetParent(wheelRoot.transform, false);
                    visual.transform.localPosition = new Vector3(anchor.x, config.wheelRadius, anchor.z);
                    car.wheels[i] = new ArcadeVehicleController.Wheel
                    {
                        visual = visual.transform,
                        localAnchor = anchor,
                        steers = i < 2,
                        powered = i < 2 ? config.driveLayout != DriveLayout.RearWheel : config.driveLayout != DriveLayout.FrontWheel,
                    };
                }

                // No DriftFx: the front end strips every other part that needs the controller off its
                // showroom copy, so the prefab does not carry it.
                root.AddComponent<BoostSystem>();
                root.AddComponent<Slipstream>();
                root.AddComponent<VehicleVfx>();
                root.AddComponent<VehicleAudio>();
                if (config.factoryPaint) root.AddComponent<FactoryPaint>();
                return root;
            });
            _cars.Add(prefab);
        }

        // ---------------------------------------------------------------- difficulty

        static List<DifficultyProfile> BuildDifficulties()
        {
            var list = new List<DifficultyProfile>();
            // Columns: corner speed, power, nitrous use, reaction (s), line error (m), mistakes per s,
            // aggression, defensiveness, power-up skill, catch-up strength, catch-up range (m).
            float[,] v =
            {
                { 0.82f, 0.86f, 0.40f, 0.26f, 2.2f, 0.12f, 0.30f, 0.20f, 0.30f, 0.04f, 180f },
                { 0.92f, 0.96f, 0.65f, 0.17f, 1.4f, 0.06f, 0.50f, 0.40f, 0.55f, 0.07f, 220f },
                { 1.00f, 1.03f, 0.85f, 0.12f, 0.9f, 0.03f, 0.70f, 0.60f, 0.75f, 0.09f, 260f },
                { 1.08f, 1.10f, 1.00f, 0.08f, 0.5f, 0.01f, 0.90f, 0.80f, 0.90f, 0.12f, 300f },
            };
            foreach (Difficulty d in System.Enum.GetValues(typeof(Difficulty)))
            {
                int i = (int)d;
                var p = ScriptableObject.CreateInstance<DifficultyProfile>();
                p.name = "Difficulty_" + d;
                p.difficulty = d;
                p.cornerSpeed = v[i, 0];
                p.powerScale = v[i, 1];
                p.nitrousUse = v[i, 2];
                p.reactionTime = v[i, 3];
                p.lineError = v[i, 4];
                p.mistakeChance = v[i, 5];
                p.aggression = v[i, 6];
                p.defensiveness = v[i, 7];
                p.powerupSkill = v[i, 8];
                p.catchupStrength = v[i, 9];
                p.catchupRange = v[i, 10];
                list.Add(p);
            }
            return list;
        }

        // ---------------------------------------------------------------- power-ups

        static List<PowerupDefinition> BuildPowerups()
        {
            var list = new List<PowerupDefinition>();
            PowerupDefinition Def(PowerupKind kind, string display, string description, Color colour, int shape,
                bool offensive, float weight, float behind, float leading)
            {
                var d = ScriptableObject.CreateInstance<PowerupDefinition>();
                d.name = "Powerup_" + kind;
                d.kind = kind;
                d.displayName = display;
                d.description = description;
                d.themeColor = colour;
                d.iconShape = shape;
                d.isOffensive = offensive;
                d.weight = weight;
                d.weightWhenBehind = behind;
                d.weightWhenLeading = leading;
                // Missing art: a blank model for the flourish to pop.
                d.worldModel = Engine.CreatePrefab(() => new GameObject(d.name + "_Model"));
                list.Add(d);
                return d;
            }

            // Buffs: the user gets the effect.
            var turbo = Def(PowerupKind.TurboBrick, "TURBO BRICK", "Full boost for a few seconds.",
                new Color(1f, 0.55f, 0.1f), 0, false, 1.2f, 1.4f, 0.7f);
            turbo.duration = 2.5f;
            turbo.forceBoost = true;
            turbo.driveForceMultiplier = 1.2f;

            var steel = Def(PowerupKind.SwedishSteel, "SWEDISH STEEL", "Armour: shrug off debuffs and shove harder.",
                new Color(0.55f, 0.65f, 0.8f), 0, false, 1f, 0.9f, 1.2f);
            steel.duration = 6f;
            steel.shoveMultiplier = 2.5f;
            steel.cleansesDebuffs = true;

            var awd = Def(PowerupKind.AllWheelDrive, "ALL-WHEEL DRIVE", "Grip everywhere for a while.",
                new Color(0.3f, 0.9f, 0.4f), 2, false, 1f, 1f, 1f);
            awd.duration = 6f;
            awd.gripMultiplier = 1.6f;

            var five = Def(PowerupKind.FiveCylinder, "FIVE CYLINDER", "Nitrous that never runs dry.",
                new Color(1f, 0.85f, 0.2f), 2, false, 0.9f, 1.3f, 0.6f);
            five.duration = 5f;
            five.infiniteNitrous = true;
            five.topSpeedMultiplier = 1.08f;

            // Attacks: the nearest racer ahead gets the effect.
            var check = Def(PowerupKind.CheckEngine, "CHECK ENGINE", "The car ahead loses power and its dash lights up.",
                new Color(1f, 0.2f, 0.15f), 1, true, 1f, 1.3f, 0.5f);
            check.duration = 4f;
            check.driveForceMultiplier = 0.55f;
            check.disableNitrous = true;
            check.scrambleHud = true;

            var zip = Def(PowerupKind.ZipTie, "ZIP TIE", "Ties the car ahead to a limiter.",
                new Color(0.95f, 0.95f, 0.95f), 3, true, 1f, 1.2f, 0.6f);
            zip.duration = 3.5f;
            zip.topSpeedMultiplier = 0.75f;
            zip.driveForceMultiplier = 0.8f;

            // Drops: a hazard behind the user.
            var ice = Def(PowerupKind.BlackIce, "BLACK ICE", "A slick patch dropped behind you.",
                new Color(0.35f, 0.85f, 1f), 1, false, 1f, 0.7f, 1.4f);
            ice.duration = 0f;
            ice.spawnsHazard = true;
            ice.hazardIsSolid = false;
            ice.hazardRadius = 5.5f;
            ice.hazardLifetime = 14f;
            ice.hazardGripMultiplier = 0.25f;
            ice.hazardDropBack = 9f;

            var moose = Def(PowerupKind.Moose, "MOOSE", "A moose on the road behind you.",
                new Color(0.55f, 0.35f, 0.2f), 3, false, 0.8f, 0.6f, 1.4f);
            moose.duration = 0f;
            moose.spawnsHazard = true;
            moose.hazardIsSolid = true;
            moose.hazardRadius = 2.2f;
            moose.hazardLifetime = 16f;
            moose.hazardGripMultiplier = 1f;
            moose.hazardDropBack = 10f;

            // Specials: their own behaviour in PowerupSpecials and GlobalChaos.
            var repulsor = Def(PowerupKind.Repulsor, "REPULSOR", "A pulse that throws nearby cars away.",
                new Color(0.7f, 0.4f, 1f), 1, true, 0.9f, 1f, 1f);
            repulsor.duration = 0f;
            repulsor.effectRadius = 20f;
            repulsor.effectStrength = 14f;

            var jam = Def(PowerupKind.TrafficJam, "TRAFFIC JAM", "Civilian cars in front of the racers ahead.",
                new Color(1f, 0.4f, 0.7f), 0, true, 0.7f, 1.4f, 0.3f);
            jam.duration = 0f;
            jam.effectRadius = 35f;
            jam.spawnCount = 5;

            var gravity = Def(PowerupKind.LowGravity, "LOW GRAVITY", "Everything weighs less for a while.",
                new Color(0.2f, 0.3f, 1f), 1, false, 0.6f, 1f, 1f);
            gravity.duration = 8f;
            gravity.effectStrength = 0.45f;

            var works = Def(PowerupKind.RoadWorks, "ROAD WORKS", "Cones and barriers dropped behind you.",
                new Color(0.7f, 1f, 0.2f), 3, false, 0.8f, 0.6f, 1.3f);
            works.duration = 0f;
            works.spawnCount = 5;
            works.hazardDropBack = 9f;
            works.hazardLifetime = 20f;

            var tow = Def(PowerupKind.TowCable, "TOW CABLE", "Hook the car ahead and get pulled past it.",
                new Color(0.1f, 0.6f, 0.55f), 2, true, 0.8f, 1.5f, 0.3f);
            tow.duration = 0f;
            tow.effectRadius = 90f;
            tow.effectStrength = 18f;

            var weather = Def(PowerupKind.BadWeather, "BAD WEATHER", "A storm for everybody.",
                new Color(0.3f, 0.3f, 0.35f), 0, true, 0.6f, 1.1f, 0.8f);
            weather.duration = 10f;

            list.Sort((a, b) => a.kind.CompareTo(b.kind));
            return list;
        }
    }
}
