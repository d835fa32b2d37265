using System.Collections.Generic;
using MIBENIX.Core;
using UnityEngine;

namespace MIBENIX.Vehicle
{
    /// <summary>
    /// Drafting. Sit in the wake of the car ahead long enough and a meter fills;
    /// while it is full and still drafting the car gains extra acceleration, and
    /// pulling out with it full gives a slingshot through BoostSystem.
    ///
    /// The wake is a cone ahead of the car, a few metres wide, checked against
    /// every registered controller that is heading the same way.
    /// </summary>
    [RequireComponent(typeof(ArcadeVehicleController))]
    public class Slipstream : MonoBehaviour
    {
        [Tooltip("Closest a leading car may be and still give a draft, metres.")]
        public float minDistance = 3.5f;
        [Tooltip("Furthest a leading car may be and still give a draft, metres.")]
        public float maxDistance = 30f;
        [Tooltip("Half-width of the wake, metres.")]
        public float wakeHalfWidth = 2.4f;
        [Tooltip("Speed needed for a draft to exist, km/h.")]
        public float minSpeedKph = 85f;
        [Tooltip("Seconds in the wake to fill the meter.")]
        public float fillSeconds = 1.6f;
        [Tooltip("Extra acceleration while the meter is full and still drafting, m/s^2.")]
        public float draftAcceleration = 3.2f;
        [Tooltip("Slingshot on pulling out with a full meter.")]
        public float slingshotStrength = 0.65f;
        public float slingshotSeconds = 0.8f;

        ArcadeVehicleController _car;
        BoostSystem _boost;
        float _lostTimer;
        public float Meter { get; private set; }
        public bool InWake { get; private set; }
        public bool Charged => Meter >= 1f;
        public ArcadeVehicleController Leader { get; private set; }

        /// <summary>Fires once when a slingshot is released, for the audio layer.</summary>
        public event System.Action OnSlingshot;

        // Every enabled car registers itself, instead of a scan of the scene.
        public static readonly List<ArcadeVehicleController> Cars = new List<ArcadeVehicleController>();

        void Awake()
        {
            _car = GetComponent<ArcadeVehicleController>();
            _boost = GetComponent<BoostSystem>(); // optional
        }

        /// <summary>
        /// The Contains check stops a re-enable from registering the car twice.
        /// </summary>
        void OnEnable() { if (!Cars.Contains(_car)) Cars.Add(_car); }
        void OnDisable() { Cars.Remove(_car); }

        void FixedUpdate()
        {
            // guard the body as well
            if (_car == null || _car.Body == null) return;
            float dt = Time.fixedDeltaTime;
            Leader = FindLeader();
            InWake = Leader != null;

            if (InWake)
            {
                _lostTimer = 0f;
                // The meter rises linearly: at the default 1.6 s fill and a 0.02 s step it gains
                // 0.0125 per physics tick.
                Meter = Mathf.Min(1f, Meter + dt / fillSeconds);
                if (Charged && _car.IsGrounded)
                    _car.Body.AddForce(transform.forward * draftAcceleration, ForceMode.Acceleration);
            }
            else if (Charged)
            {
                _lostTimer += dt;
                // A short grace of 0.18 s means a momentary slip out of the cone does not fire the
                // slingshot; re-entering resets the timer.
                if (_lostTimer > 0.18f)
                {
                    _boost?.Add(BoostSource.Slipstream, slingshotStrength, slingshotSeconds);
                    OnSlingshot?.Invoke();
                    // Emptying the meter makes the slingshot fire once per charge; without it, it
                    // would refire every tick.
                    Meter = 0f;
                }
            }
            else Meter = Mathf.Max(0f, Meter - dt * 0.8f);
        }

        ArcadeVehicleController FindLeader()
        {
            // Slow or airborne cars never draft, whatever is ahead.
            if (_car.SpeedKph < minSpeedKph || !_car.IsGrounded) return null;
            Vector3 pos = transform.position, fwd = transform.forward;
            ArcadeVehicleController best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < Cars.Count; i++)
            {
                var o = Cars[i];
                if (o == null || o == _car) continue;
                Vector3 to = o.transform.position - pos;
                // Distance along this car's heading, not straight-line distance, so a car far to
                // the side cannot count as close.
                float d = Vector3.Dot(to, fwd);
                if (d < minDistance || d > maxDistance) continue;
                float lateral = Vector3.Dot(to, transform.right);
                // The cone widens with distance, as a real wake does.
                float allowed = wakeHalfWidth * Mathf.Lerp(0.8f, 1.3f, d / maxDistance);
                if (Mathf.Abs(lateral) > allowed) continue;
                // Ahead must also be the way the leader is going, not just where it is.
                if (Vector3.Dot(o.transform.forward, fwd) < 0.9f) continue;
                // The nearest qualifying car wins, so in a train of cars each follows the one
                // directly ahead.
                if (d < bestDist) { bestDist = d; best = o; }
            }
            return best;
        }
    }
}
