/*
 * Places a camera behind, ahead of or inside a target car on every LateUpdate. It picks an offset
 * for the current mode, turns it by the car's heading plus a damped slide angle, and adds
 * acceleration lag and boost pullback. It then eases position and aim toward that goal with
 * frame-rate independent exponential smoothing. A sphere cast from the car pulls the camera in
 * front of blocking geometry, Perlin noise adds shake, and the field of view widens with speed and
 * boost. SetTarget moves the landing and collision subscriptions between cars, and enabled cameras
 * register in a static list that For searches.
 */
using System.Collections.Generic;
using UnityEngine;
using MIBENIX.Core;
using MIBENIX.Vehicle;

namespace MIBENIX.CameraRig
{
    /// <summary>
    /// The sense of speed in a racer is not a number, it is framing.
    ///
    /// Almost every broken chase cam fails the same way: it follows the car's
    /// transform. The follow point pitches with the rear axle, so the horizon
    /// moves, so the car appears to creep along the bottom of the screen at 200 km/h
    /// and the road looks flat. The camera here follows a smoothed yaw — steering
    /// direction — and never the car's pitch or roll.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class ChaseCamera : MonoBehaviour
    {
        // ---- placement --------------------------------------------------------

        [Header("Target")]
        public ArcadeVehicleController target;
        /// <summary>
        /// OnEnable passes target through SetTarget, which replaces this with the target's own
        /// BoostSystem or null, so an Inspector value here does not survive enabling.
        /// </summary>
        public BoostSystem boost;

        [Header("Chase placement")]
        [SerializeField] private Vector3 chaseOffset    = new Vector3(0f, 1.62f, -5.35f);
        [SerializeField] private Vector3 chaseFarOffset = new Vector3(0f, 2.35f, -7.8f);
        [SerializeField] private Vector3 hoodOffset     = new Vector3(0f, 1.18f, 0.35f);
        /// <summary>
        /// Positive z places this ahead of the car; in Rear mode LateUpdate aims back at a point
        /// lookAheadDistance behind the car.
        /// </summary>
        [SerializeField] private Vector3 rearOffset     = new Vector3(0f, 1.72f, 4.9f);
        [Tooltip("How far ahead of the car the camera aims.")]
        [SerializeField] private float lookAheadDistance = 7.5f;
        [SerializeField] private float lookHeight        = 0.85f;

        // ---- damping ----------------------------------------------------------

        [Header("Damping")]
        [SerializeField] private float positionDamping = 9.5f;
        /// <summary>
        /// Damping values are rates per second, used as k = 1 - e^(-rate*dt), so smoothing is
        /// frame-rate independent; at 60 fps, positionDamping 9.5 moves about 14.6% of the
        /// remaining gap per frame.
        /// </summary>
        [SerializeField] private float rotationDamping = 7.5f;
        [Tooltip("How strongly the rig lags behind under acceleration.")]
        [SerializeField] private float accelerationLag = 0.22f;
        /// <summary>
        /// Length cap on the world-space lag vector; with the 0.0044 overall scale, a velocity jump
        /// of about 5.7 m/s in one 60 fps frame reaches it.
        /// </summary>
        [SerializeField] private float maxLag = 1.5f;

        // ---- field of view ----------------------------------------------------

        [Header("Field of view")]
        [SerializeField] private float baseFov = 62f;
        /// <summary>
        /// Reached through the square of speedFraction, so half speed gives 62 + 20 * 0.25 = 67
        /// degrees before offsets.
        /// </summary>
        [SerializeField] private float topSpeedFov = 82f;
        [SerializeField] private float boostFovBonus = 11f;
        [SerializeField] private float fovDamping = 4.2f;
        [Tooltip("Multiplies the field of view. Split screen halves are twice as " +
                 "wide as they are tall, so they narrow it.")]
        public float fovScale = 1f;

        // ---- drift framing ----------------------------------------------------

        [Header("Drift framing")]
        [Tooltip("Degrees the camera swings toward the travel direction in a slide.")]
        [SerializeField] private float driftYawInfluence = 0.42f;
        /// <summary>
        /// A slip angle of 40 gives 16.8 degrees of swing, while 70 would give 29.4 and is clamped
        /// to 26.
        /// </summary>
        [SerializeField] private float maxDriftYaw = 26f;
        [SerializeField] private float driftYawDamping = 5.5f;

        // ---- boost response ---------------------------------------------------

        [Header("Boost response")]
        [SerializeField] private float boostPullback = 1.35f;
        /// <summary>
        /// Added each frame in proportion to the boost blend, not to the decaying _shake, so it
        /// lasts as long as the boost does.
        /// </summary>
        [SerializeField] private float boostShake = 0.16f;

        // ---- shake ------------------------------------------------------------

        [Header("Shake")]
        [SerializeField] private float speedShake = 0.08f;
        [SerializeField] private float landingShake = 0.55f;
        [SerializeField] private float collisionShake = 0.7f;
        /// <summary>
        /// Linear decay per second: a full 0.85 of event shake dies out in about 0.27 s.
        /// </summary>
        [SerializeField] private float shakeDecay = 3.2f;
        [Tooltip("Hard ceiling on shake so the view never becomes unreadable.")]
        [SerializeField] private float maxShake = 0.85f;

        // ---- collision --------------------------------------------------------

        [Header("Collision")]
        [Tooltip("Pull the camera in if geometry blocks the view of the car.")]
        [SerializeField] private bool avoidGeometry = true;
        /// <summary>
        /// Left at 0, Awake replaces it with the Ground, Barrier and Scenery layers.
        /// </summary>
        [SerializeField] private LayerMask occlusionMask = 0;
        [SerializeField] private float occlusionRadius = 0.32f;

        private Camera _cam;
        /// <summary>
        /// Last frame's car velocity, differenced against the current one to estimate acceleration.
        /// </summary>
        private Vector3 _lagVelocity;
        private float   _currentFov;
        private float   _driftYaw;
        private float   _shake;
        private float   _boostBlend;
        private Vector3 _smoothPos;
        private Quaternion _smoothRot;
        /// <summary>
        /// False makes the next LateUpdate snap position and rotation and reset the lag velocity
        /// instead of smoothing from stale values.
        /// </summary>
        private bool    _initialised;

        // -------------------------------------------------------------------------

        private static readonly List<ChaseCamera> _all = new List<ChaseCamera>();

        /// <summary>The camera that is framing this car in a given viewport, or null.</summary>
        public static ChaseCamera For(ArcadeVehicleController car)
        {
            // Returns the first match; destroyed cameras compare equal to null through Unity's
            // overload and are skipped.
            foreach (var c in _all) if (c != null && c.target == car) return c;
            return null;
        }

        /// <summary>
        /// The Contains check stops a camera from being listed twice when it is re-enabled.
        /// SetTarget (re)subscribes to the target's landing and collision events, which OnDisable
        /// dropped, and also covers a target assigned in the Inspector.
        /// </summary>
        void OnEnable()  { if (!_all.Contains(this)) _all.Add(this); SetTarget(target); }

        public CameraMode Mode { get; private set; }

        private void Awake()
        {
            _cam = GetComponent<Camera>();
            _currentFov = baseFov;
            if (occlusionMask == 0)
                occlusionMask = LayerMask.GetMask("Ground", "Barrier", "Scenery");
            // Gives every chase camera its own speed streaks without setting them up by hand.
            if (GetComponent<SpeedLines>() == null) gameObject.AddComponent<SpeedLines>();
        }

        public void SetTarget(ArcadeVehicleController car)
        {
            // Unsubscribing first lets OnEnable call this with the same car without adding the
            // handlers twice.
            if (target != null)
            {
                target.OnHardLanding -= HandleLanding;
                target.OnVehicleCollision -= HandleCollision;
            }
            target = car;
            boost = car != null ? car.GetComponent<BoostSystem>() : null;
            if (car != null)
            {
                car.OnHardLanding += HandleLanding;
                car.OnVehicleCollision += HandleCollision;
            }
            _initialised = false;
        }

        private void OnDisable()
        {
            _all.Remove(this);
            if (target != null)
            {
                target.OnHardLanding -= HandleLanding;
                target.OnVehicleCollision -= HandleCollision;
            }
        }

        /// <summary>
        /// An impact of 9 gives 0.5 * 0.55 = 0.275; impacts of 18 or more give the full
        /// landingShake.
        /// </summary>
        private void HandleLanding(float impact) =>
            AddShake(Mathf.Clamp01(impact / 18f) * landingShake);

        private void HandleCollision(Collision c, float impact) =>
            AddShake(Mathf.Clamp01(impact / 26f) * collisionShake);

        /// <summary>
        /// Stacked events saturate: two 0.7 collisions in a row leave _shake at 0.85, not 1.4.
        /// </summary>
        public void AddShake(float amount) =>
            _shake = Mathf.Min(maxShake, _shake + amount);

        public void CycleMode()
        {
            // Order is Chase, ChaseFar, Hood, Rear, then back to Chase; any other value also goes
            // to Chase.
            Mode = Mode == CameraMode.Chase ? CameraMode.ChaseFar
                 : Mode == CameraMode.ChaseFar ? CameraMode.Hood
                 : Mode == CameraMode.Hood ? CameraMode.Rear
                 : CameraMode.Chase;
        }

        public void SetMode(CameraMode m) => Mode = m;

        // -------------------------------------------------------------------------

        private void LateUpdate()
        {
            if (target == null) return;

            // The camera's own clock. Every smoothing factor below scales with it.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);

            var cfg = target.config;
            if (cfg == null) return;

            if (target.Input != null && target.Input.CameraPressed) CycleMode();

            // The floor of 1 keeps a zero or tiny top speed from dividing by zero.
            float speedFraction = Mathf.Clamp01(target.SpeedMs / Mathf.Max(1f, cfg.TopSpeedMs));
            bool boosting = boost != null && boost.IsBoosting;
            // The blend rises fully in 0.2 s when boost starts and falls over about 0.45 s after
            // it ends.
            _boostBlend = Mathf.MoveTowards(_boostBlend, boosting ? 1f : 0f, dt * (boosting ? 5f : 2.2f));

            // ---- placement ----------------------------------------------------

            Vector3 offset = Mode == CameraMode.ChaseFar ? chaseFarOffset
                           : Mode == CameraMode.Hood     ? hoodOffset
                           : Mode == CameraMode.Rear     ? rearOffset
                           : chaseOffset;

            // Boost drops the chase rig 0.12 units and pulls it boostPullback further back along
            // the yaw frame's z.
            if (Mode == CameraMode.Chase || Mode == CameraMode.ChaseFar)
                offset += new Vector3(0f, -0.12f * _boostBlend, -boostPullback * _boostBlend);

            // ---- steering-yaw framing ----------------------------------------

            // This is the whole trick. The camera takes the car's YAW and nothing
            // else, so it turns when the driver steers but never pitches over the
            // car's front axle. Entering a corner reads left or right, the way it
            // should, without the horizon moving.
            float yawTarget = 0f;
            // Airborne or in Rear mode the target is 0, so the swing eases back to straight
            // behind.
            if (Mode != CameraMode.Rear && target.IsGrounded)
                yawTarget = Mathf.Clamp(target.SlipAngle * driftYawInfluence, -maxDriftYaw, maxDriftYaw);

            _driftYaw = Mathf.Lerp(_driftYaw, yawTarget, 1f - Mathf.Exp(-driftYawDamping * dt));
            // Only the y Euler angle is taken, so the car's pitch and roll never reach the offset.
            Quaternion yawRot = Quaternion.Euler(0f, target.transform.eulerAngles.y + _driftYaw, 0f);

            // ---- acceleration lag ---------------------------------------------

            // A new target starts with no lag, so the last car's velocity is not read as a jolt.
            if (!_initialised) _lagVelocity = target.Body.linearVelocity;
            Vector3 accel = (target.Body.linearVelocity - _lagVelocity) / dt;
            _lagVelocity = target.Body.linearVelocity;
            // Negated so the rig trails the acceleration: speeding up pushes the camera back and
            // braking pushes it forward.
            Vector3 lag = Vector3.ClampMagnitude(-accel * accelerationLag * 0.02f, maxLag);

            // CameraDistance scales z fully and y only 60% of the way; at 1.5 the chase offset
            // becomes (0, 2.106, -8.025).
            if (Mode == CameraMode.Chase || Mode == CameraMode.ChaseFar)
                offset = new Vector3(offset.x,
                                     offset.y * Mathf.Lerp(1f, GameSettings.CameraDistance, 0.6f),
                                     offset.z * GameSettings.CameraDistance);

            Vector3 desiredPos = target.transform.position + yawRot * offset + lag;

            // ---- where it looks -----------------------------------------------

            Vector3 velocity = target.Body.linearVelocity;
            // Below 2 m/s the velocity direction is unreliable, so only the car's forward is used.
            Vector3 travel = velocity.sqrMagnitude > 4f
                ? Vector3.Lerp(target.transform.forward, velocity.normalized, 0.35f)
                : target.transform.forward;

            // At a standstill the aim point sits 7.5 * 0.55 = 4.125 units ahead, stretching to 7.5
            // at top speed.
            Vector3 lookTarget = target.transform.position + travel * lookAheadDistance
                               * Mathf.Lerp(0.55f, 1f, speedFraction)
                               + Vector3.up * lookHeight;

            if (Mode == CameraMode.Rear)
                lookTarget = target.transform.position - target.transform.forward * lookAheadDistance
                           + Vector3.up * lookHeight;

            // ---- damp ---------------------------------------------------------

            if (!_initialised)
            {
                _smoothPos = desiredPos;
                _smoothRot = Quaternion.LookRotation(lookTarget - desiredPos, Vector3.up);
                _initialised = true;
            }
            else
            {
                float posK = 1f - Mathf.Exp(-positionDamping * dt);
                float rotK = 1f - Mathf.Exp(-rotationDamping * dt);
                _smoothPos = Vector3.Lerp(_smoothPos, desiredPos, posK);
                // Aiming from the smoothed position, not the desired one, keeps the car centred
                // while the camera itself lags.
                Quaternion want = Quaternion.LookRotation(lookTarget - _smoothPos, Vector3.up);
                _smoothRot = Quaternion.Slerp(_smoothRot, want, rotK);
            }

            // ---- collision ----------------------------------------------------

            Vector3 finalPos = _smoothPos;
            // Hood view sits inside the car, so a cast from the car would hit its own surroundings
            // needlessly.
            if (avoidGeometry && Mode != CameraMode.Hood)
            {
                Vector3 carPoint = target.transform.position + Vector3.up * 0.75f;
                Vector3 toCamera = finalPos - carPoint;
                float toCameraDistance = toCamera.magnitude;
                // The distance check avoids normalising a near-zero vector when the camera is at
                // the cast origin.
                if (toCameraDistance > 0.05f &&
                    Physics.SphereCast(carPoint, occlusionRadius, toCamera.normalized, out RaycastHit hit,
                                       toCameraDistance, occlusionMask, QueryTriggerInteraction.Ignore))
                {
                    // Stops 0.15 units short of the hit but keeps at least 1.1 from the cast
                    // origin; a hit at 3 puts the camera at 2.85.
                    finalPos = carPoint + toCamera.normalized * Mathf.Max(1.1f, hit.distance - 0.15f);
                }
            }

            // ---- shake --------------------------------------------------------

            _shake = Mathf.MoveTowards(_shake, 0f, shakeDecay * dt);
            // Speed shake is quadratic: full speed adds 0.08, half speed 0.02.
            float speedShakeAmount = (speedFraction * speedFraction * speedShake) + (_boostBlend * boostShake);
            // The cap applies before the player setting, so a setting of 0 removes all shake.
            float total = Mathf.Min(maxShake, _shake + speedShakeAmount) * GameSettings.CameraShake;
            if (total > 0.0005f)
            {
                // Perlin, not random — shake that jumps every frame reads as a bug.
                float t = Time.time * 27f;
                // Different fixed second coordinates make the x and y noise independent;
                // subtracting 0.5 centres each around zero.
                Vector3 noise = new Vector3(Mathf.PerlinNoise(t, 0.31f) - 0.5f,
                                            Mathf.PerlinNoise(0.77f, t) - 0.5f, 0f) * total;
                // Rotating by the camera's rotation keeps the shake in the screen plane rather
                // than along the view direction.
                finalPos += _smoothRot * noise;
            }

            transform.SetPositionAndRotation(finalPos, _smoothRot);

            // ---- field of view ------------------------------------------------

            float targetFov = Mathf.Lerp(baseFov, topSpeedFov, speedFraction * speedFraction) + GameSettings.FovOffset;
            targetFov += boostFovBonus * _boostBlend;
            // Hood view widens by a further 4 degrees to offset the close viewpoint.
            if (Mode == CameraMode.Hood) targetFov += 4f;

            _currentFov = Mathf.Lerp(_currentFov, targetFov, 1f - Mathf.Exp(-fovDamping * dt));
            // The scale is applied after damping, so a change to fovScale shows on the same frame.
            _cam.fieldOfView = _currentFov * fovScale;
        }
    }
}
