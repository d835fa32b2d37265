/*
 * Applies the effects of six item kinds and decides when each may be used. Handles names the
 * kinds; CanUse and AiSituationFits gate a use, with the AI check falling back to CanUse for
 * traffic jam and tow cable; Use then runs the effect. Effects push rigidbodies directly, hand
 * work to components such as GlobalChaos, TowCable, TrafficCar and Breakable, or build new
 * GameObjects from a PowerupManager model or a primitive fallback. Race standing comes from
 * RacerProgress.TotalProgress over RaceManager's racer list, and the car list comes from a
 * scene-wide search that refills one shared static list. TimedCleanup shrinks and then destroys
 * the dropped road works once their lifetime runs out.
 */
using System.Collections.Generic;
using MIBENIX.AudioSystems;
using MIBENIX.CameraRig;
using MIBENIX.Core;
using MIBENIX.Race;
using MIBENIX.Vehicle;
using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>Item behaviours (traffic jam, tow cable, low gravity, bad weather,
    /// road works drops, and the Repulsor pulse).</summary>
    public static class PowerupSpecials
    {
        /// <summary>
        /// Shared buffer that AllCars clears and refills on every call, so a list held from one
        /// AllCars call has its contents replaced by the next.
        /// </summary>
        static readonly List<ArcadeVehicleController> _cars = new();

        /// <summary>
        /// Runs a scene search on every access, which is why TrafficJam reads it once into a local.
        /// </summary>
        static TrackCircuit Circuit => Object.FindAnyObjectByType<TrackCircuit>();

        /// <summary>
        /// Use switches over exactly these six kinds; any other kind reaching Use skips the switch
        /// and only logs.
        /// </summary>
        public static bool Handles(PowerupKind k) => k is PowerupKind.Repulsor or PowerupKind.TrafficJam
            or PowerupKind.LowGravity or PowerupKind.RoadWorks or PowerupKind.TowCable or PowerupKind.BadWeather;

        /// <summary>Situation checks so items aren't wasted.</summary>
        public static bool CanUse(PowerupDefinition def, PowerupSystem user)
        {
            switch (def.kind)
            {
                // Usable only when a circuit exists and there is either a racer 5–900 m ahead or a
                // chaser 120–900 m behind, the same two target sources that TrafficJam draws from.
                case PowerupKind.TrafficJam: return Circuit != null && (RacersAhead(user, 900f).Count > 0 || ChasersFarBehind(user).Count > 0);
                case PowerupKind.TowCable:
                {
                    // While TowCable.Busy reports true for this car, the item is kept rather than
                    // spent.
                    if (TowCable.Busy(user.gameObject)) return false;
                    var target = FindTowTarget(def, user);
                    // the leader has nothing to be towed to — it gets a forward surge instead
                    return target != null || RacersAhead(user, 900f).Count == 0;
                }
                // Every other kind is usable at any time.
                default: return true;
            }
        }

        /// <summary>Whether now is a sensible moment to burn the item. Most kinds are always
        /// fine; the rest just shouldn't be wasted in an obviously bad spot.</summary>
        public static bool AiSituationFits(PowerupDefinition def, PowerupSystem user)
        {
            var car = user.GetComponent<ArcadeVehicleController>();
            switch (def.kind)
            {
                case PowerupKind.Repulsor:
                    // 144 is 12 squared, so any other car within 12 m makes the pulse worthwhile;
                    // this fixed range does not depend on def.effectRadius.
                    foreach (var o in AllCars()) if (o != car && (o.transform.position - car.transform.position).sqrMagnitude < 144f) return true;
                    return false;
                case PowerupKind.RoadWorks:
                {   // drop it when a chaser is on our heels but not in them
                    var me = user.GetComponent<RacerProgress>();
                    // Without race progress there is nothing to compare against, so the drop is
                    // allowed.
                    if (me == null) return true;
                    foreach (var r in Racers())
                    {
                        if (r == me) continue;
                        // A positive gap means r is behind us; for example me at 500 and r at 460
                        // gives 40, inside the 10–90 window, while r at 495 gives 5, which is too
                        // close.
                        float gap = me.TotalProgress - r.TotalProgress;
                        if (gap > 10f && gap < 90f) return true;
                    }
                    return false;
                }
                case PowerupKind.TrafficJam:
                case PowerupKind.TowCable:
                    // The AI uses the same checks as everyone else for these two kinds.
                    return CanUse(def, user);
                default: return true;
            }
        }

        // ---------------------------------------------------------------- use

        public static void Use(PowerupDefinition def, PowerupSystem user)
        {
            var car = user.GetComponent<ArcadeVehicleController>();
            switch (def.kind)
            {
                case PowerupKind.Repulsor: Repulsor(def, car); break;
                case PowerupKind.TrafficJam: TrafficJam(def, user); break;
                case PowerupKind.LowGravity:
                    // The item's duration and strength are handed on unchanged to the global
                    // low-gravity effect.
                    GlobalChaos.Instance.StartLowGravity(def.duration, def.effectStrength);
                    break;
                case PowerupKind.RoadWorks: RoadWorks(def, car); break;
                case PowerupKind.TowCable:
                {
                    var target = FindTowTarget(def, user);
                    if (target != null)
                        car.gameObject.AddComponent<TowCable>().Begin(target, def.effectStrength);
                    else
                    {
                        // no target: a clean forward surge and some boost
                        car.Body.AddForce(car.transform.forward * 6f, ForceMode.VelocityChange);
                        // VelocityChange ignores mass, so every car gains the same 6 m/s forward;
                        // the boost is added only when a BoostSystem is present.
                        user.GetComponent<BoostSystem>()?.Add(BoostSource.Item, 0.8f, 1f, true);
                        // The effect is placed 3 m ahead of the car and 1 m up.
                        PowerupFx.Snap(car.transform.position + car.transform.forward * 3f + Vector3.up);
                    }
                    break;
                }
                case PowerupKind.BadWeather:
                    GlobalChaos.Instance.StartWeather(def.duration, -1); break;
            }
            // Logged for every call, including kinds that none of the switch cases handle.
            Debug.Log($"[POWERUP] {user.name} used {def.displayName}");
        }

        // ---------------------------------------------------------------- repulsor

        static void Repulsor(PowerupDefinition def, ArcadeVehicleController me)
        {
            // The pulse centre is captured once, before any car is moved.
            var pos = me.transform.position;
            float radius = def.effectRadius;
            PowerupFx.Shockwave(pos, radius, def.themeColor);
            me.GetComponent<VehicleAudio>()?.PlayOneShot(ProceduralAudio.CreateImpact("repulse", 0.5f, 55f), 1f);

            int hits = 0;
            foreach (var other in AllCars())
            {
                // Skips the user and any car without a body to push.
                if (other == me || other.Body == null) continue;
                var o = other.transform.position - pos;
                float d = o.magnitude;
                // Distance is compared unsquared, so a car exactly on the radius is still counted
                // but gets zero falloff.
                if (d > radius) continue;
                float fall = 1f - d / radius;
                // Blends 75% quadratic with 25% linear falloff; for d = radius/2 the linear 0.5
                // becomes 0.5·0.5·0.75 + 0.5·0.25 = 0.3125, while the centre stays at 1 and the
                // edge at 0.
                fall = fall * fall * 0.75f + fall * 0.25f;
                Vector3 flat = new(o.x, 0f, o.z);
                // The push is horizontal; a car almost directly above or below the centre (flat
                // offset under 0.1 m) is pushed opposite to the user's facing instead.
                Vector3 dir = flat.sqrMagnitude > 0.01f ? flat.normalized : -me.transform.forward;
                float force = def.effectStrength * fall;
                // With strength 20 and fall 0.3125 the force is 6.25, giving 6.25 m/s outward plus
                // 1.125 m/s upward, whatever the car's mass.
                other.Body.AddForce(dir * force + Vector3.up * force * 0.18f, ForceMode.VelocityChange);
                // Adds a random yaw spin of up to 12% of the push in either direction.
                other.Body.AddTorque(Vector3.up * Random.Range(-1f, 1f) * force * 0.12f, ForceMode.VelocityChange);
                PowerupFx.ImpactStreaks(other.transform.position, dir, def.themeColor);
                // Shake runs from 0.2 at the edge of the radius to 0.7 at the centre.
                ChaseCamera.For(other)?.AddShake(0.5f * fall + 0.2f);
                hits++;
            }

            // throw loose stuff too
            foreach (var c in Physics.OverlapSphere(pos, radius * 0.8f, ~0, QueryTriggerInteraction.Ignore))
            {
                var rb = c.attachedRigidbody;
                if (rb == null || rb.isKinematic || rb == me.Body) continue;
                // Cars were already pushed in the loop above and are left out here.
                if (rb.GetComponent<ArcadeVehicleController>() != null) continue;
                // With y zeroed, a prop directly above the centre normalizes to zero and gets only
                // the 4 m/s upward part.
                Vector3 o = rb.position - pos; o.y = 0f;
                // Props get a flat 0.8 of the strength with no distance falloff.
                rb.AddForce(o.normalized * def.effectStrength * 0.8f + Vector3.up * 4f, ForceMode.VelocityChange);
            }

            // The user is nudged 3.5 m/s forward after the pulse.
            me.Body.AddForce(me.transform.forward * 3.5f, ForceMode.VelocityChange);
            Debug.Log($"[POWERUP] repulsor hit {hits} cars");
        }

        // ---------------------------------------------------------------- traffic jam

        static void TrafficJam(PowerupDefinition def, PowerupSystem user)
        {
            var circuit = Circuit;
            var mgr = PowerupManager.Instance;
            // Nothing is spawned unless there is a circuit, a main route and a PowerupManager.
            if (circuit == null || circuit.Main == null || mgr == null) return;

            // pick the targets: the nearest racers ahead plus the leader;
            // if nobody's ahead, throw it behind instead so no item is ever wasted
            var ahead = RacersAhead(user, 900f);
            var targets = new List<RacerProgress>();
            if (ahead.Count > 0)
            {
                // Sorting by progress ascending puts the nearest racer ahead first and the
                // furthest racer in the 900 m window last.
                ahead.Sort((a, b) => a.TotalProgress.CompareTo(b.TotalProgress));
                for (int i = 0; i < ahead.Count && targets.Count < 2; i++) targets.Add(ahead[i]);
                var last = ahead[ahead.Count - 1];   // the leader
                // The targets are at most three. Example: me at 500 and racers at 520, 600, 700
                // and 880 give 520, 600 and 880.
                if (!targets.Contains(last)) targets.Add(last);
            }
            else
            {
                targets.AddRange(ChasersFarBehind(user));
                // With nobody ahead and no chasers in range, the item has no effect.
                if (targets.Count == 0) return;
            }

            var me = user.GetComponent<RacerProgress>();
            // Integer division with a floor of 2: spawnCount 7 gives 2 cars each for three targets
            // and 7 for a single target.
            int perTarget = Mathf.Max(2, def.spawnCount / targets.Count);
            var route = circuit.Main;
            var placed = new List<Vector3>();

            foreach (var target in targets)
            {
                // Targets whose track position is not valid get no traffic.
                if (!target.Where.valid) continue;
                // Don't pile it so close behind us that we slam into it ourselves.
                float back = def.effectRadius + Random.Range(0f, 40f);
                // Applies only when the target is behind us, where it keeps the jam at most
                // halfway between target and user: a 100 m gap caps a back of 70 to 50.
                if (me != null && target.TotalProgress < me.TotalProgress)
                    back = Mathf.Min(back, (me.TotalProgress - target.TotalProgress) * 0.5f);
                // The jam starts at the target's distance along the main route plus the offset.
                float start = target.Where.mainDistance + back;
                // Spread them over the lanes (not just the centreline) so a
                // racer hits the wall of cars instead of threading through.
                float[] lanes = { -0.5f, 0.45f, 0f, -0.2f, 0.55f };
                // A random start in the lane table varies the order of lanes from one target to
                // the next.
                int laneStart = Random.Range(0, lanes.Length);
                for (int i = 0; i < perTarget; i++)
                {
                    // The random step is drawn fresh for each car and multiplied by i, so the
                    // spacing is uneven; for example i=1 at 20 m gives 20, then i=2 at 13 m gives
                    // 26.
                    float d = start + i * Random.Range(13f, 20f);
                    int idx = circuit.MainIndexAt(d);
                    // not on a ramp or over a gap
                    for (int guard = 0; guard < 30 && (route.Has(idx, TrackFlag.Gap) || route.Has(idx, TrackFlag.Takeoff) || route.Has(idx, TrackFlag.Landing)); guard++)
                        idx = route.Wrap(idx + 2);
                    float lane = lanes[(laneStart + i) % lanes.Length];
                    // Never stack two of them in the same place (they'd land in one heap).
                    Vector3 at = route.Point(idx) + route.Right(idx) * lane * route.HalfWidth(idx);
                    bool dup = false;
                    // A spot within 8 m of one already used is dropped rather than moved, so
                    // nearby targets can end up with fewer cars than perTarget.
                    foreach (var p in placed) if ((p - at).sqrMagnitude < 8f * 8f) { dup = true; break; }
                    if (dup) continue;
                    placed.Add(at);
                    // Each traffic car is given the full target list, not only its own target.
                    SpawnTraffic(mgr, circuit, idx, at, lane, targets);
                }
            }
            Debug.Log($"[POWERUP] traffic jam: {placed.Count} cars ahead of {targets.Count} racers");
        }

        /// <summary>
        /// Builds one traffic car at p: a root object, a visual model or cube, a single box
        /// collider sized to the model, a heavy rigidbody, an AI obstacle and a TrafficCar driver.
        /// </summary>
        static void SpawnTraffic(PowerupManager mgr, TrackCircuit circuit, int idx, Vector3 p, float lane, List<RacerProgress> targets)
        {
            // Drop it onto the tarmac from a little above.
            if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out var gh, 20f,
                    LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore))
                p = gh.point;

            var go = new GameObject("Traffic");
            go.layer = 14;
            // Faces along the route at this sample and starts 0.25 m above the ground hit.
            go.transform.SetPositionAndRotation(p + Vector3.up * 0.25f, Quaternion.LookRotation(circuit.Main.Forward(idx), Vector3.up));

            var model = mgr.RandomTraffic();
            // Default blocker size, kept when there is no model or the model has no renderers.
            Vector3 size = new(1.9f, 1.6f, 4.6f);
            if (model != null)
            {
                var visual = Object.Instantiate(model, go.transform);
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                // The model's own colliders are removed so the BoxCollider added below is the only
                // one.
                foreach (var c in visual.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
                // The layer is applied to every child, inactive ones included.
                foreach (var t in visual.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 14;

                // size the blocker from the model's bounds
                var rends = visual.GetComponentsInChildren<Renderer>();
                if (rends.Length > 0)
                {
                    // Renderer bounds are world-space and axis-aligned, so they are measured with
                    // the root unrotated; a yawed root's box would mix length into width.
                    var rot = go.transform.rotation;
                    go.transform.rotation = Quaternion.identity;
                    var b = rends[0].bounds;
                    foreach (var r in rends) b.Encapsulate(r.bounds);
                    // The size is brought into the traffic car's local frame and made positive,
                    // since the inverse transform can flip sign on a mirrored object.
                    size = go.transform.InverseTransformVector(b.size);
                    size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                    // The rotation saved before measuring is put back once the size has been read.
                    go.transform.rotation = rot;
                }
            }
            else
            {
                // Fallback cube whose collider is removed; it is raised half its height so it
                // stands on the root.
                var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(block.GetComponent<Collider>());
                block.transform.SetParent(go.transform, false);
                block.transform.localScale = size;
                block.transform.localPosition = Vector3.up * size.y * 0.5f;
            }

            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            // Raising the centre by half the height puts the box's bottom face at the root.
            box.center = Vector3.up * size.y * 0.5f;

            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 900f;
            rb.linearDamping = 0.2f;
            rb.angularDamping = 2f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // ContinuousDynamic is Unity's collision mode for fast-moving bodies; the low centre
            // of mass keeps the 900 kg car from tipping easily.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.centerOfMass = Vector3.up * 0.4f;

            var obs = go.AddComponent<AiObstacle>();
            // The AI avoidance radius is 60% of the width, but never below 1.2 m.
            obs.radius = Mathf.Max(1.2f, size.x * 0.6f);

            var tc = go.AddComponent<TrafficCar>();
            // Takes the route sample, the lane fraction, a random value from 40 to 55 and the
            // targets.
            tc.Init(circuit, idx, lane, Random.Range(40f, 55f), targets);

            PowerupFx.Poof(p + Vector3.up, new Color(0.95f, 0.95f, 0.9f), 12);
        }

        // ---------------------------------------------------------------- road works

        static void RoadWorks(PowerupDefinition def, ArcadeVehicleController me)
        {
            var mgr = PowerupManager.Instance;
            var circuit = Circuit;

            // The layout follows the dropping car's facing, not the track direction.
            Vector3 back = -me.transform.forward;
            Vector3 right = me.transform.right;
            // An 8 m half width is used when there is no circuit or the car cannot be located on
            // it.
            float halfWidth = 8f;
            if (circuit != null && circuit.Main != null)
            {
                var pos = circuit.Locate(me.transform.position, TrackPosition.None);
                if (pos.valid) halfWidth = circuit.routes[pos.route].HalfWidth(pos.index);
            }

            // pick a formation
            Vector3 origin = me.transform.position + back * def.hazardDropBack;
            // Each of the four formations is equally likely.
            int pattern = Random.Range(0, 4);
            var pieces = new List<(Vector3 pos, int kind)>();
            float side = Random.value < 0.5f ? -1f : 1f;
            switch (pattern)
            {
                case 0:    // a diagonal line of cones across the road plus a crate on the edge
                {
                    for (int i = 0; i < def.spawnCount; i++)
                        pieces.Add((origin + back * (i * 2.6f) + right * side * (halfWidth * 0.9f - i * halfWidth * 0.11f), 0));
                    pieces.Add((origin + right * side * halfWidth * 0.95f + back * -2f, 3));
                    break;
                }
                case 1:    // barriers and fences staggered on both sides, a cone between
                {
                    // Five fixed pieces: a barrier and fence on the left at the origin, the same
                    // pair on the right 11 m further back, and a centred cone at 5.5 m.
                    pieces.Add((origin + right * -halfWidth * 0.5f, 1));
                    pieces.Add((origin + right * -halfWidth * 0.2f, 4));
                    pieces.Add((origin + back * 11f + right * halfWidth * 0.5f, 1));
                    pieces.Add((origin + back * 11f + right * halfWidth * 0.2f, 4));
                    pieces.Add((origin + back * 5.5f, 0));
                    break;
                }
                case 2:    // a random cluster in the middle of the road
                {
                    for (int i = 0; i < def.spawnCount; i++)
                        pieces.Add((origin + back * Random.Range(0f, 14f) + right * Random.Range(-0.6f, 0.6f) * halfWidth, i % 3 == 0 ? 2 : 0));
                    break;
                }
                default:   // a line of bollards to one side, with cones beside it
                {
                    for (int i = 0; i < 4; i++)
                        pieces.Add((origin + back * (i * 3.5f) + right * side * halfWidth * 0.55f, i == 0 ? 3 : 2));
                    pieces.Add((origin + back * 5f + right * side * halfWidth * 0.2f, 0));
                    pieces.Add((origin + back * 9f + right * side * halfWidth * 0.25f, 0));
                    break;
                }
            }

            // Every piece takes the car's rotation and the item's hazard lifetime.
            foreach (var (pos, kind) in pieces)
                SpawnRoadwork(mgr, pos, kind, me.transform.rotation, def.hazardLifetime);

            PowerupFx.DropDust(origin + back * 5f);
            Debug.Log($"[POWERUP] road works pattern {pattern}, {pieces.Count} pieces");
        }

        /// <summary>
        /// kind indexes the size and mass tables, so it must be 0–4.
        /// </summary>
        static void SpawnRoadwork(PowerupManager mgr, Vector3 p, int kind, Quaternion rot, float life)
        {
            // sit the pieces on the tarmac
            if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out var gh, 20f,
                    LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore))
                p = gh.point;

            Vector3[] sizes =
            {
                new(0.7f, 1f, 0.7f),     // cone
                new(2.2f, 1.1f, 0.6f),   // barrier
                new(0.8f, 1.2f, 0.8f),   // bollard
                new(1.2f, 1.6f, 0.4f),   // crate
                new(2.0f, 1.1f, 0.8f),   // fence
            };
            float[] masses = { 6f, 55f, 25f, 18f, 90f };   // heavy barriers actually push cars around
            var size = sizes[kind];

            var go = new GameObject("RoadWorks");
            go.layer = 14;
            go.transform.SetPositionAndRotation(p + Vector3.up * size.y * 0.5f, rot *
                (kind == 1 || kind == 4 ? Quaternion.Euler(0, 90, 0) : Quaternion.Euler(0, Random.Range(0f, 360f), 0)));
            var col = go.AddComponent<BoxCollider>();
            col.size = size;

            // With no manager the prefab is null and the primitive fallback is used.
            var prefab = mgr != null ? mgr.Roadwork(kind) : null;
            if (prefab != null)
            {
                var visual = Object.Instantiate(prefab, go.transform);
                foreach (var c in visual.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
                // Scale it to the box, uniformly so it keeps its shape.
                var rends = visual.GetComponentsInChildren<Renderer>();
                if (rends.Length > 0)
                {
                    var b = rends[0].bounds;
                    foreach (var r in rends) b.Encapsulate(r.bounds);
                    float fit = Mathf.Min(size.x / Mathf.Max(0.05f, b.size.x), size.y / Mathf.Max(0.05f, b.size.y),
                                          size.z / Mathf.Max(0.05f, b.size.z));
                    visual.transform.localScale = Vector3.one * Mathf.Max(fit,
                        Mathf.Min(size.x, size.y) / Mathf.Max(0.05f, Mathf.Max(b.size.x, b.size.y)));
                }
                // Moves the model's origin down to the bottom of the box, since the root sits at
                // half height.
                visual.transform.localPosition = Vector3.down * size.y * 0.5f;
            }
            else
            {
                var prim = GameObject.CreatePrimitive(kind == 0 || kind == 2 ? PrimitiveType.Cylinder : PrimitiveType.Cube);
                Object.Destroy(prim.GetComponent<Collider>());
                prim.transform.SetParent(go.transform, false);
                // Unity's cylinder primitive is two units tall, so its height is halved to match
                // the box.
                prim.transform.localScale = kind == 0 || kind == 2 ? new Vector3(size.x, size.y * 0.5f, size.z) : size;
                prim.GetComponent<MeshRenderer>().material.color = kind == 4 ? new Color(0.95f, 0.45f, 0.10f)
                    : kind == 3 ? new Color(1f, 0.8f, 0.1f) : new Color(1f, 0.5f, 0.1f);
            }

            var br = go.AddComponent<Breakable>();
            br.mass = masses[kind];
            // Barriers and fences get the lower speedKept value.
            br.speedKept = kind == 1 || kind == 4 ? 0.95f : 0.985f;
            br.resetSeconds = 9999f;                                  // they stay broken until cleaned up
            br.debrisLayer = 15;

            var obs = go.AddComponent<AiObstacle>();
            obs.radius = Mathf.Max(0.6f, size.x * 0.6f);

            // Init records the root's scale, which is still the default here, as the size to
            // shrink from.
            go.AddComponent<TimedCleanup>().Init(life);
        }

        // ---------------------------------------------------------------- tow cable

        public static ArcadeVehicleController FindTowTarget(PowerupDefinition def, PowerupSystem user)
        {
            var me = user.GetComponent<ArcadeVehicleController>();
            ArcadeVehicleController best = null;
            float bestScore = float.MaxValue;
            foreach (var car in AllCars())
            {
                if (car == me) continue;
                var o = car.transform.position - me.transform.position;
                float d = o.magnitude;
                // Candidates must be at least 14 m away and no farther than the item radius.
                if (d < 14f || d > def.effectRadius) continue;
                // Keeps cars within a 38° cone in front; cos 38° is about 0.788, so a direction
                // whose dot with forward is 0.8 passes.
                if (Vector3.Dot(o / d, me.transform.forward) < Mathf.Cos(38f * Mathf.Deg2Rad)) continue;
                // Cars more than 8 m above or below are ignored.
                if (Mathf.Abs(o.y) > 8f) continue;
                // The score is plain distance, so the nearest car that passes every test wins.
                if (d < bestScore) { bestScore = d; best = car; }
            }
            return best;
        }

        // ---------------------------------------------------------------- helpers

        static List<ArcadeVehicleController> AllCars()
        {
            _cars.Clear();
            // The scene search is unsorted and includes the user's own car, which every caller
            // skips.
            _cars.AddRange(Object.FindObjectsByType<ArcadeVehicleController>(FindObjectsSortMode.None));
            return _cars;
        }

        /// <summary>
        /// Returns the RaceManager's own list, which callers here only read; with no manager it
        /// returns a fresh empty list.
        /// </summary>
        private static List<RacerProgress> Racers() =>
            RaceManager.Instance != null ? RaceManager.Instance.racers : new List<RacerProgress>();

        /// <summary>Up to two racers 120–900 m behind us, closest first — targets for the
        /// traffic jam when nobody is in front.</summary>
        static List<RacerProgress> ChasersFarBehind(PowerupSystem user)
        {
            var me = user.GetComponent<RacerProgress>();
            var list = new List<RacerProgress>();
            // A user without RacerProgress has no chasers.
            if (me == null) return list;
            foreach (var r in Racers())
            {
                if (r == null || r == me || r.Finished) continue;
                float gap = me.TotalProgress - r.TotalProgress;
                if (gap > 120f && gap < 900f) list.Add(r);
            }
            // Descending progress puts the chaser nearest behind us first.
            list.Sort((a, b) => b.TotalProgress.CompareTo(a.TotalProgress));   // closest first
            // Only the two nearest chasers are kept.
            if (list.Count > 2) list.RemoveRange(2, list.Count - 2);
            return list;
        }

        static List<RacerProgress> RacersAhead(PowerupSystem user, float range)
        {
            var me = user.GetComponent<RacerProgress>();
            var list = new List<RacerProgress>();
            // A user without RacerProgress has no one ahead.
            if (me == null) return list;
            foreach (var r in Racers())
            {
                if (r == null || r == me || r.Finished) continue;
                float ahead = r.TotalProgress - me.TotalProgress;
                // The window runs from 5 m up to the smaller of range and 900 m; finished racers
                // are left out and the result is unsorted.
                if (ahead > 5f && ahead < 900f && ahead < range)
                    list.Add(r);
            }
            return list;
        }
    }

    /// <summary>Destroys its object after a life; shrinks at the end so things don't just pop.</summary>
    public class TimedCleanup : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds; _t counts up from zero.
        /// </summary>
        float _life;
        float _t;
        Vector3 _scale;

        /// <summary>
        /// Must run before the first Update; with _life still zero the object would be destroyed at
        /// once.
        /// </summary>
        public void Init(float life) { _life = life; _scale = transform.localScale; }

        void Update()
        {
            _t += Time.deltaTime;
            float left = _life - _t;
            // Over the last 0.5 s the object shrinks linearly toward 1% of its scale; with a life
            // of 10, at 9.75 s there is 0.25 s left and the scale is 50%.
            if (left < 0.5f) transform.localScale = _scale * Mathf.Max(0.01f, left / 0.5f);
            // Destroyed on the frame its time runs out.
            if (left <= 0f) Destroy(gameObject);
        }
    }
}
