using System;
using System.Collections.Generic;
using UnityEngine;
using MIBENIX.Core;

namespace MIBENIX.Vehicle
{
    /// <summary>
    /// Raycast-suspension vehicle with explicit arcade handling.
    ///
    /// No wheel colliders, no tire-slip ratios, no engine torque curves.
    /// The whole handling model is a set of named forces applied to the
    /// rigidbody:
    ///
    ///   suspension   — per-wheel spring + damper along the chassis up axis
    ///   drive        — throttle/brake/handbrake longitudinal force
    ///   lateral grip — damps sideways velocity, bounded by a g-limit
    ///   yaw          — steer-angle geometry for HEADING, velocity follows
    ///   drift        — sustained controlled slip at speed
    ///   drift boost  — drift charge pays out as a boost on release
    ///   air          — attitude levelling, pitch input and air steering
    ///   roll         — keeps the chassis flat on the ground
    ///
    /// Heading and travel direction are deliberately separate. That split is
    /// what makes lateral travel, readable slides and clean re-grip possible.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class ArcadeVehicleController : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Wheel
        // ------------------------------------------------------------------

        [Serializable]
        public class Wheel
        {
            [Tooltip("Visual wheel mesh. Rotated for spin and steering.")]
            public Transform visual;
            [Tooltip("Suspension anchor in vehicle local space.")]
            public Vector3 localAnchor;
            public bool steers;
            public bool powered;

            // Live state
            [NonSerialized] public bool grounded;
            [NonSerialized] public Vector3 contactPoint;
            [NonSerialized] public Vector3 contactNormal;
            [NonSerialized] public float compression;   // 0 = fully extended
            [NonSerialized] public float spinAngle;
            [NonSerialized] public float lateralSlip;
            [NonSerialized] public SurfaceType surface;
            [NonSerialized] public float lastLength;
            [NonSerialized] public Collider collider;
        }

        struct Modifier
        {
            public float grip;
            public float drive;
            public float top;
            public float shove;
            public float until;
        }

        // ------------------------------------------------------------------
        // Configuration
        // ------------------------------------------------------------------

        [Header("Configuration")]
        public VehicleConfig config;

        [Header("Wheels (FL, FR, RL, RR)")]
        public Wheel[] wheels = new Wheel[4];

        [Header("Body visual")]
        [Tooltip("Body transform that leans and pitches for readability.")]
        public Transform bodyVisual;

        [Header("Collision")]
        [Tooltip("Layers treated as drivable ground.")]
        public LayerMask groundMask = ~0;

        /// <summary>
        /// Logs a diagnostic line when full steer at speed produces almost no yaw.
        /// </summary>
        [NonSerialized] public bool logSteerStalls;

        public IVehicleInput Input { get; set; } = NullVehicleInput.Instance;

        // ------------------------------------------------------------------
        // Public telemetry
        // ------------------------------------------------------------------

        public Rigidbody Body { get; private set; }
        public BoostSystem Boost { get; private set; }

        public float SpeedMs { get; private set; }
        public float SpeedKph => SpeedMs * VehicleConfig.MsToKph;
        public float ForwardSpeedMs { get; private set; }
        public float LateralSpeed { get; private set; }
        public float SlipAngle { get; private set; }        // degrees, body vs travel
        public float YawRate { get; private set; }          // rad/s
        public float LateralAcceleration { get; private set; }

        public int GroundedWheels { get; private set; }
        public bool IsGrounded => GroundedWheels > 0;
        public bool IsAirborne => GroundedWheels == 0;
        public float AirTime { get; private set; }
        public Vector3 GroundNormal { get; private set; } = Vector3.up;
        public SurfaceType DominantSurface { get; private set; }

        public float SteerAngle { get; private set; }
        public float ThrottleInput { get; private set; }
        public float BrakeInput { get; private set; }
        public float SteerInput { get; private set; }
        public bool HandbrakeInput { get; private set; }

        public float EngineLoad { get; private set; }       // 0..1
        public float Rpm { get; private set; }              // 0..1 (synthetic)
        public int Gear { get; private set; } = 1;

        public bool BoostActive => Boost != null && Boost.IsBoosting;

        // ------------------------------------------------------------------
        // Steer stall diagnostics
        // ------------------------------------------------------------------

        float _stallTimer;
        float _stallCooldown;

        void WatchSteerStall(float target, float dt)
        {
            _stallCooldown -= dt;
            bool hardSteer = Mathf.Abs(SteerInput) > 0.8f && ForwardSpeedMs > 12f && !IsDrifting;
            bool noYaw = Mathf.Abs(YawRate) < 0.12f;
            // The stall timer only grows while hard steer and near-zero yaw are both true on
            // consecutive steps; any other step resets it.
            _stallTimer = hardSteer && noYaw ? _stallTimer + dt : 0f;
            if (_stallTimer < 0.6f || _stallCooldown > 0f) return;

            // The 3 s cooldown limits the log to one line per stall episode.
            _stallCooldown = 3f;
            Debug.Log($"[STEER STALL] {name} spd={SpeedKph:0} steer={SteerInput:0.00} target={target:0.00} yaw={YawRate:0.00} "
                    + $"surface={DominantSurface} latCap={LateralCap:0.0} gripMul={GripMultiplier:0.00} mods={_modifiers.Count} "
                    + $"wheels={GroundedWheels} slip={SlipAngle:0} air={IsAirborne} locked={ControlLocked} hb={HandbrakeInput}");
        }

        // ------------------------------------------------------------------
        // Temporary handling modifiers (barrels, mole, bumpers)
        // ------------------------------------------------------------------

        // Several pads or weapon hits can overlap. Each modifier is keyed by
        // its source, carries its own expiry, and the final multipliers are
        // recomputed — so overlapping effects never fight over one global.

        readonly Dictionary<object, Modifier> _modifiers = new Dictionary<object, Modifier>();

        public float DriveForceMultiplier { get; private set; } = 1f;
        public float GripMultiplier { get; private set; } = 1f;
        public float TopSpeedMultiplier { get; private set; } = 1f;
        public float ShoveMultiplier { get; private set; } = 1f;

        /// <summary>
        /// This static list is shared by every instance; it is only used inside RefreshModifiers on
        /// the main thread.
        /// </summary>
        static readonly List<object> _expired = new List<object>();

        public void SetModifier(object key, float grip = 1f, float drive = 1f,
                                float top = 1f, float shove = 1f, float seconds = 30f)
        {
            // Reusing a key replaces that source's values and expiry instead of stacking them.
            _modifiers[key] = new Modifier
            {
                grip = grip, drive = drive, top = top, shove = shove,
                until = Time.time + seconds
            };
            RefreshModifiers();
        }

        public void ClearModifier(object key)
        {
            if (_modifiers.Remove(key)) RefreshModifiers();
        }

        void RefreshModifiers()
        {
            float g = 1f, d = 1f, t = 1f, s = 1f;
            float now = Time.time;
            _expired.Clear();
            foreach (var kv in _modifiers)
            {
                // Expired entries are collected first and removed after the loop, because a
                // Dictionary cannot be changed while it is being enumerated.
                if (kv.Value.until < now) { _expired.Add(kv.Key); continue; }
                // Overlapping modifiers multiply. Grip 0.5 from one key and 0.8 from another gives
                // 0.4.
                g *= kv.Value.grip;
                d *= kv.Value.drive;
                t *= kv.Value.top;
                s *= kv.Value.shove;
            }
            foreach (var k in _expired) _modifiers.Remove(k);

            GripMultiplier = g;
            DriveForceMultiplier = d;
            TopSpeedMultiplier = t;
            ShoveMultiplier = s;
        }

        /// <summary>
        /// When true the driver's input is ignored but physics keeps running
        /// (race countdown, stage transitions, scripted re-grip).
        /// </summary>
        public bool ControlLocked { get; set; }

        // ------------------------------------------------------------------
        // Drift telemetry
        // ------------------------------------------------------------------

        public bool IsDrifting { get; private set; }
        public int DriftDirection { get; private set; }     // -1 left, +1 right
        public float DriftTime { get; private set; }
        public float DriftCharge { get; private set; }
        public int DriftStage { get; private set; }
        public float DriftTightness { get; private set; }   // steer cut toward the slide

        /// <summary>
        /// 0..1 progress of entering the drift (slip, yaw, tighten).
        /// </summary>
        float _driftEntry = 1f;

        /// <summary>
        /// Eases the drift's identity — heading/travel divergence, tightening,
        /// yaw pull — over the entry instead of switching it on at one frame.
        /// </summary>
        public float DriftBlend => IsDrifting ? Mathf.SmoothStep(0f, 1f, _driftEntry) : 0f;
        public float DriftStageProgress
        {
            get
            {
                if (!IsDrifting || config == null) return 0f;
                if (DriftStage >= 3) return 1f;
                // Progress is measured from the start of the current stage to the next stage's
                // threshold. Stage 3 always reads as full.
                float from = DriftStage == 0 ? 0f : config.StageTime(DriftStage);
                float to = config.StageTime(DriftStage + 1);
                return Mathf.Clamp01(Mathf.InverseLerp(from, to, DriftCharge));
            }
        }

        public bool HasLandingPrediction { get; private set; }
        public float PredictedLandingTime { get; private set; }
        public Vector3 PredictedLandingPoint { get; private set; }
        public Vector3 PredictedLandingNormal { get; private set; } = Vector3.up;

        public event Action<float> OnHardLanding;            // impact fall speed (m/s)
        public event Action<float, bool> OnLanded;            // air time, stable landing
        public event Action<Collision, float> OnVehicleCollision;   // relative impact speed
        public event Action<float, Vector3, Vector3> OnWallHit;     // speed, point, normal
        public event Action<int> OnDriftStart;                // drift direction
        public event Action<int> OnDriftStage;                // new stage 1..3
        /// <param name="completed">false if cancelled on hit/brake/airborne.</param>
        public event Action<int, bool> OnDriftEnd;

        // ------------------------------------------------------------------
        // Internal runtime state
        // ------------------------------------------------------------------

        const int GearCount = 6;
        const float WallNormalMaxUp = 0.55f;   // contacts steeper than this count as ground, not wall

        Vector3 _up, _fwd, _right;
        float _steer;
        bool _prevDriftButton;
        float _driftArmTimer;
        float _exitRealign;          // seconds of momentum re-gripping after a drift
        float _driftAirTimer;
        float _visualLean;
        float _visualPitch;
        bool _wasAirborne;
        float _airborneFallSpeed;
        int _predictCounter;
        float _gearShiftCooldown;
        Vector3 _spawnPos;
        Quaternion _spawnRot;
        SurfaceProfile _surface;
        float _prevYawRate;

        // Yaw rate at drift start; the slip path continues along it while the
        // slip is still building toward its target.
        float _entryPathRate;

        // ------------------------------------------------------------------
        // Unity lifecycle
        // ------------------------------------------------------------------

        /// <summary>
        /// Per-map gravity multiplier. 1 = normal. Resets on scene load so it
        /// cannot bleed into the next map.
        /// </summary>
        public static float GravityScale = 1f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetGravityScale()
        {
            GravityScale = 1f;
            // The sceneLoaded handler is registered once per domain reload, so every later scene
            // load resets the scale.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, __) => GravityScale = 1f;
        }

        void Awake()
        {
            Body = GetComponent<Rigidbody>();
            Boost = GetComponent<BoostSystem>();
            // Boost is used with no null check, so one is added if it is missing.
            if (Boost == null) Boost = gameObject.AddComponent<BoostSystem>();

            ApplyConfigToBody();

            _spawnPos = transform.position;
            _spawnRot = transform.rotation;
            _surface = SurfaceProfiles.Get(SurfaceType.Asphalt);
        }

        /// <summary>
        /// Mass and centre of mass are applied once. Changing mass at runtime
        /// changes the spring tuning that was derived for it.
        /// </summary>
        public void ApplyConfigToBody()
        {
            if (config == null || Body == null) return;

            Body.mass = config.mass;
            Body.centerOfMass = config.centreOfMass;
            Body.linearDamping = 0f;
            Body.angularDamping = 0.3f;
            Body.interpolation = RigidbodyInterpolation.Interpolate;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            Body.maxAngularVelocity = 12f;
        }

        /// <summary>
        /// Builds four raycast wheels from the configured layout. Wheel visual
        /// references are preserved when the array already has four entries.
        /// </summary>
        public void ConfigureWheelLayout()
        {
            if (config == null) return;

            // Any array that is not length 4 is replaced, and visuals on the discarded entries are
            // lost.
            if (wheels == null || wheels.Length != 4) wheels = new Wheel[4];
            for (int i = 0; i < 4; i++)
            {
                if (wheels[i] == null) wheels[i] = new Wheel();
                wheels[i].localAnchor = config.WheelAnchor(i);
                // Indices 0 and 1 are the front wheels and steer; this follows the FL, FR, RL, RR
                // order.
                wheels[i].steers = i < 2;
            }
            SetDriveLayout(config.driveLayout);
        }

        /// <summary>
        /// Optional build-script path. Anchors are supplied by the caller; all
        /// wheel/grip/drift behaviour still comes from the vehicle controller.
        /// </summary>
        public void ConfigureWheelLayout(float wheelbase, float frontTrack,
                                         float rearTrack, float anchorHeight)
        {
            if (wheels == null || wheels.Length != 4) wheels = new Wheel[4];
            for (int i = 0; i < 4; i++) if (wheels[i] == null) wheels[i] = new Wheel();

            float half = wheelbase * 0.5f;
            wheels[0].localAnchor = new Vector3(-frontTrack * 0.5f, anchorHeight,  half);
            wheels[1].localAnchor = new Vector3( frontTrack * 0.5f, anchorHeight,  half);
            wheels[2].localAnchor = new Vector3(-rearTrack  * 0.5f, anchorHeight, -half);
            wheels[3].localAnchor = new Vector3( rearTrack  * 0.5f, anchorHeight, -half);

            wheels[0].steers = wheels[1].steers = true;
            wheels[2].steers = wheels[3].steers = false;
            SetDriveLayout(config != null ? config.driveLayout : DriveLayout.FrontWheel);
        }

        public void SetDriveLayout(DriveLayout layout)
        {
            if (wheels == null || wheels.Length != 4) return;
            // Any value other than RearWheel powers the front, and any value other than FrontWheel
            // powers the rear.
            bool front = layout != DriveLayout.RearWheel;   // FWD and AWD
            bool rear = layout != DriveLayout.FrontWheel;   // RWD and AWD
            wheels[0].powered = wheels[1].powered = front;
            wheels[2].powered = wheels[3].powered = rear;
        }

        // ------------------------------------------------------------------
        // Main physics
        // ------------------------------------------------------------------

        void FixedUpdate()
        {
            if (config == null || Body == null) return;
            float dt = Time.fixedDeltaTime;

            // Per-map extra gravity on the ground; the air term applies
            // GravityScale itself.
            if (GravityScale != 1f && !IsAirborne)
                Body.AddForce(Physics.gravity * (GravityScale - 1f), ForceMode.Acceleration);

            // Modifiers are recomputed every step so expiries take effect without an explicit
            // clear.
            if (_modifiers.Count > 0) RefreshModifiers();

            ReadInput();
            // Order matters: contact and ground normal come first, then the frame built on them,
            // then steer, and the handling forces read all three.
            CastWheels(dt);
            UpdateFrame();
            UpdateSteerInput(dt);

            if (IsGrounded)
            {
                UpdateDrift(dt);
                ApplyLongitudinal(dt);
                if (IsDrifting) ApplyDriftSlip(dt);
                else ApplyLateralGrip(dt);
                ApplyYaw(dt);
                ApplyRollAndPitchHold();
                ApplyGroundStick();
            }
            else
            {
                UpdateDriftInAir(dt);
                ApplyAir(dt);
            }

            ApplyAirDrag();
            LimitSpeed(dt);
            UpdateGearAndRpm(dt);
            UpdateAirborneTracking(dt);

            // The realign timer counts down after all forces, so a drift ending this step still
            // gets a full window next step.
            _exitRealign = Mathf.Max(0f, _exitRealign - dt);
        }

        void ReadInput()
        {
            var i = Input ?? NullVehicleInput.Instance;
            // Under a lock, all inputs are zeroed rather than frozen, so the car coasts and brakes
            // as if no one were driving.
            if (ControlLocked)
            {
                ThrottleInput = 0f;
                BrakeInput = 0f;
                SteerInput = 0f;
                HandbrakeInput = false;
                return;
            }
            ThrottleInput = Mathf.Clamp01(i.Throttle);
            BrakeInput = Mathf.Clamp01(i.Brake);
            SteerInput = Mathf.Clamp(i.Steer, -1f, 1f);
            HandbrakeInput = i.Handbrake;
        }

        // ------------------------------------------------------------------
        // Suspension / wheel contact
        // ------------------------------------------------------------------

        void CastWheels(float dt)
        {
            int grounded = 0;
            Vector3 normalSum = Vector3.zero;

            for (int i = 0; i < wheels.Length; i++)
            {
                var w = wheels[i];
                if (w == null) continue;
                if (CastWheel(w, dt))
                {
                    grounded++;
                    // Contact normals steeper than 40° from world up count as flat up, so a wall
                    // grazed by a wheel does not tilt the ground frame.
                    normalSum += Vector3.Angle(w.contactNormal, Vector3.up) < 40f
                        ? w.contactNormal : Vector3.up;
                }
            }

            GroundedWheels = grounded;
            // With no wheels grounded, GroundNormal falls back to world up.
            GroundNormal = grounded > 0 ? normalSum.normalized : Vector3.up;
            UpdateDominantSurface();
        }

        bool CastWheel(Wheel w, float dt)
        {
            Vector3 origin = transform.TransformPoint(w.localAnchor);
            Vector3 dir = -transform.up;
            // The sphere is smaller than the wheel, and the cast length is shortened by the
            // radius. The result is converted back to suspension length below.
            float radius = config.wheelRadius * 0.62f;
            float maxDist = config.suspensionRestLength + config.wheelRadius;

            // Hits on our own chassis do not count as ground.
            const QueryTriggerInteraction queryTriggers = QueryTriggerInteraction.Ignore;
            bool hitRoad = Physics.SphereCast(origin, radius, dir, out RaycastHit hitInfo,
                                               maxDist - radius, groundMask, queryTriggers);
            // A hit on the car's own rigidbody counts as airborne for this wheel. The suspension
            // resets to rest length so the next contact does not see a false damper spike.
            if (!hitRoad || hitInfo.collider.attachedRigidbody == Body)
            {
                w.grounded = false;
                w.compression = 0f;
                w.lastLength = config.suspensionRestLength;
                w.contactNormal = transform.up;
                w.collider = null;
                return false;
            }

            // Suspension length is clamped to [0, rest], so compression stays in [0, 1].
            float length = Mathf.Clamp(hitInfo.distance + radius - config.wheelRadius,
                                       0f, config.suspensionRestLength);
            w.grounded = true;
            w.contactPoint = hitInfo.point;

            // Sphere cast gives a good centre contact, but at kerb lips a short
            // follow-up raycast gives a more accurate normal. Fall back to the
            // first hit so it never steals a valid grounded frame.
            Vector3 contactNormal = hitInfo.normal;
            // The follow-up ray reaches 0.4 m further, so it can still find a normal when the
            // sphere's hit lies at a kerb edge.
            if (Physics.Raycast(origin, dir, out RaycastHit hitNormal,
                                maxDist + 0.4f, groundMask, queryTriggers) &&
                hitNormal.collider.attachedRigidbody != Body)
            {
                contactNormal = hitNormal.normal;
            }
            w.contactNormal = contactNormal;
            w.collider = hitInfo.collider;
            w.surface = ResolveSurface(hitInfo.collider);

            w.compression = 1f - (length / config.suspensionRestLength);
            float springV = w.compression * config.springStrength;
            // The damper uses the change in length since the last step. Compressing (length
            // shrinking) adds force and extending subtracts; dt is floored to avoid dividing by
            // zero.
            float damperV = ((w.lastLength - length) / Mathf.Max(dt, 0.00001f)) * config.damperStrength;
            w.lastLength = length;

            // The force is clamped at zero so the suspension only pushes and never pulls the car
            // down.
            float magnitude = Mathf.Max(0f, springV + damperV);
            Body.AddForceAtPosition(transform.up * magnitude, w.contactPoint, ForceMode.Force);
            return true;
        }

        readonly Dictionary<Collider, SurfaceType> _surfaceCache = new Dictionary<Collider, SurfaceType>();

        SurfaceType ResolveSurface(Collider col)
        {
            if (col == null) return SurfaceType.Asphalt;
            if (_surfaceCache.TryGetValue(col, out var cached)) return cached;

            var tag = col.GetComponentInParent<SurfaceTag>();
            var surface = tag != null ? tag.surface : SurfaceType.Asphalt;
            // Hard cap: avoid unbounded growth when runtime spawns many colliders.
            if (_surfaceCache.Count < 1024) _surfaceCache[col] = surface;
            return surface;
        }

        void UpdateDominantSurface()
        {
            SurfaceType s = DominantSurface;
            // Prefer rear contact: the surface under the rear wheels is what
            // a slide reads from.
            if (wheels.Length >= 4 && wheels[2] != null && wheels[2].grounded)
                s = wheels[2].surface;
            else if (wheels.Length >= 4 && wheels[3] != null && wheels[3].grounded)
                s = wheels[3].surface;
            else for (int i = 0; i < wheels.Length; i++)
            {
                if (wheels[i] != null && wheels[i].grounded) { s = wheels[i].surface; break; }
            }

            DominantSurface = s;
            _surface = SurfaceProfiles.Get(s);
        }

        // ------------------------------------------------------------------
        // Kinematics helpers
        // ------------------------------------------------------------------

        void UpdateFrame()
        {
            _up = IsGrounded ? GroundNormal : Vector3.up;
            // If forward is nearly parallel to the ground normal (car vertical), it falls back to
            // the raw forward to avoid normalizing a zero vector.
            _fwd = Vector3.ProjectOnPlane(transform.forward, _up);
            if (_fwd.sqrMagnitude < 0.0001f) _fwd = transform.forward;
            _fwd.Normalize();
            _right = Vector3.Cross(_up, _fwd);

            Vector3 vel = Body.linearVelocity;
            SpeedMs = vel.magnitude;
            ForwardSpeedMs = Vector3.Dot(vel, _fwd);
            LateralSpeed = Vector3.Dot(vel, _right);
            foreach (var w in wheels) w.lateralSlip = LateralSpeed;

            // Slip: angle between heading and travel, measured on the ground
            // plane. Backwards travel outside a drift is measured against -forward.
            Vector3 planarVel = Vector3.ProjectOnPlane(vel, _up);
            Vector3 reference = Vector3.Dot(planarVel, _fwd) < 0f && !IsDrifting ? -_fwd : _fwd;
            // Slip is zero below 1 m/s, so a car at rest or nearly stopped never reads as sliding.
            SlipAngle = planarVel.sqrMagnitude > 1f
                ? Vector3.SignedAngle(reference, planarVel, _up)
                : 0f;

            YawRate = Vector3.Dot(Body.angularVelocity, _up);
            // The lateral acceleration is smoothed: the v * yaw-rate value is blended in 20% per
            // physics step.
            LateralAcceleration = Mathf.Lerp(LateralAcceleration,
                                             ForwardSpeedMs * YawRate, 0.2f);
        }

        void UpdateSteerInput(float dt)
        {
            float input = SteerInput;
            // Releasing or reversing the stick returns at steerReturnRate;
            // turning in uses steerRate.
            float rate = Mathf.Abs(input) < Mathf.Abs(_steer) || Mathf.Sign(input) != Mathf.Sign(_steer)
                ? config.steerReturnRate : config.steerRate;
            _steer = Mathf.MoveTowards(_steer, input, rate * dt);

            float speedFactor = Mathf.Clamp01(Mathf.Abs(ForwardSpeedMs) / Mathf.Max(1f, config.TopSpeedMs));
            // Maximum steer angle shrinks with the square root of speed, so most of the reduction
            // happens early. At 25% of top speed, it is already halfway from max to min.
            float maxAngle = Mathf.Lerp(config.maxSteerAngle, config.minSteerAngle, Mathf.Sqrt(speedFactor));
            float targetAngle = Shaped(_steer) * maxAngle;

            if (IsDrifting)
            {
                // Drift-angle wheel: countersteer when wide, into the slide when tight.
                targetAngle = Mathf.Lerp(-DriftDirection * 14f,
                                          DriftDirection * 6f,
                                          DriftTightness);
            }

            // The visible steer angle eases toward its target at a rate of about 18/s and does not
            // affect the physics yaw.
            SteerAngle = Mathf.Lerp(SteerAngle, targetAngle, 1f - Mathf.Exp(-18f * dt));
        }

        float Shaped(float s) => Mathf.Sign(s) * Mathf.Pow(Mathf.Abs(s), config.steerExponent);

        float GroundedFraction => Mathf.Clamp01(GroundedWheels / 4f);

        float LateralCap =>
            config.maxLateralAcceleration * _surface.lateralCap * GripMultiplier *
            (_surface.loose ? config.looseSurfaceGrip : 1f);

        // ------------------------------------------------------------------
        // Drift
        // ------------------------------------------------------------------

        void UpdateDrift(float dt)
        {
            bool down = HandbrakeInput;
            // Edge detection: a press counts only on the step the handbrake goes down. The air
            // path keeps the previous state updated too.
            bool pressed = down && !_prevDriftButton;
            _prevDriftButton = down;

            // A fresh press arms the drift for a short window.
            if (pressed) _driftArmTimer = 0.3f;

            // Grounded: reset the air grace timer.
            _driftAirTimer = 0f;

            if (!IsDrifting)
            {
                // Entering needs the handbrake HELD, plus either a recent press
                // or a strong steer input.
                bool enter = down && (_driftArmTimer > 0f || Mathf.Abs(SteerInput) > 0.55f);

                bool fast = ForwardSpeedMs > config.DriftMinSpeedMs;

                if (enter && fast && GroundedWheels >= 2 && Mathf.Abs(SteerInput) > 0.25f)
                    BeginDrift(SteerInput > 0f ? 1 : -1);

                _driftArmTimer = Mathf.Max(0f, _driftArmTimer - dt);
                return;
            }

            // The drift's character bleeds in over the entry time.
            _driftEntry = Mathf.MoveTowards(_driftEntry, 1f,
                                            dt / Mathf.Max(0.05f, config.driftEntryTime));

            // Tightness follows steer relative to the drift direction; charge
            // builds faster when tight, on throttle and on firm ground.
            float steerSigned = Mathf.Clamp(Shaped(_steer) * DriftDirection, -1f, 1f);
            // Tightness maps steer relative to the drift from [-1, 1] to [0, 1]: full countersteer
            // is 0 (wide), neutral is 0.5, full steer into the slide is 1.
            DriftTightness = Mathf.Lerp(DriftTightness, (steerSigned + 1f) * 0.5f,
                                         1f - Mathf.Exp(-10f * dt));

            DriftTime += dt;
            float charge = Mathf.Lerp(0.75f, 1.15f, DriftTightness)
                         * (ThrottleInput > 0.3f ? 1f : 0.6f)
                         * (_surface.loose ? 0.85f : 1f);
            DriftCharge += dt * charge;

            int newStage = 0;
            // The stage is the highest threshold reached, which assumes stage times increase with
            // stage.
            for (int s = 1; s <= 3; s++)
                if (DriftCharge >= config.StageTime(s)) newStage = s;
            if (newStage != DriftStage)
            {
                DriftStage = newStage;
                OnDriftStage?.Invoke(newStage);
            }

            // A drift ends the moment the handbrake is let go, and pays out.
            if (!down) { EndDrift(release: true); return; }

            // Braking cancels without a reward.
            if (BrakeInput > 0.5f) { EndDrift(release: false); return; }

            // Bled off to near standstill.
            if (ForwardSpeedMs < config.DriftMinSpeedMs * 0.7f)
            { EndDrift(release: false); return; }
        }

        void UpdateDriftInAir(float dt)
        {
            // Track the handbrake while airborne so a press edge is not missed.
            _prevDriftButton = HandbrakeInput;

            if (!IsDrifting) return;

            _driftAirTimer += dt;
            // Landing within 0.45 s keeps the drift going, so small hops do not end it.
            if (_driftAirTimer > 0.45f)
                // Only pays out if the handbrake is still held.
                EndDrift(release: DriftStage > 0 && HandbrakeInput);
        }

        void BeginDrift(int direction)
        {
            IsDrifting = true;
            DriftDirection = direction;
            DriftTime = 0f;
            DriftCharge = 0f;
            DriftStage = 0;
            DriftTightness = 0.5f;
            _driftArmTimer = 0f;
            _driftEntry = 0f;
            // The entry yaw rate is stored once at the start; the slip-building path in
            // ApplyDriftSlip continues along it.
            _entryPathRate = YawRate;

            if (config.driftHop > 0f)
                Body.AddForce(_up * config.driftHop, ForceMode.VelocityChange);

            OnDriftStart?.Invoke(direction);
        }

        void EndDrift(bool release)
        {
            if (!IsDrifting) return;
            int stage = DriftStage;
            // A drift pays out only when released at stage 1 or higher; stage 0 never grants
            // boost.
            bool completed = release && stage > 0;
            if (completed)
                Boost.Add(BoostSource.Drift, config.StageBoostStrength(stage),
                           config.StageBoostDuration(stage));

            IsDrifting = false;
            DriftDirection = 0;
            DriftStage = 0;
            DriftCharge = 0f;
            DriftTime = 0f;
            // The lateral-grip realign window opens for 0.45 s after any drift end, including a
            // cancel.
            _exitRealign = 0.45f;

            OnDriftEnd?.Invoke(stage, completed);
        }

        /// <summary>
        /// Abort without a reward — collision, wall, reset.
        /// </summary>
        public void CancelDrift() => EndDrift(release: false);

        // ------------------------------------------------------------------
        // Longitudinal / lateral
        // ------------------------------------------------------------------

        void ApplyDriftSlip(float dt)
        {
            // The target slip is opposite in sign to the drift direction: a right drift (+1) aims
            // for negative slip, meaning travel is rotated left of the heading.
            float target = -DriftDirection * Mathf.Lerp(config.driftSlipMin,
                                                         config.driftSlipMax,
                                                         DriftTightness);
            if (_surface.loose) target *= 1.12f;

            float error = target - SlipAngle;
            float rate = config.driftSlipResponse
                       * Mathf.Lerp(0.55f, 1f, _surface.grip)
                       // The slip builds with the entry instead of snapping on the first frame.
                       * Mathf.Lerp(0.35f, 1f, DriftBlend);

            // While the slip is still below the target, continue along the
            // path the car already had rather than rotating toward the target.
            float delta = Mathf.Clamp(error, -rate * dt, rate * dt);
            // While the slip is still growing toward the target on the target's side, the velocity
            // keeps turning at the yaw rate captured at entry instead of closing the error, so the
            // car carries its path into the slide.
            if (Mathf.Abs(SlipAngle) < Mathf.Abs(target) &&
                Mathf.Sign(error) == Mathf.Sign(target))
                delta = _entryPathRate * Mathf.Rad2Deg * dt;   // path continues

            Vector3 vel = Body.linearVelocity;
            Vector3 vert = Vector3.Project(vel, _up);
            Vector3 ground = vel - vert;

            // Below 1 m/s of ground speed the direction is unstable, so the velocity is left
            // alone.
            if (ground.sqrMagnitude > 1f)
            {
                ground = Quaternion.AngleAxis(delta, _up) * ground;

                // Sustained slip costs speed over time.
                float mag = ground.magnitude;
                float cap = config.TopSpeedMs * TopSpeedMultiplier
                            * config.driftSpeedCap + Boost.TopSpeedBonusMs;

                if (ThrottleInput < 0.2f) mag *= 1f - config.driftSpeedLoss * dt;
                mag *= 1f - config.driftScrub * DriftTightness * dt;

                // Speed above the drift cap eases down at 6 m/s² rather than snapping, so entering
                // a drift at high speed does not jolt.
                if (mag > cap) mag = Mathf.MoveTowards(mag, cap, 6f * dt);
                ground = ground.normalized * mag;

                // The vertical part of the velocity is added back unchanged, so the drift rotation
                // and speed loss never alter jump or fall speed.
                Body.linearVelocity = ground + vert;
            }
        }

        void ApplyLongitudinal(float dt)
        {
            int powered = 0;
            for (int i = 0; i < wheels.Length; i++)
                if (wheels[i] != null && wheels[i].grounded && wheels[i].powered) powered++;
            // Driving force scales with grounded powered wheels: 1 wheel gives 0.5 and 2 or more
            // give 1, so AWD with all four down is no stronger than two-wheel drive.
            float driveScale = Mathf.Clamp(powered / 2f, 0.5f, 1f);

            float surfaceTopSpeed = config.TopSpeedMs * TopSpeedMultiplier * _surface.topSpeed;
            float cap = surfaceTopSpeed + Boost.TopSpeedBonusMs;

            // During a drift, drive blends toward the travel direction.
            Vector3 driveDir = _fwd;
            if (IsDrifting)
            {
                Vector3 planar = Vector3.ProjectOnPlane(Body.linearVelocity, _up);
                if (planar.sqrMagnitude > 1f)
                    driveDir = Vector3.Slerp(_fwd, planar.normalized, DriftBlend);
            }

            float longitudinal = 0f;
            float speed = ForwardSpeedMs;

            // Throttle
            if (ThrottleInput > 0.01f && powered > 0 && speed < cap)
            {
                // The acceleration curve is sampled against the surface-scaled top speed, so a
                // slow surface reaches the tail of the curve sooner.
                float speedT = Mathf.Clamp01(speed / Mathf.Max(1f, surfaceTopSpeed));
                float curve = Mathf.Max(0f, config.accelerationCurve.Evaluate(speedT));
                float drift = IsDrifting ? config.driftDrive : 1f;

                longitudinal += config.acceleration * curve * ThrottleInput
                              * DriveForceMultiplier * _surface.traction
                              * driveScale * drift;

                EngineLoad = Mathf.Lerp(EngineLoad, ThrottleInput, dt * 6f);
            }
            else
            {
                EngineLoad = Mathf.Lerp(EngineLoad, 0.08f, dt * 4f);
            }

            // Boost push — only below the boosted cap.
            if (Boost.IsBoosting && speed < cap)
                longitudinal += Boost.AccelerationBonus;

            // Brake / reverse
            if (BrakeInput > 0.01f)
            {
                // Above 0.8 m/s the brake slows the car; below it, the same input drives in
                // reverse until the reverse top speed is reached.
                if (speed > 0.8f)
                {
                    longitudinal -= config.brakeDeceleration * BrakeInput;
                }
                else if (speed > -config.ReverseTopSpeedMs)
                {
                    longitudinal -= config.acceleration * 0.45f * BrakeInput;
                }
            }
            else if (ThrottleInput < 0.01f && Mathf.Abs(speed) > 0.3f && !Boost.IsBoosting)
            {
                longitudinal -= config.coastDeceleration * Mathf.Sign(speed);
            }

            // Handbrake scrub at low speed
            if (HandbrakeInput && !IsDrifting && Mathf.Abs(speed) > 0.5f && speed < config.DriftMinSpeedMs)
                longitudinal -= 7f * Mathf.Sign(speed);

            // Loose-surface drag
            if (_surface.drag > 0f && Mathf.Abs(speed) > 0.5f)
            {
                // The drag is divided by the loose-grip setting, with a floor of 0.5, so tuning
                // for lower loose grip also increases loose drag. The drag grows linearly up to 10
                // m/s and stays flat above it.
                float looseness = _surface.drag / Mathf.Max(0.5f, config.looseSurfaceGrip);
                longitudinal -= looseness * Mathf.Sign(speed) * Mathf.Clamp01(Mathf.Abs(speed) / 10f);
            }

            // Grounded fraction scales every longitudinal term, so a car with two wheels down gets
            // half the drive, brake and drag.
            Body.AddForce(driveDir * longitudinal * GroundedFraction, ForceMode.Acceleration);
        }

        void ApplyLateralGrip(float dt)
        {
            // Early re-grip: for a short window after a drift ends, rotate the
            // velocity back toward the heading so the car stops sliding sideways.
            if (_exitRealign > 0f)
            {
                Vector3 v = Body.linearVelocity;
                Vector3 vert = Vector3.Project(v, _up);
                Vector3 g = v - vert;
                if (g.sqrMagnitude > 1f && ForwardSpeedMs > 1f)
                {
                    // SlipAngle is degrees; remove it over the realign window.
                    float step = Mathf.Clamp(-SlipAngle, -140f * dt, 140f * dt);
                    Body.linearVelocity = Quaternion.AngleAxis(step, _up) * g + vert;
                }
            }

            float gripMul = config.lateralGrip * _surface.grip * GripMultiplier
                          * (_surface.loose ? config.looseSurfaceGrip : 1f);
            // During realign, grip is stronger and its cap is higher so that the re-grip completes
            // quickly.
            if (_exitRealign > 0f) gripMul *= 2.2f;

            float cap = LateralCap * (_exitRealign > 0f ? 1.6f : 1f);
            // The grip force opposes sideways speed in proportion to it, but is clamped to the
            // lateral g-limit; this cap is what allows the car to slide when cornering hard.
            float force = Mathf.Clamp(-LateralSpeed * gripMul, -cap, cap);
            Body.AddForce(_right * force * GroundedFraction, ForceMode.Acceleration);
        }

        // ------------------------------------------------------------------
        // Yaw control
        // ------------------------------------------------------------------

        void ApplyYaw(float dt)
        {
            float speed = ForwardSpeedMs;
            float absSpeed = Mathf.Abs(speed);

            // The turn rate is bounded by the steering geometry and by the
            // available lateral grip.
            float steerRad = config.maxSteerAngle * Mathf.Deg2Rad;
            // Kinematic bicycle-model yaw rate is v * tan(steer) / wheelbase. With v = 20, a 30°
            // steer angle and a wheelbase of 2.5 m, that is about 4.6 rad/s before the grip cap.
            float geomRate = absSpeed * Mathf.Tan(steerRad) / Mathf.Max(1f, config.wheelbase);
            // Grip-limited yaw rate is a / v. The lateral cap here sits 40% of the way toward the
            // surface-independent limit, so low-grip surfaces still turn somewhat.
            float geomCap = Mathf.Lerp(LateralCap, config.maxLateralAcceleration * GripMultiplier, 0.4f)
                          * config.highSpeedTurnGrip / Mathf.Max(absSpeed, 1f);
            float targetRate = Mathf.Min(geomRate, geomCap);

            // Handbrake pivot below drift speed.
            if (HandbrakeInput && absSpeed < config.DriftMinSpeedMs)
                targetRate *= 1.5f;

            // Reversing: reduced, capped turn rate.
            if (speed < -0.5f)
                targetRate = Mathf.Min(targetRate * 0.6f, 1.0f);

            // Yaw is flipped when reversing so that steering keeps its usual feel; exactly zero
            // speed is treated as forward.
            float desiredYaw = Shaped(_steer) * targetRate * Mathf.Sign(speed == 0f ? 1f : speed);

            // Slip beyond 22 degrees outside a drift pulls the intended yaw
            // toward the slide.
            float excessSlip = Mathf.Abs(SlipAngle) - 22f;
            if (excessSlip > 0f && !IsDrifting)
                desiredYaw += Mathf.Sign(SlipAngle) * excessSlip * 0.06f;

            if (IsDrifting)
            {
                // Drift yaw scales inversely with speed, so the same wheel
                // angle gives a similar slide radius; the floor protects the
                // slow end.
                float driftTurnAccel = Mathf.Lerp(config.driftTurnAccelWide, config.driftTurnAccelTight,
                                                  DriftTightness)
                            * Mathf.Lerp(0.8f, 1f, _surface.lateralCap);
                // The minimum divisor of 6 m/s stops drift yaw from blowing up near the drift's
                // minimum speed.
                float driftYaw = DriftDirection * driftTurnAccel / Mathf.Max(absSpeed, 6f);
                desiredYaw = Mathf.Lerp(desiredYaw, driftYaw, DriftBlend);
            }

            if (logSteerStalls) WatchSteerStall(desiredYaw, dt);

            // Yaw tracking, bounded by the yaw authority; drifting raises the cap.
            float yawResponse = config.yawResponse * Mathf.Lerp(0.7f, 1f, _surface.yawResponse);
            float yawCap = config.maxYawAcceleration * (IsDrifting ? Mathf.Lerp(1f, 1.4f, DriftBlend) : 1f);
            // Yaw is driven as a rate-tracking controller: torque is proportional to the rate
            // error and clamped by the yaw acceleration authority.
            float yawTorque = Mathf.Clamp((desiredYaw - YawRate) * yawResponse, -yawCap, yawCap);

            Body.AddTorque(_up * yawTorque * GroundedFraction, ForceMode.Acceleration);
        }

        // ------------------------------------------------------------------
        // Attitude — keep the chassis flat on the ground
        // ------------------------------------------------------------------

        void ApplyRollAndPitchHold()
        {
            // With only some wheels down and the chassis tilted away from the
            // ground, use near-full authority to settle it.
            float authority = GroundedFraction;
            // When at least one wheel but fewer than four are grounded and the tilt exceeds 12°,
            // authority is raised to 0.9, so a car tipped onto two wheels is righted firmly.
            float normalTilt = Vector3.Angle(transform.up, GroundNormal);
            if (GroundedWheels > 0 && GroundedWheels < 4 && normalTilt > 12f)
                authority = Mathf.Max(authority, 0.9f);

            // Roll toward ground normal.
            float rollErr = Vector3.SignedAngle(transform.up, GroundNormal, transform.forward);
            float rollRate = Vector3.Dot(Body.angularVelocity, transform.forward);
            Body.AddTorque(transform.forward * (rollErr * config.rollStiffness
                                                - rollRate * config.rollDamping) * authority,
                           ForceMode.Acceleration);

            // Pitch toward ground normal (stops nose-diving through bumps).
            float pitchErr = Vector3.SignedAngle(transform.up, GroundNormal, transform.right);
            float pitchRate = Vector3.Dot(Body.angularVelocity, transform.right);
            Body.AddTorque(transform.right * (pitchErr * config.pitchStiffness
                                              - pitchRate * config.pitchDamping) * authority,
                           ForceMode.Acceleration);
        }

        void ApplyGroundStick()
        {
            // Small downward bias so the rigidbody never floats over a dip.
            if (GroundedWheels < 3) return;
            float stick = Mathf.Clamp(SpeedMs * 0.07f, 0f, 5f);
            Body.AddForce(-_up * stick, ForceMode.Acceleration);
        }

        // ------------------------------------------------------------------
        // Air
        // ------------------------------------------------------------------

        void ApplyAir(float dt)
        {
            // Fall faster than real gravity by the config multiplier and the
            // per-map gravity scale.
            Body.AddForce(Physics.gravity * (config.airGravityMultiplier * GravityScale - 1f),
                          ForceMode.Acceleration);

            // Predict the landing every fourth physics step.
            if (++_predictCounter >= 4)
            {
                _predictCounter = 0;
                PredictLanding();
            }

            Vector3 faceNormal = HasLandingPrediction ? PredictedLandingNormal : Vector3.up;

            // Levelling authority ramps with the predicted time to landing.
            float authority = HasLandingPrediction
                ? Mathf.Lerp(1.6f, 0.7f, Mathf.Clamp01(PredictedLandingTime / 1.5f))
                : 0.7f;

            float levelStiffness = config.airAlign * authority;
            // The stiffness is squared into the spring term, while levelDamp = 2k acts as the
            // damping term, which gives a critically damped response: level quickly without
            // overshoot.
            float levelSpring = levelStiffness * levelStiffness;
            float levelDamp = 2f * levelStiffness;

            float rollErr = Vector3.SignedAngle(transform.up, Vector3.ProjectOnPlane(faceNormal, transform.forward), transform.forward);
            float rollRate = Vector3.Dot(Body.angularVelocity, transform.forward);
            float pitchErr = Vector3.SignedAngle(transform.up, Vector3.ProjectOnPlane(faceNormal, transform.right), transform.right);
            float pitchRate = Vector3.Dot(Body.angularVelocity, transform.right);

            // Player pitch input sets a target pitch rate and weakens the
            // pitch levelling while held.
            float playerPitch = Input?.AirPitch ?? 0f;
            float pitchTarget = playerPitch * config.airPitchRate;

            Vector3 torque = transform.forward * (rollErr * Mathf.Deg2Rad * levelSpring - rollRate * levelDamp)
                           + transform.right * (pitchErr * Mathf.Deg2Rad * levelSpring * (Mathf.Abs(playerPitch) > 0.05f ? 0.3f : 1f)
                                                + (pitchTarget - pitchRate) * levelDamp);

            // Air steering: track a yaw rate set by the steer input.
            float airSteer = Shaped(_steer) * config.airSteerRate;
            // Air yaw uses world up, not the chassis up, so steering spins the car around the
            // vertical even while it is tilted.
            torque += Vector3.up * (airSteer - Vector3.Dot(Body.angularVelocity, Vector3.up)) * 4f;

            Body.AddTorque(torque, ForceMode.Acceleration);
        }

        /// <summary>
        /// Casts the car's own ballistic path forward to find where it will
        /// touch ground, so <see cref="ApplyAir"/> can start squaring the car
        /// up before contact.
        /// </summary>
        void PredictLanding()
        {
            Vector3 pos = Body.position;
            Vector3 velocity = Body.linearVelocity;

            Vector3 airGravity = Physics.gravity * config.airGravityMultiplier * GravityScale;

            HasLandingPrediction = false;

            const float Step = 0.06f;
            const int Steps = 40;

            for (int i = 0; i < Steps; i++)
            {
                // Constant-acceleration step of the projectile. Drag and the levelling forces are
                // not included, so the predicted time is approximate.
                Vector3 next = pos + velocity * Step + 0.5f * airGravity * Step * Step;
                Vector3 delta = next - pos;
                float dist = delta.magnitude;
                if (dist > 0.001f
                 && Physics.SphereCast(pos, 0.5f, delta / dist, out RaycastHit hit,
                                       dist, groundMask, QueryTriggerInteraction.Ignore)
                 && hit.collider.attachedRigidbody != Body)
                {
                    HasLandingPrediction = true;
                    // Fractional landing time. Example: a hit halfway along step 3 gives 3 * 0.06
                    // + 0.03 = 0.21 s. The 40 steps look 2.4 s ahead at most.
                    PredictedLandingTime = i * Step + Step * (hit.distance / dist);
                    PredictedLandingPoint = hit.point;
                    // Steep faces are treated as flat ground for levelling.
                    PredictedLandingNormal = hit.normal.y > 0.3f ? hit.normal : Vector3.up;
                    return;
                }

                pos = next;
                velocity += airGravity * Step;
            }
        }

        void ApplyAirDrag()
        {
            Vector3 v = Body.linearVelocity;
            float speedSqr = v.sqrMagnitude;
            if (speedSqr > 0.01f)
                Body.AddForce(-v.normalized * config.airDrag * speedSqr, ForceMode.Acceleration);
        }

        // ------------------------------------------------------------------
        // Speed cap
        // ------------------------------------------------------------------

        void LimitSpeed(float dt)
        {
            // Clamp horizontal speed to the boosted cap so yaw and lateral
            // redirection cannot build up overspeed.
            float cap = config.TopSpeedMs * TopSpeedMultiplier + Boost.TopSpeedBonusMs;
            Vector3 v = Body.linearVelocity;
            // The cap uses world horizontal speed, so vertical speed from falls or ramps is never
            // trimmed.
            Vector3 ground = new Vector3(v.x, 0f, v.z);
            float groundSpeed = ground.magnitude;

            if (groundSpeed <= cap) return;

            // A small overshoot band is allowed (larger in the air); beyond it
            // the speed is pulled back exponentially to the band edge.
            float over = IsAirborne ? 1.12f : 1.03f;

            if (groundSpeed > cap * over)
            {
                // Speed above the overshoot band decays toward the band edge at about 4/s and is
                // not clamped in one step; speed between the cap and the band is left untouched.
                Vector3 trimmed = Vector3.Lerp(ground, ground.normalized * cap * over,
                                               1f - Mathf.Exp(-4f * dt));
                Body.linearVelocity = new Vector3(trimmed.x, v.y, trimmed.z);
            }
        }

        // ------------------------------------------------------------------
        // Gear / RPM synthesis
        // ------------------------------------------------------------------

        void UpdateGearAndRpm(float dt)
        {
            float topSpeed = Mathf.Max(1f, config.TopSpeedMs);
            float speedFrac = Mathf.Clamp01(Mathf.Abs(ForwardSpeedMs) / topSpeed);

            _gearShiftCooldown -= dt;
            // Gears split the speed range evenly. At 50% of top speed, floor(0.5 * 6) + 1 = 4. The
            // 0.25 s cooldown prevents rapid gear flicker at the boundaries.
            int targetGear = Mathf.Clamp(Mathf.FloorToInt(speedFrac * GearCount) + 1, 1, GearCount);
            if (targetGear != Gear && _gearShiftCooldown <= 0f)
            {
                Gear = targetGear;
                _gearShiftCooldown = 0.25f;
            }

            float gearMin = (Gear - 1) / (float)GearCount;
            float gearMax = Gear / (float)GearCount;
            // RPM sweeps from idle to 1 within each gear's speed band, so it drops after every
            // upshift.
            float sweep = Mathf.InverseLerp(gearMin, gearMax, speedFrac);

            float idle = 0.18f;
            float target = Mathf.Lerp(idle, 1f, sweep);
            if (Mathf.Abs(ForwardSpeedMs) < 0.5f)
            {
                // From a stop: rev with throttle.
                target = Mathf.Lerp(0.09f, 0.55f, ThrottleInput);
            }
            if (BoostActive) target = Mathf.Min(1f, target + 0.12f);
            if (IsAirborne) target = Mathf.Min(1f, target + ThrottleInput * 0.15f);

            Rpm = Mathf.Lerp(Rpm, target, dt * 7f);
        }

        // ------------------------------------------------------------------
        // Air-time tracking
        // ------------------------------------------------------------------

        void UpdateAirborneTracking(float dt)
        {
            if (IsAirborne)
            {
                AirTime += dt;
                // The lowest vertical velocity reached during the flight is kept, so the landing
                // impact is measured by the peak fall speed rather than the speed at touchdown.
                _airborneFallSpeed = Mathf.Min(_airborneFallSpeed, Body.linearVelocity.y);
                _wasAirborne = true;
                return;
            }

            if (_wasAirborne)
            {
                float air = AirTime;
                float impact = Mathf.Abs(_airborneFallSpeed);

                // On touchdown, remove part of any velocity into the ground.
                {
                    Vector3 lv = Body.linearVelocity;
                    float into = Vector3.Dot(lv, GroundNormal);
                    if (into < 0f)
                        Body.linearVelocity = lv - GroundNormal * into * 0.55f;
                }

                if (air > 0.25f && impact > 4f)
                    OnHardLanding?.Invoke(impact);

                if (air >= config.landingMinAirTime)
                {
                    // Stability = chassis level AND not already slipping out.
                    bool level = Vector3.Angle(transform.up, GroundNormal) < 24f;
                    // Landing checks read the slip angle from this step's frame, which was
                    // computed before touchdown forces were applied.
                    bool trackingStraight = Mathf.Abs(SlipAngle) < 30f;
                    bool stable = level && trackingStraight;

                    if (stable)
                        Boost.Add(BoostSource.Landing, 0.7f,
                                  config.landingBoostSeconds * Mathf.Clamp(air / 1.1f, 0.6f, 1.5f));

                    OnLanded?.Invoke(air, stable);
                }
            }

            // Flight state is reset on every grounded step; the landing work above runs only on
            // the first grounded step.
            _wasAirborne = false;
            AirTime = 0f;
            _airborneFallSpeed = 0f;
            HasLandingPrediction = false;
        }

        // ------------------------------------------------------------------
        // Visuals (render frame)
        // ------------------------------------------------------------------

        void Update()
        {
            float dt = Time.deltaTime;
            UpdateWheelVisuals(dt);
            UpdateBodyVisual(dt);
        }

        void UpdateWheelVisuals(float dt)
        {
            if (config == null) return;

            float spinSpeed = ForwardSpeedMs / Mathf.Max(0.01f, config.wheelRadius) * Mathf.Rad2Deg;
            // Wheels in the air keep spinning under throttle.
            if (IsAirborne && ThrottleInput > 0.1f)
                spinSpeed = Mathf.Max(spinSpeed, 1600f * ThrottleInput);

            for (int i = 0; i < wheels.Length; i++)
            {
                var w = wheels[i];
                if (w?.visual == null) continue;

                // Visual travel stays within [0, restLength].
                float travel = w.grounded
                    ? Mathf.Clamp01(1f - w.compression) * config.suspensionRestLength
                    : config.suspensionRestLength;
                w.visual.localPosition = w.localAnchor + Vector3.down * travel;

                // Spin angle wraps to [0, 360) so it never loses float precision during long runs.
                w.spinAngle = Mathf.Repeat(w.spinAngle + spinSpeed * dt, 360f);
                float steer = w.steers ? SteerAngle : 0f;
                w.visual.localRotation = Quaternion.Euler(0f, steer, 0f)
                                       * Quaternion.Euler(w.spinAngle, 0f, 0f);
            }
        }

        void UpdateBodyVisual(float dt)
        {
            if (bodyVisual == null || config == null) return;

            // Lean against lateral acceleration, plus extra lean into a drift.
            float lateralG = LateralAcceleration / Mathf.Max(1f, config.maxLateralAcceleration);
            float bank = config.visualLean;
            float lean = -Mathf.Clamp(lateralG, -1.3f, 1.3f) * bank;
            if (IsDrifting)
                lean += -DriftDirection * bank * 0.6f * DriftBlend;

            float accelDir = Mathf.Clamp(ThrottleInput - BrakeInput, -1f, 1f);
            if (BoostActive) accelDir = 1.3f;
            float pitch = -accelDir * config.visualPitch;

            if (IsAirborne)
            {
                // In the air the body settles back to neutral rather than holding ground lean.
                lean = 0f;
                pitch = 0f;
            }

            _visualLean = Mathf.Lerp(_visualLean, lean, 1f - Mathf.Exp(-7f * dt));
            _visualPitch = Mathf.Lerp(_visualPitch, pitch, 1f - Mathf.Exp(-5f * dt));

            bodyVisual.localRotation = Quaternion.Euler(_visualPitch, 0f, _visualLean);
        }

        // ------------------------------------------------------------------
        // Collision
        // ------------------------------------------------------------------

        void OnCollisionEnter(Collision c) => HandleCollision(c, true);
        void OnCollisionStay(Collision c) => HandleCollision(c, false);

        void HandleCollision(Collision c, bool enter)
        {
            if (c.contactCount == 0 || config == null) return;

            var otherBody = c.rigidbody;
            var otherVehicle = otherBody != null ? otherBody.GetComponent<ArcadeVehicleController>() : null;

            Vector3 avgNormal = Vector3.zero;
            Vector3 avgPoint = Vector3.zero;
            int n = c.contactCount;
            for (int i = 0; i < n; i++)
            {
                var cp = c.GetContact(i);
                avgNormal += cp.normal;
                avgPoint += cp.point;
            }
            // Opposing contact normals can cancel to zero, and then Normalize leaves a zero
            // vector, so every check later in this method that depends on the normal fails or
            // passes by its raw sign.
            avgNormal.Normalize();
            avgPoint /= n;

            // Impact speed along the averaged contact normal. The absolute value makes it
            // independent of which way the normal faces.
            float relSpeed = Mathf.Abs(Vector3.Dot(c.relativeVelocity, avgNormal));

            if (enter)
                OnVehicleCollision?.Invoke(c, relSpeed);

            // Vehicle-vs-vehicle: shove the other car when our shove exceeds 1.
            if (otherVehicle != null)
            {
                // Only the amount of shove above 1 pushes the other car. With a combined shove of
                // 1.5 and a relative speed of 10 m/s, the other car gets 10 * 0.35 * 0.5 = 1.75
                // m/s.
                if (enter && ShoveMultiplier * config.shoveStrength > 1.01f)
                    otherBody.AddForce(-avgNormal * relSpeed * 0.35f
                                       * (ShoveMultiplier * config.shoveStrength - 1f),
                                       ForceMode.VelocityChange);
                // Car-on-car contact never gets the wall response below, whether or not any shove
                // was applied.
                return;
            }

            // Only static or kinematic bodies count as walls.
            if (otherBody != null && !otherBody.isKinematic)
                return;

            // Upward-facing contacts are ground, not walls.
            if (Vector3.Dot(avgNormal, Vector3.up) > WallNormalMaxUp)
                return;

            // On stay the car's own velocity is used; on enter the relative velocity is used,
            // because after the solver has run the body's velocity may already be deflected.
            Vector3 impactVelocity = Body.linearVelocity;
            if (enter)
            {
                Vector3 relV = c.relativeVelocity;
                // On enter, relativeVelocity is flipped if needed so it points into the wall
                // (negative along the normal), since its sign depends on which body is treated as
                // "other".
                impactVelocity = Vector3.Dot(relV, avgNormal) < 0f ? relV : -relV;
            }

            float impactSpeed = impactVelocity.magnitude;
            if (impactSpeed < 1f) return;

            float into = -Vector3.Dot(impactVelocity, avgNormal);
            // Contacts that barely push into the wall, 0.3 m/s or less, are ignored so that
            // sliding along a wall does not keep re-triggering a response.
            if (into <= 0.3f) return;

            // Fraction of the impact aimed into the wall: 1 is head-on, near 0 is a graze. The
            // thresholds 0.75 (bounce) and 0.55 (drift cancel) are compared against it.
            float frontal = into / impactSpeed;

            // Removing the into-wall component leaves the velocity along the wall. Example:
            // velocity (10,0,0) against normal (-1,0,0) gives into 10 and alongWall zero.
            Vector3 alongWall = impactVelocity + avgNormal * into;

            // Frontal hits keep a fraction of speed with a small bounce; glancing
            // hits slide along the wall with scrub. A substantial hit cancels a drift.
            if (enter)
            {
                if (frontal > 0.75f)
                {
                    Vector3 bounced = alongWall * config.frontalSpeedRetention + avgNormal * into * 0.12f;
                    Body.linearVelocity = new Vector3(bounced.x, Body.linearVelocity.y, bounced.z);
                }
                else
                {
                    Vector3 deflect = alongWall * (1f - config.wallScrub * Mathf.Clamp01(frontal * 2f));
                    Body.linearVelocity = new Vector3(deflect.x, Body.linearVelocity.y, deflect.z);
                }

                if (frontal > 0.55f && IsDrifting)
                    CancelDrift();
            }

            // Yaw realignment — only when off-axis and real heading exists.
            Vector3 planarAfter = Vector3.ProjectOnPlane(alongWall, _up);
            if (planarAfter.sqrMagnitude > 4f && frontal < 0.75f)
            {
                float err = Vector3.SignedAngle(_fwd, planarAfter.normalized, _up);
                if (Mathf.Abs(err) < 70f)
                {
                    float assist = Mathf.Clamp(err * Mathf.Deg2Rad * config.wallAlign, -2.5f, 2.5f);
                    Vector3 av = Body.angularVelocity;
                    float currentYaw = Vector3.Dot(av, _up);

                    // On enter, set the yaw. On stay (sliding along the wall),
                    // cap yaw turning toward the wall, then nudge.
                    float newYaw;
                    if (enter)
                        newYaw = assist;
                    else
                    {
                        // On stay, a yaw rate above 1.5 rad/s is clamped only when the yaw sign
                        // and the dot of right with the wall normal have the same sign; lower
                        // rates pass through unchanged, then the assist is added as a per-step
                        // nudge.
                        newYaw = currentYaw * Vector3.Dot(Vector3.Cross(_up, _fwd), avgNormal) > 0f && Mathf.Abs(currentYaw) > 1.5f
                            ? Mathf.Sign(currentYaw) * 1.5f
                            : currentYaw;
                        newYaw += assist * Time.fixedDeltaTime * 4f;
                    }
                    Body.angularVelocity = av + _up * (newYaw - currentYaw);
                }
            }

            // While staying in contact, only report firm pushes into the wall.
            if (enter || into > 2f)
                OnWallHit?.Invoke(into, avgPoint, avgNormal);
        }

        // ------------------------------------------------------------------
        // Reset / teleport
        // ------------------------------------------------------------------

        public void SetSpawn(Vector3 pos, Quaternion rot)
        {
            _spawnPos = pos;
            _spawnRot = rot;
        }

        /// <summary>
        /// Clears motion and snaps to a pose. Optionally keeps forward
        /// momentum (capped at 30 m/s) along the new heading.
        /// </summary>
        public void Teleport(Vector3 pos, Quaternion rot, bool keepSpeed = false)
        {
            // With keepSpeed, the current speed of any direction carries over, capped at 30 m/s,
            // along the new forward.
            Teleport(pos, rot, keepSpeed ? Mathf.Min(SpeedMs, 30f) : 0f);
        }

        public void Teleport(Vector3 pos, Quaternion rot, float forwardSpeed)
        {
            if (IsDrifting) CancelDrift();

            Body.position = pos;
            Body.rotation = rot;
            // The transform is set as well as the body, so Update visuals and the next step's
            // casts see the new pose at once.
            transform.SetPositionAndRotation(pos, rot);

            Body.linearVelocity = rot * Vector3.forward * forwardSpeed;
            Body.angularVelocity = Vector3.zero;

            SteerAngle = 0f;
            _steer = 0f;
            AirTime = 0f;
            _wasAirborne = false;
            _exitRealign = 0f;
            LateralAcceleration = 0f;

            // Suspension memory is reset to rest length so the first contact after teleporting
            // does not read a large damper velocity.
            for (int i = 0; i < wheels.Length; i++)
                if (wheels[i] != null)
                    wheels[i].lastLength = config != null
                        ? config.suspensionRestLength : 0.4f;
        }

        public void ResetToSpawn()
        {
            Teleport(_spawnPos, _spawnRot, keepSpeed: false);
        }
    }
}
