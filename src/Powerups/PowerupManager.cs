using System.Collections.Generic;
using MIBENIX.Race;
using MIBENIX.Vehicle;
using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// Singleton managing the power-up pickup process for the whole race.
    /// Draws power-up types weighted by race position, finds targets ahead
    /// and spawns hazards on the track.
    /// </summary>
    public class PowerupManager : MonoBehaviour
    {
        public static PowerupManager Instance { get; private set; }

        public List<PowerupDefinition> pool = new();

        public bool enabledForRace = true;

        [Header("Hazard prefab pieces")]
        [SerializeField] private Material slickMaterial;
        [SerializeField] private Material solidMaterial;
        [Tooltip("Model used for solid hazards (the Moose). Without it the hazard\nfalls back to a capsule primitive, which reads on track as a floating pill.")]
        [SerializeField] private GameObject solidHazardPrefab;

        [Header("Traffic Jam / Road Works models (assigned by the track builder)")]
        [Tooltip("Civilian cars for TRAFFIC JAM: van, sedan, hatchback, truck, minivan.")]
        public List<GameObject> trafficPrefabs = new();
        [Tooltip("ROAD WORKS pieces by kind: cone, barrier, barrel, sign, water barricade.")]
        public List<GameObject> roadworksPrefabs = new();

        private readonly List<PowerupSystem> _racers = new();

        /// <summary>Random civilian car for a TRAFFIC JAM cluster (null if none loaded).</summary>
        public GameObject RandomTraffic()
            => trafficPrefabs.Count > 0 ? trafficPrefabs[Random.Range(0, trafficPrefabs.Count)] : null;

        /// <summary>ROAD WORKS piece for a kind index (null if out of range).</summary>
        public GameObject Roadwork(int kind) => kind < 0 || kind >= roadworksPrefabs.Count
            ? null
            : roadworksPrefabs[kind];

        private void Awake()
        {
            // The last manager to wake becomes the instance.
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clears the instance only if it is still this one, so destroying an older manager
            // does not null a newer one.
            if (Instance == this) Instance = null;
        }

        public void Register(PowerupSystem p)
        {
            // Null or repeated registrations are ignored, so no racer is scanned twice.
            if (p != null && !_racers.Contains(p)) _racers.Add(p);
        }

        /// <summary>Replaces the hazard materials with the race's run-time palette.</summary>
        public void SetMaterials(Material slick, Material solid)
        {
            slickMaterial = slick;
            solidMaterial = solid;
        }

        /// <summary>The solid hazard (the Moose) is a trackside obstacle and is
        /// part of the racecourse art, so the track builder assigns its model.</summary>
        public void SetSolidHazardPrefab(GameObject prefab) => solidHazardPrefab = prefab;

        // ---------------------------------------------------------------
        // Drawing
        // ---------------------------------------------------------------

        /// <summary>
        /// Weighted random draw, biased by <paramref name="who"/>'s placing via
        /// the def's <b>weightWhenLeading / weightWhenBehind</b>. <b>Evenly spaced:</b>
        /// position p of N maps to progress t = (p-1)/(N-1) (first place 0,
        /// last place 1) and the multiplier is
        /// Lerp(weightWhenLeading, weightWhenBehind, t).
        /// </summary>
        public PowerupDefinition Draw(RacerProgress who)
        {
            if (!enabledForRace || pool.Count == 0) return null;

            // Without a RaceManager the field is assumed to be 8 racers. Max(1, …) keeps an empty
            // racer list from giving zero.
            int total = RaceManager.Instance != null ? Mathf.Max(1, RaceManager.Instance.racers.Count) : 8;
            // A null racer is treated as mid-pack. For example, 8 racers gives position 4.
            int position = who != null ? Mathf.Clamp(who.Position, 1, total) : total / 2;
            // Example: 3rd of 5 gives t = 2/4 = 0.5. A lone racer also gets 0.5, which avoids
            // dividing by zero.
            float t = total > 1 ? (position - 1) / (float)(total - 1) : 0.5f;

            float sum = 0f;
            var weights = new float[pool.Count];
            for (int i = 0; i < pool.Count; i++)
            {
                var d = pool[i];
                // Null entries keep weight zero and add nothing to the sum.
                if (d == null) continue;
                float w = d.weight * Mathf.Lerp(d.weightWhenLeading, d.weightWhenBehind, t);
                // The floor gives a zero or negative weight a tiny chance instead of none. It also
                // keeps the sum above zero when any entry is non-null.
                weights[i] = Mathf.Max(0.0001f, w);
                sum += weights[i];
            }

            // Random.value can reach both 0 and 1, so pick lies in [0, sum].
            float pick = Random.value * sum;
            for (int i = 0; i < pool.Count; i++)
            {
                pick -= weights[i];
                if (pick <= 0f) return pool[i];
            }
            // Reached only if float rounding leaves pick just above zero after the last
            // subtraction.
            return pool[pool.Count - 1];
        }

        // ---------------------------------------------------------------
        // "Target ahead"
        // ---------------------------------------------------------------

        /// <summary>Nearest unfinished racer ahead of <paramref name="from"/> within range.</summary>
        public PowerupSystem FindTargetAhead(RacerProgress from, float range)
        {
            if (from == null) return null;
            PowerupSystem best = null;
            float bestGap = float.MaxValue;
            foreach (var p in _racers)
            {
                if (p == null) continue;
                var prog = p.GetComponent<RacerProgress>();
                // Skipping the sender's own progress keeps it from targeting itself.
                if (prog == null || prog == from || prog.Finished) continue;
                float gap = prog.TotalProgress - from.TotalProgress;
                // Only racers strictly ahead count, so a racer level with the sender is never
                // targeted. When gaps tie, the first registered racer wins.
                if (gap <= 0f || gap > range) continue;
                if (gap < bestGap) { bestGap = gap; best = p; }
            }
            return best;
        }

        // ---------------------------------------------------------------
        // Hazard spawning
        // ---------------------------------------------------------------

        /// <summary>Drops a hazard a few metres behind the placer's kart.</summary>
        public void SpawnHazard(PowerupDefinition def, ArcadeVehicleController placedBy)
        {
            if (def == null || placedBy == null) return;
            Vector3 pos = placedBy.transform.position - placedBy.transform.forward * def.hazardDropBack;
            // The small lift starts the hazard just above the kart's base height.
            pos.y += 0.1f;
            SpawnHazardAt(def, pos, placedBy);
        }

        /// <summary>Spawns a hazard at an explicit world position.</summary>
        public void SpawnHazardAt(PowerupDefinition def, Vector3 pos, ArcadeVehicleController placedBy)
        {
            if (def == null) return;

            var go = new GameObject("Hazard_" + def.displayName);
            go.transform.position = pos;
            go.layer = 13;

            if (def.hazardIsSolid)
            {
                // Solid pieces: road blockers with a heavy rigidbody.
                GameObject body;
                if (solidHazardPrefab != null)
                {
                    // The moose: a real trackside model in place of a capsule.
                    body = Object.Instantiate(solidHazardPrefab, go.transform);
                    body.transform.localPosition = Vector3.zero;
                    body.transform.localRotation = Quaternion.Euler(0, 90f, 0);
                }
                else
                {
                    body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                    body.transform.SetParent(go.transform, false);
                    // A Unity capsule is 1 wide and 2 tall. With radius 2 it becomes 1.5 wide and
                    // 3.8 tall. Centred 1.8 up, its base sits at -0.1.
                    body.transform.localScale = new Vector3(def.hazardRadius * 0.75f, def.hazardRadius * 0.95f, def.hazardRadius * 0.75f);
                    body.transform.localPosition = Vector3.up * def.hazardRadius * 0.9f;
                    if (solidMaterial != null) body.GetComponent<MeshRenderer>().sharedMaterial = solidMaterial;
                }
                // This covers the body itself and any inactive children, so the whole model ends
                // up on the hazard layer.
                foreach (var t in body.GetComponentsInChildren<Transform>(true))
                    // Solids share the hazard layer.
                    t.gameObject.layer = 13;

                // The collider is a fixed 2 × 2.4 × 1 box whatever the model or radius. Centred
                // 1.5 up, it spans 0.3 to 2.7 in height.
                var box = go.AddComponent<BoxCollider>();
                box.center = new Vector3(0, 1.5f, 0);
                box.size = new Vector3(2f, 2.4f, 1f);
                var rb = go.AddComponent<Rigidbody>();
                rb.mass = 150f;
                rb.linearDamping = 0.15f;
                rb.angularDamping = 0.4f;
                // Continuous detection stops fast karts from passing through the obstacle between
                // physics steps.
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            }
            else
            {
                // Floor-level coatings: snap down to the Ground layer so the
                // puddle sits flush on the track.
                if (Physics.Raycast(pos + Vector3.up * 3f, Vector3.down, out var floorHit, 10f, LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore))
                    go.transform.position = floorHit.point;

                go.AddComponent<SlickPuddle>().Init(def.hazardRadius, def.hazardLifetime);

                var sphere = go.AddComponent<SphereCollider>();
                // A trigger lets karts drive through the puddle instead of hitting it.
                sphere.isTrigger = true;
                sphere.radius = def.hazardRadius;
            }

            // Both solid and slick hazards get this component.
            var hazard = go.AddComponent<PowerupHazard>();
            hazard.Init(def, placedBy);
        }

        // ---------------------------------------------------------------
        // Validation
        // ---------------------------------------------------------------

        /// <summary>Validates every def in the pool; reports the first broken
        /// def in <paramref name="error"/> and returns false if any failed.</summary>
        public bool ValidatePool(out string error)
        {
            if (pool == null || pool.Count == 0)
            {
                error = "power-up pool is empty";
                return false;
            }
            // Checking stops at the first broken entry, so only that one is reported.
            foreach (var d in pool)
            {
                if (d == null) { error = "pool contains a null entry"; return false; }
                if (!d.Validate(out var e)) { error = $"{d.name}: {e}"; return false; }
            }
            error = null;
            return true;
        }
    }
}
