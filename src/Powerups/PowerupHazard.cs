using System.Collections.Generic;
using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// A power-up left in the world instead of attached to a car. Driving through
    /// it cuts the racer's grip while they are inside it; leaving it, or the hazard
    /// running out of lifetime, clears the effect again.
    /// </summary>
    public class PowerupHazard : MonoBehaviour
    {
        public PowerupDefinition                 definition;
        public MIBENIX.Vehicle.ArcadeVehicleController owner;

        float _life;
        readonly HashSet<MIBENIX.Vehicle.ArcadeVehicleController> _affected = new HashSet<MIBENIX.Vehicle.ArcadeVehicleController>();

        public void Init(PowerupDefinition def, MIBENIX.Vehicle.ArcadeVehicleController placedBy)
        {
            definition = def;
            owner      = placedBy;
            // Lifetime is counted down each frame; it also times the placer's grace period in
            // Touch.
            _life      = def.hazardLifetime;
        }

        void Update()
        {
            _life -= Time.deltaTime;
            // Modifiers are cleared before the destroy; OnDestroy runs Cleanup again, and that
            // second pass finds an empty set.
            if (_life <= 0f) { Cleanup(); Destroy(gameObject); }
        }

        // Soft hazards work through this trigger; solid ones are handled elsewhere.
        void OnTriggerEnter(Collider other) { Touch(other); }
        void OnTriggerStay (Collider other) { Touch(other); }             // sitting still must not be safe
        void Touch(Collider other)
        {
            if (definition == null || definition.hazardIsSolid) return;   // solid hazards are not handled here
            var hit = other.GetComponentInParent<MIBENIX.Vehicle.ArcadeVehicleController>();
            if (hit == null)                  return;
            // The placer is spared for the first 1.5 s of the hazard's lifetime so it can drive
            // clear of what it dropped.
            if (hit == owner && _life > definition.hazardLifetime - 1.5f) return;  // grace period for the placer

            // Keyed by this hazard, so repeated Stay calls refresh one modifier and do not stack.
            hit.SetModifier(this, definition.hazardGripMultiplier, 1f, 1f, 1f, 0.25f);
            // A HashSet, so the per-frame Stay calls don't add duplicates.
            _affected.Add(hit);
        }

        void OnTriggerExit(Collider other)
        {
            var hit = other.GetComponentInParent<MIBENIX.Vehicle.ArcadeVehicleController>();
            // Only cars this hazard actually modified are cleared; the placer leaving during its
            // grace period is ignored.
            if (hit == null || !_affected.Contains(hit)) return;
            hit.ClearModifier(this);
            _affected.Remove(hit);
        }

        void Cleanup()
        {
            // Cars destroyed while inside the hazard compare equal to null and are skipped.
            foreach (var c in _affected) if (c != null) c.ClearModifier(this);
            _affected.Clear();
        }

        /// <summary>
        /// Ensures grip is restored even if the hazard is removed by other means.
        /// </summary>
        void OnDestroy() => Cleanup();
    }
}
